/*
 * Shows a small fixed-size progress window for the launcher check, install or rollback, with the
 * current stage and file. Both public methods can be called from any thread: off the UI thread
 * they re-post themselves through BeginInvoke, so background work and progress reporters can drive
 * the window directly.
 */
using OpenMU.Launcher.Core.Models;

namespace OpenMU.Bootstrap;

internal sealed class BootstrapForm : Form
{
    private readonly Label _status = new()
    {
        AutoSize = false,
        Dock = DockStyle.Top,
        Height = 54,
        TextAlign = ContentAlignment.MiddleCenter,
        Text = "Проверка OpenMU Launcher...",
    };

    private readonly ProgressBar _progress = new()
    {
        Dock = DockStyle.Top,
        Height = 18,
        Style = ProgressBarStyle.Marquee,
        MarqueeAnimationSpeed = 25,
    };

    public BootstrapForm()
    {
        Text = "OpenMU Launcher";
        Width = 430;
        Height = 132;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // With top docking the control added last is laid out first, so the status label ends up
        // above the progress bar.
        Controls.Add(_progress);
        Controls.Add(_status);
    }

    public void Report(PatchProgress progress)
    {
        // BeginInvoke queues the call without waiting, so the caller continues before the label
        // actually changes.
        if (InvokeRequired)
        {
            BeginInvoke(() => Report(progress));
            return;
        }

        _status.Text = progress.Stage switch
        {
            PatchStage.CheckingLauncherUpdate => "Проверка обновления лаунчера...",
            PatchStage.DownloadingFiles => "Загрузка лаунчера: " + progress.CurrentFile,
            PatchStage.Verifying => "Проверка файла: " + progress.CurrentFile,
            PatchStage.Applying => "Установка: " + progress.CurrentFile,
            PatchStage.RollingBack => "Возврат предыдущего лаунчера...",
            _ => "Подготовка OpenMU Launcher...",
        };
        // The bar starts as an indeterminate marquee and switches to a measured bar on the first
        // report; nothing here switches it back.
        _progress.Style = ProgressBarStyle.Continuous;
        // Percent is rounded and then clamped to the bar's 0–100 range: 99.6 becomes 100, 104.2
        // becomes 100 and -2 becomes 0.
        _progress.Value = Math.Max(0, Math.Min(100, (int)Math.Round(progress.Percent)));
    }

    public void SetStatus(string text)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => SetStatus(text));
            return;
        }

        _status.Text = text;
    }
}

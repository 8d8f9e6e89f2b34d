/*
 * Progress report: stage, current file or null, and percent from 0 to 100.
 */
namespace OpenMU.Launcher.Core.Models;

public enum PatchStage
{
    CheckingLauncherUpdate,
    DownloadingFiles,
    Verifying,
    Applying,
    RollingBack,
}

public sealed record PatchProgress(PatchStage Stage, string? CurrentFile, double Percent);

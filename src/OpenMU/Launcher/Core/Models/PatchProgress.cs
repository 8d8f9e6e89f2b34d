namespace OpenMU.Launcher.Core.Models;

public enum PatchStage
{
    CheckingLauncherUpdate,
    DownloadingFiles,
    Verifying,
    Applying,
    RollingBack,
}

/// <summary>
/// Percent runs from 0 to 100 over the whole stage.
/// </summary>
public sealed record PatchProgress(PatchStage Stage, string? CurrentFile, double Percent);

using OpenMU.Launcher.Core.Models;

namespace OpenMU.Launcher.Core.Patching;

public enum UpdateTransactionKind
{
    FirstInstall,
    Update,
}

/// <summary>
/// Downloads are the manifest's files that are missing or differ in the app folder; ObsoleteFiles
/// are the installed manifest's files that the new one drops.
/// </summary>
public sealed record UpdatePlan(
    ReleaseManifest Manifest,
    IReadOnlyList<ReleaseFile> Downloads,
    IReadOnlyList<string> ObsoleteFiles)
{
    internal byte[] ManifestBytes { get; init; } = [];
    internal byte[] SignatureBytes { get; init; } = [];
}

/// <summary>
/// Added files did not exist before; Replaced files, changed or removed, have a backup.
/// </summary>
internal sealed record UpdateTransaction(
    UpdateTransactionKind Kind,
    string Channel,
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Replaced);

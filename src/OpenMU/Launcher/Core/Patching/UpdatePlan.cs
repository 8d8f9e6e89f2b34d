using OpenMU.Launcher.Core.Models;

namespace OpenMU.Launcher.Core.Patching;

public enum UpdateTransactionKind
{
    FirstInstall,
    Update,
}

public sealed record UpdatePlan(
    ReleaseManifest Manifest,
    IReadOnlyList<ReleaseFile> Downloads,
    IReadOnlyList<string> ObsoleteFiles)
{
    internal byte[] ManifestBytes { get; init; } = [];
    internal byte[] SignatureBytes { get; init; } = [];
}

/// <summary>
/// Replaced files, changed or removed, have a backup; Added files did not exist before.
/// </summary>
internal sealed record UpdateTransaction(
    UpdateTransactionKind Kind,
    string Channel,
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Replaced);

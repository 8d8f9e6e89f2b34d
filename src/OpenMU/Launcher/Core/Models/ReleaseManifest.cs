namespace OpenMU.Launcher.Core.Models;

public sealed record ReleaseManifest(
    string ProductId,
    string Channel,
    string ReleaseVersion,
    string MinimumBootstrapVersion,
    ReleaseConnection Connection,
    IReadOnlyList<ReleaseFile> Files);

public sealed record ReleaseConnection(string MainExecutable);

/// <summary>
/// Path is relative to the app folder, with '/' separators; Sha256 is lowercase hex.
/// </summary>
public sealed record ReleaseFile(string Path, long Size, string Sha256, bool Critical);

/*
 * Checks release files against the manifest's size and SHA-256 and keeps critical ones open to
 * block changes. VerifyAndLockCriticalAsync opens each critical file, checks it through Matches
 * and collects the open streams in a Lease; the caller disposes the Lease to release them.
 * UpdateCoordinator uses Matches for app and staged files.
 */
using System.Security.Cryptography;
using OpenMU.Launcher.Core.Models;

namespace OpenMU.Launcher.Core.Security;

public static class ManifestFileVerifier
{
    /// <summary>
    /// Each critical file stays open for reading only, so it cannot be written or deleted until the
    /// returned lease is disposed; a missing or changed file throws and releases what was opened.
    /// </summary>
    public static Task<IAsyncDisposable> VerifyAndLockCriticalAsync(string appRoot, ReleaseManifest manifest)
    {
        var lease = new Lease();
        try
        {
            foreach (var file in manifest.Files.Where(file => file.Critical))
            {
                var path = Path.Combine(appRoot, file.Path);
                if (!File.Exists(path))
                {
                    throw new InvalidDataException($"The critical launcher file {file.Path} is missing.");
                }

                // Added to the lease before checking so the catch below also closes it when this
                // file fails.
                var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                lease.Streams.Add(stream);
                if (!Matches(stream, file))
                {
                    throw new InvalidDataException($"The critical launcher file {file.Path} was changed.");
                }
            }
        }
        catch
        {
            lease.Streams.ForEach(stream => stream.Dispose());
            throw;
        }

        return Task.FromResult<IAsyncDisposable>(lease);
    }

    internal static bool Matches(Stream stream, ReleaseFile file)
    {
        using var sha256 = SHA256.Create();
        // Size is checked first, so a wrong length skips hashing; BitConverter gives
        // dash-separated uppercase hex, so dashes are removed and case is ignored. Hashing reads
        // from the stream's current position.
        return stream.Length == file.Size
               && string.Equals(BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", ""), file.Sha256,
                   StringComparison.OrdinalIgnoreCase);
    }

    private sealed class Lease : IAsyncDisposable
    {
        public List<FileStream> Streams { get; } = [];

        public ValueTask DisposeAsync()
        {
            Streams.ForEach(stream => stream.Dispose());
            return default;
        }
    }
}

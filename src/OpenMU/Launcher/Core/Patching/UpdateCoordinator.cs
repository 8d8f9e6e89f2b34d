/*
 * Checks a signed release feed against the installed app folder and applies the difference as an
 * update that can be undone. CheckAsync fetches manifest.json and manifest.sig and verifies the
 * signature, product, channel, file paths and versions. It returns an UpdatePlan: files whose size
 * or hash differ, plus paths that only the previously installed manifest lists. ApplyAsync stages
 * and verifies every download under the state folder. It then backs up the files it will overwrite
 * or delete, together with the installed manifest, and records transaction.json. Only after that
 * does it write the app folder and store the new manifest bytes, which RollbackLastAsync can later
 * undo from those backups.
 */
using System.Net.Http;
using System.Text.Json;
using OpenMU.Launcher.Core.Models;
using OpenMU.Launcher.Core.Security;
using OpenMU.Launcher.Core.Serialization;

namespace OpenMU.Launcher.Core.Patching;

/// <summary>
/// The feed holds &lt;channel&gt;/manifest.json, manifest.sig and files/ under its base URI.
/// </summary>
public sealed class UpdateCoordinator : IDisposable
{
    /// <summary>
    /// Index 0 is the manifest and index 1 its signature; the installed folder and the
    /// transaction's manifest folder both hold exactly these names.
    /// </summary>
    private static readonly string[] ManifestFiles = ["manifest.json", "manifest.sig"];
    /// <summary>
    /// Used only for feed URIs that are not file URIs; released in Dispose.
    /// </summary>
    private readonly HttpClient _http = new();
    /// <summary>
    /// Full path, so AppPath can compare normalized combined paths against it as a prefix.
    /// </summary>
    private readonly string _appRoot;
    /// <summary>
    /// Holds installed/&lt;channel&gt;, staging and transaction; unlike _appRoot it is not
    /// normalized.
    /// </summary>
    private readonly string _stateRoot;
    private readonly Uri _feedBaseUri;
    private readonly string _productId;
    /// <summary>
    /// Key id to RSA CSP public key blob, looked up by the key id that manifest.sig names.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> _trustedKeys;
    /// <summary>
    /// Null means no floor: Version orders any instance above null, so the comparison in CheckAsync
    /// is then false.
    /// </summary>
    private readonly Version? _minimumReleaseVersion;

    public UpdateCoordinator(
        string appRoot,
        string stateRoot,
        Uri feedBaseUri,
        string productId,
        IReadOnlyDictionary<string, byte[]> trustedKeys,
        bool allowDevelopmentFileFeed,
        Version? minimumReleaseVersion = null)
    {
        // A file URI passes only when allowDevelopmentFileFeed is set; http or any other scheme
        // always throws.
        if (feedBaseUri.Scheme != Uri.UriSchemeHttps && !(allowDevelopmentFileFeed && feedBaseUri.IsFile))
        {
            throw new ArgumentException("The launcher feed must use https.", nameof(feedBaseUri));
        }

        _appRoot = Path.GetFullPath(appRoot);
        _stateRoot = stateRoot;
        _feedBaseUri = feedBaseUri;
        _productId = productId;
        _trustedKeys = trustedKeys;
        _minimumReleaseVersion = minimumReleaseVersion;
    }

    /// <summary>
    /// Holds the backups and transaction.json of the last applied update; ApplyAsync recreates it
    /// and a finished rollback deletes it.
    /// </summary>
    private string TransactionRoot => Path.Combine(_stateRoot, "transaction");

    public async Task<UpdatePlan> CheckAsync(
        string channel,
        Version bootstrapVersion,
        IProgress<PatchProgress>? progress = null)
    {
        progress?.Report(new PatchProgress(PatchStage.CheckingLauncherUpdate, null, 0));
        // Relative resolution against _feedBaseUri keeps its last segment only when that URI ends
        // with '/', as the tests' feed URIs do.
        var manifestBytes = await FetchAsync(channel + "/manifest.json").ConfigureAwait(false);
        var signatureBytes = await FetchAsync(channel + "/manifest.sig").ConfigureAwait(false);
        var manifest = Verify(manifestBytes, signatureBytes, channel);
        if (Version.Parse(manifest.ReleaseVersion) < _minimumReleaseVersion)
        {
            throw new InvalidDataException($"Launcher release {manifest.ReleaseVersion} is below the minimum.");
        }

        // A release can demand a newer bootstrap; for example bootstrap 0.9 against a required
        // 1.0.0 throws.
        if (bootstrapVersion < Version.Parse(manifest.MinimumBootstrapVersion))
        {
            throw new InvalidDataException($"Launcher release {manifest.ReleaseVersion} needs a newer bootstrap.");
        }

        // Reading the installed manifest re-verifies it, so a tampered installed manifest makes
        // the whole check throw.
        var installed = await ReadInstalledManifestAsync(channel).ConfigureAwait(false);
        // A file is downloaded when its app copy is missing or differs in size or SHA-256; an
        // up-to-date app gives an empty list, yet the plan is still returned so its manifest can
        // be accepted.
        var downloads = manifest.Files.Where(file => !Matches(AppPath(file.Path), file)).ToList();
        // Obsolete paths are those the installed manifest lists and the new one does not, compared
        // case-insensitively; with nothing installed there are none, so a first install deletes
        // nothing.
        var obsolete = (installed?.Files ?? []).Select(file => file.Path)
            .Except(manifest.Files.Select(file => file.Path), StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The raw bytes travel with the plan because the signature covers exact bytes; storing
        // them lets the installed manifest be re-verified later.
        return new UpdatePlan(manifest, downloads, obsolete)
        {
            ManifestBytes = manifestBytes,
            SignatureBytes = signatureBytes,
        };
    }

    /// <summary>
    /// The app folder changes only after every download is verified and the transaction is recorded.
    /// </summary>
    public async Task ApplyAsync(UpdatePlan plan, UpdateTransactionKind kind, IProgress<PatchProgress>? progress = null)
    {
        // Staging is cleared first and deleted at the end; after a failure it stays until the next
        // ApplyAsync.
        var stagingRoot = Path.Combine(_stateRoot, "staging");
        DeleteDirectory(stagingRoot);
        // With no downloads the loop does not run, so neither percentage formula divides by zero.
        for (var index = 0; index < plan.Downloads.Count; index++)
        {
            var file = plan.Downloads[index];
            // Counts files finished before this one: with 4 downloads the reports are 0, 25, 50
            // and 75.
            var percent = 100.0 * index / plan.Downloads.Count;
            progress?.Report(new PatchProgress(PatchStage.DownloadingFiles, file.Path, percent));
            var staged = Path.Combine(stagingRoot, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
            // Each file is held whole in memory before being written to staging.
            File.WriteAllBytes(staged, await FetchAsync($"{plan.Manifest.Channel}/files/{file.Path}").ConfigureAwait(false));
            progress?.Report(new PatchProgress(PatchStage.Verifying, file.Path, percent));
            // A mismatch throws before TransactionRoot or the app folder is touched, so the
            // previous install and its last transaction record stay as they were.
            if (!Matches(staged, file))
            {
                throw new InvalidDataException($"The downloaded file {file.Path} does not match the signed manifest.");
            }
        }

        // Only one transaction is kept: the previous record and backups are dropped here, so
        // rollback can only undo the latest update.
        DeleteDirectory(TransactionRoot);
        Directory.CreateDirectory(TransactionRoot);
        // Backups cover every download and obsolete path that exists in the app folder now,
        // whether it will be overwritten or deleted.
        var replaced = plan.Downloads.Select(file => file.Path).Concat(plan.ObsoleteFiles)
            .Where(path => File.Exists(AppPath(path)))
            .ToList();
        foreach (var path in replaced)
        {
            Copy(AppPath(path), Path.Combine(TransactionRoot, "files", path));
        }

        // Saves the currently installed manifest, if any, so rollback can restore it; on a first
        // install nothing is copied.
        CopyManifest(InstalledRoot(plan.Manifest.Channel), Path.Combine(TransactionRoot, "manifest"));
        // Added holds download paths that had no file before, so rollback deletes them instead of
        // restoring a backup.
        var transaction = new UpdateTransaction(
            kind,
            plan.Manifest.Channel,
            plan.Downloads.Select(file => file.Path).Except(replaced).ToList(),
            replaced);
        // The record is written before the first app file changes, so an interruption from here on
        // leaves a transaction that RollbackLastAsync can undo.
        File.WriteAllBytes(Path.Combine(TransactionRoot, "transaction.json"),
            JsonSerializer.SerializeToUtf8Bytes(transaction, LauncherJson.Options));
        for (var index = 0; index < plan.Downloads.Count; index++)
        {
            var path = plan.Downloads[index].Path;
            // Counts files applied including this one: with 4 downloads the reports are 25, 50, 75
            // and 100.
            progress?.Report(new PatchProgress(PatchStage.Applying, path, 100.0 * (index + 1) / plan.Downloads.Count));
            Copy(Path.Combine(stagingRoot, path), AppPath(path));
        }

        // Obsolete files go only after all new files are in place; their backups were taken above.
        foreach (var path in plan.ObsoleteFiles)
        {
            File.Delete(AppPath(path));
        }

        // The new manifest is stored last, so until here the installed manifest still names the
        // previous release.
        await AcceptVerifiedCurrentManifestAsync(plan).ConfigureAwait(false);
        // The transaction folder is kept after success so the update can still be rolled back
        // later.
        DeleteDirectory(stagingRoot);
    }

    /// <summary>
    /// Overwrites the channel's installed manifest and signature with the plan's bytes without
    /// checking them again; CheckAsync is what fills those bytes, and a plan built any other way
    /// carries empty arrays.
    /// </summary>
    public Task AcceptVerifiedCurrentManifestAsync(UpdatePlan plan)
    {
        var installedRoot = InstalledRoot(plan.Manifest.Channel);
        Directory.CreateDirectory(installedRoot);
        File.WriteAllBytes(Path.Combine(installedRoot, ManifestFiles[0]), plan.ManifestBytes);
        File.WriteAllBytes(Path.Combine(installedRoot, ManifestFiles[1]), plan.SignatureBytes);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Null only when no manifest is installed; an installed one that fails verification throws.
    /// </summary>
    public Task<ReleaseManifest?> ReadInstalledManifestAsync(string channel)
    {
        // Only manifest.json is tested for presence; if it exists without manifest.sig, reading
        // the signature throws.
        var installedRoot = InstalledRoot(channel);
        return Task.FromResult(File.Exists(Path.Combine(installedRoot, ManifestFiles[0]))
            ? Verify(File.ReadAllBytes(Path.Combine(installedRoot, ManifestFiles[0])),
                File.ReadAllBytes(Path.Combine(installedRoot, ManifestFiles[1])), channel)
            : null);
    }

    /// <summary>
    /// False when no transaction is recorded.
    /// </summary>
    public Task<bool> RollbackLastAsync(IProgress<PatchProgress>? progress = null)
    {
        var recordPath = Path.Combine(TransactionRoot, "transaction.json");
        if (!File.Exists(recordPath))
        {
            return Task.FromResult(false);
        }

        progress?.Report(new PatchProgress(PatchStage.RollingBack, null, 0));
        // A record holding JSON null throws rather than being treated as nothing to undo.
        var transaction = JsonSerializer.Deserialize<UpdateTransaction>(File.ReadAllBytes(recordPath), LauncherJson.Options)
            ?? throw new InvalidDataException("The update transaction record is empty.");
        // Rollback order: delete files the update added, restore each backed-up file (which also
        // brings back deleted obsolete files), then swap the installed manifest back.
        foreach (var path in transaction.Added)
        {
            File.Delete(AppPath(path));
        }

        foreach (var path in transaction.Replaced)
        {
            Copy(Path.Combine(TransactionRoot, "files", path), AppPath(path));
        }

        // Deleting first means that after rolling back a first install, which saved no manifest,
        // no installed manifest remains.
        DeleteDirectory(InstalledRoot(transaction.Channel));
        CopyManifest(Path.Combine(TransactionRoot, "manifest"), InstalledRoot(transaction.Channel));
        // Removing the record makes a second call return false instead of repeating the undo.
        DeleteDirectory(TransactionRoot);
        progress?.Report(new PatchProgress(PatchStage.RollingBack, null, 100));
        return Task.FromResult(true);
    }

    public void Dispose() => _http.Dispose();

    private string InstalledRoot(string channel) => Path.Combine(_stateRoot, "installed", channel);

    private async Task<byte[]> FetchAsync(string relativePath)
    {
        var uri = new Uri(_feedBaseUri, relativePath);
        // HTTP GET throws for an unsuccessful status code.
        return uri.IsFile
            ? File.ReadAllBytes(uri.LocalPath)
            : await _http.GetByteArrayAsync(uri).ConfigureAwait(false);
    }

    /// <summary>
    /// ManifestSignature.Verify parses the manifest only after the signature holds; then product
    /// and channel must match, and each path goes through AppPath only so that an escaping path
    /// throws.
    /// </summary>
    private ReleaseManifest Verify(byte[] manifestBytes, byte[] signatureBytes, string channel)
    {
        var manifest = ManifestSignature.Verify(manifestBytes, signatureBytes, _trustedKeys);
        if (manifest.ProductId != _productId || manifest.Channel != channel)
        {
            throw new InvalidDataException("The manifest is for another product or channel.");
        }

        foreach (var file in manifest.Files)
        {
            AppPath(file.Path);
        }

        return manifest;
    }

    private string AppPath(string relativePath)
    {
        // Example with app root C:\x\app: "../a.dll" becomes C:\x\a.dll and "../app2/a.dll"
        // becomes C:\x\app2\a.dll, and neither starts with "C:\x\app\", so both throw. The
        // trailing separator stops a sibling folder with the same prefix from passing, a rooted
        // path is refused outright, and the root itself never matches.
        var path = Path.GetFullPath(Path.Combine(_appRoot, relativePath));
        return !Path.IsPathRooted(relativePath)
               && path.StartsWith(_appRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                   StringComparison.OrdinalIgnoreCase)
            ? path
            : throw new InvalidDataException($"The manifest path {relativePath} leaves the application directory.");
    }

    private static bool Matches(string path, ReleaseFile file)
    {
        // A missing file counts as a mismatch, so it is planned for download.
        if (!File.Exists(path))
        {
            return false;
        }

        using var stream = File.OpenRead(path);
        return ManifestFileVerifier.Matches(stream, file);
    }

    private static void Copy(string source, string target)
    {
        // Creates the target folder tree as needed and overwrites any existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, true);
    }

    private static void CopyManifest(string sourceRoot, string targetRoot)
    {
        // Copies only the manifest files that exist; a missing source folder copies nothing and
        // creates no target folder.
        foreach (var name in ManifestFiles.Where(name => File.Exists(Path.Combine(sourceRoot, name))))
        {
            Copy(Path.Combine(sourceRoot, name), Path.Combine(targetRoot, name));
        }
    }

    private static void DeleteDirectory(string path)
    {
        // An absent folder is ignored; a present one is deleted with all its contents.
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
    }
}

/*
 * Unit tests for UpdateCoordinator and ManifestFileVerifier against a feed in a temporary folder,
 * reached through a file URI. Each test signs with a fresh 2048-bit RSA key under key id "test",
 * and Coordinator trusts that key's public blob under whatever id a test names.
 */
using System.Security.Cryptography;
using OpenMU.Launcher.Core.Models;
using OpenMU.Launcher.Core.Patching;
using OpenMU.Launcher.Core.Security;
using Xunit;
using Publisher = OpenMU.FeedPublisher.FeedPublisher;

namespace OpenMU.Bootstrap.Tests;

public sealed class UpdateCoordinatorTests : IDisposable
{
    private static readonly Version BootstrapVersion = new(1, 0, 0);
    private readonly string _root = Path.Combine(Path.GetTempPath(), "openmu-" + Guid.NewGuid().ToString("N"));
    private readonly RSACryptoServiceProvider _key = new(2048);

    public UpdateCoordinatorTests() => Directory.CreateDirectory(AppRoot);

    private string AppRoot => Path.Combine(_root, "app");

    private string StableRoot => Path.Combine(_root, "feed", "stable");

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Writes each named text file into the folder and returns it; the bootstrap tests reuse it to
    /// build releases.
    /// </summary>
    internal static string Release(string folder, params (string Name, string Text)[] files)
    {
        Directory.CreateDirectory(folder);
        foreach (var (name, text) in files)
        {
            File.WriteAllText(Path.Combine(folder, name), text);
        }

        return folder;
    }

    [Fact]
    public async Task CheckAsyncRefusesAManifestThatDoesNotFit()
    {
        var manifest = Publish("1.0.0", ("a.dll", "1"));
        // The app folder is empty, so the single a.dll is planned for download.
        Assert.Single((await CheckAsync()).Downloads);
        // The coordinator trusts the key only under "other", while manifest.sig names "test".
        await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync(keyId: "other"));
        // Release 1.0.0 is below a 1.1 minimum.
        await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync(minimumRelease: new Version(1, 1)));
        // The published manifest requires bootstrap 1.0.0.
        await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync(bootstrapVersion: new Version(0, 9)));
        foreach (var altered in new[]
                 {
                     manifest with { ProductId = "other" },
                     manifest with { Channel = "test" },
                     manifest with { Files = [new ReleaseFile("../a.dll", 1, "", true)] },
                 })
        {
            // Each altered manifest is validly signed, so the refusal comes from the product,
            // channel or path check rather than the signature.
            Publisher.Sign(StableRoot, altered, _key, "test");
            await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync());
        }

        Publisher.Sign(StableRoot, manifest, _key, "test");
        // One byte appended after signing must break the signature.
        File.AppendAllText(Path.Combine(StableRoot, "manifest.json"), " ");
        await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync());
        // A file URI is not https, so without allowFileFeed the constructor throws.
        Assert.Throws<ArgumentException>(() => Coordinator(allowFileFeed: false));
    }

    [Fact]
    public async Task ApplyAsyncLeavesTheAppFolderWhenADownloadDiffers()
    {
        Publish("1.0.0", ("a.dll", "1"), ("b.dll", "2"));
        using var coordinator = Coordinator();
        var plan = await coordinator.CheckAsync("stable", BootstrapVersion);
        // "3" has the same one-byte size as "2", so only the hash comparison can catch it.
        File.WriteAllText(Path.Combine(StableRoot, "files", "b.dll"), "3");
        await Assert.ThrowsAsync<InvalidDataException>(() => coordinator.ApplyAsync(plan, UpdateTransactionKind.FirstInstall));
        // The failure comes before any app change, so the app folder, installed manifest and
        // transaction record all stay absent.
        Assert.Empty(Directory.GetFiles(AppRoot));
        Assert.Null(await coordinator.ReadInstalledManifestAsync("stable"));
        Assert.False(await coordinator.RollbackLastAsync());
    }

    [Fact]
    public async Task ReadInstalledManifestAsyncRefusesAnAlteredManifest()
    {
        using var coordinator = Coordinator();
        Publish("1.0.0", ("a.dll", "1"));
        await coordinator.AcceptVerifiedCurrentManifestAsync(await coordinator.CheckAsync("stable", BootstrapVersion));
        // The stored manifest is re-verified on every read, so one appended byte must throw.
        File.AppendAllText(Path.Combine(_root, "state", "installed", "stable", "manifest.json"), " ");
        await Assert.ThrowsAsync<InvalidDataException>(() => coordinator.ReadInstalledManifestAsync("stable"));
    }

    [Fact]
    public async Task VerifyAndLockCriticalAsyncLocksCriticalFilesAndRefusesAChangedOne()
    {
        // The app folder itself is published, so its files match the manifest; a.dll ends in .dll
        // and is critical, notes.txt is not.
        var manifest = Publisher.Publish(Release(AppRoot, ("a.dll", "1"), ("notes.txt", "1")),
            Path.Combine(_root, "feed"), "stable", "1.0.0", "a.dll", _key, "test");
        // Changing a non-critical file does not fail verification.
        File.WriteAllText(Path.Combine(AppRoot, "notes.txt"), "2");
        await using (await ManifestFileVerifier.VerifyAndLockCriticalAsync(AppRoot, manifest))
        {
            // While the lease is held, the read-only share blocks writing a.dll.
            Assert.Throws<IOException>(() => File.WriteAllText(Path.Combine(AppRoot, "a.dll"), "2"));
        }

        // After disposal the write succeeds, and this same-size change must now be refused.
        File.WriteAllText(Path.Combine(AppRoot, "a.dll"), "2");
        await Assert.ThrowsAsync<InvalidDataException>(() => ManifestFileVerifier.VerifyAndLockCriticalAsync(AppRoot, manifest));
    }

    private ReleaseManifest Publish(string version, params (string Name, string Text)[] files) =>
        Publisher.Publish(Release(Path.Combine(_root, "release-" + version), files), Path.Combine(_root, "feed"),
            "stable", version, "a.dll", _key, "test");

    private UpdateCoordinator Coordinator(string keyId = "test", Version? minimumRelease = null, bool allowFileFeed = true) =>
        new(AppRoot, Path.Combine(_root, "state"), new Uri(Path.Combine(_root, "feed") + "/"), "openmu-launcher",
            new Dictionary<string, byte[]> { [keyId] = _key.ExportCspBlob(false) }, allowFileFeed, minimumRelease);

    private async Task<UpdatePlan> CheckAsync(string keyId = "test", Version? minimumRelease = null, Version? bootstrapVersion = null)
    {
        using var coordinator = Coordinator(keyId, minimumRelease);
        return await coordinator.CheckAsync("stable", bootstrapVersion ?? BootstrapVersion);
    }
}

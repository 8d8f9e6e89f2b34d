// Stand-in for the publishing side of the update server: writes the signed feed that
// UpdateCoordinator reads, signed with the development key.
using System.Security.Cryptography;
using System.Text.Json;
using OpenMU.Launcher.Core.Models;
using OpenMU.Launcher.Core.Security;
using OpenMU.Launcher.Core.Serialization;

namespace OpenMU.FeedPublisher;

public static class FeedPublisher
{
    /// <summary>
    /// Arguments: release folder, feed folder, channel, release version, main executable.
    /// </summary>
    public static void Main(string[] args)
    {
        using var key = new RSACryptoServiceProvider();
        key.ImportCspBlob(Convert.FromBase64String(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "development-key.txt"))));
        Publish(args[0], args[1], args[2], args[3], args[4], key, "development");
    }

    public static ReleaseManifest Publish(
        string releaseRoot,
        string feedRoot,
        string channel,
        string releaseVersion,
        string mainExecutable,
        RSA key,
        string keyId)
    {
        var channelRoot = Path.Combine(feedRoot, channel);
        var files = new List<ReleaseFile>();
        foreach (var source in Directory.GetFiles(releaseRoot, "*", SearchOption.AllDirectories))
        {
            var path = source.Substring(releaseRoot.Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/');
            var target = Path.Combine(channelRoot, "files", path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, true);
            using var sha256 = SHA256.Create();
            var hash = BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(source))).Replace("-", "");
            files.Add(new ReleaseFile(path, new FileInfo(source).Length, hash.ToLowerInvariant(),
                path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)));
        }

        var manifest = new ReleaseManifest("openmu-launcher", channel, releaseVersion, "1.0.0",
            new ReleaseConnection(mainExecutable), files);
        Sign(channelRoot, manifest, key, keyId);
        return manifest;
    }

    public static void Sign(string channelRoot, ReleaseManifest manifest, RSA key, string keyId)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, LauncherJson.Options);
        var signature = key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        File.WriteAllBytes(Path.Combine(channelRoot, "manifest.json"), bytes);
        File.WriteAllBytes(Path.Combine(channelRoot, "manifest.sig"), JsonSerializer.SerializeToUtf8Bytes(
            new ManifestSignature(keyId, Convert.ToBase64String(signature)), LauncherJson.Options));
    }
}

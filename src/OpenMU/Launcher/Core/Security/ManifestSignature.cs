/*
 * Verifies manifest.json against its signature envelope and only then parses it into a
 * ReleaseManifest.
 */
using System.Security.Cryptography;
using System.Text.Json;
using OpenMU.Launcher.Core.Models;
using OpenMU.Launcher.Core.Serialization;

namespace OpenMU.Launcher.Core.Security;

/// <summary>
/// manifest.sig: RSA SHA-256 PKCS#1 v1.5 over the exact bytes of manifest.json, in Base64.
/// </summary>
public sealed record ManifestSignature(string KeyId, string Signature)
{
    internal static ReleaseManifest Verify(
        byte[] manifest,
        byte[] signature,
        IReadOnlyDictionary<string, byte[]> trustedKeys)
    {
        var envelope = JsonSerializer.Deserialize<ManifestSignature>(signature, LauncherJson.Options)
            ?? throw new InvalidDataException("The manifest signature is empty.");
        // A key id missing from trustedKeys is refused before any cryptography runs.
        if (!trustedKeys.TryGetValue(envelope.KeyId, out var publicKey))
        {
            throw new InvalidDataException($"The manifest is signed with the untrusted key '{envelope.KeyId}'.");
        }

        using var rsa = new RSACryptoServiceProvider();
        rsa.ImportCspBlob(publicKey);
        // The signature covers the exact bytes, so even an appended space fails; a Signature that
        // is not Base64 throws FormatException instead.
        if (!rsa.VerifyData(manifest, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1))
        {
            throw new InvalidDataException("The manifest signature is invalid.");
        }

        // A manifest body of JSON null throws here.
        return JsonSerializer.Deserialize<ReleaseManifest>(manifest, LauncherJson.Options)
            ?? throw new InvalidDataException("The manifest is empty.");
    }
}

namespace OpenMU.Launcher.Core.Security;

/// <summary>
/// PublicKey is a Base64 RSA CSP public key blob.
/// </summary>
public sealed record TrustedPublicKey(string KeyId, string PublicKey);

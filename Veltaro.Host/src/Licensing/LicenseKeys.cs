namespace Veltaro.Host.Licensing;

/// <summary>
/// The Ed25519 public keys (raw 32 bytes, base64) that licence keys and activation tokens must be
/// signed with, newest first.
/// </summary>
public static class LicenseKeys
{
    // The repository ships no licence or activation signing key. The lists stay empty, so no key,
    // token or trial floor verifies until the maker's own public keys are listed here.
    public static readonly IReadOnlyList<string> LicensePublicKeyBase64 = [];
    public static readonly IReadOnlyList<string> ActivationPublicKeyBase64 = [];
}

using System.Security.Cryptography;

namespace Veltaro.Host;

/// <summary>Windows per-user protection: another Windows account cannot decrypt the payload.</summary>
public static class UserSecretsDpapi
{
    /// <summary>Encrypts with the Windows user's DPAPI key. Throws when the profile cannot do so.</summary>
    public static byte[] Protect(byte[] contents, byte[] entropy) =>
        ProtectedData.Protect(contents, entropy, DataProtectionScope.CurrentUser);

    /// <summary>Decrypts a blob created by <see cref="Protect"/>. Throws when the protection cannot be authenticated.</summary>
    public static byte[] Unprotect(byte[] blob, byte[] entropy) =>
        ProtectedData.Unprotect(blob, entropy, DataProtectionScope.CurrentUser);

    /// <summary>Whether this Windows user profile can protect and restore secrets. A locked-down profile cannot.</summary>
    public static bool CurrentUserAvailable()
    {
        // A single-byte round trip with matching entropy proves that both protect and unprotect
        // work for this profile. Any cryptographic failure means unavailable.
        try { return Unprotect(Protect([1], [2]), [2]).Length == 1; }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Protects and recovers local secret bytes.</summary>
    public delegate byte[] Protector(byte[] contents, byte[] entropy);
}

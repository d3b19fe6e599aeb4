/*
 * Keeps one AccountCredential on disk as JSON encrypted through the protect and unprotect
 * delegates, always with the same entropy bytes. Load returns null when no file exists. Load and
 * Save turn reparse points, failed decryption, malformed JSON and write failures into a storage
 * AccountException.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Veltaro.Host;

/// <summary>
/// Encrypts the credential with the user account. The secret is readable only
/// by that account, but reappears after a reboot without another sign in.
/// </summary>
public sealed class AccountCredentialStore : IAccountCredentialStore
{
    /// <summary>
    /// Passed identically to both calls, so a file written by Save can be read back by Load.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("veltaro-account-v1");
    private readonly string path;
    private readonly UserSecretsDpapi.Protector protect;
    private readonly UserSecretsDpapi.Protector unprotect;

    public AccountCredentialStore(string? path = null)
    {
        this.path = path ?? Path.Combine(HookProtocol.StateDirectory, "secrets", "account.bin");
        protect = UserSecretsDpapi.Protect;
        unprotect = UserSecretsDpapi.Unprotect;
    }

    /// <summary>
    /// Chains to the public constructor for the path, then replaces its default delegates.
    /// </summary>
    internal AccountCredentialStore(string path, UserSecretsDpapi.Protector protect,
        UserSecretsDpapi.Protector unprotect)
        : this(path)
    {
        this.protect = protect;
        this.unprotect = unprotect;
    }

    public AccountCredential? Load()
    {
        if (!File.Exists(path)) return null;
        // A symbolic link or junction at the path is refused rather than followed.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw AccountException.Storage();
        byte[] json;
        try
        {
            json = unprotect(File.ReadAllBytes(path), Entropy);
        }
        catch (CryptographicException)
        {
            // Stored under another account, then restored here. Sign in again.
            throw AccountException.Storage();
        }
        try
        {
            return JsonSerializer.Deserialize<AccountCredential>(json);
        }
        catch (JsonException)
        {
            throw AccountException.Storage();
        }
    }

    public void Save(AccountCredential credential)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var json = JsonSerializer.SerializeToUtf8Bytes(credential);
            // Overwrites any existing file whole; there is no merge with earlier contents.
            File.WriteAllBytes(path, protect(json, Entropy));
        }
        catch (Exception error) when (error is IOException || error is CryptographicException)
        {
            throw AccountException.Storage();
        }
    }
}

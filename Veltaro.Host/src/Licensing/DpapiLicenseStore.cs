using System.Security.Cryptography;
using System.Text;

namespace Veltaro.Host.Licensing;

/// <summary>
/// The primary licence store: one DPAPI-protected file per slot under a per-user secrets folder,
/// readable only by this Windows user.
/// </summary>
public sealed class DpapiLicenseStore : ILicenseStore
{
    /// <summary>Changing this entropy makes every stored slot unreadable.</summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("veltaro-licence-v1");

    readonly string root;

    public DpapiLicenseStore() : this(Path.Combine(HookProtocol.StateDirectory, "secrets")) { }

    public DpapiLicenseStore(string secretsRoot) => root = secretsRoot;

    string PathOf(LicenseSlot slot) => Path.Combine(root, slot.Name + ".bin");

    /// <summary>A missing, unreadable or foreign-user slot reads as null, the same as no value.</summary>
    public string? Read(LicenseSlot slot)
    {
        var path = PathOf(slot);
        try
        {
            // A reparse point is not followed, so a slot is only ever read from a plain file.
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return null;
            return Encoding.UTF8.GetString(UserSecretsDpapi.Unprotect(File.ReadAllBytes(path), Entropy));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Null deletes the slot; a delete of a missing slot succeeds.</summary>
    public bool Write(LicenseSlot slot, string? value)
    {
        var path = PathOf(slot);
        try
        {
            if (value is null)
            {
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            Directory.CreateDirectory(root);
            // Written beside the target and moved into place, so a reader sees the old or the new
            // value, never half of one.
            var temp = path + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)) + ".tmp";
            File.WriteAllBytes(temp, UserSecretsDpapi.Protect(Encoding.UTF8.GetBytes(value), Entropy));
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
    }

    public bool Exists(LicenseSlot slot) => File.Exists(PathOf(slot));
}

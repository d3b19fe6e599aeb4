/*
 * Keeps named string slots as values under one registry subkey, by default under the current user.
 * Read turns a missing key, a missing or non-string value, or an IO, access or security exception
 * into null, and Write reports those exceptions as false.
 */
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Veltaro.Host.Licensing;

/// <summary>
/// ADR-008 Unit A: HKCU reference for the field DPAPI store. Values are protected with HKCU's discretionary ACLs.
/// </summary>
public sealed class RegistryLicenseStore : ILicenseSlotStore
{
    public const string DefaultSubKey = @"Software\Veltaro\License";

    private readonly RegistryKey root;
    private readonly string subKey;

    /// <summary>
    /// A null root falls back to Registry.CurrentUser, and a null subKey falls back to
    /// DefaultSubKey.
    /// </summary>
    public RegistryLicenseStore(RegistryKey root = null, string subKey = null)
    {
        this.root = root ?? Registry.CurrentUser;
        this.subKey = subKey ?? DefaultSubKey;
    }

    public string Read(string slot)
    {
        try
        {
            using var key = root.OpenSubKey(subKey);
            return key?.GetValue(slot) as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return null;
        }
    }

    public bool Write(string slot, string value)
    {
        try
        {
            // A null value deletes the slot instead of storing it, and returns true even when the
            // key or value was already absent.
            if (value is null)
            {
                // The explicit, auditable migration step is the only delete path (ADR-008).
                using var existing = root.OpenSubKey(subKey, writable: true);
                if (existing is not null && existing.GetValueNames().Contains(slot)) existing.DeleteValue(slot);
                return true;
            }
            // CreateSubKey opens the key or creates it, so the first write also builds the subkey
            // path.
            using var key = root.CreateSubKey(subKey, writable: true);
            key.SetValue(slot, value, RegistryValueKind.String);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }
}

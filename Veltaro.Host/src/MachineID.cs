using System.Security.Cryptography;
using System.Text;

namespace Veltaro.Host;

/// <summary>
/// The stable machine id shared by hook session ids (agent:machineId:chatId)
/// and enterprise exports: MachineGuid fingerprinted with the app salt. Only a
/// derived id ever leaves the host.
/// </summary>
public static class MachineID
{
    private static readonly byte[] AppSalt =
    [
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    ];

    public static string Id(string machineGuid)
    {
        // The GUID is upper-cased so that differently cased readings of the same GUID produce the
        // same id.
        var mac = HMACSHA256.HashData(
            AppSalt,
            Encoding.UTF8.GetBytes(machineGuid.ToUpperInvariant()));
        // The first 16 bytes of the HMAC are encoded as URL-safe base64 without padding, which
        // always gives 22 characters.
        return Convert
            .ToBase64String(mac.AsSpan(0, 16).ToArray())
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    /// <summary>
    /// An id already in the derived shape (22 URL-safe characters) is kept; anything else is
    /// fingerprinted with <see cref="Id"/>, so only a derived id ever leaves the host.
    /// </summary>
    public static string Normalise(string value) =>
        value.Length == 22 && value.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_') ? value : Id(value);

    /// <summary>
    /// Veltaro's fallback when the hardware MachineGuid is unavailable (registry
    /// access denied by policy or security tooling): a random per-user id
    /// persisted in the hook state directory, so session ids stay stable
    /// across restarts instead of every launch minting a fresh machine id.
    /// </summary>
    public static string Resolve(
        Func<string?>? readMachineGuid = null,
        string? stateDirectory = null) =>
        ResolveSource(readMachineGuid, stateDirectory).Id;

    /// <summary>
    /// Same resolution, additionally reported as "hw" (MachineGuid, the stable
    /// anchor across OS reinstall and profile changes) or "local" (the
    /// persisted per-user fallback). Visibility for operators with broken
    /// registry access: a "local" host's sessions rotate on reinstall even
    /// though the machine is the same.
    /// </summary>
    public static (string Id, string Source) ResolveSource(
        Func<string?>? readMachineGuid = null,
        string? stateDirectory = null)
    {
        // A reader that returns null falls back to the registry. A null or empty result from
        // either source switches to the local fallback.
        var machineGuid = readMachineGuid?.Invoke() ?? ReadMachineGuid();
        return string.IsNullOrEmpty(machineGuid)
            ? (Id(LocalFallback(stateDirectory)), "local")
            : (Id(machineGuid), "hw");
    }

    private static string LocalFallback(string? stateDirectory)
    {
        var stateFile = Path.Combine(
            stateDirectory ?? HookProtocol.StateDirectory,
            "local-machine-id.txt");
        var guid = "";
        try
        {
            // A state file that is a reparse point is not followed; a new id is minted instead.
            if (File.Exists(stateFile)
                && (File.GetAttributes(stateFile) & FileAttributes.ReparsePoint) == 0)
            {
                guid = File.ReadAllText(stateFile).Trim();
            }
        }
        catch (IOException)
        {
        }

        // A missing, empty or unreadable file is replaced with a fresh GUID, which is persisted
        // for later launches.
        if (guid.Length == 0)
        {
            guid = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(stateFile)!);
            File.WriteAllText(stateFile, guid);
        }
        return guid;
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view is used so that a 32-bit process reads the same value.
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A denied or failed registry read yields null, which leads to the local fallback.
            return null;
        }
    }
}

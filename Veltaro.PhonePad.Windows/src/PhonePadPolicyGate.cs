namespace Veltaro.PhonePad.Windows;

/// <summary>
/// The managed PhonePad policy, read from
/// <c>SOFTWARE\Policies\Veltaro\Enterprise\PhonePairingEnabled</c> (REG_DWORD: 0 = disallow,
/// 1 = allow; any other value — including absent — is unset). The machine value is read first,
/// then the user value, and it outranks the per-user toggle the host persists to
/// <c>state.json</c> (<c>phonepad.enabled</c>).
/// </summary>
public interface IPhonePadPolicyReader
{
    /// <summary>
    /// The policy value, or <c>null</c> when unset. Re-read on demand: a device-management change
    /// takes effect without the user relaunching.
    /// </summary>
    bool? PhonePairingEnabled();
}

/// <summary>Reads the registry policy (HKLM outranks HKCU).</summary>
public sealed partial class RegistryPhonePadPolicyReader : IPhonePadPolicyReader
{
    /// <summary>The one registry subkey the managed-policy contract uses.</summary>
    public const string RegistryPath = @"SOFTWARE\Policies\Veltaro\Enterprise";

    /// <summary>
    /// Factories, not open keys: each policy read opens fresh handles, so a device-management
    /// change is seen without restarting the host.
    /// </summary>
    private readonly Func<Microsoft.Win32.RegistryKey?> machineKey;
    private readonly Func<Microsoft.Win32.RegistryKey?> userKey;

    public RegistryPhonePadPolicyReader() : this(OpenMachineKey, OpenUserKey)
    {
    }

    /// <summary>
    /// Test seam: the keys are injected.
    /// </summary>
    internal RegistryPhonePadPolicyReader(
        Func<Microsoft.Win32.RegistryKey?> machineKey,
        Func<Microsoft.Win32.RegistryKey?> userKey)
    {
        this.machineKey = machineKey;
        this.userKey = userKey;
    }

    /// <summary>
    /// The machine value wins whenever it is 0 or 1; the user value is consulted only when the
    /// machine value is unset.
    /// </summary>
    public bool? PhonePairingEnabled() => ReadPolicy(machineKey, userKey);

    internal static bool? ReadPolicy(
        Func<Microsoft.Win32.RegistryKey?> machineKey,
        Func<Microsoft.Win32.RegistryKey?> userKey)
    {
        // A key that cannot be opened comes back null, so "no access" and "no policy" both read as
        // unset, never as disallow.
        var machine = ReadDword(machineKey());
        if (machine is not null)
        {
            return machine.Value;
        }

        return ReadDword(userKey());
    }

    private static Microsoft.Win32.RegistryKey? OpenMachineKey()
    {
        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process reads the same HKLM policy
            // as a 64-bit one instead of the redirected WOW6432Node copy.
            return Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64).OpenSubKey(RegistryPath);
        }
        catch (System.Security.SecurityException)
        {
            // Lack of permission means "no machine policy", not a failure of the host.
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static Microsoft.Win32.RegistryKey? OpenUserKey()
    {
        try
        {
            // HKCU is opened in the default view; only the machine key pins a registry view.
            return Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath);
        }
        catch (System.Security.SecurityException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }
}

/// <summary>
/// The user-facing composition of the toggle and the managed policy.
/// </summary>
public sealed class PhonePadPolicyGate
{
    /// <summary>
    /// The reader is queried on every access, never cached, so each gate decision sees the current
    /// policy.
    /// </summary>
    private readonly IPhonePadPolicyReader reader;

    public PhonePadPolicyGate(IPhonePadPolicyReader reader)
    {
        this.reader = reader;
    }

    /// <summary>The current policy (re-read on demand).</summary>
    public bool? Policy => reader.PhonePairingEnabled();

    /// <summary>Whether pads should be advertising: the policy decides when set, else the toggle governs.</summary>
    public bool EffectiveEnabled(bool userEnabled) => Policy switch
    {
        true => true,
        false => false,
        null => userEnabled,
    };

    /// <summary>Whether finger events may reach the phone overlay (act-time policy-off gate).</summary>
    public bool InputAllowed => Policy != false;
}

namespace Veltaro.PhonePad.Windows;

public sealed partial class RegistryPhonePadPolicyReader
{
    /// <summary>The REG_DWORD value the policy is read from.</summary>
    private const string ValueName = "PhonePairingEnabled";

    /// <summary>
    /// Reads the policy value from an opened key and disposes the key. Only 0 and 1 count; an
    /// absent key or value, another type or any other number reads as unset.
    /// </summary>
    private static bool? ReadDword(Microsoft.Win32.RegistryKey? key)
    {
        if (key is null) return null;
        using (key)
        {
            return key.GetValue(ValueName) switch
            {
                0 => false,
                1 => true,
                _ => null,
            };
        }
    }
}

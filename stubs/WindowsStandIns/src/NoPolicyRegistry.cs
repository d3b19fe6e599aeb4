// Stand-in for the registry policy reader (RegistryPhonePadPolicyReader): off Windows there is no
// registry, so no managed policy is set.
using Veltaro.PhonePad.Windows;

namespace Veltaro.Stubs.WindowsStandIns;

/// <summary>The phone pad policy is unset, as it is on a Windows machine without the policy key.</summary>
public sealed class NoPolicyRegistry : IPhonePadPolicyReader
{
    public bool? PhonePairingEnabled() => null;
}

namespace Veltaro.PhonePad.Windows;

/// <summary>
/// Source of initial network-surface data. The PLATFORM defines which addresses belong to a
/// ready-to-use interface (operational — connected/station mode), so the source, not the inner
/// logic, does that filtering; tests feed synthetic data.
/// </summary>
public interface IInterfaceAddressSource
{
    /// <summary>
    /// Each call returns a fresh snapshot; only operational interfaces are expected to be included.
    /// </summary>
    IReadOnlyList<InterfaceAddresses> Interfaces();
}

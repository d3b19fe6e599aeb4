// Stand-in for the Network List Manager (a Windows COM object, NlmNetworkCategorySource): off Windows
// there is none, so no adapter is reported and no category ever changes.
using Veltaro.PhonePad.Windows;

namespace Veltaro.Stubs.WindowsStandIns;

/// <summary>Reports no adapters, so the phone pad finds no private network to offer on.</summary>
public sealed class NoNetworkList : INetworkCategorySource
{
    public IReadOnlyList<AdapterNetworkCategory> Categories() => [];

    public event Action? Changed { add { } remove { } }

    public void Dispose() { }
}

using Veltaro.Host;

namespace Veltaro.App;

/// <summary>The keypad's and the Agents page's requests to toggle the overlay.</summary>
public sealed class HostOverlayRequests : IOverlayRequests
{
    private readonly HostService host;

    public HostOverlayRequests(HostService host) => this.host = host;

    public event Action ToggleOverlay
    {
        add => host.Keypad.OverlayToggleRequested += value;
        remove => host.Keypad.OverlayToggleRequested -= value;
    }
}

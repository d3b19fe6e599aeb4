using Veltaro.Host;

namespace Veltaro.App;

/// <summary>Presses and paging from the popover, handed to the keypad controller as if they
/// came from the keys.</summary>
public sealed class HostPadInput : IPadInput
{
    private readonly HostService host;

    public HostPadInput(HostService host) => this.host = host;

    public bool BeginPress(int key) => host.Keypad.BeginPopoverPress(key);

    public void EndPress(int key) => host.Keypad.EndPopoverPress(key);

    public void CancelPress(int key) => host.Keypad.CancelPopoverPress(key);

    public void Page(int delta) => host.Keypad.Page(delta);
}

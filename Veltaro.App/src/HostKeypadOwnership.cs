using Veltaro.Host;

namespace Veltaro.App;

/// <summary>Who holds the keypad, read from and set on the keypad controller.</summary>
public sealed class HostKeypadOwnership : IKeypadOwnership
{
    private readonly HostService host;

    public HostKeypadOwnership(HostService host) => this.host = host;

    public event Action Changed
    {
        add => host.Keypad.Changed += value;
        remove => host.Keypad.Changed -= value;
    }

    /// <summary>The host's KeypadLink and the App's KeypadLinkState name the same states.</summary>
    public KeypadLinkState Link => host.Keypad.Link switch
    {
        KeypadLink.Seizing => KeypadLinkState.Seizing,
        KeypadLink.InControl => KeypadLinkState.InControl,
        KeypadLink.Released => KeypadLinkState.Released,
        KeypadLink.Failed => KeypadLinkState.Failed,
        _ => KeypadLinkState.NotConnected,
    };

    public bool Wish => host.Keypad.WantsTakeover;

    /// <summary>Every request through here is the user's own, so it is never automatic.</summary>
    public void SetTakeover(bool on) => host.Keypad.SetTakeover(on);

    public void Toggle() => host.Keypad.ToggleTakeover();
}

// Stand-in for the USB keypad (no HID device on this machine): what the host's start needs to use
// StandInKeypadTransport in place of the HID interfaces.
using Veltaro.Device;

namespace Veltaro.Stubs.KeypadStandIn;

/// <summary>
/// The two seams DeviceSession takes, pointed at a stand-in keypad in a folder: the enumerated
/// path (always present) and an open that wraps a new stand-in transport in a Keypad.
/// </summary>
public sealed record StandInKeypad(Func<IReadOnlyList<string>> Enumerate, Func<IDisplayTransport> Open)
{
    /// <summary>The setting naming the stand-in's folder; absent means the real HID path.</summary>
    public const string Setting = "VELTARO_KEYPAD_STANDIN";

    /// <summary>The stand-in named by <see cref="Setting"/>, or null when it is not set.</summary>
    public static StandInKeypad? FromEnvironment() =>
        Environment.GetEnvironmentVariable(Setting) is { Length: > 0 } folder ? In(folder) : null;

    public static StandInKeypad In(string folder)
    {
        // The path must stay equal across ticks, since DeviceSession drops a device whose path is gone.
        var path = "standin:" + System.IO.Path.GetFullPath(folder);
        return new(() => [path], () => new Keypad(new StandInKeypadTransport(folder), path: path));
    }
}

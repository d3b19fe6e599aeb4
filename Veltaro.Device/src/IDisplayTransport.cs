using Veltaro.Sessions;

namespace Veltaro.Device;

/// <summary>Byte-oriented display transport chosen from the interface discovered at the configured path.</summary>
public interface IDisplayTransport : IAsyncDisposable
{
    string Path { get; }
    Exception? Failure { get; }
    event Action<Exception>? Failed;
    event Action<int, bool>? KeyChanged;
    /// <summary>Fired once per page change, after transient-ack rebounds are filtered out.</summary>
    event Action<PageButton, bool>? PageChanged { add { } remove { } }
    /// <summary>Fired for every classified Input packet, after <see cref="KeyChanged"/>/<see cref="PageChanged"/>
    /// but including the full <see cref="KeypadInputEvent"/> detail those don't carry; default no-op until the host needs it.</summary>
    event Action<KeypadInputEvent>? InputReceived { add { } remove { } }
    /// <summary>Fired when the device announced keep-alive expiry. Default no-op.</summary>
    event Action? KeepAliveExpired { add { } remove { } }
    Task StartDisplay(CancellationToken token);
    /// <summary>
    /// Returns the packet count once the device acknowledges the commit; a busy device throws
    /// KeypadBusyException.
    /// </summary>
    Task<int> Tile(int key, byte[] jpeg, CancellationToken token, bool hold = false);
    /// <summary>Sets the device's output brightness. Default no-op so a transport without the feature needs no override.</summary>
    Task SetBrightness(double level, CancellationToken token) => Task.CompletedTask;
}

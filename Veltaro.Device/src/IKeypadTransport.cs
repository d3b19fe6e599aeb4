namespace Veltaro.Device;

/// <summary>
/// The byte stream of one keypad HID interface: whole input reports are read, whole output reports
/// written. HidStreamTransport carries it over a HidSharp stream; a stand-in keypad can take its place.
/// </summary>
public interface IKeypadTransport
{
    bool IsOpen { get; }
    /// <summary>Reads one input report; 0 means the stream ended.</summary>
    Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token);
    Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token);
    void Close();
}

namespace Veltaro.Device;

/// <summary>
/// Claims the keypad for this process alone. DeviceSession disposes an arbiter that is IDisposable
/// and calls Leave on one that is not.
/// </summary>
public interface IKeypadArbiter
{
    /// <summary>Returns true when the claim is held after the call; false at once when contended.</summary>
    bool TryEnter();
    void Leave();
}

namespace Veltaro.Device;

/// <summary>Locks and unlocks the Logi Options+ keypad profile around a takeover.</summary>
public interface ILogiOptionsCoexistence
{
    /// <summary>Locks Logi out of the keypad; false when that could not be done.</summary>
    bool TryAcquireKeypad(Action<string>? log = null);
    /// <summary>Gives the keypad back to Logi; false when that could not be done.</summary>
    bool TryReleaseKeypad(Action<string>? log = null);
    /// <summary>Undoes a lock left behind by a process that ended without releasing it.</summary>
    void ReleaseIfStaleLock(Action<string>? log = null);
}

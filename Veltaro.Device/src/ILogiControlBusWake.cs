namespace Veltaro.Device;

/// <summary>Nudges Logi Options+ (gotosleep, then wakeup) after the keypad is handed back.</summary>
public interface ILogiControlBusWake
{
    /// <summary>Best-effort; never throws, failures go to the log.</summary>
    void WakeOptionsPlus(Action<string>? log = null);
}

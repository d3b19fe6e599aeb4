namespace Veltaro.Device;

/// <summary>
/// The HID++ feature indices StartDisplay resolved, which InputParser needs to tell the device's
/// notifications apart; null until resolved.
/// </summary>
public readonly record struct InputIndices(byte? KeepAlive, byte? Reprog);

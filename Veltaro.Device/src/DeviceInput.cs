using Veltaro.Sessions;

namespace Veltaro.Device;

/// <summary>What one input report from the keypad says, as sorted by InputParser.</summary>
public abstract record DeviceInput
{
    /// <summary>The LCD keys (0..8) held now.</summary>
    public sealed record LcdKeys(IReadOnlySet<int> Keys) : DeviceInput;
    /// <summary>The page buttons held now.</summary>
    public sealed record PageButtons(IReadOnlySet<PageButton> Buttons) : DeviceInput;
    /// <summary>The device's keep-alive ran out, so it may have left host display mode.</summary>
    public sealed record KeepAliveExpired : DeviceInput;
}

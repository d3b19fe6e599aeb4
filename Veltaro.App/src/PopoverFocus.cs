using Veltaro.Host;

namespace Veltaro.App;

/// <summary>
/// The focus states the popover's tiles light as you move between pointer and keyboard.
/// Every state but the resting one draws a focus rectangle.
/// </summary>
public static class PopoverFocus
{
    /// <summary>True when a tile should draw its focus rectangle (everything but resting).</summary>
    public static bool ShowsRectangle(PopoverFocusState state) => state != PopoverFocusState.Resting;

    /// <summary>The focus state for a popover that has just been shown.</summary>
    public static PopoverFocusState OpenState => PopoverFocusState.Pointer;
}

using Veltaro.Sessions;

namespace Veltaro.Render;

// The pager bar: its scene contract, the animator that drives it, and the driver that feeds
// it. The surface draws a scene and reports its measured geometry back here; nothing in this
// file draws, and nothing here reaches UI grip.

/// <summary>
/// What the pager bar paints: its model plus the densities and active positions that are all
/// motion. The animator owns this type and the pure model owns none of its fields.
/// </summary>
public sealed record PagerBarScene(
    PagerBarModel Model,
    IReadOnlyList<PagerBarScene.Thumbnail> Thumbnails,
    double PreviousActive,
    double NextActive,
    double PairOpacity = 1,
    double PairSlide = 1,
    bool KeypadConnected = false,
    double KeypadPress = 0,
    bool KeypadHover = false,
    bool PhoneEnabled = false,
    bool PhoneConnected = false,
    double PhonePress = 0,
    bool PhoneHover = false,
    bool KeypadReleased = false,
    PagerCheckSetupTone CheckSetupStatus = PagerCheckSetupTone.Ok,
    double CheckSetupPress = 0,
    bool CheckSetupHover = false)
{
    /// <param name="Page">The page this thumbnail belongs to.</param>
    /// <param name="Slot">Its position in slot coordinates; the previous page sits left and the next right.</param>
    /// <param name="Opacity">Its visibility; both sides fade together with the terminal they share.</param>
    /// <param name="Current">How much the bright border belongs to it.</param>
    public readonly record struct Thumbnail(int Page, double Slot, double Opacity, double Current);
}

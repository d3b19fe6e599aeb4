/*
 * Centralises the pager bar palette: packed colour constants grouped into four status families
 * (disabled, plain, connected, released), each with fill, rim, hover, pressed, active-rim and
 * glyph entries, plus opacity fractions.
 */
namespace Veltaro.Render;

public static class PagerBarColors
{
    /// <summary>
    /// Opacity-style fraction; every double in this class lies between 0 and 1.
    /// </summary>
    public const double EdgeFade = 0.45;
    public const uint Capsule = 0x0B0B0A;
    public const uint ArrowFill = 0x1F1A12;
    public const uint ArrowRim = 0x8A6A36;
    public const uint Divider = 0x4A3C26;
    public const uint Ink = 0xF2EAD8;
    public const uint CurrentRing = 0xC9B48A;
    /// <summary>
    /// Same value as Capsule; changing one does not change the other.
    /// </summary>
    public const uint Cell = 0x0B0B0A;
    public const uint StatusDisabledFill = 0x161615;
    public const uint StatusDisabledRim = 0x45433E;
    public const uint StatusDisabledHoverFill = 0x1E1E1C;
    public const uint StatusDisabledPressedFill = 0x10100F;
    public const uint StatusDisabledActiveRim = 0x6B6861;
    public const uint StatusDisabledGlyph = 0x8A867E;
    /// <summary>
    /// Only the disabled family has a slash colour, lighter in every channel than its glyph.
    /// </summary>
    public const uint StatusDisabledSlash = 0xB8B3A8;
    public const uint StatusFill = 0x24150C;
    public const uint StatusRim = 0x9A5530;
    public const uint StatusHoverFill = 0x2E1B0F;
    public const uint StatusPressedFill = 0x1A0F08;
    public const uint StatusActiveRim = 0xE07B3A;
    public const uint StatusGlyph = 0xF0A070;
    public const uint StatusConnectedFill = 0x122019;
    public const uint StatusConnectedRim = 0x3E8C66;
    public const uint StatusConnectedHoverFill = 0x162A20;
    public const uint StatusConnectedPressedFill = 0x0E1914;
    public const uint StatusConnectedActiveRim = 0x6EE7B7;
    /// <summary>
    /// Identical to the connected active rim, so the two render the same colour.
    /// </summary>
    public const uint StatusConnectedGlyph = 0x6EE7B7;
    public const uint StatusReleasedFill = 0x231D0B;
    public const uint StatusReleasedRim = 0xA68222;
    public const uint StatusReleasedHoverFill = 0x2D250E;
    public const uint StatusReleasedPressedFill = 0x191508;
    public const uint StatusReleasedActiveRim = 0xEAB308;
    public const uint StatusReleasedGlyph = 0xF2C94C;
    /// <summary>
    /// Only the released family carries a separate hover glyph colour.
    /// </summary>
    public const uint StatusReleasedHoverGlyph = 0xFDE047;
    public const double StatusCutOffOpacity = 0.55;
    public const double StatusPhoneInnerWaveDisabledOpacity = 0.38;
    public const double StatusPhoneOuterWaveDisabledOpacity = 0.24;
    /// <summary>
    /// Equals the inner-wave disabled opacity, 0.38.
    /// </summary>
    public const double StatusPhoneOuterWaveOffOpacity = 0.38;
    public const double StatusPhoneOuterWaveOnOpacity = 0.75;
    public const double StatusDividerOpacity = 0.16;
}

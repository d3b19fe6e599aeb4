using System;

namespace Veltaro.Render;

/// <summary>
/// Geometry of the on-screen pager, derived from its height.
/// </summary>
/// <remarks>
/// Sizes are given at the 48 pt design height and scale with <see cref="Height"/>.
/// <see cref="BottomCorners"/> picks the radius of the bar's bottom corners.
/// </remarks>
public sealed record PagerBarMetrics(double Height, PagerBarMetrics.Corners BottomCorners)
{
    public const double DesignHeight = 48.0;

    public const double DefaultHeight = 40.0;

    public const double MinimumHeight = 28.0;

    public const double MaximumHeight = 48.0;

    public const double MockupBottomRadius = 24.0;

    /// <summary>Constant content band for one pager row.</summary>
    public const double RowHeight = 32.0;

    /// <summary>
    /// Rounded-rectangle radius of the tile, also used for the pager's top corners.
    /// </summary>
    public const double TileRadius = 9.0;

    /// <summary>Bottom corner radius of the standard bar.</summary>
    public const double FrameRadius = 13.0;

    /// <summary>
    /// Opacity of the restrained edge chevrons at either end of the grid while a movement preview is active.
    /// </summary>
    public const double EdgeChevronOpacity = 0.3;

    /// <summary>
    /// VoiceOver label for the phone status control when the pad is enabled and a device is connected.
    /// </summary>
    public const string PhoneConnectedLabel = "Phone connected, open phone settings";

    /// <summary>
    /// Resting label matches the disconnected wording until the state is known.
    /// </summary>
    public const string KeypadStatusLabel = KeypadDisconnectedLabel;

    /// <summary>Slight shrink while the status group is held, so the pair reads as pressable before it posts a click.</summary>
    public const double StatusPressedScale = 0.94;

    /// <summary>The standard 40 pt bar with frame corners.</summary>
    public static readonly PagerBarMetrics Standard = new(40.0, Corners.Frame);

    /// <summary>Ratio of the bar's height to the design height.</summary>
    public double Scale => Height / DesignHeight;

    /// <summary>Height above the row band.</summary>
    public double Growth => Height - RowHeight;

    /// <summary>
    /// Radius of the pager's top corners: the tile radius at every height.
    /// </summary>
    public double TopRadius => TileRadius;

    /// <summary>The radius of the pager's rounded bottom corners; see <see cref="BottomCorners"/>.</summary>
    public double BottomRadius => BottomCorners == Corners.Mockup ? MockupBottomRadius : FrameRadius;

    /// <summary>6 pt at the design height.</summary>
    public double Padding => 6.0 * Scale;

    /// <summary>6 pt at the design height.</summary>
    public double Spacing => 6.0 * Scale;

    /// <summary>
    /// A stroke of <paramref name="width"/> at the design height, scaled with the bar but never thinner
    /// than one pixel.
    /// </summary>
    private double Hairline(double width) => Math.Max(1.0, width * Scale);

    /// <summary>max(0, min(ButtonSide / 2, Radius - Padding)).</summary>
    public double OuterTopRadius => Math.Max(0.0, Math.Min(ButtonSide / 2.0, TopRadius - Padding));

    /// <summary>
    /// Clamped to be no larger than half a button side and never negative; a bottom radius of 13 at
    /// 40 pt gives 13 - 5 = 8, and half the 30 pt button is 15, so the result is 8.
    /// </summary>
    public double OuterBottomRadius => Math.Max(0.0, Math.Min(ButtonSide / 2.0, BottomRadius - Padding));

    /// <summary>8 pt at the design height.</summary>
    public double InnerRadius => 8.0 * Scale;

    /// <summary>Single button side: 36 pt at the design height.</summary>
    public double ButtonSide => 36.0 * Scale;

    /// <summary>The seam's width in logical points.</summary>
    public double DividerWidth => 1.0;

    /// <summary>The seam's inset, in logical points.</summary>
    public double DividerInset => 1.0;

    /// <summary>The two-button pair's width: two buttons and the seam.</summary>
    public double PairWidth => 2 * ButtonSide + DividerWidth;

    /// <summary>
    /// The two-button pair's boundary outline.
    /// </summary>
    /// <remarks>
    /// Outer corners keep <see cref="OuterTopRadius"/> and <see cref="OuterBottomRadius"/>; the other two
    /// corners use <see cref="InnerRadius"/>.
    /// </remarks>
    public PagerOutline PairOutline(double x = 0, double y = 0) =>
        PagerOutline.Circular(
            x, y, PairWidth, ButtonSide,
            OuterTopRadius, InnerRadius,
            InnerRadius, OuterBottomRadius);

    /// <summary>
    /// The outline of one half of the two-button pair (<paramref name="next"/> picks which): the previous
    /// half keeps the outer radii, the next half the inner ones.
    /// </summary>
    public PagerOutline HalfOutline(bool next) =>
        next
            ? PagerOutline.Circular(0, 0, ButtonSide, ButtonSide, 0, InnerRadius, InnerRadius, 0)
            : PagerOutline.Circular(0, 0, ButtonSide, ButtonSide, OuterTopRadius, 0, 0, OuterBottomRadius);

    /// <summary>The outline ring's stroke width — one logical pixel, the system hairline.</summary>
    public double RimWidth => Hairline(1.0);

    /// <summary>How far the pair shifts while the grid is showing.</summary>
    public double PairHiddenShift => -12.0 * Scale;

    /// <summary>Chevron tray side: 18 pt at the design height (half the button side).</summary>
    public double ChevronSide => 18.0 * Scale;

    /// <summary>Chevron stroke width: a 1.65 pt line at the design height, at least one pixel.</summary>
    public double ChevronLineWidth => Hairline(1.65);

    /// <summary>Ring tray side: the button side.</summary>
    public double RingSide => ButtonSide;

    /// <summary>Ring stroke width: 1.5 pt exactly.</summary>
    public double RingLineWidth => 1.5;

    /// <summary>The ring button's outline.</summary>
    /// <returns>Ring tray shape with inner and outer radii on opposite corners.</returns>
    public PagerOutline RingOutline(double x = 0, double y = 0) =>
    PagerOutline.Circular(
        x, y, RingSide, RingSide,
        InnerRadius, OuterTopRadius,
        OuterBottomRadius, InnerRadius);

    // Pip diameter and pitch, scaled with the bar.
    public double DotDiameter => 8.0 / 3.0 * Scale;

    /// <summary>
    /// Dots sit 14/3 pt apart from centre to centre at the design height, which leaves a 2 pt gap
    /// between the 8/3 pt dots.
    /// </summary>
    public double DotPitch => 14.0 / 3.0 * Scale;

    /// <summary>Translation of the chevron tray that puts the chevron's ink centroid on its half's centroid.</summary>
    /// <param name="next">Next or previous</param>
    /// <returns>The offset within <see cref="HalfOutline"/>.</returns>
    public (double X, double Y) ChevronOffset(bool next)
    {
        // Glyph art is drawn on a 24 unit canvas, so this ratio maps canvas units to points; the
        // stroke width is divided by it so the centroid is measured at canvas scale.
        var scale = ChevronSide / MockupBottomRadius;
        var ink = PagerChevron.InkCentroid(next, ChevronLineWidth / scale);
        var center = CentroidOffset(HalfOutline(next), ButtonSide);
        // Moves the ink centroid from the canvas centre (12, 12) onto the half's centroid; for
        // example, ink at (13, 12) with scale 0.625 shifts X left by 0.625 pt from the half's
        // centroid.
        return (
            center.X - (ink.X - MockupBottomRadius / 2) * scale,
            center.Y - (ink.Y - MockupBottomRadius / 2) * scale);
    }

    /// <summary>The ring's centroid offset from its center.</summary>
    public (double X, double Y) DotsOffset => CentroidOffset(RingOutline(0, 0), RingSide);

    /// <summary>
    /// Returns the centroid offset of a shape.
    /// </summary>
    /// <param name="shape">The shape to calculate.</param>
    /// <param name="side">The side of the square the shape fills.</param>
    /// <returns>The offset of the shape's centroid from the square's center.</returns>
    public static (double X, double Y) CentroidOffset(PagerOutline shape, double side)
    {
        // Samples the outline at 240 points to approximate its centroid.
        var centroid = PagerOutline.Centroid(shape, 240);
        return (centroid.X - side / 2, centroid.Y - side / 2);
    }

    /// <summary>Cell sizes at the 48 pt design bar.</summary>
    public double CellWidth => 15.0 * Scale;

    /// <summary>
    /// Cell height is 9 pt and gap is 2 pt at the design height.
    /// </summary>
    public double CellHeight => 9.0 * Scale;

    public double CellGap => 2.0 * Scale;

    /// <summary>Mini-window radius: 3 pt.</summary>
    public double CellRadius => 3.0 * Scale;

    /// <summary>Thumbnail inset around its cells: 3 pt.</summary>
    public double ThumbnailPadding => 3.0 * Scale;

    /// <summary>Thumbnail radius: 6 pt.</summary>
    public double ThumbnailRadius => 6.0 * Scale;

    /// <summary>Thumbnail margins: 6 pt.</summary>
    public double ThumbnailMargin => 6.0 * Scale;

    /// <summary>Current-cell ring: a full logical pixel of light, hairline-floored like every stroke.</summary>
    public double CurrentRingWidth => Hairline(1.0);

    /// <summary>Decoration box: three thumbnail cells and two inter-cell gaps, padded on both sides.</summary>
    public double ThumbnailWidth => 3.0 * CellWidth + 2.0 * CellGap + 2.0 * ThumbnailPadding;

    /// <summary>
    /// Three cell rows and two gaps, padded above and below; at 48 pt: 27 + 4 + 6 = 37 pt.
    /// </summary>
    public double ThumbnailHeight => 3.0 * CellHeight + 2.0 * CellGap + 2.0 * ThumbnailPadding;

    /// <summary>Tile grid's pitch. Slot includes margins.</summary>
    public double ThumbnailSlot => ThumbnailWidth + 2.0 * ThumbnailMargin;

    /// <summary>9.2 pt at the default height.</summary>
    public double OrbDiameter => 9.2 * Height / DefaultHeight;

    /// <summary>The keypad status segment's accessible name, spoken in both states rather than only when it can act.</summary>
    public static string KeypadLabel(bool connected, bool released = false)
        => connected ? released ? KeypadReleasedLabel : KeypadConnectedLabel : KeypadDisconnectedLabel;

    /// <summary>The phone status segment's accessible name, spoken in all three states and pointing at the phone setting.</summary>
    public static string PhoneLabel(bool enabled, bool connected)
        => !connected ? enabled ? PhoneDisconnectedLabel : PhoneDisabledLabel : PhoneConnectedLabel;

    /// <summary>The check-setup status segment's accessible name for its tone.</summary>
    public static string CheckSetupLabel(PagerCheckSetupTone tone) => tone switch
    {
        PagerCheckSetupTone.Ok => CheckSetupOKLabel,
        PagerCheckSetupTone.Warning => CheckSetupWarningLabel,
        PagerCheckSetupTone.Problem => CheckSetupProblemLabel,
        _ => CheckSetupOKLabel,
    };

    /// <summary>Three button sides and two seams.</summary>
    public double StatusGroupWidth => 3 * ButtonSide + 2 * DividerWidth;

    /// <summary>
    /// The status group's outline: keypad, phone and check-setup segments side by side.
    /// </summary>
    /// <returns>Status group shape of three button sides and two seams.</returns>
    public PagerOutline StatusGroupOutline(double x = 0, double y = 0) =>
        PagerOutline.Circular(
            x, y, StatusGroupWidth, ButtonSide,
            InnerRadius, InnerRadius,
            InnerRadius, InnerRadius);

    /// <summary>
    /// The outline of one status segment: the keypad and check-setup segments round their outer corners,
    /// the phone segment in the middle has none.
    /// </summary>
    /// <returns>The segment's shape at the given position.</returns>
    public PagerOutline StatusSegmentOutline(PagerStatusSegment segment, double x = 0, double y = 0) =>
        segment switch
        {
            PagerStatusSegment.Keypad => PagerOutline.Circular(
                                        x, y, ButtonSide, ButtonSide,
                                        InnerRadius, 0,
                                        0, InnerRadius),
            PagerStatusSegment.Phone => PagerOutline.Circular(
                                        x, y, ButtonSide, ButtonSide,
                                        0, 0,
                                        0, 0),
            PagerStatusSegment.CheckSetup => PagerOutline.Circular(
                                        x, y, ButtonSide, ButtonSide,
                                        0, InnerRadius,
                                        InnerRadius, 0),
            _ => throw new ArgumentOutOfRangeException(nameof(segment)),
        };

    /// <summary>
    /// Status glyph box side in logical points: 17 pt at the default height, scaled with the bar.
    /// </summary>
    public double StatusGlyphSide => 17.0 * Height / DefaultHeight;

    /// <summary>
    /// Status glyph stroke width: a 1.6 unit line on the 24 unit glyph canvas, scaled to the glyph box.
    /// </summary>
    public double StatusGlyphLineWidth => 1.6 * StatusGlyphSide / MockupBottomRadius;

    /// <summary>The glyph tray's translation putting the glyph's ink centroid at the segment's centroid.</summary>
    public (double X, double Y) StatusGlyphOffset(PagerStatusSegment segment, bool connected, bool phoneEnabled = false, PagerCheckSetupTone checkSetup = PagerCheckSetupTone.Ok)
    {
        // Same canvas to point mapping as ChevronOffset, applied to the status glyph box.
        var scale = StatusGlyphSide / MockupBottomRadius;
        var ink = segment switch
        {
            PagerStatusSegment.Keypad => PagerKeypadGlyph.InkCentroid(connected),
            PagerStatusSegment.Phone => PagerPhoneGlyph.InkCentroid(PagerPhoneStateExtensions.Resolve(phoneEnabled, connected)),
            PagerStatusSegment.CheckSetup => PagerCheckSetupGlyph.InkCentroid(checkSetup),
            _ => throw new ArgumentOutOfRangeException(nameof(segment)),
        };
        // The segment's centroid is measured in its own button square, so the rounded outer
        // corners of the keypad and check-setup segments pull their glyphs inward.
        var center = CentroidOffset(StatusSegmentOutline(segment), ButtonSide);
        return (
            center.X - (ink.X - MockupBottomRadius / 2) * scale,
            center.Y - (ink.Y - MockupBottomRadius / 2) * scale);
    }

    /// <summary>
    /// Width of each flanking control cell: the pair group or the ring with the status group, whichever is wider.
    /// Like <see cref="ButtonSide"/>, it tracks the live bar so the centered map pins its edges while the pager grows.
    /// </summary>
    public double SideWidth => Math.Max(PairWidth, RingSide + Spacing + StatusGroupWidth);

    /// <summary>How many thumbnail slots fit between the side cells of a bar this wide; at least one.</summary>
    public int MapCapacity(double width)
    {
        // A side cell, spacing and padding come off each end before the slots are counted.
        var available = width - 2.0 * Padding - 2.0 * Spacing - 2.0 * SideWidth;
        return Math.Max(1, (int)Math.Floor(available / ThumbnailSlot));
    }

    /// <summary>The keypad status segment's accessible name, spoken in both states rather than only when it can act.</summary>
    public const string KeypadDisconnectedLabel = "Keypad not connected, open keypad settings";

    /// <summary>The keypad status segment's accessible name while the configured keypad is connected and released.</summary>
    public const string KeypadReleasedLabel = "Keypad connected and released, open keypad settings";

    /// <summary>The keypad status segment's accessible name while the configured keypad is connected.</summary>
    public const string KeypadConnectedLabel = "Keypad connected, open keypad settings";

    /// <summary>The phone status segment's accessible name while the pad is deliberately off.</summary>
    public const string PhoneDisabledLabel = "Phone pad disabled, open phone settings";

    /// <summary>The phone status segment's accessible name while enabled and listening for a connection.</summary>
    public const string PhoneDisconnectedLabel = "Phone not connected, open phone settings";

    /// <summary>The check-setup status segment's accessible name when every check passes.</summary>
    public const string CheckSetupOKLabel = "Setup OK, open Check setup";

    /// <summary>The check-setup status segment's accessible name when a check needs attention.</summary>
    public const string CheckSetupWarningLabel = "Setup needs a look, open Check setup";

    /// <summary>The check-setup status segment's accessible name when a required check fails.</summary>
    public const string CheckSetupProblemLabel = "Setup problem found, open Check setup";

    /// <summary>
    /// How the pager's bottom corners are shaped.
    /// </summary>
    /// <remarks>
    /// Frame rounds them with <see cref="FrameRadius"/>; Mockup with <see cref="MockupBottomRadius"/>.
    /// </remarks>
    public enum Corners
    {
        /// <summary>
        /// Values are fixed explicitly so a stored or passed integer keeps its meaning if the
        /// members are reordered.
        /// </summary>
        Frame = 0,
        Mockup = 1,
    }
}

/// <summary>
/// Same decision as PhoneLabel: when a device is connected it counts as connected whether or not
/// the pad is enabled.
/// </summary>
public static class PagerPhoneStateExtensions
{
    /// <summary>The phone pad's state from whether it is enabled and whether a device is connected.</summary>
    public static PagerPhoneState Resolve(bool enabled, bool connected)
        => !connected ? enabled ? PagerPhoneState.Disconnected : PagerPhoneState.Disabled : PagerPhoneState.Connected;
}

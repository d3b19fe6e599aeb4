/*
 * Maps the nine key indexes (0–8) of a popover to point-space boxes and backing-pixel sizes for
 * each form factor. PopoverLayout derives column count, tile size, grid size and hub size, and
 * places keys from those values. PopoverGeometry switches on tile style: Mirror uses fixed
 * 106.2-point frames, and every other style defers to the layout. It also supplies window sizes,
 * corner radii, colour tokens and menu glyph metrics.
 */
using System;
using Veltaro.Render;

namespace Veltaro.App;

public readonly record struct Box(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
}

public sealed record PopoverLayout(PopoverFormFactor FormFactor, double BackingScale = 2.0)
{
    /// <summary>
    /// Point spacing between tiles, also reused by PopoverGeometry.Gap.
    /// </summary>
    public const double Gap = 6;

    /// <summary>
    /// An undefined form factor throws here, so GridSize, Frame and Pixels also throw for it.
    /// </summary>
    public int Columns => FormFactor switch
    {
        PopoverFormFactor.Keypad => 3,
        PopoverFormFactor.Portrait => 2,
        PopoverFormFactor.Landscape => 4,
        PopoverFormFactor.List => 1,
        _ => throw new ArgumentOutOfRangeException(nameof(FormFactor)),
    };

    /// <summary>
    /// Keypad and Portrait share the 192 × 104 tile.
    /// </summary>
    public (double Width, double Height) TileSize => FormFactor switch
    {
        PopoverFormFactor.Landscape => (142.5, 128),
        PopoverFormFactor.List => (390, 72),
        _ => (192, 104),
    };

    /// <summary>
    /// Non-keypad grids hold eight tiles: Portrait has 4 rows, Landscape 2 and List 8. Key 8
    /// becomes the hub instead.
    /// </summary>
    int Rows => FormFactor == PopoverFormFactor.Keypad ? 3 : 8 / Columns;
    /// <summary>
    /// Keypad example: 3×192 + 2×6 = 588 wide and 3×104 + 2×6 = 324 high.
    /// </summary>
    public (double Width, double Height) GridSize =>
        (Columns * TileSize.Width + (Columns - 1) * Gap,
         Rows * TileSize.Height + (Rows - 1) * Gap);
    /// <summary>
    /// On the keypad the hub is an ordinary tile. Elsewhere it is a 64-point strip as wide as the
    /// grid.
    /// </summary>
    public (double Width, double Height) HubSize => FormFactor == PopoverFormFactor.Keypad
        ? TileSize : (GridSize.Width, 64);
    /// <summary>
    /// Non-keypad canvases add the hub height plus 6 below the grid.
    /// </summary>
    public (double Width, double Height) FocusCanvas => (
        GridSize.Width,
        GridSize.Height + (FormFactor == PopoverFormFactor.Keypad ? 0 : (int)HubSize.Height + 6));
    public (double Width, double Height) ContentSize => (
        FocusCanvas.Width + 14,
        FocusCanvas.Height + 52);

    /// <summary>
    /// Keys are placed row-major. For example, Portrait key 5 is column 1, row 2, giving X = 198
    /// and Y = 220.
    /// </summary>
    public Box Frame(int key)
    {
        if (key is < 0 or > 8) throw new ArgumentOutOfRangeException(nameof(key));
        // Outside the keypad, key 8 is the hub strip, placed one gap below the grid.
        if (key == 8 && FormFactor != PopoverFormFactor.Keypad)
            return new Box { X = 0, Y = GridSize.Height + Gap,
                Width = HubSize.Width, Height = HubSize.Height };
        var column = key % Columns;
        var row = key / Columns;
        return new Box
        {
            X = column * (TileSize.Width + Gap),
            Y = row * (TileSize.Height + Gap),
            Width = TileSize.Width,
            Height = TileSize.Height,
        };
    }

    /// <summary>
    /// Both sides are scaled by BackingScale and rounded half away from zero. At scale 2, a
    /// Landscape tile of 142.5 × 128 becomes 285 × 256.
    /// </summary>
    public (int Width, int Height) Pixels(int key)
    {
        var frame = Frame(key);
        return (
            (int)Math.Round(frame.Width * BackingScale, MidpointRounding.AwayFromZero),
            (int)Math.Round(frame.Height * BackingScale, MidpointRounding.AwayFromZero));
    }
}

/// The popover geometry constants, including the mirror frames and colour tokens.
public static class PopoverGeometry
{
    /// Side of a mirror key, in points.
    public const double KeySide = 106.2;
    public const double Gap = PopoverLayout.Gap;
    /// <summary>
    /// The 7-point inset is why WindowSize adds 14 (7 on each edge) to each axis.
    /// </summary>
    public const double Inset = 7;
    public const double OuterKeyCornerRadius = 13;
    public const double ArrowHeight = 32;
    public const double MinimumOverlayWidth = 340;

    /// Mirror keypad side (330.6 span = 3×106.2 + 2×6).
    public const double MirrorGridSide = 330.6;
    /// 106.2px × the 2.2227 mirror DPR.
    public const int MirrorKeyPixels = 236;

    /// <summary>
    /// Detail rows use the pager bar height. Cards and all other styles use the 32-point arrow
    /// height.
    /// </summary>
    public static double RowHeight(PopoverTileStyle style, bool card = false) =>
        card || style != PopoverTileStyle.Detail
            ? ArrowHeight
            : PagerBarMetrics.Standard.Height;

    /// Each arrow takes half of the width left beside the mode control, but
    /// never less than the arrow height.
    public static double ArrowWidth(double gridWidth) => Math.Max(ArrowHeight, (gridWidth - 92) / 2);

    /// <summary>
    /// Keypad card example: 324 + 6 + 32 = 362 high, giving a 602 × 376 window after the inset.
    /// </summary>
    public static (double Width, double Height) WindowSize(
        PopoverLayout layout, bool card = false)
    {
        var grid = layout.GridSize;
        var height = grid.Height + Gap + RowHeight(PopoverTileStyle.Detail, card);
        // Non-keypad layouts also stack the hub strip and another gap.
        if (layout.FormFactor != PopoverFormFactor.Keypad) height += layout.HubSize.Height + Gap;
        // Content size plus the 7px frame inset on every edge.
        return (grid.Width + 14, height + 14);
    }

    // — Key corners —

    public static int KeyCount => 9;

    /// Key 0 carries the 13px outer corner; every other key keeps the inner
    /// radius.
    public static double TopLeftRadius(int key, double inner) => key == 0 ? OuterKeyCornerRadius : inner;

    /// Key 2 carries the outer top-right corner.
    public static double TopRightRadius(int key, double inner)
        => key == 2 ? OuterKeyCornerRadius : inner;

    /// In a single-column detail grid key 0 carries the outer top-right corner.
    public static double TopRightRadius(
        int key, double inner, int columns,
        PopoverTileStyle style = PopoverTileStyle.Detail)
    {
        // In a single detail column, key 0 spans the full width, so it takes the outer top-right
        // corner. Every other case keeps the key-2 rule.
        if (style != PopoverTileStyle.Detail || columns != 1) return TopRightRadius(key, inner);
        return key == 0 ? OuterKeyCornerRadius : inner;
    }

    /// <summary>
    /// Every style gets the same radius.
    /// </summary>
    public static double InnerCornerRadius(PopoverTileStyle style) => 9;

    /// Mirror key frames: 106.2px keys on a 112.2px step, 330.6 × 330.6 in
    /// total.
    public static Box MirrorFrame(int key)
    {
        if (key is < 0 or > 8) throw new System.ArgumentOutOfRangeException(nameof(key));
        // The step is 112.2 = 106.2 + 6, so key 4 sits at (112.2, 112.2) and key 8 ends at 330.6.
        return new Box
        {
            X = (key % 3) * 112.2,
            Y = (key / 3) * 112.2,
            Width = KeySide,
            Height = KeySide,
        };
    }

    public static (double Width, double Height) GridSize(
        PopoverLayout layout, PopoverTileStyle style)
    {
        // The mirror grid ignores the layout entirely.
        if (style == PopoverTileStyle.Mirror) return (MirrorGridSide, MirrorGridSide);
        // Detail grids include the hub strip on non-keypad layouts, matching WindowSize.
        var detail = layout.GridSize;
        return (detail.Width, detail.Height
            + (layout.FormFactor == PopoverFormFactor.Keypad ? 0 : layout.HubSize.Height + Gap));
    }

    public static Box Frame(PopoverLayout layout, PopoverTileStyle style, int key)
        => style == PopoverTileStyle.Mirror ? MirrorFrame(key) : layout.Frame(key);

    /// <summary>
    /// Mirror keys have a fixed 236-pixel size whatever the key or BackingScale.
    /// </summary>
    public static (int Width, int Height) Pixels(
        PopoverLayout layout, PopoverTileStyle style, int key)
        => style == PopoverTileStyle.Mirror
            ? (MirrorKeyPixels, MirrorKeyPixels)
            : layout.Pixels(key);

    /// The mirror surface is 344.6 × 382.6 points.
    public static (double Width, double Height) WindowSize(
        PopoverLayout layout, PopoverTileStyle style, bool card = false)
        => style == PopoverTileStyle.Mirror
            ? (344.6, 382.6)
            : WindowSize(layout, card);

    // — Colour tokens —

    public static ChromeColor KeyGround(PopoverTileStyle style) =>
        style == PopoverTileStyle.Detail
            ? new ChromeColor(255, 12, 10, 9) // #0c0a09
            : new ChromeColor(255, 0, 0, 0);  // #000

    /// <summary>
    /// The detail arrow fill equals its key ground. Other styles use a slightly lighter tone.
    /// </summary>
    public static ChromeColor ArrowFill(PopoverTileStyle style) =>
        style == PopoverTileStyle.Detail
            ? new ChromeColor(255, 12, 10, 9)   // #0c0a09
            : new ChromeColor(255, 25, 23, 21); // #191715

    /// <summary>
    /// 217/255 is about 0.851, close to the 0.80 used by other styles.
    /// </summary>
    public static double ArrowGlyphOpacity(PopoverTileStyle style) =>
        style == PopoverTileStyle.Detail ? 217.0 / 255.0 : 0.80;

    /// Mirror's window backdrop: rgba(23,19,15,.30) → rgba(16,13,11,.30) over
    /// the desktop. Null for detail, which stays transparent.
    public static (ChromeColor Start, ChromeColor End, double Alpha)? BackdropTint(
        PopoverTileStyle style)
        => style == PopoverTileStyle.Mirror
            ? (new ChromeColor(255, 23, 19, 15),
               new ChromeColor(255, 16, 13, 11), 0.30)
            : null;

    /// <summary>
    /// Detail draws a larger circle with a faint fill. Other styles draw a smaller, unfilled circle
    /// with denser dots.
    /// </summary>
    public static MenuGlyph Menu(PopoverTileStyle style) =>
        style == PopoverTileStyle.Detail
            ? new MenuGlyph(
                  Diameter: 22,
                  Stroke: 1,
                  StrokeAlpha: 140.0 / 255.0,
                  FillAlpha: 15.0 / 255.0,
                  DotRadius: 1.15,
                  DotStep: 4.5,
                  DotAlpha: 217.0 / 255.0,
                  CenterX: 16,
                  CenterY: 16)
            : new MenuGlyph(
                  Diameter: 13.25,
                  Stroke: 1.1,
                  StrokeAlpha: 0.85,
                  FillAlpha: 0,
                  DotRadius: 1,
                  DotStep: 3,
                  DotAlpha: 0.85,
                  CenterX: 21.9,
                  CenterY: 16);

    /// Chevron entry and apex offsets and stroke width for the standard size.
    public static readonly (double Entry, double Apex, double Stroke) Chevron
        = (5.25, 10.25, 1.4);
}

/// The menu affordance glyph: a stroked circle with dots.
public sealed record MenuGlyph(
    double Diameter,
    double Stroke,
    double StrokeAlpha,
    double FillAlpha,
    double DotRadius,
    double DotStep,
    double DotAlpha,
    // Circle center inside the row, in points.
    double CenterX,
    double CenterY);

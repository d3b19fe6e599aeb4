namespace Veltaro.App;

using System;
using System.Collections.Generic;
using System.Linq;
using Veltaro.PhonePad;
using Veltaro.Render;
using Veltaro.Sessions;

/// Backing canvas and geometry on the popover's backing scale.
public static class PopoverFocusCanvas
{
    /// (width, height, slotGap, focusedRect) for the popover layout.
    public static (int Width, int Height, int Gap, Box FocusedRect) Canvas(PopoverLayout layout)
    {
        // Keypad at scale 2 gives 384 × 208 keys. The gap is 384/32 = 12 by integer division,
        // floored at 1 so tiny keys still separate.
        var (keyW, keyH) = layout.Pixels(0);
        var gap = Math.Max(1, keyW / 32);
        // Canvas is always 3 × 3, e.g. 1176 × 648. The focused slot is the bottom-right one at
        // (792, 440).
        var width = 3 * keyW + 2 * gap;
        var height = 3 * keyH + 2 * gap;
        var focusedRect = new Box(2 * (keyW + gap), 2 * (keyH + gap), keyW, keyH);
        return (width, height, gap, focusedRect);
    }

    public static (double Width, double Height) Points(PopoverLayout layout)
    {
        var (width, height, _, _) = Canvas(layout);
        // Converts back to points, e.g. 1176/2 × 648/2 = 588 × 324, which matches the keypad grid.
        return (width / layout.BackingScale, height / layout.BackingScale);
    }
}

/// The popover's built-in focus panel, drawn in the same backing pixels as the
/// popover's own 3×3 key grid. Shown only for the keypad detail layout.
public static class PopoverFocusPanel
{
    /// The shared pad focus for a plan, or null when focus panels do not apply
    /// (no plan, or not the keypad detail layout).
    public static PadFocus? Focus(PopoverLayout layout, PopoverTileStyle style, PadPlan plan)
    {
        // Focus applies only to keypad detail. A null plan also yields null.
        if (plan is null || style != PopoverTileStyle.Detail
            || layout.FormFactor != PopoverFormFactor.Keypad)
            return null;
        return PadFocusFactory.Of(plan);
    }

    /// Focus geometry sized to the backing canvas.
    public static PadFocusGeometry Geometry(PopoverLayout layout, PadFocus focus)
    {
        // The final true is passed as given; its meaning lies with PadFocusGeometry.
        var (width, height, _, _) = PopoverFocusCanvas.Canvas(layout);
        return new PadFocusGeometry(focus, width, height, true);
    }

    /// (key, rect) of each drawn region.
    public static List<(int Key, Box Rect)> DrawnRegions(PadFocusGeometry geometry) =>
        geometry.Regions
            .Select(r => (r.Key, new Box(r.X, r.Y, r.Width, r.Height)))
            .ToList();
}

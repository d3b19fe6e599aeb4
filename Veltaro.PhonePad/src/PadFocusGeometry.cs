using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.PhonePad;

/// <summary>
/// A <see cref="PadFocus"/> laid out as <see cref="PadFocusRegion"/> rectangles inside a canvas:
/// the header (key 4), the text (key 5) and one region per button. A key grid (the phone's
/// Rect2×4 layout, or a 3×3 keypad canvas) puts every region on its key's cell; a split card
/// (a canvas with a frame for the actions) stacks header, text and action row in points scaled
/// by <see cref="SplitScale"/>.
/// </summary>
public sealed class PadFocusGeometry
{
    /// <summary>The split card's design gap in points; the given pixel gap over this is the scale.</summary>
    public const double SplitGapPoints = 6;
    /// <summary>The split header band in points: a 44 pt figure with a 4 pt inset above and below.</summary>
    public const double SplitHeaderPoints = 52;

    public int Width { get; }
    public int Height { get; }
    public IReadOnlyList<PadFocusRegion> Regions { get; }
    /// <summary>True for the split card, whose faces are drawn by the split renderers.</summary>
    public bool IsSplit { get; }
    /// <summary>Backing pixels per point of the split card; 1 for key grids.</summary>
    public double SplitScale { get; } = 1;

    /// <summary>
    /// A 3×3 key grid filling <paramref name="width"/> × <paramref name="height"/>. With
    /// <paramref name="compactSystemChrome"/> the cells keep the keypad's compact dividers (a 32nd
    /// of a cell, at least 1 px, as the popover draws them); without it the cells abut.
    /// </summary>
    public PadFocusGeometry(PadFocus focus, int width, int height, bool compactSystemChrome)
    {
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);
        // The canvas is 3 cells plus 2 dividers; the widest cell whose divider still fits is taken.
        int cell = Math.Max(1, (Width - (compactSystemChrome ? 2 : 0)) / 3);
        while (compactSystemChrome && cell > 1 && 3 * cell + 2 * Math.Max(1, cell / 32) > Width) cell--;
        int gap = compactSystemChrome ? Math.Max(1, cell / 32) : 0;
        int cellHeight = Math.Max(1, (Height - 2 * gap) / 3);
        Regions = GridRegions(focus, key => (key % 3 * (cell + gap), key / 3 * (cellHeight + gap), cell, cellHeight));
    }

    /// <summary>
    /// A split card on a <paramref name="canvasWidth"/> × <paramref name="canvasHeight"/> canvas:
    /// Exit buttons as square back keys at the left of the header band, the header beside them,
    /// the text card below down to the frame, and the other buttons side by side in
    /// <paramref name="frame"/>. <paramref name="inset"/> keeps the card off the canvas sides;
    /// <paramref name="topInset"/> and <paramref name="bottomInset"/> keep it clear of chrome
    /// drawn above the header and below the frame.
    /// </summary>
    public PadFocusGeometry(PadFocus focus, int canvasWidth, int canvasHeight, int gap, int inset,
        PadFocusFrame frame, int topInset, int bottomInset)
    {
        Width = Math.Max(1, canvasWidth);
        Height = Math.Max(1, canvasHeight);
        IsSplit = true;
        SplitScale = gap > 0 ? gap / SplitGapPoints : 1;
        int top = topInset + inset;
        // The header band never takes more than a third of the room above the frame.
        int header = Math.Max(1, Math.Min((int)Math.Round(SplitHeaderPoints * SplitScale), (frame.Y - top) / 3));
        int right = Width - inset;
        var regions = new List<PadFocusRegion>();
        int headerX = inset;
        foreach (var exit in focus.Buttons.Where(b => b.Role == PadFocusRole.Exit))
        {
            regions.Add(new PadFocusRegion(exit.Role, exit.Key, exit.Touch, headerX, top, header, header));
            headerX += header + gap;
        }
        regions.Add(new PadFocusRegion(PadFocusRole.Header, PadFocus.HeaderKey, PadFocusTouch.Tap,
            headerX, top, Math.Max(1, right - headerX), header));
        int textY = top + header + gap;
        regions.Add(new PadFocusRegion(PadFocusRole.Text, PadFocus.TextKey, PadFocusTouch.None,
            inset, textY, Math.Max(1, right - inset), Math.Max(1, frame.Y - gap - textY)));
        // The action row shares the frame's width equally, one gap between neighbours.
        var actions = focus.Buttons.Where(b => b.Role != PadFocusRole.Exit).ToList();
        int rowHeight = Math.Max(1, frame.Height - bottomInset);
        int each = actions.Count == 0 ? 0 : Math.Max(1, (frame.Width - (actions.Count - 1) * gap) / actions.Count);
        for (int i = 0; i < actions.Count; i++)
        {
            regions.Add(new PadFocusRegion(actions[i].Role, actions[i].Key, actions[i].Touch,
                frame.X + i * (each + gap), frame.Y, each, rowHeight));
        }
        Regions = regions;
    }

    private PadFocusGeometry(PadFocus focus, PadTileLayout layout)
    {
        // The Rect2×4 pad: keys 0-7 in rows of RectColumns tiles, the hub (key 8) below them.
        int columns = layout.RectColumns;
        int rows = 8 / columns;
        int gap = layout.RectGap;
        Width = Math.Max(layout.HubWidth, columns * layout.TileWidth + (columns - 1) * gap);
        Height = rows * (layout.TileHeight + gap) + layout.HubHeight;
        Regions = GridRegions(focus, key => key == 8
            ? (0, rows * (layout.TileHeight + gap), layout.HubWidth, layout.HubHeight)
            : (key % columns * (layout.TileWidth + gap), key / columns * (layout.TileHeight + gap),
                layout.TileWidth, layout.TileHeight));
    }

    /// <summary>The focus laid out on a phone's Rect2×4 layout; null for any other layout.</summary>
    public static PadFocusGeometry? TryCreate(PadFocus? focus, PadTileLayout layout)
    {
        return focus == null || layout.Kind != PadTileKind.Rect2x4 ? null : new PadFocusGeometry(focus, layout);
    }

    /// <summary>The Layout record's "focus" field: the canvas size and every region's wire element.</summary>
    public JObj LayoutField()
    {
        var regions = new JArr();
        foreach (var region in Regions)
        {
            regions.Add(region.ToObject());
        }
        return J.O(("width", J.N(Width)), ("height", J.N(Height)), ("regions", regions));
    }

    /// <summary>The size of the key's focus tile, or null when the focus has no region there.</summary>
    public (int W, int H)? Size(int key)
    {
        return Region(key) is { } region ? (region.Width, region.Height) : null;
    }

    public PadFocusRegion? Region(int key)
    {
        foreach (var region in Regions)
        {
            if (region.Key == key) return region;
        }
        return null;
    }

    public PadFocusRegion? Region(PadFocusRole role)
    {
        foreach (var region in Regions)
        {
            if (region.Role == role) return region;
        }
        return null;
    }

    /// <summary>Header and text on their reserved keys, then each button, all on their key's cell.</summary>
    private static List<PadFocusRegion> GridRegions(PadFocus focus, Func<int, (int X, int Y, int W, int H)> cell)
    {
        var regions = new List<PadFocusRegion>();
        void Add(PadFocusRole role, int key, PadFocusTouch touch)
        {
            var (x, y, w, h) = cell(key);
            regions.Add(new PadFocusRegion(role, key, touch, x, y, w, h));
        }
        // The header opens the session when tapped; the text only shows the question.
        Add(PadFocusRole.Header, PadFocus.HeaderKey, PadFocusTouch.Tap);
        Add(PadFocusRole.Text, PadFocus.TextKey, PadFocusTouch.None);
        foreach (var button in focus.Buttons)
        {
            Add(button.Role, button.Key, button.Touch);
        }
        return regions;
    }
}

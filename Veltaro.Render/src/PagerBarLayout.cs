namespace Veltaro.Render;

/// <summary>
/// Client-owned bar geometry: pager pair pinned to the left edge, a
/// status dock pinned to the right. The map fills the span between
/// them (eqx-h6rm).
/// </summary>
public static class PagerBarLayout
{
    /// <summary>
    /// The width parameter is unused for left-pinned rects. It is kept so every layout function
    /// shares one signature.
    /// </summary>
    public static PagerRect Pair(PagerBarMetrics m, double width)
        => new(m.Padding, (m.Height - m.ButtonSide) / 2, m.PairWidth, m.ButtonSide);

    public static PagerRect Previous(PagerBarMetrics m, double width)
        => new(m.Padding, (m.Height - m.ButtonSide) / 2, m.ButtonSide, m.ButtonSide);

    public static PagerRect Next(PagerBarMetrics m, double width)
        => new(m.Padding + m.ButtonSide + m.DividerWidth,
               (m.Height - m.ButtonSide) / 2, m.ButtonSide, m.ButtonSide);

    /// <summary>
    /// The More ring is pinned to the right edge and centred vertically by its own side, which can
    /// differ from ButtonSide.
    /// </summary>
    public static PagerRect More(PagerBarMetrics m, double width)
        => new(width - m.Padding - m.RingSide, (m.Height - m.RingSide) / 2,
               m.RingSide, m.RingSide);

    /// <summary>The whole status group, left of the More ring.</summary>
    public static PagerRect StatusGroup(PagerBarMetrics m, double width)
        => new(width - m.Padding - m.RingSide - m.Spacing -
               m.StatusGroupWidth, (m.Height - m.ButtonSide) / 2,
               m.StatusGroupWidth, m.ButtonSide);

    /// <summary>First cell of the status group: the keypad indicator.</summary>
    public static PagerRect KeypadStatus(PagerBarMetrics m, double width)
        => new(width - m.Padding - m.RingSide - m.Spacing -
               m.StatusGroupWidth, (m.Height - m.ButtonSide) / 2,
               m.ButtonSide, m.ButtonSide);

    /// <summary>Second cell of the status group: the phone indicator.</summary>
    public static PagerRect PhoneStatus(PagerBarMetrics m, double width)
        => new(width - m.Padding - m.RingSide - m.Spacing - m.StatusGroupWidth
               + m.ButtonSide + m.DividerWidth, (m.Height - m.ButtonSide) / 2,
               m.ButtonSide, m.ButtonSide);

    /// <summary>Client check setup status rect — the cell directly left of
    /// the More ring.</summary>
    public static PagerRect CheckSetupStatus(PagerBarMetrics m, double width)
        => new(width - m.Padding - m.RingSide - m.Spacing - m.ButtonSide,
               (m.Height - m.ButtonSide) / 2, m.ButtonSide, m.ButtonSide);

    /// <summary>Between the pair and the dock, full bar height (canvas coords).</summary>
    public static PagerRect Map(PagerBarMetrics m, double width)
    {
        // The map is inset by the same amount on both sides, so it stays centred in the bar no
        // matter what the pair or dock widths are.
        double left = m.Padding + m.SideWidth + m.Spacing;
        double right = width - left;
        // Clamped to zero so a bar narrower than both insets yields an empty map rather than a
        // negative width.
        return new(left, 0, Math.Max(0, right - left), m.Height);
    }

    /// <summary>Window rects centered on the map's center.</summary>
    public static IReadOnlyList<(int Page, PagerRect Rect)> Thumbnails(
        PagerBarModel model, PagerBarMetrics m, double width)
    {
        var (start, end) = model.Window(m.MapCapacity(width));
        var map = Map(m, width);
        // The row of slots is centred on the map. For example, 5 slots of 40 at MidX 300 start at
        // x 200.
        double x = map.MidX - ((end - start) * m.ThumbnailSlot) / 2;
        var rects = new List<(int, PagerRect)>();
        for (int page = start; page < end; page++)
        {
            rects.Add((page, new(x + m.ThumbnailMargin,
                (m.Height - m.ThumbnailHeight) / 2,
                m.ThumbnailWidth, m.ThumbnailHeight)));
            x += m.ThumbnailSlot;
        }
        return rects;
    }
}

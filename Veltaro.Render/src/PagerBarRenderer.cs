using System.Runtime.InteropServices;
using SkiaSharp;
using Veltaro.Sessions;

namespace Veltaro.Render;

/// Renders the pager bar onto a Skia bitmap. The geometry comes from PagerBarMetrics and the contents from
/// PagerBarScene.
public static class PagerBarRenderer
{
    /// An opaque 0xRRGGBB colour with an alpha from 0 to 1.
    private static SKColor Color(uint rgb, double alpha = 1) => new(
        (byte)(rgb >> 16),
        (byte)(rgb >> 8),
        (byte)rgb,
        (byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255));

    /// Render the whole bar; one call is one frame, at `scale` device pixels per unit.
    ///
    /// `cache` keeps the static chrome between frames: when the render is supersampled and no thumbnail is
    /// part-way through a fade, the cached chrome is composited and only the orbs are drawn on top of it.
    public static SKBitmap Render(PagerBarScene scene, PagerBarMetrics m, double width, double scale,
        Func<AgentKind, OrbPalette> palette, double breath = 1, PagerBarChromeCache? cache = null)
    {
        // Rounding away from zero gives a .5 product the same rounding each frame. For example, a
        // width of 100.25 at scale 2 gives 201 pixels.
        int pw = (int)Math.Round(width * scale, MidpointRounding.AwayFromZero);
        int ph = (int)Math.Round(m.Height * scale, MidpointRounding.AwayFromZero);
        // Examples of the factor: scale 1 gives 3, scale 1.5 gives 2, scale 2 gives 2, scale 3
        // gives 1, and scale 0.5 gives 6, clamped to 4.
        int k = Samples(scale);
        // While a thumbnail is part-way through a fade its opacity, which is part of the cache
        // key, changes every frame, so caching would only miss; such frames are drawn in full
        // instead.
        bool chromeOnly = scene.Thumbnails.All(t => t.Opacity <= 0 || t.Opacity >= 1);
        var target = new SKBitmap(new SKImageInfo(pw, ph, SKColorType.Bgra8888, SKAlphaType.Premul));
        // With k 1 there is no supersampling to save, so the cache is used only when k is above 1.
        if (cache is not null && k > 1 && chromeOnly)
        {
            // The cache key is the scene's orb-free projection, so no change to what the chrome draws
            // passes it by.
            var chrome = cache.For(ChromeKey(scene, m, width, scale),
                () =>
                {
                    var b = new SKBitmap(new SKImageInfo(pw, ph, SKColorType.Bgra8888, SKAlphaType.Premul));
                    DrawFine(b, k, scale, canvas => Draw(canvas, scene, m, width, scale, palette, breath, PagerBarLayers.Chrome));
                    return b;
                });
            using var c = new SKCanvas(target);
            c.Clear(SKColors.Transparent);
            c.DrawBitmap(chrome, 0, 0);
            // The orbs are drawn straight onto the target at `scale` alone, not at `scale * k`, so
            // they skip the supersampling that the chrome gets.
            c.Scale((float)scale);
            Draw(c, scene, m, width, scale, palette, breath, PagerBarLayers.Orbs);
            c.Flush();
            return target;
        }
        DrawFine(target, k, scale, canvas => Draw(canvas, scene, m, width, scale, palette, breath));
        return target;
    }

    /// The scene's orb-free projection — everything but the thumbnails' orbs. Every chrome-affecting field is
    /// here, so no change to what the chrome draws can pass the cache.
    private static string ChromeKey(PagerBarScene scene, PagerBarMetrics m, double width, double scale) =>
        FormattableString.Invariant($"{m.Height:R} {m.BottomCorners} {width:R} {scale:R} {scene.Model.Pages.Count} {scene.PreviousActive:R}")
        + FormattableString.Invariant($" {scene.NextActive:R} {scene.PairOpacity:R} {scene.PairSlide:R} {scene.KeypadConnected}")
        + FormattableString.Invariant($" {scene.KeypadReleased} {scene.KeypadPress:R} {scene.KeypadHover} {scene.PhoneEnabled}")
        + FormattableString.Invariant($" {scene.PhoneConnected} {scene.PhonePress:R} {scene.PhoneHover} {scene.CheckSetupStatus}")
        + FormattableString.Invariant($" {scene.CheckSetupPress:R} {scene.CheckSetupHover}")
        + string.Concat(scene.Thumbnails.Select(t =>
            FormattableString.Invariant($" {t.Page}:{t.Slot:R}:{t.Opacity:R}:{t.Current:R}")));

    /// Draws through a k-times-larger surface, then reduces with a k x k box filter: each target pixel is the
    /// rounded mean of its k*k fine pixels. With k 1 this is a direct draw.
    private static void DrawFine(SKBitmap target, int k, double scale, Action<SKCanvas> draw)
    {
        // The fine surface is k times the target in each axis. For example, a 100 x 30 target at k
        // 3 gives 300 x 90.
        using var fine = k == 1 ? null : new SKBitmap(new SKImageInfo(target.Width * k, target.Height * k,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(fine ?? target))
        {
            canvas.Clear(SKColors.Transparent);
            // Multiplying by k makes one unit span `scale * k` fine pixels, so the geometry lands
            // at the same place after the reduction.
            canvas.Scale((float)(scale * k));
            draw(canvas);
            canvas.Flush();
        }
        // With k 1 the drawing went straight to the target and nothing is reduced.
        if (fine is not null) BoxDown(fine, target, k);
    }

    /// The supersampling factor for a scale: enough that a unit spans at least three fine pixels, from 1 to 4.
    public static int Samples(double scale) =>
        scale > 0 ? Math.Clamp((int)Math.Ceiling(3 / scale - 1e-9), 1, 4) : 1;

    private static unsafe void BoxDown(SKBitmap fine, SKBitmap coarse, int k)
    {
        var src = (byte*)fine.GetPixels();
        var dst = (byte*)coarse.GetPixels();
        // `half` makes the integer mean round to nearest. For example, at k 3, kk is 9 and half is
        // 4, so a channel sum of 13 gives (13 + 4) / 9, which is 1.
        int srcRow = fine.RowBytes, dstRow = coarse.RowBytes, kk = k * k, half = kk / 2;
        for (int y = 0; y < coarse.Height; ++y)
        {
            byte* row = dst + y * dstRow;
            for (int x = 0; x < coarse.Width; ++x)
            {
                int b = 0, g = 0, r = 0, a = 0;
                for (int j = 0; j < k; ++j)
                {
                    // Each pixel is 4 bytes in B, G, R, A order. Rows are stepped by RowBytes
                    // rather than by width times 4.
                    var p = src + (y * k + j) * srcRow + x * k * 4;
                    for (int i = 0; i < k; ++i, p += 4)
                    {
                        // The pixels are premultiplied, so averaging every channel, alpha
                        // included, gives the correct coverage blend at the edges.
                        b += *p; g += p[1]; r += p[2]; a += p[3];
                    }
                }
                *row = (byte)((b + half) / kk);
                row[1] = (byte)((g + half) / kk);
                row[2] = (byte)((r + half) / kk);
                row[3] = (byte)((a + half) / kk);
                row += 4;
            }
        }
        // This tells Skia that the pixels were written directly through the pointer.
        coarse.NotifyPixelsChanged();
    }

    /// Each primitive snaps to the physical pixel grid; everything in between stays one continuous affine path.
    public static PagerRect Snapped(double x, double y, double w, double h, double scale)
    {
        // This is a half-up rounding to the device grid. For example, v 1.3 at scale 2 gives
        // floor(3.1) / 2, which is 1.5.
        static double R(double v, double s) => Math.Floor(v * s + .5) / s;
        // A scale of 0 or below keeps the exact geometry.
        if (scale <= 0) return new PagerRect(x, y, w, h);
        double R0 = R(x, scale), R1 = R(y, scale);
        // The width and height come from the snapped far edges, not from snapping w and h, so
        // primitives that share an edge meet with no gap or overlap. For example, x 1.3 and w 1.3
        // at scale 2 give edges at 1.5 and 2.5, so the width is 1.0.
        return new PagerRect(R0, R1, R(x + w, scale) - R0, R(y + h, scale) - R1);
    }

    /// `scale` snaps every primitive's edges to the physical pixel grid; `0` keeps the exact geometry.
    /// `layers` lets a cached render draw the chrome and the orbs separately.
    public static void Draw(SKCanvas canvas, PagerBarScene scene, PagerBarMetrics m, double width,
        double scale, Func<AgentKind, OrbPalette> palette, double breath = 1,
        PagerBarLayers layers = PagerBarLayers.All)
    {
        if (layers != PagerBarLayers.Orbs)
        {
            // The base, then the controls.
            using (SKPath bgPath = PagerOutline.Continuous(0, 0, width, m.Height, m.TopRadius, m.TopRadius,
                m.BottomRadius, m.BottomRadius).ToPath(0, 0))
            using (var paint = new SKPaint { IsAntialias = true, Color = Color(0x0B0B0A) })
                canvas.DrawPath(bgPath, paint);

            var pair = PagerBarLayout.Pair(m, width);
            if (scene.PairOpacity > 0)
            {
                canvas.Save();
                // A PairSlide of 1 leaves the pair in place, and 0 shifts it by the full
                // PairHiddenShift.
                canvas.Translate((float)(m.PairHiddenShift * (1 - scene.PairSlide)), 0);
                DrawPair(canvas, m, Snapped(pair.X, pair.Y, pair.Width, pair.Height, scale),
                    scene.PreviousActive, scene.NextActive, scene.PairOpacity, scale);
                canvas.Restore();
            }
            var more = PagerBarLayout.More(m, width);
            DrawMore(canvas, m, Snapped(more.X, more.Y, more.Width, more.Height, scale), scale);
            var status = PagerBarLayout.StatusGroup(m, width);
            DrawStatusGroup(canvas, m, Snapped(status.X, status.Y, status.Width, status.Height, scale),
                scene.KeypadConnected, scene.KeypadHover, scene.KeypadPress,
                scene.PhoneEnabled, scene.PhoneConnected, scene.PhoneHover, scene.PhonePress,
                scene.CheckSetupStatus, scene.CheckSetupHover, scene.CheckSetupPress, scale,
                scene.KeypadReleased);
        }

        var map = PagerBarLayout.Map(m, width);
        // The slots can be fractional, so a thumbnail sliding in or out takes only part of its
        // width. The row is centred on the map's midpoint.
        double step = scene.Thumbnails.Sum(t => t.Slot * m.ThumbnailSlot);
        double x = map.MidX - step / 2;
        foreach (var t in scene.Thumbnails)
        {
            double slot = t.Slot * m.ThumbnailSlot;
            var frame = Snapped(x + slot / 2 - m.ThumbnailWidth / 2, (m.Height - m.ThumbnailHeight) / 2,
                m.ThumbnailWidth, m.ThumbnailHeight, scale);
            // x advances before the skip below, so a hidden or out-of-range thumbnail still keeps
            // its share of the row.
            x += slot;
            // A thumbnail whose page index is past the model's page count is laid out but not
            // drawn.
            if (t.Opacity <= 0 || t.Page >= scene.Model.Pages.Count) continue;
            var looks = scene.Model.Pages[t.Page].Cells.Select(c =>
                c is { } cell ? PagerOrbLook.Make(cell, palette(cell.Agent)) : null).ToArray();
            DrawThumbnail(canvas, m, frame, looks, t.Current, t.Opacity, breath, scale, layers);
        }
    }

    /// A rounded rectangle inset by half the line width, so a stroke of that width stays inside the frame.
    private static SKPath Border(double x, double y, double w, double h, double lineWidth,
        double topLeft, double topRight, double bottomRight, double bottomLeft)
    {
        double halfLine = lineWidth / 2;
        return PagerOutline.Circular(x + halfLine, y + halfLine, w - lineWidth, h - lineWidth,
            Math.Max(0, topLeft - halfLine), Math.Max(0, topRight - halfLine),
            Math.Max(0, bottomRight - halfLine), Math.Max(0, bottomLeft - halfLine)).ToPath(0, 0);
    }

    /// The previous/next pair: a rounded backdrop holding two chevron buttons around an inset divider, with
    /// a rim stroke.
    public static void DrawPair(SKCanvas canvas, PagerBarMetrics m, PagerRect frame, double previousActive,
        double nextActive, double opacity = 1, double scale = 0)
    {
        // Below full opacity the pair is drawn into its own layer.
        double x = frame.X, y = frame.Y, w = frame.Width, h = frame.Height;
        // Drawing into a layer makes the overlapping backdrop, chevrons and rim fade as one image,
        // so their overlaps don't show through each other.
        bool composited = opacity < 1;
        if (composited)
            canvas.SaveLayer(new SKPaint { Color = SKColors.White.WithAlpha(
                (byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255)) });
        canvas.Save();
        using (SKPath clip = PagerOutline.Circular(x, y, w, h, m.OuterTopRadius, m.InnerRadius,
            m.InnerRadius, m.OuterBottomRadius).ToPath(0, 0))
        {
            // The antialiased clip keeps the chevrons and the divider inside the rounded backdrop.
            canvas.ClipPath(clip, SKClipOperation.Intersect, true);
            using (var backPaint = new SKPaint { IsAntialias = true, Color = Color(0x1F1A12) })
                canvas.DrawPath(clip, backPaint);
            DrawChevron(canvas, m, Snapped(x, y, m.ButtonSide, h, scale), false, previousActive);
            var divider = Snapped(x + m.ButtonSide, y + m.DividerInset, m.DividerWidth,
                h - 2 * m.DividerInset, scale);
            using (var dividerPaint = new SKPaint { IsAntialias = true, Color = Color(0x4A3C26) })
                canvas.DrawRect(new SKRect((float)divider.X, (float)divider.Y,
                    (float)(divider.X + divider.Width), (float)(divider.Y + divider.Height)), dividerPaint);
            DrawChevron(canvas, m, Snapped(x + m.ButtonSide + m.DividerWidth, y, m.ButtonSide, h, scale),
                true, nextActive);
            // The rim is drawn last, so it sits over the edges of the chevrons and the divider.
            using (SKPath border = Border(x, y, w, h, m.RimWidth,
                m.OuterTopRadius, m.InnerRadius, m.InnerRadius, m.OuterBottomRadius))
            using (var rim = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
                StrokeWidth = (float)m.RimWidth, Color = Color(0x8A6A36) })
                canvas.DrawPath(border, rim);
        }
        canvas.Restore();
        if (composited) canvas.Restore();
    }

    /// The chevron is a stroked polyline on a 24-unit grid, centred in its half of the pair and shifted by the
    /// metrics' offset.
    private static void DrawChevron(SKCanvas canvas, PagerBarMetrics m, PagerRect half, bool next, double active)
    {
        var (tuckX, tuckY) = m.ChevronOffset(next);
        // One grid unit is side / 24, so the chevron's points scale with ChevronSide.
        double side = m.ChevronSide, unit = side / 24;
        double originX = half.X + half.Width / 2 - side / 2 + tuckX;
        double originY = half.Y + half.Height / 2 - side / 2 + tuckY;
        using var path = new SKPath();
        var pts = PagerChevron.Points(next);
        path.MoveTo((float)(originX + pts[0].X * unit), (float)(originY + pts[0].Y * unit));
        for (int i = 1; i < pts.Length; i++)
            path.LineTo((float)(originX + pts[i].X * unit), (float)(originY + pts[i].Y * unit));
        // The activity fraction 0-1 runs the alpha from 0.3 to 1.
        double alpha = 0.3 + 0.7 * Math.Clamp(active, 0, 1);
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = (float)m.ChevronLineWidth, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round,
            Color = Color(0xF2EAD8, alpha) };
        canvas.DrawPath(path, paint);
    }

    /// The more button: a ring stroke around the frame and three dots across its centre.
    public static void DrawMore(SKCanvas canvas, PagerBarMetrics m, PagerRect frame, double scale)
    {
        // The ring, then the dots.
        using (SKPath border = Border(frame.X, frame.Y, frame.Width, frame.Height, m.RingLineWidth,
            m.InnerRadius, m.OuterTopRadius, m.OuterBottomRadius, m.InnerRadius))
        using (var ring = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = (float)m.RingLineWidth, Color = Color(0xF2EAD8) })
            canvas.DrawPath(border, ring);

        double mx = frame.MidX, my = frame.MidY;
        var (dotsTuckX, dotsTuckY) = m.DotsOffset;
        // The span runs from the first dot's left edge to the last dot's right edge. For example,
        // a pitch of 4 and a diameter of 2 give a span of 10, so the first dot starts at mx - 5.
        double span = 2 * m.DotPitch + m.DotDiameter;
        using var dot = new SKPaint { IsAntialias = true, Color = Color(0xF2EAD8) };
        for (int i = 0; i < 3; ++i)
        {
            var r = Snapped(mx - span / 2 + i * m.DotPitch, my - m.DotDiameter / 2,
                m.DotDiameter, m.DotDiameter, scale);
            canvas.DrawOval(new SKRect((float)(r.X + dotsTuckX), (float)(r.Y + dotsTuckY),
                (float)(r.X + r.Width + dotsTuckX), (float)(r.Y + r.Height + dotsTuckY)), dot);
        }
    }

    /// t in 0-1: 0 the from colour, 1 the to colour; each channel rounds.
    private static uint Mix(uint a, uint b, double t)
    {
        // Each channel is interpolated separately and rounded. For example, blending 0x000000
        // toward 0x0000FF at t 0.5 gives a blue channel of 128.
        uint C(int shift) => (uint)Math.Round((a >> shift & 0xFF) + ((double)(b >> shift & 0xFF) - (a >> shift & 0xFF)) * t);
        t = Math.Clamp(t, 0, 1);
        return C(16) << 16 | C(8) << 8 | C(0);
    }

    /// The status group: keypad, phone and check-setup segments side by side, with a translucent divider
    /// between each pair.
    public static void DrawStatusGroup(SKCanvas canvas, PagerBarMetrics m, PagerRect frame,
        bool keypadConnected, bool keypadHover, double keypadPress,
        bool phoneEnabled, bool phoneConnected, bool phoneHover, double phonePress,
        PagerCheckSetupTone checkSetupStatus = PagerCheckSetupTone.Ok,
        bool checkSetupHover = false, double checkSetupPress = 0, double scale = 0,
        bool keypadReleased = false)
    {
        // The left-to-right order is keypad, divider, phone, divider, check setup. Each piece is
        // snapped from its own unsnapped offset, so the rounding doesn't build up across the row.
        var segKeypad = Snapped(frame.X, frame.Y, m.ButtonSide, frame.Height, scale);
        var divLeft = Snapped(frame.X + m.ButtonSide, frame.Y, m.DividerWidth, frame.Height, scale);
        var segPhone = Snapped(frame.X + m.ButtonSide + m.DividerWidth, frame.Y, m.ButtonSide, frame.Height, scale);
        var divRight = Snapped(frame.X + 2 * m.ButtonSide + m.DividerWidth, frame.Y, m.DividerWidth, frame.Height, scale);
        var segCheckSetup = Snapped(frame.X + 2 * (m.ButtonSide + m.DividerWidth), frame.Y, m.ButtonSide, frame.Height, scale);
        DrawStatusSegment(canvas, m, segKeypad, PagerStatusSegment.Keypad,
            keypadConnected, false, checkSetupStatus, keypadHover, keypadPress, scale, keypadReleased);
        using (var paint = new SKPaint { IsAntialias = true, Color = Color(0xF2EAD8, 0.16) })
        {
            canvas.DrawRect(new SKRect((float)divLeft.X, (float)divLeft.Y, (float)(divLeft.X + divLeft.Width),
                (float)(divLeft.Y + divLeft.Height)), paint);
            canvas.DrawRect(new SKRect((float)divRight.X, (float)divRight.Y, (float)(divRight.X + divRight.Width),
                (float)(divRight.Y + divRight.Height)), paint);
        }
        DrawStatusSegment(canvas, m, segPhone, PagerStatusSegment.Phone,
            phoneConnected, phoneEnabled, checkSetupStatus, phoneHover, phonePress, scale);
        // The check-setup segment is never drawn connected; its colours follow the setup status.
        DrawStatusSegment(canvas, m, segCheckSetup, PagerStatusSegment.CheckSetup,
            false, false, checkSetupStatus, checkSetupHover, checkSetupPress, scale);
    }

    /// A segment's colours per state: fill, hovered fill, pressed fill, rim, hovered rim.
    private static (uint Base, uint Hover, uint Pressed, uint Rim, uint RimHover) StatusPalette(PagerPhoneState state) => state switch
    {
        PagerPhoneState.Disconnected => (0x24150C, 0x2E1B0F, 0x1A0F08, 0x9A5530, 0xE07B3A),
        PagerPhoneState.Connected => (0x122019, 0x162A20, 0x0E1914, 0x3E8C66, 0x6EE7B7),
        _ => (0x161615, 0x1E1E1C, 0x10100F, 0x45433E, 0x6B6861),
    };

    /// The warning colours: a connected keypad that has been released, and a check-setup warning.
    private static (uint Base, uint Hover, uint Pressed, uint Rim, uint RimHover) ReleasedPalette =>
        (0x231D0B, 0x2D250E, 0x191508, 0xA68222, 0xEAB308);

    /// One status segment: the rim outline, the inner fill and the glyph. The segment's colours follow its
    /// state (phone: enabled and connected; keypad: connected; check setup: the setup status), or the warning
    /// colours for a released keypad or a check-setup warning; hover and press shift them.
    public static void DrawStatusSegment(SKCanvas canvas, PagerBarMetrics m, PagerRect frame,
        PagerStatusSegment segment, bool connected, bool phoneEnabled, PagerCheckSetupTone checkSetupStatus,
        bool hover, double press, double scale = 0, bool keypadReleased = false)
    {
        canvas.Save();
        // The segment shrinks to 0.94 around its center while pressed.
        double down = 1 - (1 - 0.94) * Math.Clamp(press, 0, 1);
        // At rest the transform is skipped, so the segment stays exactly on the snapped grid.
        if (down != 1)
        {
            canvas.Translate((float)frame.MidX, (float)frame.MidY);
            canvas.Scale((float)down);
            canvas.Translate((float)-frame.MidX, (float)-frame.MidY);
        }
        bool releasing = segment == PagerStatusSegment.Keypad && connected && keypadReleased;
        bool groupWarning = releasing
            || (segment == PagerStatusSegment.CheckSetup && checkSetupStatus == PagerCheckSetupTone.Warning);
        var state = segment switch
        {
            PagerStatusSegment.Phone => PagerPhoneStateExtensions.Resolve(phoneEnabled, connected),
            PagerStatusSegment.Keypad => connected ? PagerPhoneState.Connected : PagerPhoneState.Disconnected,
            PagerStatusSegment.CheckSetup => checkSetupStatus == PagerCheckSetupTone.Ok ? PagerPhoneState.Connected : PagerPhoneState.Disconnected,
            _ => PagerPhoneState.Disconnected,
        };
        // The warning colours replace the state's colours entirely.
        var (baseColor, hoverColor, pressedColor, rimColor, rimHoverColor) = groupWarning
            ? ReleasedPalette : StatusPalette(state);
        uint cFill = hover ? hoverColor : baseColor;
        uint cRim = hover ? rimHoverColor : rimColor;
        uint fill = Mix(cFill, pressedColor, press);
        // While pressed, the rim moves toward the hover rim rather than toward a darker colour.
        uint rim = Mix(cRim, rimHoverColor, press);
        // Reducing the inner radius by the rim width keeps the fill's corners concentric with the
        // outline. The Max keeps the radius at 0 or above.
        double innerR = m.InnerRadius, rimW = m.RimWidth, innerInner = Math.Max(0, innerR - rimW);
        using (SKPath outlinePath = m.StatusSegmentOutline(segment, frame.X, frame.Y).ToPath(0, 0))
        using (var rimPaint = new SKPaint { IsAntialias = true, Color = Color(rim) })
            canvas.DrawPath(outlinePath, rimPaint);
        // Only the outer ends of the group are inset by the rim. The keypad loses rim width on its
        // left, check setup loses it on its right, and the middle phone segment keeps its full
        // width.
        double innerX = segment == PagerStatusSegment.Keypad ? frame.X + rimW : frame.X;
        double innerW = segment == PagerStatusSegment.Phone ? frame.Width : Math.Max(0, frame.Width - rimW);
        double innerH = Math.Max(0, frame.Height - 2 * rimW);
        using (SKPath innerPath = (segment switch
        {
            PagerStatusSegment.Keypad => PagerOutline.Circular(innerX, frame.Y + rimW, innerW, innerH,
                innerInner, 0, 0, innerInner),
            PagerStatusSegment.Phone => PagerOutline.Circular(innerX, frame.Y + rimW, innerW, innerH, 0, 0, 0, 0),
            PagerStatusSegment.CheckSetup => PagerOutline.Circular(innerX, frame.Y + rimW, innerW, innerH, 0, innerInner, innerInner, 0),
            _ => PagerOutline.Circular(innerX, frame.Y + rimW, innerW, innerH, 0, 0, 0, 0),
        }).ToPath(0, 0))
        using (var fillPaint = new SKPaint { IsAntialias = true, Color = Color(fill) })
            canvas.DrawPath(innerPath, fillPaint);
        double childSide = m.StatusGlyphSide;
        var (tuckX, tuckY) = m.StatusGlyphOffset(segment, connected, phoneEnabled, checkSetupStatus);
        var glyphFrame = Snapped(frame.MidX - childSide / 2 + tuckX,
            frame.MidY - childSide / 2 + tuckY, childSide, childSide, scale);
        uint? keypadGlyph = releasing
            ? Mix(hover ? 0xFDE047u : 0xF2C94Cu, 0xFDE047, press) : null;
        switch (segment)
        {
            case PagerStatusSegment.Phone:
                PagerPhoneGlyph.Draw(canvas, glyphFrame.X, glyphFrame.Y, childSide,
                    m.StatusGlyphLineWidth, state);
                break;
            case PagerStatusSegment.Keypad:
                PagerKeypadGlyph.Draw(canvas, glyphFrame.X, glyphFrame.Y, childSide,
                    m.StatusGlyphLineWidth, connected, releasing, keypadGlyph);
                break;
            case PagerStatusSegment.CheckSetup:
                uint? glyphColor = checkSetupStatus == PagerCheckSetupTone.Warning
                    ? Mix(hover ? 0xFDE047u : 0xF2C94Cu, 0xFDE047, press) : null;
                PagerCheckSetupGlyph.Draw(canvas, glyphFrame.X, glyphFrame.Y, childSide,
                    m.StatusGlyphLineWidth, checkSetupStatus, glyphColor);
                break;
        }
        canvas.Restore();
    }

    /// A thumbnail: a 3 x 3 grid of rounded cells, the first eight holding an orb clipped to its cell and drawn
    /// in its own layer at the look's breathing opacity, then the current-page ring.
    public static void DrawThumbnail(SKCanvas canvas, PagerBarMetrics m, PagerRect frame,
        IReadOnlyList<PagerOrbLook?> looks, double current, double opacity, double breath, double scale = 0,
        PagerBarLayers layers = PagerBarLayers.All)
    {
        double x = frame.X, y = frame.Y;
        bool composited = opacity < 1;
        if (composited)
            canvas.SaveLayer(new SKPaint { Color = SKColors.White.WithAlpha(
                (byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255)) });
        // The nine cells run in row-major order: index % 3 gives the column and index / 3 gives
        // the row.
        for (int index = 0; index < 9; ++index)
        {
            double cellX = x + m.ThumbnailPadding + index % 3 * (m.CellWidth + m.CellGap);
            double cellY = y + m.ThumbnailPadding + index / 3 * (m.CellHeight + m.CellGap);
            double cellH = m.CellHeight;
            using SKPath cell = PagerOutline.Circular(cellX, cellY, m.CellWidth, cellH,
                m.CellRadius, m.CellRadius, m.CellRadius, m.CellRadius).ToPath(0, 0);
            if (layers != PagerBarLayers.Orbs)
                using (var backPaint = new SKPaint { IsAntialias = true, Color = Color(0x0B0B0A) })
                    canvas.DrawPath(cell, backPaint);
            // The ninth cell never gets an orb, and a missing look or a null look leaves its cell
            // empty.
            if (layers != PagerBarLayers.Chrome && index < 8 && index < looks.Count && looks[index] is { } look)
            {
                canvas.Save();
                canvas.ClipPath(cell, SKClipOperation.Intersect, true);
                // Each orb gets its own layer, so the breathing opacity applies to the whole
                // gradient at once.
                canvas.SaveLayer(new SKPaint { Color = SKColors.White.WithAlpha(
                    (byte)Math.Round(Math.Clamp(look.Opacity(breath), 0, 1) * 255)) });
                double centerX = cellX + m.CellWidth / 2, centerY = cellY + cellH / 2;
                var stops = look.Stops;
                using (SKShader gradient = SKShader.CreateRadialGradient(
                    new SKPoint((float)centerX, (float)centerY), (float)(m.OrbDiameter / 2),
                    stops.Select(s => Color(s.Color, s.Opacity)).ToArray(), stops.Select(s => (float)s.Offset).ToArray(),
                    SKShaderTileMode.Clamp))
                using (var paint = new SKPaint { IsAntialias = true, Shader = gradient })
                    canvas.DrawOval(new SKPoint((float)centerX, (float)centerY),
                        new SKSize((float)(m.OrbDiameter / 2), (float)(m.OrbDiameter / 2)), paint);
                // The first Restore ends the orb's layer, and the second ends the cell clip.
                canvas.Restore();
                canvas.Restore();
            }
        }
        if (current > 0 && layers != PagerBarLayers.Orbs)
        {
            // The current-page ring sits just outside the thumbnail, its alpha the current fraction.
            double strokeWidth = m.CurrentRingWidth, radius = m.ThumbnailRadius + strokeWidth;
            // The frame grows by the stroke width on every side, and Border then insets it by half
            // a stroke, so the ring covers the band just outside the thumbnail.
            var snapped = Snapped(x - strokeWidth, y - strokeWidth, frame.Width + 2 * strokeWidth,
                frame.Height + 2 * strokeWidth, scale);
            using SKPath ring = Border(snapped.X, snapped.Y, snapped.Width, snapped.Height, strokeWidth,
                radius, radius, radius, radius);
            using var ringPaint = new SKPaint { IsAntialias = true,
                Style = SKPaintStyle.Stroke, StrokeWidth = (float)strokeWidth,
                Color = Color(0xC9B48A, current) };
            canvas.DrawPath(ring, ringPaint);
        }
        if (composited) canvas.Restore();
    }

    /// The bitmap's pixels, one int per pixel in row-major order.
    public static int[] Pixels(SKBitmap bitmap)
    {
        // One int holds one 4-byte pixel. Width times height ints are copied.
        var bytes = new int[bitmap.Width * bitmap.Height];
        Marshal.Copy(bitmap.GetPixels(), bytes, 0, bytes.Length);
        return bytes;
    }
}

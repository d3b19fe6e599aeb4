using SkiaSharp;

namespace Veltaro.Render;

/// <summary>
/// Client-check-setup status glyph for the pager status bar.
/// Single sprite: the outlined circle plus a tone-branded core —
/// ok/warning/problem — so every state differs by its mark,
/// not only by its color. The color is color semantics (see
/// PagerBarScene.CheckSetupStatus), never the cyan interaction accent.
/// Centered on the bar-status cell, like <see cref="PagerKeypadGlyph"/>.
/// </summary>
public static class PagerCheckSetupGlyph
{
    /// <summary>Circle outline: radius 7.5 at (12,12); stroke comes from the caller's paint.</summary>
    public static SKPath Circle(double ox, double oy, double unit)
    {
        // The ring spans 4.5 to 19.5 on both axes of the 24-unit grid, so a stroke up to 9 units
        // wide stays inside the cell.
        var circle = new SKPath();
        circle.AddCircle((float)(ox + 12 * unit), (float)(oy + 12 * unit), (float)(7.5 * unit));
        return circle;
    }

    /// <summary>Ok core: check, rounded caps/joins via the caller's stroke paint.</summary>
    public static SKPath Check(double ox, double oy, double unit)
    {
        var check = new SKPath();
        check.MoveTo((float)(ox + 8.6 * unit), (float)(oy + 12.2 * unit));
        check.LineTo((float)(ox + 11.0 * unit), (float)(oy + 14.6 * unit));
        check.LineTo((float)(ox + 15.6 * unit), (float)(oy + 9.6 * unit));
        return check;
    }

    /// <summary>Warning core stem; the dot is the filled <see cref="ExclamationDot"/>.</summary>
    public static SKPath ExclamationLine(double ox, double oy, double unit)
    {
        var line = new SKPath();
        line.MoveTo((float)(ox + 12 * unit), (float)(oy + 8.2 * unit));
        line.LineTo((float)(ox + 12 * unit), (float)(oy + 12.6 * unit));
        return line;
    }

    /// <summary>
    /// Warning dot, filled with no stroke, so its radius of 0.8 units is its whole visible size. It
    /// sits 3 units below the stem's end at 12.6.
    /// </summary>
    public static SKPath ExclamationDot(double ox, double oy, double unit)
    {
        var dot = new SKPath();
        dot.AddCircle((float)(ox + 12 * unit), (float)(oy + 15.6 * unit), (float)(0.8 * unit));
        return dot;
    }

    /// <summary>Problem core: X.</summary>
    public static SKPath Cross(double ox, double oy, double unit)
    {
        var cross = new SKPath();
        cross.MoveTo((float)(ox + 9.6 * unit), (float)(oy + 9.6 * unit));
        cross.LineTo((float)(ox + 14.4 * unit), (float)(oy + 14.4 * unit));
        cross.MoveTo((float)(ox + 14.4 * unit), (float)(oy + 9.6 * unit));
        cross.LineTo((float)(ox + 9.6 * unit), (float)(oy + 14.4 * unit));
        return cross;
    }

    /// <summary>
    /// Holds one centroid per tone and is filled lazily. Every access goes through the lock on this
    /// dictionary, because Dictionary is not thread-safe.
    /// </summary>
    private static readonly Dictionary<PagerCheckSetupTone, (double X, double Y)> inkCache = new();

    /// <summary>The composed glyph's own visual-weight centroid in 24-unit space
    /// (ring outline + tone core), sampled once per tone.
    /// Keyed on tone — core strokes differ.</summary>
    public static (double X, double Y) InkCentroid(PagerCheckSetupTone tone)
    {
        lock (inkCache)
        {
            if (inkCache.TryGetValue(tone, out var cached)) return cached;
            // The glyph is rasterised at 576 px, which is 24 px per unit, so small ink differences
            // survive sampling. The stroke is 1.6 units, scaled to that size.
            const int S = 576;
            using var surface = new SKBitmap(new SKImageInfo(S, S, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(surface))
            {
                canvas.Clear(SKColors.Transparent);
                Draw(canvas, 0, 0, S, S / 24.0 * 1.6, tone);
            }
            // The result is in 24-unit space, so it holds for any drawn size. It assumes the
            // caller's stroke is also near 1.6 units.
            var centroid = PagerKeypadGlyph.SampleInkCentroid(surface, 24);
            inkCache[tone] = centroid;
            return centroid;
        }
    }

    /// <summary>colorOverride set = one opaque RGB for all marks (ring, check,
    /// filled dot, cross); null = default tone palette.</summary>
    public static void Draw(SKCanvas canvas, double ox, double oy, double side,
                            double lineWidth, PagerCheckSetupTone tone, uint? colorOverride = null)
    {
        // All path coordinates are in a 24x24 design grid. For example, side 48 gives unit 2, so
        // the ring is centred at (24,24) with radius 15.
        double unit = side / 24.0;
        var rgb = colorOverride ?? tone switch
        {
            PagerCheckSetupTone.Ok => 0x6EE7B7u,
            PagerCheckSetupTone.Warning => 0xF2C94Cu,
            _ => 0xF0A070u,                              // Problem
        };
        // The override is read as 0xRRGGBB. Any high byte is dropped and alpha is always forced to
        // 255.
        var color = new SKColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        using var stroke = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = (float)lineWidth,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            Color = color,
        };
        // The ring is drawn before the core, so the core strokes lie on top where they overlap.
        using (var ring = Circle(ox, oy, unit)) canvas.DrawPath(ring, stroke);
        switch (tone)
        {
            case PagerCheckSetupTone.Ok:
                using (var check = Check(ox, oy, unit)) canvas.DrawPath(check, stroke);
                break;
            case PagerCheckSetupTone.Warning:
                using (var line = ExclamationLine(ox, oy, unit)) canvas.DrawPath(line, stroke);
                using (var dot = ExclamationDot(ox, oy, unit))
                using (var fill = new SKPaint { IsAntialias = true, Color = color })
                    canvas.DrawPath(dot, fill);
                break;
            // Every tone other than Ok and Warning draws the cross, which matches the palette's
            // default branch.
            default:
                using (var cross = Cross(ox, oy, unit)) canvas.DrawPath(cross, stroke);
                break;
        }
    }
}

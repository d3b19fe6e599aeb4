using SkiaSharp;

namespace Veltaro.Render;

/// <summary>
/// Keypad status glyph for the pager status bar: the keypad's outline with its 3×3 keys, on a
/// 24-unit grid. Disconnected adds a slash and dims the ink; while the pad is being released the
/// caller passes the warning colour. Modelled on <see cref="PagerCheckSetupGlyph"/>.
/// </summary>
public static class PagerKeypadGlyph
{
    private const uint ConnectedInk = 0xF2EAD8, DisconnectedInk = 0x8A7A66;
    private static readonly Dictionary<bool, (double X, double Y)> inkCache = new();

    /// <summary>The glyph's visual-weight centroid in 24-unit space, sampled once per state.</summary>
    public static (double X, double Y) InkCentroid(bool connected)
    {
        lock (inkCache)
        {
            if (inkCache.TryGetValue(connected, out var cached)) return cached;
            const int S = 576;
            using var surface = new SKBitmap(new SKImageInfo(S, S, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(surface))
            {
                canvas.Clear(SKColors.Transparent);
                Draw(canvas, 0, 0, S, S / 24.0 * 1.6, connected, false, null);
            }
            var centroid = SampleInkCentroid(surface, 24);
            inkCache[connected] = centroid;
            return centroid;
        }
    }

    /// <summary>The alpha-weighted centroid of a rendered glyph, in a units × units space over
    /// the bitmap; the bitmap's centre when it holds no ink.</summary>
    public static (double X, double Y) SampleInkCentroid(SKBitmap bitmap, int units)
    {
        double sum = 0, sx = 0, sy = 0;
        int w = bitmap.Width, h = bitmap.Height;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double a = bitmap.GetPixel(x, y).Alpha;
                if (a == 0) continue;
                sum += a; sx += a * (x + 0.5); sy += a * (y + 0.5);
            }
        if (sum == 0) return (units / 2.0, units / 2.0);
        return (sx / sum * units / w, sy / sum * units / h);
    }

    public static void Draw(SKCanvas canvas, double ox, double oy, double side, double lineWidth,
        bool connected, bool releasing, uint? colour)
    {
        double unit = side / 24.0;
        uint rgb = colour ?? (connected || releasing ? ConnectedInk : DisconnectedInk);
        var color = new SKColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)lineWidth,
            StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round, Color = color };
        using var fill = new SKPaint { IsAntialias = true, Color = color };
        float U(double v) => (float)(v * unit);
        // The body: 16 units square with 3-unit corners.
        canvas.DrawRoundRect(new SKRect((float)ox + U(4), (float)oy + U(4), (float)ox + U(20), (float)oy + U(20)), U(3), U(3), stroke);
        // Nine keys on a 4-unit pitch.
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
                canvas.DrawCircle((float)ox + U(8 + 4 * c), (float)oy + U(8 + 4 * r), U(1.1), fill);
        if (!connected && !releasing)
            canvas.DrawLine((float)ox + U(3), (float)oy + U(21), (float)ox + U(21), (float)oy + U(3), stroke);
    }
}

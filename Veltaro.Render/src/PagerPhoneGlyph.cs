using SkiaSharp;

namespace Veltaro.Render;

/// <summary>
/// Phone status glyph for the pager status bar: a handset outline on a 24-unit grid. Connected
/// fills its screen dot, disconnected leaves it hollow, disabled dims the ink and slashes it.
/// Modelled on <see cref="PagerCheckSetupGlyph"/>.
/// </summary>
public static class PagerPhoneGlyph
{
    private static readonly Dictionary<PagerPhoneState, (double X, double Y)> inkCache = new();

    public static (double X, double Y) InkCentroid(PagerPhoneState state)
    {
        lock (inkCache)
        {
            if (inkCache.TryGetValue(state, out var cached)) return cached;
            const int S = 576;
            using var surface = new SKBitmap(new SKImageInfo(S, S, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(surface))
            {
                canvas.Clear(SKColors.Transparent);
                Draw(canvas, 0, 0, S, S / 24.0 * 1.6, state);
            }
            var centroid = PagerKeypadGlyph.SampleInkCentroid(surface, 24);
            inkCache[state] = centroid;
            return centroid;
        }
    }

    public static void Draw(SKCanvas canvas, double ox, double oy, double side, double lineWidth, PagerPhoneState state)
    {
        double unit = side / 24.0;
        uint rgb = state switch
        {
            PagerPhoneState.Connected => 0xF2EAD8u,
            PagerPhoneState.Disconnected => 0xB8A890u,
            _ => 0x8A7A66u,
        };
        var color = new SKColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)lineWidth,
            StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round, Color = color };
        float U(double v) => (float)(v * unit);
        float x = (float)ox, y = (float)oy;
        // The handset: 10 × 18 units with 2.5-unit corners, and its earpiece line.
        canvas.DrawRoundRect(new SKRect(x + U(7), y + U(3), x + U(17), y + U(21)), U(2.5), U(2.5), stroke);
        canvas.DrawLine(x + U(10.5), y + U(6), x + U(13.5), y + U(6), stroke);
        if (state == PagerPhoneState.Connected)
            using (var fill = new SKPaint { IsAntialias = true, Color = color })
                canvas.DrawCircle(x + U(12), y + U(17.5), U(1.2), fill);
        else
            canvas.DrawCircle(x + U(12), y + U(17.5), U(1.0), stroke);
        if (state == PagerPhoneState.Disabled)
            canvas.DrawLine(x + U(4), y + U(21), x + U(20), y + U(3), stroke);
    }
}

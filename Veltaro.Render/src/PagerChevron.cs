using SkiaSharp;

namespace Veltaro.Render;

/// <summary>The pager's previous/next chevron: a stroked three-point polyline on a 24-unit grid.</summary>
public static class PagerChevron
{
    private static readonly (double X, double Y)[] Previous = [(14.5, 6), (8.5, 12), (14.5, 18)];
    private static readonly (double X, double Y)[] Next = [(9.5, 6), (15.5, 12), (9.5, 18)];
    private static readonly Dictionary<(bool, double), (double X, double Y)> inkCache = new();

    /// <summary>The polyline's points; a copy, so callers cannot change the shared art.</summary>
    public static (double X, double Y)[] Points(bool next) => (next ? Next : Previous).ToArray();

    /// <summary>The stroked chevron's visual-weight centroid in 24-unit space, sampled once per
    /// direction and stroke width.</summary>
    public static (double X, double Y) InkCentroid(bool next, double strokeUnits)
    {
        lock (inkCache)
        {
            if (inkCache.TryGetValue((next, strokeUnits), out var cached)) return cached;
            const int S = 576;
            double unit = S / 24.0;
            using var surface = new SKBitmap(new SKImageInfo(S, S, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(surface))
            using (var path = new SKPath())
            using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)(strokeUnits * unit),
                StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round, Color = SKColors.White })
            {
                canvas.Clear(SKColors.Transparent);
                var pts = Points(next);
                path.MoveTo((float)(pts[0].X * unit), (float)(pts[0].Y * unit));
                for (int i = 1; i < pts.Length; i++) path.LineTo((float)(pts[i].X * unit), (float)(pts[i].Y * unit));
                canvas.DrawPath(path, paint);
            }
            var centroid = PagerKeypadGlyph.SampleInkCentroid(surface, 24);
            inkCache[(next, strokeUnits)] = centroid;
            return centroid;
        }
    }
}

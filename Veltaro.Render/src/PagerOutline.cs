using SkiaSharp;

namespace Veltaro.Render;

/// <summary>
/// A rectangle with its own radius on each corner (top-left, top-right, bottom-right,
/// bottom-left), with circular corners or continuous ones, whose curvature eases in from the
/// straight edges instead of starting at the tangent point.
/// </summary>
public sealed class PagerOutline
{
    /// <summary>A continuous corner begins this many radii from the corner (the squircle rule).</summary>
    private const double ContinuousReach = 1.528665;

    public double X { get; }
    public double Y { get; }
    public double Width { get; }
    public double Height { get; }
    public double TopLeft { get; }
    public double TopRight { get; }
    public double BottomRight { get; }
    public double BottomLeft { get; }
    public bool IsContinuous { get; }

    private PagerOutline(double x, double y, double w, double h, double tl, double tr, double br, double bl, bool continuous)
    {
        X = x; Y = y; Width = Math.Max(0, w); Height = Math.Max(0, h); IsContinuous = continuous;
        // Radii are capped at half the shorter side so neighbouring corners never overlap.
        double cap = Math.Min(Width, Height) / 2;
        TopLeft = Math.Clamp(tl, 0, cap); TopRight = Math.Clamp(tr, 0, cap);
        BottomRight = Math.Clamp(br, 0, cap); BottomLeft = Math.Clamp(bl, 0, cap);
    }

    public static PagerOutline Circular(double x, double y, double w, double h, double topLeft, double topRight,
        double bottomRight, double bottomLeft) => new(x, y, w, h, topLeft, topRight, bottomRight, bottomLeft, false);

    public static PagerOutline Continuous(double x, double y, double w, double h, double topLeft, double topRight,
        double bottomRight, double bottomLeft) => new(x, y, w, h, topLeft, topRight, bottomRight, bottomLeft, true);

    /// <summary>The outline as a closed path, moved by (dx, dy).</summary>
    public SKPath ToPath(double dx, double dy)
    {
        var path = new SKPath();
        double l = X + dx, t = Y + dy, r = l + Width, b = t + Height;
        // Corner k runs from the point before the corner to the point after it, clockwise from the top left.
        var corners = new (double Cx, double Cy, double R, double Ix, double Iy, double Ox, double Oy)[]
        {
            (l, t, TopLeft, 0, 1, 1, 0),
            (r, t, TopRight, -1, 0, 0, 1),
            (r, b, BottomRight, 0, -1, -1, 0),
            (l, b, BottomLeft, 1, 0, 0, -1),
        };
        for (int k = 0; k < 4; k++)
        {
            var (cx, cy, rad, ix, iy, ox, oy) = corners[k];
            double reach = IsContinuous ? Math.Min(rad * ContinuousReach, Math.Min(Width, Height) / 2) : rad;
            // The corner starts reach along the incoming edge and ends reach along the outgoing one.
            float sx = (float)(cx + ix * reach), sy = (float)(cy + iy * reach);
            float ex = (float)(cx + ox * reach), ey = (float)(cy + oy * reach);
            if (k == 0) path.MoveTo(sx, sy); else path.LineTo(sx, sy);
            if (rad <= 0) { path.LineTo((float)cx, (float)cy); continue; }
            // Circular: the cubic approximation of a quarter circle (handle 0.5523 r).
            // Continuous: longer handles that pull the curve toward the corner from farther out.
            double handle = IsContinuous ? reach * 0.63 : rad * 0.5522847498;
            double hx1 = ix * (reach - handle), hy1 = iy * (reach - handle);
            double hx2 = ox * (reach - handle), hy2 = oy * (reach - handle);
            path.CubicTo((float)(cx + hx1), (float)(cy + hy1), (float)(cx + hx2), (float)(cy + hy2), ex, ey);
        }
        path.Close();
        return path;
    }

    /// <summary>The area centroid of the outline, from samples points along its boundary.</summary>
    public static (double X, double Y) Centroid(PagerOutline shape, int samples)
    {
        using var path = shape.ToPath(0, 0);
        using var measure = new SKPathMeasure(path, true);
        float length = measure.Length;
        if (length <= 0 || samples < 3) return (shape.X + shape.Width / 2, shape.Y + shape.Height / 2);
        var pts = new SKPoint[samples];
        for (int i = 0; i < samples; i++) measure.GetPosition(length * i / samples, out pts[i]);
        // Shoelace formula over the sampled polygon.
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < samples; i++)
        {
            var p = pts[i]; var q = pts[(i + 1) % samples];
            double cross = (double)p.X * q.Y - (double)q.X * p.Y;
            a += cross; cx += (p.X + q.X) * cross; cy += (p.Y + q.Y) * cross;
        }
        if (Math.Abs(a) < 1e-12) return (shape.X + shape.Width / 2, shape.Y + shape.Height / 2);
        return (cx / (3 * a), cy / (3 * a));
    }
}

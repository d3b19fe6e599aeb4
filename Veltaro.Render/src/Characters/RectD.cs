/*
 * A rectangle of doubles with a null state, which only Null produces; Make always gives a non-null
 * one. Union treats null as the identity, and Intersect returns Null whenever the result has no
 * area.
 */
namespace Veltaro.Render.Characters;

/// <summary>
/// A double-precision rectangle with a distinct null value; union and
/// intersection treat null as empty.
/// </summary>
public struct RectD
{
    public double X, Y, Width, Height;
    public bool IsNull { get; }

    private RectD(double x, double y, double w, double h, bool isNull)
    {
        X = x;
        Y = y;
        Width = w;
        Height = h;
        IsNull = isNull;
    }

    public static RectD Null => new(0, 0, 0, 0, true);

    public static RectD Make(double x, double y, double w, double h) => new(x, y, w, h, false);

    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;

    /// <summary>
    /// Non-null rectangles with zero or negative size are empty too, so Make(0, 0, 5, 0) is empty
    /// but not null.
    /// </summary>
    public bool IsEmpty => IsNull || Width <= 0 || Height <= 0;

    public RectD Union(RectD o)
    {
        if (IsNull) return o;
        if (o.IsNull) return this;
        double x = Math.Min(MinX, o.MinX), y = Math.Min(MinY, o.MinY);
        double mx = Math.Max(MaxX, o.MaxX), my = Math.Max(MaxY, o.MaxY);
        return Make(x, y, mx - x, my - y);
    }

    public RectD Intersect(RectD o)
    {
        if (IsNull || o.IsNull) return Null;
        double x = Math.Max(MinX, o.MinX), y = Math.Max(MinY, o.MinY);
        double mx = Math.Min(MaxX, o.MaxX), my = Math.Min(MaxY, o.MaxY);
        // Rectangles that only touch give Null: x ranges 0..10 and 10..20 give mx = x = 10.
        if (mx <= x || my <= y) return Null;
        return Make(x, y, mx - x, my - y);
    }

    /// <summary>
    /// Positive dx and dy grow every side, so Make(10, 10, 20, 20).Inset(2, 3) gives (8, 7, 24,
    /// 26).
    /// </summary>
    public RectD Inset(double dx, double dy) => IsNull ? Null : Make(X - dx, Y - dy, Width + 2 * dx, Height + 2 * dy);
}

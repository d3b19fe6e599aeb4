using SkiaSharp;

namespace Veltaro.Render;

/// <summary>Device-independent rect for pager chrome layout and hit testing.</summary>
public readonly record struct PagerRect(
    double X, double Y, double Width, double Height)
{
    /// <summary>
    /// These are centre coordinates used for centring glyphs and the thumbnail row.
    /// </summary>
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
}

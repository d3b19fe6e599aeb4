namespace Veltaro.Render;

/// <summary>Geometry of the phone hub tile.</summary>
public static class PhoneHub
{
    public readonly record struct Rect(double Y, double Height);

    /// <summary>The band the dust drifts in: the strip HubLayout reserves below its text (from
    /// 100.5/118 of the height down), less a one-point margin at the bottom edge.</summary>
    public static Rect DustBand(double height, double density)
    {
        double top = Math.Round(0.8516949152542372 * height);
        return new Rect(top, Math.Max(0, height - top - density));
    }
}

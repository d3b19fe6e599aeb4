using SkiaSharp;

namespace Veltaro.Render.Keypad;

/// <summary>
/// A marqueed line: the span is drawn twice end to end, joined by the
/// separator, so the loop has no seam. One period is the span's width plus
/// the separator's width.
/// </summary>
public readonly struct Marquee
{
    public const string Separator = " – ";
    public const double SeparatorAlpha = 0.6;
    public const double FadeWidth = 8.0;
    /// <summary>px/sec.</summary>
    public const double NameSpeed = 45.0;
    public const double DetailSpeed = 26.0;
    public const double FocusHeadSpeed = 40.0;

    public readonly double Width;
    public readonly double SeparatorWidth;
    public double Period => Width + SeparatorWidth;

    public Marquee(string s, KFont f)
    {
        Width = f.Width(s);
        SeparatorWidth = f.Width(Separator);
    }

    /// <summary>Travel offset at t, [0, Period).</summary>
    public double Offset(double t, double speed) => !double.IsFinite(t) ? 0 : Math.Max(0, t) * speed % Period;

    /// <summary>Whole laps in a 60-second demo loop, at least one.</summary>
    public int DemoLaps(double speed) => Math.Max(1, (int)Math.Round(60.0 * speed / Period, MidpointRounding.AwayFromZero));

    /// <summary>Demo clock phase loops back to 0, so the offset must match.</summary>
    public double DemoOffset(double phase, double speed) => phase * DemoLaps(speed) * Period / 60.0 % Period;

    /// <summary>The two card-local copy x positions of a span starting at
    /// x, ready to clip at the card edge.</summary>
    public double[] Copies(double x, double t, double speed)
    {
        double o = Offset(t, speed);
        // The second copy starts one period later, so as the first slides off the left edge the
        // second fills in; both together cover the span for any offset in [0, Period).
        return [x - o, x - o + Period];
    }
}

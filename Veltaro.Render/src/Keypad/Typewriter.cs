using SkiaSharp;

namespace Veltaro.Render.Keypad;

/// <summary>
/// The deck line typed out from PhaseText.Stream since StreamT0 at cps
/// characters per second, wrapped to columns. When the typed text starts a
/// new line, the block rolls up over RollSeconds; RollE is the eased roll.
/// </summary>
public sealed class Typewriter
{
    public const double RollSeconds = 0.5;

    public readonly List<string> Lines;
    public readonly double RollE;
    public readonly bool Arriving;
    public readonly int ShownCount;

    public static int TypedCount(PhaseText p, double t, double cps)
    {
        int n = p.Stream.Length;
        double count = (t - p.StreamT0) * cps;
        // The count is clamped into [-1, n+1] before the int cast so a huge elapsed time cannot
        // overflow; a non-finite count shows the whole stream.
        return double.IsFinite(count) ? Math.Max(0, Math.Min(n, (int)Math.Max(-1, Math.Min(count, n + 1.0)))) : n;
    }

    public Typewriter(PhaseText p, double t, double cps, int columns)
    {
        int total = p.Stream.Length;
        ShownCount = TypedCount(p, t, cps);
        // Typed slice, wrapped to columns.
        string shown = p.Stream[..ShownCount];
        Lines = KText.Wrap(shown, columns);
        int visible = shown.Length;
        // Characters typed before the last line began, so the baseline below is the time since
        // that line started.
        int consumed = visible - Lines[^1].Length;
        double baseline = t - p.StreamT0 - consumed / cps;
        double u = Lines.Count >= 2 ? Math.Max(0.0, 1.0 - baseline / RollSeconds) : 0.0;
        // Smoothstep of u: the roll starts at 1 when a new line begins and eases to 0 over
        // RollSeconds.
        RollE = u * u * (3.0 - 2.0 * u);
        Arriving = ShownCount < total;
    }
}

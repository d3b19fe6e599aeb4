using System.Linq;
using SkiaSharp;

namespace Veltaro.Render.Keypad;

/// <summary>
/// Rows of the typewriter deck line: up to MaxLines lines at Pitch that roll
/// up as new lines arrive, older lines dimmed. Once typing has settled the
/// block scrolls so the newest line sits within ReadableRows. The caret
/// follows the last line, lit while text arrives and blinking when idle.
/// </summary>
public sealed class TypewriterLayout
{
    /// <param name="olderAlpha">Alpha for past lines beyond the first; by
    /// default OlderLineAlpha, or 0.8 with a glyph.</param>
    /// <param name="belowHeadline">Start one row lower, with one row
    /// fewer.</param>
    public TypewriterLayout(PhaseText p, double t, double cps, int columns, double advance,
        KeyGlyphMark? glyph = null, double? olderAlpha = null, bool belowHeadline = false)
    {
        Typewriter tw = new(p, t, cps, columns);
        double pitch = Pitch;
        double oy = 36.0;
        int display = MaxLines;
        int readable = ReadableRows;
        if (belowHeadline)
        {
            oy += pitch;
            display--;
            readable--;
        }
        // Panel area in card points.
        Clip = SKRect.Create(0, 24, 118, 94);
        bool rolling = tw.Lines.Count > display;
        double roll = rolling ? tw.RollE : 0.0;
        // The row of the newest line; when rolling it is pinned to the bottom display row.
        double target = rolling ? display - 1 : tw.Lines.Count - 1;
        double settledAt = p.StreamT0 + p.Stream.Length / Math.Max(1.0, cps);
        // Scrolling waits until the whole stream is typed, then eases in over 0.6 seconds.
        double snap = tw.Arriving ? 0 : Look.Smoothstep(0, 0.6f, (float)(t - settledAt));
        // Example: 5 lines, 3 readable rows, pitch 16 give a lift of 32 once settled.
        double shift = Math.Max(0, target - (readable - 1)) * pitch * snap;
        // Keeps one line beyond the display so the line leaving the top can fade out during the
        // roll.
        List<string> draw = [.. tw.Lines.Skip(Math.Max(0, tw.Lines.Count - (display + 1)))];
        // When the roll has finished, the line just above the newest keeps the base older alpha
        // instead of olderAlpha.
        int pastOffset = tw.Lines.Count >= 2 && 1.0 - tw.RollE <= 0.001 ? 1 : 0;
        for (int i = 0; i < draw.Count; i++)
        {
            int rev = draw.Count - 1 - i;
            // Rolling rows count up from the bottom so the newest sits at display − 1; otherwise
            // rows fill from the top.
            double rank = rolling ? display - 1 - rev : i;
            double yi = oy + rank * pitch + roll * pitch - shift;
            double alpha = 1.0;
            if (rolling)
            {
                if (rev == display)
                {
                    // The extra line is only drawn while the roll is still moving it out.
                    if (roll <= 0.001) continue;
                    alpha = Math.Max(0.0, roll * 3 - 2);   // fade late, early seating
                }
            }
            if (rev == 0 && tw.Lines.Count >= 2) alpha = 1.0 - tw.RollE;   // newest line fades in
            if (yi < oy) alpha *= Math.Max(0.0, 1 - (oy - yi) / pitch);    // line rising above the first row
            if (rev > 0)
            {
                double older = glyph == null ? OlderLineAlpha : 0.8;
                alpha *= rev > pastOffset ? olderAlpha ?? older : older;
            }
            if (alpha <= 0.001) continue;
            Rows.Add(new Row(draw[i], yi, alpha, 9.0));
        }
        Caret = null;
        // Lit while text arrives; once idle it shows for the first half of each anchored second.
        if (tw.Arriving || Look.Fract((float)KeyGeo.Anchored(t)) < 0.5f)
        {
            // Follows the newest line's row, including the roll and settle shift.
            double yl = oy + target * pitch + roll * pitch - shift;
            // Caret sits one pixel after the last line's text.
            double x = 9.0 + tw.Lines[^1].Length * advance + 1;
            Caret = SKRect.Create((float)KText.R(x), (float)KText.R(yl - 11), 8f, 13f);
        }
    }

    public readonly record struct Row(string Text, double Base, double Alpha, double X);

    public const double Pitch = 16.0;
    public const int MaxLines = 5;
    public const int ReadableRows = 3;
    public const float SettleSeconds = 0.6f;
    public const double OlderLineAlpha = 0.85;

    public readonly List<Row> Rows = [];
    public readonly SKRect? Caret;
    public readonly SKRect Clip;
}

/// <summary>Cross-fade of key text: the outgoing text fades over the first
/// half, the incoming text over the second.</summary>
public static class KeyTextMotion
{
    public static double Seconds => 0.6f;
    /// <summary>Shortest time, in seconds, a key text stays up.</summary>
    public static double MinDwell => 1.5;
    public static float Progress(double age) => Look.Smoothstep(0, (float)Seconds, (float)age);
    /// <summary>
    /// The outgoing text is gone by k = 0.5, and the incoming one starts at 0.5, so the two never
    /// overlap.
    /// </summary>
    public static float OutgoingAlpha(float k) => k < 0.5f ? 1f - Look.Smoothstep(0, 0.5f, k) : 0;
    public static float IncomingAlpha(float k) => Look.Smoothstep(0.5f, 1, k);
}

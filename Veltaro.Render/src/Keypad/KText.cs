using SkiaSharp;
using Veltaro.Sessions;

namespace Veltaro.Render.Keypad;

/// <summary>Key text: drawing shaped runs on a key canvas, the marquee for runs too wide for
/// their column, the wrapping rules of the key faces, the hold arc and the age label.</summary>
public static class KText
{
    /// <summary>One marquee drawn in the last frame: its text, where its column starts, its
    /// baseline and width, and the travel offset it was drawn at.</summary>
    public sealed record Ticker(string Text, double X, double Baseline, double Width, double Period, double Offset);

    /// <summary>The demo loop's phase in seconds (0–60), set per worker thread while a demo
    /// capture renders, so marquees loop with it.</summary>
    [ThreadStatic] public static double? DemoLoopPhase;
    [ThreadStatic] public static DemoLoopClock? DemoClock;
    /// <summary>Pins a marquee's offset by its text (the key probe); null keeps the clock's.</summary>
    public static Func<string, double?>? TickerOffsetOverride;
    /// <summary>The marquees drawn on this thread since the worker last cleared it.</summary>
    [ThreadStatic] internal static List<Ticker>? Drawn;

    /// <summary>Snaps a coordinate to the pixel grid.</summary>
    public static double R(double v) => Math.Round(v, MidpointRounding.AwayFromZero);

    /// <summary>The age label of a phase that began seconds ago; a running clock counts m:ss.</summary>
    public static string FmtAge(double seconds, bool running) =>
        SessionTimers.Elapsed((long)Math.Floor(double.IsFinite(seconds) ? seconds : 0), running);

    /// <summary>Draws one run at (x, baseline), right-aligned on x for Align.Right. A run wider than
    /// maxWidth is cut and ends in an ellipsis. glyphs fills through the supersampled glyph path;
    /// snap puts the origin on the pixel grid.</summary>
    public static void DrawText(KeyCanvas ctx, string text, KFont font, uint rgb, double x, double baseline,
        Align align, double maxWidth, double alpha, bool glyphs = false, bool snap = false)
    {
        if (text.Length == 0 || alpha <= 0) return;
        text = Fit(text, font, maxWidth);
        double w = font.Width(text);
        double ox = align == Align.Right ? x - w : x;
        if (snap) { ox = R(ox); baseline = R(baseline); }
        ctx.Draw(font.PathOf(text), rgb, alpha, dx: (float)ox, dy: (float)baseline, glyphs: glyphs);
    }

    /// <summary>The longest prefix of text, with an ellipsis, that fits width.</summary>
    static string Fit(string text, KFont font, double width)
    {
        if (font.Width(text) <= width) return text;
        int n = text.Length;
        while (n > 0 && font.Width(text[..n].TrimEnd() + "…") > width) n--;
        return n == 0 ? "…" : text[..n].TrimEnd() + "…";
    }

    /// <summary>Draws text in a column of width at x; text too wide scrolls as a seamless marquee
    /// (two copies joined by the separator) whose ends fade at the column edges.</summary>
    public static void DrawMarquee(KeyCanvas ctx, string text, KFont font, uint rgb, double x, double y,
        double width, double alpha, double t)
    {
        if (font.Width(text) <= width) { DrawText(ctx, text, font, rgb, x, y, Align.Left, width, alpha, true, true); return; }
        var m = new Marquee(text, font);
        double offset = TickerOffsetOverride?.Invoke(text)
            ?? (DemoLoopPhase is { } phase ? m.DemoOffset(phase, Marquee.NameSpeed) : m.Offset(t, Marquee.NameSpeed));
        (Drawn ??= new()).Add(new Ticker(text, x, y, width, m.Period, offset));
        ctx.Save();
        ctx.ClipRect(x, y - font.Size * 1.5, width, font.Size * 2.5);
        ctx.BeginLayer();
        // Copies at x - offset and one period later, so the loop has no seam.
        foreach (double cx in new[] { x - offset, x - offset + m.Period })
        {
            ctx.Draw(font.PathOf(text), rgb, alpha, dx: (float)cx, dy: (float)R(y), glyphs: true);
            ctx.Draw(font.PathOf(Marquee.Separator), rgb, alpha * Marquee.SeparatorAlpha, dx: (float)(cx + m.Width), dy: (float)R(y), glyphs: true);
        }
        ctx.EndLayerWithEdgeFade(x, x + width, y - font.Size, y, (float)(Marquee.FadeWidth / width));
        ctx.Restore();
    }

    /// <summary>Word wrap into lines of at most columns characters; a word longer than a line is
    /// broken. Spaces at a break are dropped.</summary>
    public static List<string> Wrap(string text, int columns) => WrapSpans(text, columns).Select(s => s.Text).ToList();

    /// <summary>Word wrap by measured width in font.</summary>
    public static List<string> WrapWidth(string text, KFont font, double width)
    {
        var lines = new List<string>();
        foreach (var para in text.Split('\n'))
        {
            string line = "";
            foreach (var word in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                if (font.Width(next) <= width) { line = next; continue; }
                if (line.Length > 0) lines.Add(line);
                line = word;
                // A word wider than the column is broken where it overflows.
                while (line.Length > 1 && font.Width(line) > width)
                {
                    int n = line.Length - 1;
                    while (n > 1 && font.Width(line[..n]) > width) n--;
                    lines.Add(line[..n]);
                    line = line[n..];
                }
            }
            if (line.Length > 0) lines.Add(line);
        }
        return lines;
    }

    /// <summary>The focus rows' wrap: one line per tile, three tiles to a visual line.</summary>
    public static List<string> WrapFocus(string text, int columns) => WrapFocusSpans(text, columns).Select(s => s.Text).ToList();

    /// <summary>Word wrap into tile lines of columns characters, each with its start index in
    /// text. Consecutive lines read across the three tiles of a row, so they come in threes per
    /// visual line.</summary>
    public static List<(string Text, int Start)> WrapFocusSpans(string text, int columns) => WrapSpans(text, columns);

    /// <summary>Greedy word wrap keeping each line's start index in the source.</summary>
    static List<(string Text, int Start)> WrapSpans(string text, int columns)
    {
        var o = new List<(string Text, int Start)>();
        columns = Math.Max(1, columns);
        int i = 0, n = text.Length;
        while (i < n)
        {
            if (text[i] == '\n') { i++; continue; }
            // Leading spaces of a wrapped line are dropped.
            while (i < n && text[i] == ' ') i++;
            if (i >= n) break;
            int end = Math.Min(n, i + columns);
            int nl = text.IndexOf('\n', i, end - i);
            if (nl >= 0) { o.Add((text[i..nl], i)); i = nl + 1; continue; }
            if (end < n && text[end] != ' ')
            {
                // Break at the last space inside the line; a single long word is cut.
                int sp = text.LastIndexOf(' ', end - 1, end - i);
                if (sp > i) end = sp;
            }
            o.Add((text[i..end].TrimEnd(), i));
            i = end;
        }
        return o;
    }

    /// <summary>Strokes the hold ring's progress arc: from the top, clockwise, radius
    /// AllowRing.Radius around center.</summary>
    public static void StrokeArc(KeyCanvas ctx, (double X, double Y) center, double progress, uint rgb, float stroke)
    {
        double end = AllowRing.EndAngle(progress), start = -Math.PI / 2;
        if (end <= start) return;
        using var path = new SKPath();
        var r = (float)AllowRing.Radius;
        path.AddArc(SKRect.Create((float)center.X - r, (float)center.Y - r, 2 * r, 2 * r),
            -90f, (float)((end - start) * 180 / Math.PI));
        ctx.Draw(path, rgb, 1, stroke, SKStrokeCap.Round, SKStrokeJoin.Round);
    }
}

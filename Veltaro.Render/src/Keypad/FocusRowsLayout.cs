/*
 * Builds an immutable-looking snapshot of the focus rows for one time t by choosing a case in a
 * fixed order: a pending approval wins, then a live streaming answer, then a stopped answer still
 * settling or cross-fading into the resting message, and otherwise the resting message itself.
 * Text is wrapped by KText.WrapFocusSpans into segments that are treated as three per visual line,
 * and RollProgress, BandRise and LineBorn compute the animation terms from the stream position
 * reached at a time. The constructor then turns segments, roll, shrink and the clipped set into
 * Tiles.
 */
namespace Veltaro.Render.Keypad;

using System.Linq;
using Veltaro.Sessions;

/// <summary>What the focus rows hold at one moment: a pending approval, a streaming
/// answer, a stopped answer settling into its successor, or the resting message,
/// wrapped into tiles of lines.</summary>
public sealed partial class FocusRowsLayout
{
    public const int Columns = 11;
    public const int RowLines = 6;
    public const int Row3Lines = 2;
    public const int StreamWindow = 8;
    public const int HeldWindow = 6;
    public const double Pitch = 17;
    public const double FirstBase = 21;
    public const double Row3Clip = 47;
    public const double RollSeconds = 0.5;
    public const double SettleSeconds = 0.6000000238418579;
    public const double BandSeconds = 0.5;
    public const double CaretWidth = 8;
    public const double CaretHeight = 14;
    public List<Tile> Tiles;
    public float Band;
    public int VisualLines;
    public bool Settled;
    public static double RowLastBase => 106;
    public static double Row3LastBase => 38;

    /// <summary>
    /// Maps elapsed seconds onto a 0 to 1 ease over 0.6 seconds; used for shrinking, settling and
    /// the cross-fade.
    /// </summary>
    static double Settle(double dt) => Look.Smoothstep(0, 0.6f, (float)dt);

    public sealed record Tile
    {
        public List<Line> Lines { get; init; } = new();
        public bool BottomRow { get; init; }
        public double? CaretX { get; set; }
        public double CaretY { get; set; }
        public double CaretAlpha { get; set; } = 1;
        public bool DimOlder { get; init; }
        public bool IsEmpty => Lines.Count == 0 && CaretX == null;
        public Tile Copy() => this with { Lines = new List<Line>(Lines) };

        /// <summary>
        /// Lines are compared by sequence content, so two tiles built separately with the same
        /// lines compare equal; GetHashCode hashes only a subset of these fields.
        /// </summary>
        public bool Equals(Tile? o) =>
            o is not null && BottomRow == o.BottomRow && CaretX == o.CaretX && CaretY == o.CaretY
            && CaretAlpha == o.CaretAlpha && DimOlder == o.DimOlder && Lines.SequenceEqual(o.Lines);

        public override int GetHashCode() => HashCode.Combine(Lines.Count, BottomRow, CaretX, DimOlder);
    }

    public static FocusRowsLayout Make(SessionSnapshot s, KeyMemory m, double t, double cps,
        bool row3, double row3Since, double advance)
    {
        // An approval is shown complete at once: the text is capped at the window's line count
        // times three segments, and it is marked Settled with no roll or caret.
        if (s.PendingApproval is { } a)
        {
            var lines = KText.WrapFocusSpans(TextMapping.Flatten(E1Adapter.ApprovalText(a)), Columns)
                .Take((row3 ? StreamWindow : HeldWindow) * 3).ToList();
            FocusRowsLayout result = new(lines, 0, row3 ? 0 : 1, row3, false, advance, null) { Settled = true };
            if (row3 && result.VisualLines > Row3Lines * 3)
                result.Band = 1;
            return result;
        }
        // Clamped so the later born/cps divisions never divide by zero or go negative.
        cps = Math.Max(1, cps);
        if (m.Cur.State == OrbState.Streaming)
        {
            var cur = m.Cur;
            int typed = Typewriter.TypedCount(cur, t, cps);
            var segs = KText.WrapFocusSpans(cur.Stream[..typed], Columns);
            double roll = RollProgress(cur, segs, typed, t, cps);
            double shrink = row3 ? 1 - Settle(t - row3Since) : 1d;
            // The caret stays solid while characters remain to type, then blinks at half duty from
            // the fractional part of the anchored time.
            bool caret = typed < cur.Stream.Length || Look.Fract((float)KeyGeo.Anchored(t)) < 0.5f;
            var result = new FocusRowsLayout(segs, roll, shrink, row3, caret, advance, null);
            if (row3) result.Band = BandRise(cur, t, cps) * (float)(1 - shrink);
            return result;
        }
        var bid = KText.WrapFocusSpans(TextMapping.Flatten(s.MessageText ?? ""), Columns);
        // The held text is looked up in order FocusHeldText, HeldText, Prev; only one still in the
        // Streaming state gets the settle animation.
        var held = m.FocusHeldText ?? m.HeldText ?? m.Prev;
        if (held is { State: OrbState.Streaming } p)
        {
            double stopped = m.FocusStoppedAt ?? m.Cur.T0;
            var restSegs = KText.WrapFocusSpans(p.Stream[..Typewriter.TypedCount(p, stopped, cps)], Columns);
            double settle = Settle(t - stopped);
            bool initialHad3 = m.FocusRow3AtStop.GetValueOrDefault(true);
            double initialShrink = initialHad3
                ? 1 - Settle(stopped - row3Since) : 1d;
            // Moves linearly from the shrink at the stop moment to 1 as settle goes from 0 to 1,
            // while the roll decays to 0 at the same rate.
            double restShrink = initialShrink + (1 - initialShrink) * settle;
            double initialRoll = RollProgress(p, restSegs,
                Typewriter.TypedCount(p, stopped, cps), stopped, cps);
            double restRoll = initialRoll * (1 - settle);
            int n = (restSegs.Count + 2) / 3;
            var clipped = new HashSet<int>(from j in Enumerable.Range(0, n)
                let fromTail = n - 1 - j
                let wide = n > 8 ? 7 - fromTail + initialRoll : j
                let narrow = n > 6 ? 5 - fromTail + initialRoll : j
                where wide + (narrow - wide) * initialShrink < 0
                select j);
            var result = new FocusRowsLayout(restSegs, restRoll, restShrink, row3, false, advance, clipped);
            if (row3) result.Band = BandRise(p, stopped, cps) * (float)(1 - restShrink);
            if (settle < 1)
                return result;
            // Once settling ends, hold counts seconds past it; the cross-fade is skipped when the
            // settled text already matches the message.
            double hold = t - stopped - SettleSeconds;
            if (Settle(hold) < 1 && !restSegs.Select(x => x.Text).SequenceEqual(bid.Select(x => x.Text)))
            {
                // Lines only in the old text fade out over the first 0.3 seconds of hold, and
                // lines only in the message fade in from 0.3 to 0.6; lines with equal text and
                // Base in both keep their alpha.
                double bs = 1 - Settle(hold * 2), bt = Settle((hold - 0.3f) * 2);
                var bidTile = new FocusRowsLayout(bid, 0, 1, row3, false, advance, null);
                for (int i = 0; i < result.Tiles.Count; i++)
                {
                    var old = result.Tiles[i].Lines;
                    var lines = new List<Line>();
                    foreach (var line in old)
                    {
                        var ln = line;
                        if (!bidTile.Tiles[i].Lines.Any(x => x.Text == ln.Text && x.Base == ln.Base))
                            ln = ln with { Alpha = ln.Alpha * bs };
                        if (ln.Alpha > 0.001) lines.Add(ln);
                    }
                    foreach (var line in bidTile.Tiles[i].Lines)
                        if (!old.Any(x => x.Text == line.Text && x.Base == line.Base))
                        {
                            var ln = line with { Alpha = line.Alpha * bt };
                            if (ln.Alpha > 0.001) lines.Add(ln);
                        }
                    result.Tiles[i] = result.Tiles[i] with { Lines = lines };
                }
                return result;
            }
        }
        return new FocusRowsLayout(bid, 0, 1, row3, false, advance, null) { Settled = true };
    }

    static double RollProgress(PhaseText p, List<(string Text, int Start)> segs, int typed, double t, double cps)
    {
        // Rounds the segment count up to whole visual lines; with fewer than two lines nothing
        // rolls.
        int n = (segs.Count + 2) / 3;
        if (n < 2) return 0;
        double born = LineBorn(p.Stream, segs, n, typed) / cps;
        // e falls from 1 to 0 over RollSeconds after the moment the last line was born, and is
        // eased by smoothstep.
        double e = Math.Min(1, Math.Max(0, 1 - (t - p.StreamT0 - born) / RollSeconds)), linear = e * e * (3 - 2 * e);
        return linear;
    }

    static float BandRise(PhaseText p, double at, double cps)
    {
        int typed = Typewriter.TypedCount(p, at, cps);
        var segs = KText.WrapFocusSpans(p.Stream[..typed], Columns);
        // Up to fifteen segments, five visual lines, the band stays down; otherwise it rises over
        // BandSeconds from the birth of the sixth line.
        if (segs.Count <= 15) return 0;
        double born = p.StreamT0 + LineBorn(p.Stream, segs, 6, typed) / cps;
        return Look.Smoothstep(0, (float)BandSeconds, (float)(at - born));
    }

    static int LineBorn(string stream, List<(string Text, int Start)> segs, int line, int typed)
    {
        // Begins at the first segment of the line before the given one, then grows the typed
        // prefix one character at a time until wrapping it spills past three segments; that index
        // is when the given line appeared, or typed if it never did.
        int start = segs[(line - 2) * 3].Start;
        int vis = Math.Max(0, typed - start);
        string group = start < stream.Length ? stream.Substring(start, Math.Min(vis, stream.Length - start)) : "";
        for (int i = 1; i <= Math.Max(1, group.Length); i++)
            if (KText.WrapFocusSpans(group[..Math.Min(i, group.Length)], Columns).Count > 3)
                return start + i;
        return typed;
    }

    public readonly record struct Line(string Text, double Base, double Alpha, bool Newest);
}

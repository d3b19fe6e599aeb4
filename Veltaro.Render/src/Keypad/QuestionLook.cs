using Veltaro.Sessions;
using SkiaSharp;

namespace Veltaro.Render.Keypad;

/// <summary>
/// The shared look of the question panel on the keypad: option badges, labels,
/// detail text, the crawling text strips and the Send key.
/// </summary>
public static class QuestionLook
{
    /// <summary>Corner radius of the multi-choice badge.</summary>
    public const float BadgeCorner = 7f;
    /// <summary>The label column's width.</summary>
    public const double LabelWidth = 100;
    /// <summary>Label lines sit at 56 and 73.</summary>
    public const double LabelBase = 56, LabelPitch = 17;
    /// <summary>The detail body below the label, clipped at 110.</summary>
    public const double DetailGap = 18, DetailPitch = 14, DetailLast = 110;
    /// <summary>The strips hold five 11-column lines below the header.</summary>
    public const double StripHeaderBase = 21, StripFirstBase = 38;
    public const int StripLines = 5, StripColumns = 11;
    /// <summary>A line holds this long, then the text climbs for half a second.</summary>
    public const double RollEvery = 2.5, RollSeconds = 0.5;
    /// <summary>The verdigris Send colour.</summary>
    public const uint Send = 0x2EB85C;
    public const double BandSeconds = 0.5;
    /// <summary>The option badge: a 28-point square at the top-left margin.</summary>
    public static readonly SKRect Badge = SKRect.Create(9, 8, 28, 28);
}

/// <summary>
/// The row of digit shortcuts under the options; with three or fewer options a
/// hold hint fills the free slot at the right.
/// </summary>
public static class QuestionHint
{
    /// <summary>Fifteen-point cells four apart, the first at the margin.</summary>
    public const double Cell = 15, Gap = 4;

    public const string Hold = "hold";

    public static void Draw(KeyCanvas ctx, int count, uint accent, double alpha, FontSet fonts)
    {
        // Only the first four options get digit shortcuts, whatever the count.
        for (int i = 0; i < Math.Min(count, 4); i++)
        {
            string digit = (i + 1).ToString();
            double x = Border.Position + i * (Cell + Gap), mid = x + Cell / 2;
            KText.DrawText(ctx, digit, fonts.QuestionDigit, accent,
                mid - fonts.QuestionDigit.Width(digit) / 2, 50, Align.Left, 1000, alpha, true);
        }
        // With four options, the fourth digit takes the slot where the hold hint would go.
        if (count <= 3)
        {
            KText.DrawText(ctx, Hold, fonts.Mono, Look.Muted,
                109, 50, Align.Right, 1000, alpha, true, true);
        }
    }
}

/// <summary>
/// Wraps text into 11-column lines, grouped one per tile, and scrolls rows beyond
/// five: a row climbs every 2.5 seconds over half a second, and after the last
/// the text fades out and starts over.
/// </summary>
public sealed class QuestionStripLayout
{
    public readonly List<List<string>> Lines;
    /// <summary>How many rows the text has climbed, fractional while moving.</summary>
    public readonly double Top;
    public readonly double Alpha;

    public QuestionStripLayout(string text, double t, bool singleTile = false)
    {
        var lines = KText.WrapFocus(TextMapping.Flatten(text), QuestionLook.StripColumns);
        int width = singleTile ? 1 : 3;
        Lines = new List<List<string>>();
        // Each row holds one wrapped line per tile, so a three-tile strip reads across three keys.
        // The last row may be short.
        for (int i = 0; i < lines.Count; i += width)
            Lines.Add(lines.Skip(i).Take(width).ToList());
        Top = 0;
        Alpha = 1;
        int overflow = Lines.Count - QuestionLook.StripLines;
        // Text that fits in five rows never moves or fades.
        if (overflow <= 0) return;
        double every = QuestionLook.RollEvery, pause = QuestionLook.RollSeconds;
        // Each overflow row gets one 2.5-second slot, plus one slot for the starting position,
        // then a half-second fade. With two rows over five, the cycle is 7.5 seconds and the loop
        // is 8.
        double cycle = every * (overflow + 1), loop = cycle + pause;
        // Negative time is clamped so a strip whose start lies in the future shows its first rows.
        double phase = Math.Max(0, t) % loop;
        // After the last climb the text holds at the bottom and fades to nothing, then the loop
        // starts again at Top 0 with full alpha.
        if (phase >= cycle)
        {
            Top = overflow;
            Alpha = 1 - Look.Smoothstep(0f, (float)pause, (float)(phase - cycle));
            return;
        }
        // The clamp keeps Top from going past the last row once phase has reached the end of the
        // cycle.
        int steps = Math.Min(overflow, (int)(phase / every));
        double into = phase - steps * every;
        // While moving, Top eases from steps - 1 to steps over the first half second of each slot.
        // With two rows over five, for example, t = 5.2 gives steps 2 and into 0.2, so Top sits
        // between 1 and 2.
        Top = steps > 0 && into < pause ? steps - 1 + Look.Smoothstep(0f, (float)pause, (float)into) : steps;
    }
}

public static class QuestionTiles
{
    private const double Key = 118, PadX = 9;

    private static void Veil(KeyCanvas ctx)
    {
        ctx.FillRect(0, 0, Key, Key, Look.Fog, 0.6);
    }

    private static SKPath BadgePath(bool multi)
    {
        var path = new SKPath();
        if (multi) path.AddRoundRect(QuestionLook.Badge, QuestionLook.BadgeCorner, QuestionLook.BadgeCorner);
        else path.AddOval(QuestionLook.Badge);
        return path;
    }

    /// <summary>
    /// One option tile: a badge at the left margin (round for single choice, square
    /// for multiple), a check mark when picked, the label in up to two lines or
    /// scrolling when longer, then the detail text line by line, clipped at the
    /// bottom with an ellipsis.
    /// </summary>
    public static void DrawOption(KeyCanvas ctx, QuestionOptionTile o, double t,
        FontSet fonts, PaletteSet pal)
    {
        double alpha = o.Dimmed ? Look.Dim : 1;
        // A dimmed tile gets a fog veil and also draws everything at the dim alpha.
        if (o.Dimmed) Veil(ctx);
        uint accent = pal.Accent(OrbState.Question);
        var badge = QuestionLook.Badge;
        const double columnWidth = QuestionLook.LabelWidth;
        using var path = BadgePath(o.Multi);
        string number = o.Number.ToString();
        if (o.ReadOnly)
        {
            KText.DrawText(ctx, number, fonts.QuestionBadgeRO, Look.Muted,
                10, 31, Align.Left, 1000, alpha, true, true);
        }
        else if (o.Picked)
        {
            // Save and Restore keep the glow shadow off the number and off later drawing.
            ctx.Save();
            ctx.SetShadow(6, accent, 0.6 * alpha);
            ctx.Draw(path, accent, alpha);
            ctx.Restore();
            KText.DrawText(ctx, number, fonts.QuestionBadge, Look.Fog,
                badge.MidX - fonts.QuestionBadge.Width(number) / 2, 28, Align.Left, 1000, alpha);
            ctx.Save();
            ctx.SetShadow(4, accent, 0.7 * alpha);
            using var chevron = new SKPath();
            chevron.MoveTo(91, 22);
            chevron.LineTo(96, 27);
            chevron.LineTo(106, 16);
            ctx.Draw(chevron, accent, alpha, 3, SKStrokeCap.Round, SKStrokeJoin.Round);
            ctx.Restore();
        }
        else
        {
            ctx.Save();
            ctx.Draw(path, Look.Muted, 0.9 * alpha, 2);
            ctx.Restore();
            KText.DrawText(ctx, number, fonts.QuestionBadge, Look.Quartz,
                badge.MidX - fonts.QuestionBadge.Width(number) / 2, 28, Align.Left, 1000, alpha, true);
        }

        double advance = columnWidth;
        var label = KText.WrapWidth(o.Label, fonts.Name, columnWidth);
        double labelEnd = QuestionLook.LabelBase;
        if (label.Count <= 2)
        {
            for (int i = 0; i < label.Count; i++)
                KText.DrawText(ctx, label[i], fonts.Name, Look.Quartz,
                    Border.Position, QuestionLook.LabelBase + i * QuestionLook.LabelPitch,
                    Align.Left, columnWidth, alpha, true, true);
            // A missing or single-line label keeps the detail anchored to the first label
            // baseline.
            labelEnd = QuestionLook.LabelBase + Math.Max(0, label.Count - 1) * QuestionLook.LabelPitch;
        }
        else
        {
            // A label longer than two lines scrolls in place instead of wrapping.
            KText.DrawMarquee(ctx, o.Label, fonts.Name, Look.Quartz, Border.Position,
                QuestionLook.LabelBase, columnWidth, alpha, t);
        }
        // With no detail text, the tile ends after the label.
        if (o.Detail.Length == 0) return;
        var detail = KText.Wrap(TextMapping.Flatten(o.Detail),
            Math.Max(1, (int)(advance / fonts.MonoAdvance)));
        double detailTop = labelEnd + QuestionLook.DetailGap;
        // Lines are drawn only while their baseline stays at or above 110. The top starts 18 below
        // the last label baseline, which is 74 after a one-line label and 91 after two.
        for (int i = 0; i < detail.Count && detailTop <= QuestionLook.DetailLast;
                detailTop += QuestionLook.DetailPitch, i++)
        {
            // The ellipsis goes on only when more lines follow and the next baseline would pass
            // 110, so the last line that fits marks the cut.
            bool overflow = i + 1 < detail.Count && detailTop + QuestionLook.DetailPitch > QuestionLook.DetailLast;
            KText.DrawText(ctx, overflow ? detail[i] + "…" : detail[i], fonts.Mono, Look.Muted,
                Border.Position, detailTop, Align.Left, advance, alpha, true, true);
        }
    }

    /// <summary>
    /// One tile of a strip spread across the keypad: the first tile carries the
    /// header, the second the pick hint and the others the position; below, each
    /// tile shows its own column of the crawling text, fading at the top and
    /// bottom rows.
    /// </summary>
    public static void DrawStrip(KeyCanvas ctx, int tile, QuestionStrip s, double t,
        FontSet fonts, PaletteSet pal)
    {
        double alpha = s.Dimmed ? Look.Dim : 1;
        if (s.Dimmed) Veil(ctx);
        double labelWidth = QuestionLook.LabelWidth;

        switch (tile)
        {
            case 0:
                KText.DrawText(ctx, TextMapping.Flatten(s.Header), fonts.Name, pal.Accent(OrbState.Question),
                    Border.Position, QuestionLook.StripHeaderBase, Align.Left, labelWidth, alpha, true, true);
                break;
            case 1:
                if (!s.ReadOnly)
                    KText.DrawText(ctx, s.Multi ? "pick any" : "pick one", fonts.MonoMed, Look.Muted,
                        Border.Position, QuestionLook.StripHeaderBase, Align.Left,
                        1000, alpha, true, true);
                break;
            default:
                if (s.Count > 1)
                    KText.DrawText(ctx, $"{s.Index + 1} of {s.Count}", fonts.MonoMed, Look.Muted,
                        Key - PadX, QuestionLook.StripHeaderBase, Align.Right,
                        1000, alpha, true, true);
                break;
        }

        var layout = new QuestionStripLayout(s.Text, t - s.Since, s.SingleTile);
        double first = QuestionLook.StripFirstBase, pitch = 17, lines = QuestionLook.StripLines;
        double bottom = first + (lines - 1) * pitch;
        const double breathe = 13;
        double headerRule = first - breathe;
        ctx.Save();
        // The clip starts 13 points above the first baseline, so text climbing out of the top
        // never draws over the header.
        ctx.ClipRect(0, headerRule, Key, Key - headerRule);
        for (int row = 0; row < layout.Lines.Count; row++)
        {
            var chunk = layout.Lines[row];
            // A short final row leaves the later tiles blank.
            if (tile >= chunk.Count) continue;
            // Rows move up by Top pitches. Rows above the first baseline or below the last fade
            // linearly over one pitch.
            double y = first + (row - layout.Top) * pitch;
            double fade = layout.Alpha;
            if (y < first) fade *= Math.Max(0, 1 - (first - y) / pitch);
            if (y > bottom) fade *= Math.Max(0, 1 - (y - bottom) / pitch);
            // Rows that are almost invisible are skipped rather than drawn.
            if (fade <= 0.001) continue;
            KText.DrawText(ctx, chunk[tile], fonts.FocusStream, Look.Quartz,
                Border.Position, y, Align.Left, 1000, alpha * fade, true, true);
        }
        ctx.Restore();
    }

    public static void DrawOther(KeyCanvas ctx, bool readOnly, bool dimmed, FontSet fonts)
    {
        double alpha = dimmed ? Look.Dim : 1;
        if (dimmed) Veil(ctx);
        const double columnWidth = QuestionLook.LabelWidth;
        KText.DrawText(ctx, "Other", fonts.Name, Look.Quartz, Border.Position, 20,
            Align.Left, 1000, alpha, true, true);
        if (readOnly) return;
        KText.DrawText(ctx, "tap", fonts.MonoMed, Look.Muted, Key - PadX, 20,
            Align.Right, 1000, alpha, true, true);
        const string writeIn = "Answer on computer";
        foreach (var (line, i) in CaptionLines(writeIn, fonts.MonoMed, columnWidth).Select((l, i) => (l, i)))
            KText.DrawText(ctx, line, fonts.MonoMed, Look.Muted, Border.Position,
                QuestionLook.StripFirstBase + i * QuestionLook.DetailPitch, Align.Left,
                columnWidth, alpha, true, true);
    }

    public static List<string> CaptionLines(string text, KFont font, double width)
    {
        return KText.WrapWidth(text, font, width);
    }

    /// <summary>
    /// The Send key: hold-to-send with a check in a ring that fills while held,
    /// Next with a chevron, a filled ring once sent, and captions for answered,
    /// closed, failed and write-in states.
    /// </summary>
    public static void DrawSend(KeyCanvas ctx, QuestionSendState st, FontSet fonts)
    {
        var bottom = CaptionLines(st.BottomLine, fonts.Mono, QuestionLook.LabelWidth);
        // A two-line bottom caption moves the ring up 5 points to make room.
        double capShift = bottom.Count > 1 ? 5 : 0;
        var (cx, cy) = AllowRing.Center;
        cy -= capShift;
        double r = 24;

        const double stroke = 4;
        double captionWidth = QuestionLook.LabelWidth;
        void Track(uint ink, double a) =>
            ctx.StrokeEllipse(cx - r, cy - r, 2 * r, 2 * r, ink, 0.3 * a, 2f);
        void Chevron(uint ink, double a)
        {
            using var p = new SKPath();
            p.MoveTo((float)cx - 5, (float)cy - 10);
            p.LineTo((float)cx + 5, (float)cy);
            p.LineTo((float)cx - 5, (float)cy + 10);
            ctx.Draw(p, ink, a, 4, SKStrokeCap.Round, SKStrokeJoin.Round);
        }
        void Check(uint ink, double a, float width)
        {
            using var p = new SKPath();
            p.MoveTo((float)cx - 10, (float)cy + 1);
            p.LineTo((float)cx - 3, (float)cy + 8);
            p.LineTo((float)cx + 11, (float)cy - 7);
            ctx.Draw(p, ink, a, width, SKStrokeCap.Round, SKStrokeJoin.Round);
        }
        void Bottom(double a)
        {
            for (int li = 0; li < bottom.Count; li++)
                KText.DrawText(ctx, bottom[li], fonts.Mono, Look.Muted, Border.Position,
                    QuestionLook.DetailLast - (bottom.Count - 1 - li) * QuestionLook.DetailPitch,
                    Align.Left, captionWidth, a, true, true);
        }

        ctx.Save();
        switch (st.Mode)
        {
            case QuestionSendMode.Send:
                double holdAlpha = st.Enabled ? 1 : Look.DisabledAlpha;
                KText.DrawText(ctx, "Send", fonts.Name, Look.Quartz,
                    Border.Position, 20, Align.Left, 1000, holdAlpha, true, true);
                KText.DrawText(ctx, "hold", fonts.MonoMed, Look.Muted,
                    Key - PadX, 20, Align.Right, 1000, holdAlpha, true, true);
                Track(QuestionLook.Send, holdAlpha);
                ctx.Save();
                ctx.SetShadow(4, QuestionLook.Send, 0.7 * holdAlpha);
                // The progress arc, the track and the check all use the shifted centre.
                if (st.Enabled && st.HoldProgress > 0)
                    KText.StrokeArc(ctx, (cx, cy), st.HoldProgress, QuestionLook.Send, (float)stroke);
                Check(QuestionLook.Send, holdAlpha, 4);
                ctx.Restore();
                Bottom(holdAlpha);
                break;
            case QuestionSendMode.Next:
                double nextAlpha = st.Enabled ? 1 : Look.DisabledAlpha;
                KText.DrawText(ctx, "Next", fonts.Name, Look.Quartz,
                    Border.Position, 20, Align.Left, 1000, nextAlpha, true, true);
                KText.DrawText(ctx, "tap", fonts.MonoMed, Look.Muted,
                    Key - PadX, 20, Align.Right, 1000, nextAlpha, true, true);
                Track(Look.Quartz, nextAlpha);
                ctx.Save();
                ctx.SetShadow(4, Look.Quartz, 0.5 * nextAlpha);
                Chevron(Look.Quartz, nextAlpha);
                ctx.Restore();
                Bottom(nextAlpha);
                break;
            case QuestionSendMode.Sent:
                KText.DrawText(ctx, "Sent", fonts.Name, Look.Quartz,
                    Border.Position, 20, Align.Left, 1000, 1, true, true);
                ctx.Save();
                ctx.SetShadow(6, QuestionLook.Send, 0.6);
                // The filled disc is grown by half the stroke so it covers the outer edge of the
                // track ring.
                ctx.FillEllipse(cx - r - stroke / 2, cy - r - stroke / 2,
                    2 * r + stroke, 2 * r + stroke, QuestionLook.Send, 1);
                ctx.Restore();
                Check(Look.Fog, 1, 5);
                break;
            case QuestionSendMode.NotSent:
            case QuestionSendMode.Closed:
            case QuestionSendMode.Answered:
                string failedSend = st.Mode == QuestionSendMode.NotSent ? "Not sent"
                    : st.Mode == QuestionSendMode.Closed ? "Closed" : "Answered";
                KText.DrawText(ctx, failedSend, fonts.Name, Look.Quartz, Border.Position, 20,
                    Align.Left, 1000, 1, true, true);
                string failedReason = st.Mode == QuestionSendMode.Answered ? "on computer"
                    : "Answer on computer";
                var foreverBottom = CaptionLines(failedReason, fonts.MonoMed, captionWidth);
                for (int li = 0; li < foreverBottom.Count; li++)
                    KText.DrawText(ctx, foreverBottom[li], fonts.MonoMed, Look.Muted, Border.Position,
                        QuestionLook.StripFirstBase + li * QuestionLook.DetailPitch,
                        Align.Left, captionWidth, 1, true, true);
                break;
            case QuestionSendMode.AnswerOnMac:
            {
                KText.DrawText(ctx, "tap", fonts.MonoMed, Look.Muted, Key - PadX, 20,
                    Align.Right, 1000, 1, true, true);
                foreach (var (line, li) in CaptionLines("Answer on computer", fonts.MonoMed, captionWidth).Select((l, li) => (l, li)))
                    KText.DrawText(ctx, line, fonts.MonoMed, Look.Muted, Border.Position,
                        QuestionLook.StripFirstBase + li * QuestionLook.DetailPitch,
                        Align.Left, captionWidth, 1, true, true);
                break;
            }
            // For any other mode only the bottom line is shown, from the top of the key down.
            default:
            {
                var readyLines = CaptionLines(st.BottomLine, fonts.MonoMed, captionWidth);
                for (int li = 0; li < readyLines.Count; li++)
                    KText.DrawText(ctx, readyLines[li], fonts.MonoMed, Look.Muted, Border.Position,
                        20 + li * 17, Align.Left, captionWidth, 1, true, true);
                break;
            }
        }
        ctx.Restore();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.Render;

/// Places text onto a tile whose canvas is W×H.
///
/// Ops carry the baseline, because that is what the renderer positions on.
///
/// PURE: no SkiaSharp. Widths come in through IMeasure, which the renderer implements.
public static class TileTextLayout
{
    private const string Ellipsis = "…";
    public const double FlexAscent = 0.966;
    public const double FlexDescent = 0.286;

    /// Sizes and weights are derived state and live on TileTextModel so every renderer
    /// reads the same layout contract. This enum is the vocabulary this layout uses to
    /// ask for one.
    public enum Role { Title, State, Body, Mono, Timer }

    /// One piece of text to draw, positioned by its left edge and baseline.
    public sealed record Op(string Text, double X, double Baseline, Role Role, uint Color, double Alpha = 1.0);

    /// What the renderer still needs once the ops are drawn: the bottom of the title
    /// lines, the swept extent of the mark's glow as [left, top, right, bottom], the
    /// agent icon that replaces the monogram, the mark square as [left, top, width,
    /// height], and the remote glyph box. The mark values are absent without key glyphs.
    public sealed class Laid
    {
        public IReadOnlyList<Op> Ops { get; }
        public double TitleBottom { get; }
        public double[]? MarkReach { get; }
        public string? MarkIcon { get; }
        public double[]? MarkBox { get; }
        public RemoteGlyph.Box? Remote { get; }
        public Laid(IReadOnlyList<Op> ops, double titleBottom, double[]? markReach,
            string? markIcon = null, double[]? markBox = null, RemoteGlyph.Box? remote = null)
        {
            Ops = ops; TitleBottom = titleBottom; MarkReach = markReach;
            MarkIcon = markIcon; MarkBox = markBox; Remote = remote;
        }
    }

    public interface IMeasure
    {
        double Ascent(Role role);
        /// Glyph area BELOW the baseline.
        double Descent(Role role);
        double Width(string text, Role role);
    }

    public static double Size(TileTextModel m, Role role) => role switch
    {
        Role.Title => m.TitleSize, Role.State => m.StateSize, Role.Body => m.BodySize,
        Role.Timer => m.TimerSize, _ => m.MonoSize,
    };

    public static int Weight(TileTextModel m, Role role) => role switch
    {
        Role.Title => m.TitleWeight, Role.State => m.StateWeight, Role.Body => m.BodyWeight,
        Role.Timer => m.TimerWeight, _ => m.MonogramWeight,
    };

    /// <summary>
    /// Ceiling puts a baseline on a whole device pixel. The 1e-6 keeps float noise from pushing it
    /// a pixel down: 12.0000001 gives 12, but 12.1 gives 13.
    /// </summary>
    public static double DeviceBaseline(double baseline) => Math.Ceiling(baseline - 1e-6);

    public static IReadOnlyList<Op> Layout(SessionTile tile, AgentPalette palette,
        bool keyGlyphs, int width, int height, long hostNowMs, IMeasure measure)
        => Lay(tile, palette, keyGlyphs, width, height, hostNowMs, measure).Ops;

    public static Laid Lay(SessionTile tile, AgentPalette palette, bool keyGlyphs,
        int width, int height, long hostNowMs, IMeasure measure,
        Func<string, bool>? hasIcon = null, TileLook look = TileLook.Phone,
        bool focusHeader = false)
    {
        var m = TileGeometry.TextModelFor(width, height, look, focusHeader);
        bool keypad = m.Look == TileLook.Keypad, strip = m.IsStrip;
        var ops = new List<Op>();
        double padX = strip ? m.Pad : m.MarkInset;
        double markInset = m.MarkInset;
        double headerX = padX, fullBottom = height;
        double width2 = width - 2 * padX;

        var titleInk = palette.Text;
        var metaInk = palette.Accent(tile.Status);
        var labelInk = titleInk;
        double headerAlpha = 1.0;
        if (keypad)
        {
            if (tile.Status == "offline")
            {
                labelInk = palette.TextDim;
            }
            if (tile.Status is "waitingPermission" or "waitingQuestion")
            {
                headerAlpha = 0.90;
            }
        }
        var bodyInk = keypad ? KeypadInks.DetailInk(palette, tile.Status) : titleInk;
        var timerRole = keypad ? Role.Timer : Role.State;
        var timerInk = keypad ? palette.TextDim : titleInk;

        // ── Header: title top-left; state · tool top-right ──
        double y = padX * 0.85;
        // An empty title becomes a space so measuring and breaking still return a line, and the
        // header keeps its height.
        string title = tile.Title.Length == 0 ? " " : tile.Title;
        var body = tile.Lines;
        // The right side has ONE slot: `state · tool`, with the elapsed time beside it
        // when there's room, else the elapsed time moves into the body.
        var chip = string.Join(" · ", new[] { tile.State, tile.Tool }.Where(s => s.Length > 0));
        var elapsed = tile.TimerLabel(hostNowMs);
        if (elapsed.Length == 0) { elapsed = null; }
        double fairRoom = width2;
        double titleBottom = 0;

        if (strip)
        {
            // One row: the agent detail, the elapsed time, then the truncated title —
            // title last so it cannot starve either.
            string? timer = elapsed is null ? null : chip.Length > 0 ? $" · {elapsed}" : elapsed;
            double chipWidth = chip.Length > 0 ? measure.Width(chip, Role.State) : 0;
            double timerWidth = timer is null ? 0 : measure.Width(timer, timerRole);
            double tailWidth = chipWidth + timerWidth;
            // The title gets what the tail leaves, less a gap of half the state size. With no tail
            // it gets the whole row.
            double stripTitleWidth = tailWidth > 0
                ? width2 - tailWidth - m.StateSize * 0.5
                : width2;
            string stripTitle = Truncate(title, stripTitleWidth, Role.Title, measure);
            double stripAscent = Math.Max(measure.Ascent(Role.Title),
                Math.Max(chip.Length > 0 ? measure.Ascent(Role.State) : 0,
                    timer is null ? 0 : measure.Ascent(timerRole)));
            double stripDescent = Math.Max(measure.Descent(Role.Title),
                Math.Max(chip.Length > 0 ? measure.Descent(Role.State) : 0,
                    timer is null ? 0 : measure.Descent(timerRole)));
            ops.Add(new Op(stripTitle, headerX, y + stripAscent, Role.Title, labelInk, headerAlpha));
            if (chip.Length > 0)
            {
                ops.Add(new Op(chip, headerX + width2 - tailWidth, y + stripAscent,
                    Role.State, metaInk));
            }
            if (timer is not null)
            {
                ops.Add(new Op(timer, headerX + width2 - timerWidth, y + stripAscent,
                    timerRole, timerInk));
            }
            y += (stripAscent + stripDescent) * m.LineGap;
            // The strip has room for only MaxBodyLines lines, so the overflow is folded into the
            // last one. With a max of 3, five lines become "a", "b" and "c · d · e".
            if (body.Count > m.MaxBodyLines)
            {
                body = body.Take(m.MaxBodyLines - 1)
                    .Concat(new[] { string.Join(" · ", body.Skip(m.MaxBodyLines - 1)) })
                    .ToList();
            }
        }
        else
        {
            // A title that does not fit wraps onto a second line.
            int firstBreak = Math.Max(1, SuggestBreak(title, 0,
                Math.Max(1.0, fairRoom), Role.Title, measure));
            if (firstBreak < title.Length)
            {
                // Both halves are trimmed so the space at the break shows on neither line.
                string firstLine = title[..firstBreak].Trim();
                string secondSource = title[firstBreak..];
                string secondLine = secondSource.Trim();
                y = DrawHeaderLine(firstLine, y, fairRoom, Role.Title, labelInk, null, headerAlpha);
                // A second half that is only spaces still takes a line, as a single space.
                y = DrawHeaderLine(secondLine.Length == 0 ? " " : secondLine, y, fairRoom,
                    Role.Title, labelInk, null, headerAlpha);
            }
            else
            {
                y = DrawHeaderLine(title, y, fairRoom, Role.Title, labelInk, null, headerAlpha);
            }
            titleBottom = y;

            // Full chip wins over state alone, and the chip over the elapsed time.
            double chipRoom = width2 - (elapsed is null
                ? 0 : measure.Width(elapsed, timerRole) + m.StateSize * 0.5);
            // The full chip is tried first. If it does not fit, the state alone is used.
            string cs = TryChip(chip, chipRoom, measure) ? chip : tile.State;
            // If even the state alone does not fit beside the elapsed time, the time moves into
            // the body. The chip is then tried again against the full width.
            if (elapsed is not null && !TryChip(cs, chipRoom, measure))
            {
                cs = TryChip(chip, width2, measure) ? chip : tile.State;
                // The elapsed time is joined onto the first body line, as "3m · first". With no
                // body lines it becomes the only one.
                var l = string.Join(" · ", new[] { elapsed }.Concat(body.Take(1)));
                body = body.Skip(1).Prepend(l).ToList();
                elapsed = null;
            }
            // The state row is skipped only when both the chip and the elapsed time are empty.
            if (cs.Length > 0 || elapsed is not null)
            {
                y = DrawHeaderLine(cs.Length == 0 ? " " : cs, y, width2, Role.State, metaInk,
                    elapsed, 1);
            }
        }

        // ── Mark — flush to the bottom-right corner ──
        double side = m.LogoSide;
        // The mark square sits markInset from the right and bottom edges.
        double markTop = fullBottom - markInset - side;
        double markLeft = width - markInset - side;
        double[]? markOut = null;
        double[]? markBox = null;
        string? markIcon = null;
        if (keyGlyphs)
        {
            markBox = new[] { markLeft, markTop, side, side };
            // How far the mark's glow reaches beyond its ink.
            double reach = Math.Ceiling(m.HaloBlur * 3 + 3);
            // The agent's icon replaces the monogram when the renderer has one.
            if (hasIcon is not null && hasIcon(tile.Agent))
            {
                markIcon = tile.Agent;
                // For an icon, the reach box is the mark square grown by the reach on every side.
                markOut = new[] { markLeft - reach, markTop - reach,
                                  markLeft + side + reach, markTop + side + reach };
            }
            else
            {
                var mark = ProviderMark.Monogram(tile.Agent);
                double markWidth = measure.Width(mark, Role.Mono);
                // On a keypad the monogram sits at fixed offsets scaled by KeypadScale, not at the
                // mark inset.
                double markX = keypad ? width - 29 * m.KeypadScale : width - markInset - markWidth;
                double markBaseline = keypad
                    ? fullBottom - 8 * m.KeypadScale
                    : fullBottom - markInset - side / 2 +
                        (measure.Ascent(Role.Mono) - measure.Descent(Role.Mono)) / 2;
                ops.Add(new Op(mark, markX, markBaseline, Role.Mono, titleInk, m.MarkAlpha));
                // The right reach is measured from no further than the inset edge, even when the
                // monogram is wider.
                double reachRight = Math.Min(width - markInset, markX + markWidth) + reach;
                markOut = new[] {
                    markX - reach,
                    markBaseline - measure.Ascent(Role.Mono) - reach,
                    reachRight,
                    markBaseline + measure.Descent(Role.Mono) + reach,
                };
            }
        }

        RemoteGlyph.Box? remote = tile.Host is not null
            ? RemoteGlyph.ForTile(width, height, markBox, look)
            : null;

        // ── Body ──
        double bodyTop = y + padX * 0.25;
        double bodyRight = width - 2 * padX;
        double bodyW = bodyRight;
        // The body is laid only when the room below is taller than one body size and the width is
        // more than two body sizes.
        if (body.Count > 0 && fullBottom - bodyTop - padX > m.BodySize && bodyW > m.BodySize * 2)
        {
            string bodyText = string.Join("\n", body);
            double bodyAscent = measure.Ascent(Role.Body);
            double bodyHeight = bodyAscent + measure.Descent(Role.Body);
            double step = bodyHeight * m.LineGap * m.BodyAdvanceFactor;
            // This counts the lines whose bottom stays above fullBottom − padX. With 100 of room,
            // a line height of 20 and a step of 25, that is floor(80/25)+1 = 4.
            int maxLines = (int)Math.Floor((fullBottom - padX - bodyTop - bodyHeight) / step) + 1;
            // The count is capped at MaxBodyLines and never goes below 0.
            maxLines = Math.Min(m.MaxBodyLines, Math.Max(0, maxLines));
            int bStart = 0;
            for (int i = 0; i < maxLines && bStart < bodyText.Length; i++)
            {
                double lineTop = bodyTop + i * step;
                // The remote glyph's left edge takes priority over the mark's left edge as the
                // limit.
                double reserveRight = remote?.X ?? (keyGlyphs ? markLeft : width);
                double lineW;
                // Only lines that reach down into the mark's rows are shortened. They stop half a
                // pad short of the reserved area.
                if ((keyGlyphs || remote is not null) && lineTop + bodyHeight > markTop)
                {
                    lineW = reserveRight - padX * 0.5 - padX;
                }
                else
                {
                    lineW = bodyW;
                }
                // Taking at least one character per line keeps bStart moving forward, so the loop
                // ends.
                int count = Math.Max(1, SuggestBreak(bodyText, bStart,
                    Math.Max(1.0, lineW), Role.Body, measure));
                string line = bodyText.Substring(bStart, count).TrimEnd('\n');
                // The last allowed line, when text remains, shows everything left on one line.
                // Newlines become " · ", and the line is ellipsized.
                if (i == maxLines - 1 && bStart + count < bodyText.Length)
                {
                    // The last line carries the rest of the text, ellipsized.
                    string tail = bodyText[bStart..].Replace("\n", " · ");
                    line = Truncate(tail, lineW, Role.Body, measure);
                }
                ops.Add(new Op(line, padX, lineTop + bodyAscent, Role.Body, bodyInk));
                bStart += count;
            }
        }
        return new Laid(ops, titleBottom, markOut, markIcon, markBox, remote);

        /// Draws one header row at the header's left edge, truncated to the room left
        /// beside the trailing label, which is RIGHT-ALIGNED to the row's width.
        /// Returns the y advanced by the row's metrics.
        double DrawHeaderLine(string line, double top, double room, Role role, uint color,
            string? trailing = null, double alpha = 1)
        {
            // The trailing label is always measured in the timer role, whatever role the row uses.
            double? tailW = trailing is null ? null : measure.Width(trailing, timerRole);
            var text = Truncate(line, tailW is { } tw ? room - tw - m.StateSize * 0.5 : room, role, measure);
            // The row's height covers the taller of the line and the trailing label, so they share
            // one baseline.
            double ascent = Math.Max(measure.Ascent(role), trailing is null ? 0.0 : measure.Ascent(timerRole));
            double descent = Math.Max(measure.Descent(role), trailing is null ? 0.0 : measure.Descent(timerRole));
            ops.Add(new Op(text, headerX, top + ascent, role, color, alpha));
            if (trailing is not null && tailW is { } trailW)
            {
                ops.Add(new Op(trailing, headerX + room - trailW, top + ascent, timerRole, timerInk));
            }
            return top + (ascent + descent) * m.LineGap;
        }
    }

    /// Whether the chip fits the room at the state size.
    private static bool TryChip(string s, double room, IMeasure measure)
        => measure.Width(s, Role.State) <= room;

    /// Ellipsizes text until it fits. Text that already fits is returned untouched.
    public static string Truncate(string s, double w, Role role, IMeasure measure)
    {
        if (measure.Width(s, role) <= Math.Max(1.0, w)) { return s; }
        // The whole string is already known not to fit, so the search only covers shorter
        // prefixes. If low ends at 0, the result is the ellipsis alone.
        int low = 0, high = s.Length - 1;
        while (low < high)
        {
            // Binary search for the longest prefix whose ellipsized version fits.
            int mid = (low + high + 1) / 2;
            if (measure.Width(s.Substring(0, mid) + Ellipsis, role) <= w) { low = mid; } else { high = mid - 1; }
        }
        // Trailing spaces are trimmed so the ellipsis sits right against the last word.
        return s.Substring(0, low).TrimEnd(' ') + Ellipsis;
    }

    /// How many characters from `start` go on a line of width `w`: up to the last
    /// break that fits, or the longest prefix that fits when no break does.
    public static int SuggestBreak(string s, int start, double w, Role role, IMeasure measure)
    {
        int fallback = -1;
        int at = start;
        while (at < s.Length)
        {
            at = NextBreak(s, at);
            string line = s[start..at].TrimEnd(' ', '\n');
            if (measure.Width(line, role) > w) { break; }
            fallback = at;
            // An explicit newline ends the line as soon as the text before it fits, even when more
            // would fit.
            if (s[at - 1] == '\n') { return at - start; } // the author's own line
        }
        if (fallback > 0) { return fallback - start; }
        // When no break fits, the line is cut at the character where it overflows. At least one
        // character is always returned, even if it is too wide on its own.
        int count = 1;
        for (; start + count < s.Length &&
            measure.Width(s[start..(start + count + 1)], role) <= w; count++)
        { }
        return count;
    }

    /// The smallest index past `from` that can end a line: after a newline, after a run
    /// of spaces, or after a hyphen inside a word.
    private static int NextBreak(string s, int from)
    {
        for (int i = from; i < s.Length; i++)
        {
            char c = s[i];
            switch (c)
            {
                case '\n': return i + 1;
                case ' ':
                    int j = i; while (j < s.Length && s[j] == ' ') { j++; }
                    return j;
                // A hyphen counts as a break only between two letters or digits and not at `from`.
                // A leading or spaced dash stays with the text.
                case '-' when i > from && char.IsLetterOrDigit(s[i - 1]) && i + 1 < s.Length &&
                        char.IsLetterOrDigit(s[i + 1]): return i + 1;
            }
        }
        return s.Length;
    }
}

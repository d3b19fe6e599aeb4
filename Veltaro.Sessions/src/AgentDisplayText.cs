/*
 * Removes Markdown formatting from agent message text so that only the visible characters remain.
 * Clean works line by line and carries fence state between lines: fenced code blocks pass through
 * unchanged, and every other line goes through CleanLine. CleanLine strips quote and heading
 * prefixes, turns the line into Glyphs in which escapes and code are protected, and then runs four
 * emphasis passes over them. CleanSnapshots applies Clean to session and subagent messages and
 * reuses the original objects wherever nothing changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Veltaro.Sessions
{
    public static class AgentDisplayText
    {
        /// <summary>A source's inline grammar resolved into visible characters and protected escapes or code.</summary>
        private readonly record struct Glyph(Rune Value, bool Protected);

        /// <summary>
        /// Text with none of the marker characters and no surrogate code units comes back as the
        /// same instance, and CleanSnapshots detects that with ReferenceEquals. fenceLength is zero
        /// outside a fence and otherwise holds the backtick count of the opening fence. For
        /// example, after '```cs' opens a fence, only a line of three or more backticks followed by
        /// whitespace closes it.
        /// </summary>
        public static string Clean(string text) { if (text.AsSpan().IndexOfAny(">#\\`[*_") < 0 && text.AsSpan().IndexOfAnyInRange('\ud800', '\udfff') < 0) { return text; } var fenceLength = 0; return string.Join("\n", text.Split('\n').Select(line => { if (fenceLength > 0) { if (ClosesFence(line, fenceLength)) { fenceLength = 0; } return line; } if (OpeningFence(line, out var length)) { fenceLength = length; return line; } return CleanLine(line); })); }        

        public static List<SessionSnapshot> CleanSnapshots(IEnumerable<SessionSnapshot> snapshots)
        {
            var cleaned = new List<SessionSnapshot>();
            foreach (var snapshot in snapshots)
            {
                var session = snapshot.MessageText is { } text ? Clean(text) : null;
                SubagentSnapshot[]? subagents = null;
                for (var index = 0; index < snapshot.Subagents.Count; index++)
                {
                    var subagent = snapshot.Subagents[index];
                    var message = subagent.MessageText is { } subagentText ? Clean(subagentText) : null;
                    if (!ReferenceEquals(message, subagent.MessageText))
                    {
                        // The array is copied only when the first message actually changes, so
                        // snapshots that are already clean allocate nothing.
                        subagents ??= snapshot.Subagents.ToArray();
                        subagents[index] = subagent with { MessageText = message };
                    }
                }
                // An unchanged snapshot is added as the same object; otherwise a copy carries the
                // cleaned text and either the patched array or the original list.
                if (ReferenceEquals(session, snapshot.MessageText) && subagents is null)
                {
                    cleaned.Add(snapshot);
                    continue;
                }
                cleaned.Add(snapshot with { MessageText = session, Subagents = subagents ?? snapshot.Subagents });
            }
            return cleaned;
        }

        /// <summary>
        /// Prefixes are stripped repeatedly and in any mix, so '&gt; ## Title' becomes 'Title'. A
        /// heading needs one to six '#' followed by a space, so '#tag' and '&gt;quote' stay as they
        /// are.
        /// </summary>
        private static string CleanLine(string line) { var value = line; while (true) { if (value.StartsWith("> ", StringComparison.Ordinal)) { value = value[2..]; continue; } var level = value.TakeWhile(c => c == '#').Count(); if (level is >= 1 and <= 6 && value.Length > level && value[level] == ' ') { value = value[(level + 1)..]; continue; } break; } 
            // The single-marker passes run first, so in '***hi***' each side loses one marker and
            // '**hi**' is left for the width-2 pass.
            var glyphs = CleanEmphasis(CleanEmphasis(CleanEmphasis(CleanEmphasis(InlineGlyphs(value), '*', 1), '_', 1), '*', 2), '_', 2); 
            var builder = new StringBuilder();
            foreach (var glyph in glyphs) 
            {
                builder.Append(glyph.Value.ToString());
            }
            return builder.ToString();
        }

        /// <summary>
        /// The text after the backtick run must contain no backtick, so '``` a`b' does not open a
        /// fence.
        /// </summary>
        private static bool OpeningFence(string line, out int length) { length = 0; return FenceRun(line, out length, out var suffix) && !suffix.Any(r => r.Value == '`'); }

        private static bool ClosesFence(string line, int minimumLength) => FenceRun(line, out var length, out var suffix) && length >= minimumLength && suffix.All(r => Rune.IsWhiteSpace(r));

        private static bool FenceRun(string line, out int length, out List<Rune> suffix)
        {
            var chars = line.EnumerateRunes().ToList();
            var index = 0;
            while (index < chars.Count && index < 3 && chars[index].Value == ' ') { index++; }
            var start = index;
            while (index < chars.Count && chars[index].Value == '`') { index++; }
            length = index - start;
            suffix = chars.Skip(index).ToList();
            return length >= 3;
        }

        private static List<Glyph> InlineGlyphs(string text) => InlineGlyphs(text.EnumerateRunes().ToList());

        private static List<Glyph> InlineGlyphs(IReadOnlyList<Rune> chars)
        {
            var output = new List<Glyph>();
            var index = 0;
            while (index < chars.Count)
            {
                var value = chars[index].Value;
                // A backslash and the rune after it are both kept and protected, so '\*' stays
                // visible exactly as written.
                if (value == 92) { output.Add(new Glyph(chars[index], true)); if (index + 1 < chars.Count) { output.Add(new Glyph(chars[index + 1], true)); } index += 2; continue; }
                // A backtick run pairs with the next run of the same width. At width 1 the
                // backticks are dropped and the content is kept protected, so '`a*b*`' gives
                // 'a*b*'. Wider spans are kept whole, and an unmatched run protects the rest of
                // the line.
                if (value == 96) { var runEnd = index + 1; while (runEnd < chars.Count && chars[runEnd].Value == 96) { runEnd++; } var width = runEnd - index; var close = ClosingRun(chars, runEnd, width); if (close >= 0) { var from = width == 1 ? index + 1 : index; var to = width == 1 ? close : close + width; for (var item = from; item < to; item++) { output.Add(new Glyph(chars[item], true)); } index = close + width; continue; } for (var item = index; item < chars.Count; item++) { output.Add(new Glyph(chars[item], true)); } break; }
                // The link target is dropped and the label is parsed again, so '[**x**](u)' ends
                // as 'x' after the emphasis passes. A '[' directly after '!' is kept literally.
                if (value == 91 && (index == 0 || chars[index - 1].Value != 33) && LinkBounds(chars, index, out var middle, out var end)) { var label = new List<Rune>(); for (var item = index + 1; item < middle; item++) { label.Add(chars[item]); } output.AddRange(InlineGlyphs(label)); index = end + 1; continue; }
                output.Add(new Glyph(chars[index], false));
                index++;
            }
            return output;
        }

        private static int ClosingRun(IReadOnlyList<Rune> chars, int from, int width) { var search = from; while (search < chars.Count) { if (chars[search].Value != 96) { search++; continue; } var runEnd = search + 1; while (runEnd < chars.Count && chars[runEnd].Value == 96) { runEnd++; } if (runEnd - search == width) { return search; } search = runEnd; } return -1; }

        /// <summary>
        /// Skips escaped runes and whole code spans while looking for ']('. It fails on a line
        /// break, an unclosed code span, an empty label or an empty target. For '[a](b)', middle is
        /// 2 and end is 5.
        /// </summary>
        private static bool LinkBounds(IReadOnlyList<Rune> chars, int start, out int middle, out int end) { middle = end = -1; var cursor = start + 1; while (cursor + 1 < chars.Count) { if (chars[cursor].Value is 10 or 13) { return false; } if (chars[cursor].Value == 92) { cursor += 2; continue; } if (chars[cursor].Value == 96) { var runEnd = cursor + 1; while (runEnd < chars.Count && chars[runEnd].Value == 96) { runEnd++; } var close = ClosingRun(chars, runEnd, runEnd - cursor); if (close < 0) { return false; } cursor = close + (runEnd - cursor); continue; } if (chars[cursor].Value == 93 && chars[cursor + 1].Value == 40) { if (cursor <= start + 1) { return false; } var scan = cursor + 2; while (scan < chars.Count) { if (chars[scan].Value is 10 or 13) { return false; } if (chars[scan].Value == 41) { if (scan <= cursor + 2) { return false; } middle = cursor; end = scan; return true; } scan += chars[scan].Value == 92 ? 2 : 1; } return false; } cursor++; } return false; }

        /// <summary>
        /// Removes matched marker runs of exactly the given width, with at most one opener pending
        /// at a time. An opener needs a non-word rune before it and a non-whitespace rune after it.
        /// A closer needs non-whitespace on its inner side and no word rune after it, so
        /// 'snake_case_name' keeps its underscores. At width 1, a run of three also matches, and
        /// only its inner marker is removed.
        /// </summary>
        private static List<Glyph> CleanEmphasis(List<Glyph> input, int marker, int width)
        {
            var removed = new HashSet<int>();
            int? opening = null;
            var index = 0;
            while (index < input.Count) {
                if (input[index].Protected || input[index].Value.Value != marker) {
                    index++;
                    continue;
                }
                var end = index + 1;
                while (end < input.Count && !input[end].Protected && input[end].Value.Value == marker) {
                    end++;
                }
                var run = end - index;
                if (run != width && (width != 1 || run != 3)) {
                    index = end;
                    continue;
                }
                var canOpen = index == 0 || !IsWord(input[index - 1].Value);
                var canClose = end < input.Count && !Rune.IsWhiteSpace(input[end].Value);
                // Closing is tested before opening, so a run that qualifies for both ends the
                // pending pair. A run that can only open replaces any earlier opener.
                if (opening is { } start && index > start + 1 && !Rune.IsWhiteSpace(input[start + 1].Value) && !Rune.IsWhiteSpace(input[index - 1].Value) && (end == input.Count || !IsWord(input[end].Value))) {
                    for (var offset = 0; offset < width; offset++) {
                        _ = removed.Add(start + offset);
                        _ = removed.Add(index + offset);
                    }
                    opening = null;
                    index = end;
                    continue;
                }
                if (canOpen && canClose) {
                    opening = width == 1 && run == 3 ? end - 1 : index;
                }
                index = end;
            }
            // Positions are dropped in one filter at the end so that the indices collected during
            // the scan stay valid.
            return input.Where((_, position) => !removed.Contains(position)).ToList();
        }

        private static bool IsWord(Rune value) => value.Value == '_' || Rune.IsLetterOrDigit(value);
    }
}

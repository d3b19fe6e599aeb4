/*
 * Turns markdown text into a flat list of Block records, each pairing a Kind with inline Spans,
 * for rendering on the focus card. Blocks walks the text line by line, tracking whether it is
 * inside a code fence and whether a blank line, rule or fence should put a break before the next
 * block. Heading and list lines are recognised by the Heading and Item helpers, and all non-code
 * text goes through Spans for bold, italic, code and link text. Tool builds a single block from a
 * command line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Veltaro.Render {

/// <summary>
/// A pragmatic subset of markdown for the focus card: model prose
/// arrives as markdown (headings, lists, emphasis, code) and must
/// read as such, client side, since the phone is dumb.
/// </summary>
public static class FocusMarkdown {

    public abstract record Kind {
        public sealed record Paragraph : Kind;
        public sealed record Heading(int Level) : Kind;
        /// <summary>
        /// Marker is "•" for bullets or the number plus "." for ordered items; Depth is 0 to 3.
        /// </summary>
        public sealed record Item(string Marker, int Depth) : Kind;
        public sealed record Code : Kind;
        public sealed record Tool : Kind;
    }

    public readonly record struct Span(string Text, bool Bold = false, bool Italic = false, bool Code = false);

    /// <summary>
    /// BreakBefore marks a visual gap, never set on the first block.
    /// </summary>
    public sealed record Block(Kind Kind, IReadOnlyList<Span> Spans, bool BreakBefore = false);

    public static List<Block> Blocks(string text) {
        var result = new List<Block>();
        bool inCode = false;
        bool pendingBreak = false;
        foreach (var raw in text.Split('\n')) {
            var line = raw.TrimEnd('\r');
            var trimmed = line.Trim();

            if (trimmed.StartsWith("```")) {
                inCode = !inCode;
                // Both opening and closing fences request a break, so code is set apart from the
                // text on either side.
                pendingBreak = result.Count > 0;
                continue;
            }
            if (inCode) {
                // An empty code line becomes a single space so the block still carries visible
                // text.
                result.Add(new Block(new Kind.Code(), new[] { new Span(line.Length == 0 ? " " : line, Code: true) }, pendingBreak));
                pendingBreak = false;
                continue;
            }
            // Lines of three or more of '-', '*' or '_' (a horizontal rule) act like blank lines.
            if (trimmed.Length == 0 || (trimmed.Length >= 3 && trimmed.All(c => c is '-' or '*' or '_'))) {
                pendingBreak = result.Count > 0;
                continue;
            }

            Block block;
            if (Heading(trimmed) is { } level) {
                block = new Block(new Kind.Heading(level), Spans(trimmed.TrimStart('#').Trim()));
            } else if (Item(trimmed) is { } item) {
                int indent = 0;
                foreach (var c in line) {
                    if (c == ' ') indent++;
                    else if (c == '\t') indent += 4;
                    else break;
                }
                // A tab counts as four spaces and every two columns is one level, capped at 3:
                // four spaces give depth 2, ten spaces give 3.
                block = new Block(new Kind.Item(item.Marker, Math.Min(3, indent / 2)), Spans(item.Rest));
            } else {
                block = new Block(new Kind.Paragraph(), Spans(trimmed));
            }
            result.Add(block with { BreakBefore = pendingBreak });
            pendingBreak = false;
        }
        return result;
    }

    /// <summary>
    /// A tool card from "› command detail", the command bold.
    /// </summary>
    public static Block Tool(string text) {
        var s = text.Trim();
        // "› git status -s" yields a bold "git" and a plain " status -s"; input with no command
        // still yields one empty bold span.
        if (s.StartsWith("›")) s = s[1..].Trim();
        int end = 0;
        while (end < s.Length && !char.IsWhiteSpace(s[end])) end++;
        var command = s[..end];
        var detail = s[end..].Trim();
        var spans = new List<Span> { new(command, Bold: true) };
        if (detail.Length > 0) spans.Add(new(" " + detail));
        return new Block(new Kind.Tool(), spans);
    }

    static int? Heading(string s) {
        int n = 0;
        while (n < s.Length && s[n] == '#') n++;
        // One to six '#' must be followed by a space, so "#tag", "#" and "####### x" stay
        // paragraphs.
        if (n is < 1 or > 6 || n >= s.Length || s[n] != ' ') return null;
        return n;
    }

    sealed record ParsedItem(string Marker, string Rest);

    static ParsedItem? Item(string s) {
        if (s.Length >= 2 && s[0] is '-' or '*' or '+' && s[1] == ' ') {
            return new ParsedItem("•", s[2..]);
        }
        int digits = 0;
        while (digits < s.Length && char.IsAsciiDigit(s[digits])) digits++;
        if (digits is < 1 or > 3) return null;
        // Ordered markers take one to three digits and ')' or '.', normalised to ".": "12) foo"
        // gives marker "12." and text "foo".
        if (digits + 1 < s.Length && s[digits] is ')' or '.' && s[digits + 1] == ' ') {
            return new ParsedItem(s[..digits] + ".", s[(digits + 2)..]);
        }
        return null;
    }

    /// <summary>
    /// Inline spans, single pass. Markers without a complete pair
    /// read as plain text.
    /// </summary>
    public static List<Span> Spans(string s) {
        var chars = s.ToCharArray();
        var result = new List<Span>();
        var plain = new System.Text.StringBuilder();
        void Flush() {
            if (plain.Length > 0) {
                result.Add(new Span(plain.ToString()));
                plain.Clear();
            }
        }
        // index of the closing marker, which ends the enclosed text
        int? Close(char m0, char m1, int from) {
            // The bound keeps a two-character closer inside the array; m1 of '\0' means a
            // single-character closer.
            for (int q = from; q + (m1 == '\0' ? 1 : 2) <= chars.Length; q++) {
                if (chars[q] == m0 && (m1 == '\0' || (q + 1 < chars.Length && chars[q + 1] == m1))) return q;
            }
            return null;
        }
        int i = 0;
        while (i < chars.Length) {
            char c = chars[i];
            // Text between backticks is kept raw, with no emphasis parsed inside.
            if (c == '`' && Close('`', '\0', i + 1) is { } backtick) {
                Flush();
                result.Add(new Span(new string(chars[(i + 1)..backtick]), Code: true));
                i = backtick + 1;
            } else if ((c == '*' || c == '_') && i + 1 < chars.Length && chars[i + 1] == c
                       && i + 2 < chars.Length && !char.IsWhiteSpace(chars[i + 2])
                       && Close(c, c, i + 2) is { } doubled) {
                Flush();
                result.Add(new Span(new string(chars[(i + 2)..doubled]), Bold: true));
                i = doubled + 2;
            } else if ((c == '*' || c == '_') && i + 1 < chars.Length && !char.IsWhiteSpace(chars[i + 1]) && chars[i + 1] != c
                       && (c == '*' || i == 0 || (!char.IsLetter(chars[i - 1]) && !char.IsDigit(chars[i - 1])))
                       && Close(c, '\0', i + 1) is { } single && !char.IsWhiteSpace(chars[single - 1])) {
                Flush();
                result.Add(new Span(new string(chars[(i + 1)..single]), Italic: true));
                i = single + 1;
            } else if (c == '[' && s.IndexOf("](", i + 1, StringComparison.Ordinal) is var mid && mid > i + 1
                       && s.IndexOf(')', mid + 2) is var end && end > mid + 2) {
                Flush();
                result.Add(new Span(new string(chars[(i + 1)..mid])));
                i = end + 1;
            } else {
                plain.Append(c);
                i++;
            }
        }
        // Emits any plain text left after the last marker.
        Flush();
        return result;
    }
}
}

using System.Globalization;
using Veltaro.Sessions;
using SkiaSharp;

namespace Veltaro.Render;

/// <summary>
/// The idle-hub headline: a count with its word (waiting, errors or working), the
/// first waiting session's name below it, a quiet line of up to two further counts
/// followed by the agents with their accent dots, and an optional exit line.
/// Fonts are abstract references, never a resource path; every piece of text is
/// measured through <see cref="IMeasure"/> and truncated to the space it has.
/// A count past 99 writes as 99+ in the secondary and agent cells.
/// </summary>
public static class HubLayout
{
    public const double FlexCap = 0.716, FlexDescent = 0.286;
    public const double Key = 118.0;                      // design size of the square reference
    public const uint InkText = 0xF2E8DC, InkTextDim = 0xA39482;

    public static string DisplayName(string agent)
    {
        switch (agent)
        {
            case "claude-code": return "Claude Code";
            case "codex": return "Codex";
            case "zcode": return "ZCode";
            case "antigravity": return "Antigravity";
            case "kimi-code": return "Kimi Code";
        }
        // An unknown id keeps the part after its last dot and title-cases each piece. For example,
        // "my.foo-bar_baz" becomes "Foo Bar Baz".
        var tail = agent.Split('.')[^1];
        return string.Join(" ", tail.Split(new[] { '-', '_', ' ' })
            .Where(s => s.Length > 0)
            .Select(s => char.ToUpperInvariant(s[0]) + s[1..]));
    }

    /// <summary>The idle hub's words: the four counts, the first waiting session's name, and the
    /// per-agent totals, built-in agents first in their order, the rest ordinal.</summary>
    public sealed record Words(int Waiting, int Working, int Errors, int Done, string? FirstWaitingName, IReadOnlyList<AgentTotal> Agents);
    public sealed record AgentTotal(string Agent, string Name, int Count, uint Ink);

    public static Words WordsOf(RenderState state, HubState? hub, bool focus)
    {
        if (hub == null) return new Words(0, 0, 0, 0, null, Array.Empty<AgentTotal>());
        string? firstName = null;
        var totals = new List<KeyValuePair<string, int>>();
        // When focus is set, the grid is not read. The name then comes from the hub's waiting
        // names, and the totals come from the pages.
        if (!focus)
        {
            var keys = state.Grid?.Keys ?? Array.Empty<GridKey>();
            // Only the first eight grid keys are read. Keys that are not sessions, or whose uid
            // has no session, are skipped.
            for (int i = 0; i < Math.Min(8, keys.Count); i++)
            {
                var k = keys[i];
                if (k.Kind != "session") continue;
                if (!state.Sessions.TryGetValue(k.Uid, out var t)) continue;
                if (firstName == null && (t.Status == "waitingPermission" || t.Status == "waitingQuestion")) firstName = t.Title;
                AddOne(totals, t.Agent);
            }
        }
        firstName ??= hub.WaitingNames.Count > 0 ? hub.WaitingNames[0] : null;
        // The pages give totals only when no session key did. Empty agent names are skipped.
        if (totals.Count == 0) // the pages themselves stand in for the flat keys on the idle hub
            for (int i = 0; i < 8; i++)
                if (i < hub.PageAgents.Count && hub.PageAgents[i].Length > 0) AddOne(totals, hub.PageAgents[i]);
        // Built-in agents sort first, in the order of BuiltIns. The rest follow, ordered ordinally
        // by agent id.
        var agents = totals.Where(kv => kv.Value > 0)
            .OrderBy(kv => { var i = Array.IndexOf(BuiltIns, kv.Key); return i == -1 ? BuiltIns.Length : i; })
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new AgentTotal(kv.Key, DisplayName(kv.Key), kv.Value, AgentPalettes.Of(state.Theme, kv.Key).Accent("thinking")))
            .ToList();
        // The hub's own target name, when set, wins over the first waiting name found.
        return new Words(hub.Waiting, hub.Working, hub.Errors, hub.Done, hub.WaitingTargetName ?? firstName, agents);
    }

    private static void AddOne(List<KeyValuePair<string, int>> totals, string agent)
    {
        int i = totals.FindIndex(kv => kv.Key == agent);
        if (i < 0) totals.Add(new KeyValuePair<string, int>(agent, 1));
        else totals[i] = new KeyValuePair<string, int>(agent, totals[i].Value + 1);
    }

    /// <summary>At most four cells, counts without names: with more than four agents the
    /// first three keep their own cell and the fourth sums the rest.</summary>
    private static List<(string Text, uint Ink, bool Dot)> AgentCells(IReadOnlyList<AgentTotal> agents)
    {
        // With more than four agents, the first three keep their own cells and the rest are
        // summed. For example, agent counts 5, 4, 3, 2, 1 give cells 5, 4, 3 and "+3".
        int shown = agents.Count > 4 ? 3 : 4;
        var cells = agents.Take(shown).Select(a => (CountLabel(a.Count), a.Ink, true)).ToList();
        if (agents.Count > 4) cells.Add(("+" + CountLabel(agents.Skip(3).Sum(a => a.Count)), InkTextDim, false));
        return cells;
    }

    /// <summary>One abstract drawing instruction.</summary>
    public abstract record Op
    {
        public sealed record Text(string Value, double X, double Baseline, double Size, int Weight, uint Color) : Op;
        public sealed record Oval(double X, double Y, double W, double H, uint Color) : Op;
        public sealed record Rect(double X, double Y, double W, double H, uint Color, double Alpha = 1.0) : Op;
    }

    /// <summary>Measures a string of the abstract text used in the headline.</summary>
    public interface IMeasure { double Width(string text, double size, int weight); }

    /// <summary>Lays out the hub headline and returns an in-order instruction list.</summary>
    public static IReadOnlyList<Op> Lay(RenderState state, HubState? hub, int width, int height,
        IMeasure measure, string exitLine = "")
    {
        var ops = new List<Op>();
        if (hub == null) return ops;
        var h = WordsOf(state, hub, exitLine.Length > 0);
        var pal = hub.LeadAgent.Length > 0 ? AgentPalettes.Of(state.Theme, hub.LeadAgent) : AgentPalettes.Reference;
        double S = width, H = height;
        // H0 is the scale against a 420 by 152 reference, limited by whichever axis is tighter. A
        // 420 by 152 display gives exactly 1.
        double H0 = Math.Min(H / 152, S / 420);
        double body = 25.0 * H0, digit = 54.0 * H0, named = 40.0 * H0, gap = 30.0 * H0;
        double edge = KMath.RoundHalfUp(14.0 * H0), right = S - edge;
        double advance1 = 0.22 * named + 6.0 * H0;
        double descent2 = 0.22 * gap + 5.0 * H0;
        double extent = digit * FlexCap + advance1 + gap * FlexCap + descent2 + body * FlexCap
                        + 0.22 * body;
        double minimum = 0.8516949152542372 * H - 10.0 * H0;
        // This centres the three text lines inside the space above the reserved band. The top
        // never goes above 8 design pixels.
        double headline = Math.Max(8.0 * H0, KMath.RoundHalfUp((minimum - extent) / 2.0)) + digit * FlexCap;
        double line1 = headline + advance1 + gap * FlexCap;
        double line2 = line1 + descent2 + body * FlexCap;

        // The headline counts waiting sessions first, then errors, then working sessions.
        int count = h.Waiting == 0 ? (h.Errors > 0 ? h.Errors : h.Working) : h.Waiting;
        string word = h.Waiting > 0 ? "waiting" : h.Errors > 0 ? (h.Errors == 1 ? "error" : "errors") : "working";
        uint ink = h.Waiting > 0 ? pal.Accent("waitingPermission")
                 : h.Errors > 0 ? pal.Accent("error") : InkText;
        double afterCount = Run(ops, measure, count.ToString(CultureInfo.InvariantCulture), digit, 600, ink, x: edge, baseline: headline, right) + 0.30 * named;
        Run(ops, measure, word, named, 560, ink, x: afterCount, baseline: headline, right);
        Run(ops, measure, h.Waiting > 0 ? (h.FirstWaitingName ?? "") : "none waiting",
            gap, 500, InkTextDim, x: edge, baseline: line1, right);
        // Up to two non-zero counts; working only beside waiting or errors.
        var seconds = new List<string>(2);
        // Working shows only beside a waiting or error headline, so it never repeats the
        // headline's own count. The error count is added only beside waiting, and only while there
        // is room for it.
        if (h.Working > 0 && (h.Waiting != 0 || h.Errors != 0)) seconds.Add(h.Working + " working");
        if (h.Done > 0) seconds.Add(h.Done + " done");
        if (h.Errors > 0 && h.Waiting > 0 && seconds.Count < 2) seconds.Add(h.Errors + " error");
        string secondary = string.Join(" · ", seconds.Take(2));
        double dot = KMath.RoundHalfUp(body * 0.36), dotGap = 0.25 * body, cellGap = 0.70 * body;
        var namedCells = h.Agents.Count <= 4
            ? h.Agents.Select(a => (a.Name + " " + (a.Count > 99 ? "99+" : a.Count.ToString(CultureInfo.InvariantCulture)), a.Ink, true)).ToList()
            : new List<(string, uint, bool)>();
        // With no secondary text, the width is -cellGap. This cancels the gap counted before the
        // first agent cell.
        double namedSeconds = secondary.Length == 0 ? -cellGap : measure.Width(secondary, body, 500);
        double namedAgents = namedCells.Sum(c => cellGap + (c.Item3 ? dot + dotGap : 0) + measure.Width(c.Item1, body, 500));
        // Named cells are used only when the whole line fits. Otherwise the compact cells, which
        // carry counts without names, take their place.
        var cells = namedCells.Count > 0 && edge + namedSeconds + namedAgents <= right ? namedCells : AgentCells(h.Agents);
        double x = edge;
        if (secondary.Length > 0) x = Run(ops, measure, secondary, body, 500, InkTextDim, x, line2, right) + cellGap;
        foreach (var (text, color, showDot) in cells)
        {
            // A cell that would start within one body size of the right edge is dropped, along
            // with every cell after it.
            if (x >= right - body) break;
            if (showDot) { ops.Add(new Op.Oval(x, line2 - 0.36 * body, dot, dot, color)); x += dot + dotGap; }
            x = Run(ops, measure, text, body, 500, color, x, line2, right) + cellGap;
        }
        // An exit line, below the agents, smaller and quiet.
        if (exitLine.Length > 0)
        {
            double term = KMath.RoundHalfUp(body * 0.6);
            // The exit line is centred vertically on the boundary of the reserved band, using the
            // cap height and descent of its smaller size.
            double base4 = 0.8516949152542372 * H + (term * FlexCap - term * FlexDescent) / 2.0;
            Run(ops, measure, exitLine, term, 500, InkTextDim, x: edge, baseline: base4, right);
        }
        return ops;
    }

    /// <summary>Adds one text op, truncated to end by right, and returns where it ends.</summary>
    private static double Run(List<Op> ops, IMeasure measure, string s, double size, int weight,
        uint color, double x, double baseline, double right)
    {
        // The width limit is at least one point, so text that starts at or past right still goes
        // through Truncate instead of receiving a negative limit.
        double maxW = Math.Max(1, right - x);
        string shown = Truncate(s, maxW, size, weight, measure);
        ops.Add(new Op.Text(shown, x, baseline, size, weight, color));
        // The end position starts from the rounded x, so the next run lines up with how this one
        // is placed.
        return KMath.RoundHalfUp(x) + measure.Width(shown, size, weight);
    }

    /// <summary>
    /// The production hub layout: the headline, the target below it, and the secondary
    /// counts and destination, beside the headline on wide displays and under it otherwise.
    /// Every figure is design pixels of a square reference of <see cref="Key"/> or, on wide
    /// displays, of 700x150.
    /// </summary>
    public static IReadOnlyList<Op> LayProduction(Words h, string? targetName, string destination,
        bool remote, int width, int height, IMeasure measure, string? emptyName = null,
        uint leadWaiting = 0xF08A5A, uint leadError = 0xE5695A)
    {
        var ops = new List<Op>();
        // Displays with a width-to-height ratio of 2.6 or more use the wide layout. For example,
        // 700 by 150 gives about 4.67, while 118 by 118 gives 1.
        bool wide = width / (double)height >= 2.6;
        double sx = width / (wide ? 700.0 : Key), sy = height / (wide ? 150.0 : Key);
        // Text sizes scale by the smaller of the two axis scales, so text never grows past the
        // tighter axis.
        double u = Math.Min(sx, sy);
        bool waiting = h.Waiting > 0, errors = !waiting && h.Errors > 0, quiet = !waiting && !errors && h.Working == 0;
        uint ink = waiting ? leadWaiting : errors ? leadError : InkText;
        string count = Count(waiting ? h.Waiting : errors ? h.Errors : h.Working);
        string label = waiting ? "waiting" : errors ? (h.Errors == 1 ? "error" : "errors") : "working";
        void Text(string s, double size, uint color, double x, double y, double maxWDesign) =>
            Run(ops, measure, s, size * u, 500, color, x * sx, y * sy, x * sx + Math.Max(1, maxWDesign * sx));
        void Headline(double y, double large, double start)
        {
            if (emptyName != null) { Text(emptyName, wide ? 26 : 14, ink, start, y, wide ? 400 : 102); return; }
            if (quiet) { Text("Quiet", large, ink, start, y, wide ? 280 : 102); return; }
            Text(count, large, ink, start, y, wide ? 122 : 64);
            // The measured width is divided by sx to return to design pixels, because Text scales
            // x by sx again.
            double width = measure.Width(count, large * u, 500) / sx + (wide ? 12 : 5);
            Text(label, wide ? 32 : 12, ink, start + width, y - (wide ? 3 : 2), (wide ? 320 : 110) - start - width);
        }
        // When an empty name is given and nothing is waiting, the target line stays blank instead
        // of saying none waiting.
        string target = waiting ? targetName ?? h.FirstWaitingName ?? "" : emptyName == null ? "none waiting" : "";
        var secondParts = new List<string>();
        if (waiting || errors || emptyName != null) if (h.Working > 0) secondParts.Add(Count(h.Working) + " working");
        if (h.Errors > 0) if (waiting || emptyName != null) secondParts.Add(Count(h.Errors) + " error");
        if (h.Done > 0) secondParts.Add(Count(h.Done) + " done");
        string second = string.Join(" · ", secondParts.Take(2));
        if (wide)
        {
            Headline(66, 58, 24);
            Text(target, 29, InkText, remote ? 46 : 24, 108, remote ? 360 : 382);
            if (second.Length > 0 || destination.Length > 0)
                ops.Add(new Op.Rect(426 * sx, 28 * sy, sx, 84 * sy, InkTextDim, 0.35));
            Text(second, 24, InkTextDim, 451, 59, 225);
            Text(destination, 22, InkTextDim, 451, 103, 225);
            return ops;
        }
        // The large number shrinks with its digit count. One digit uses 34, two digits use 29, and
        // "99+" uses 24.
        Headline(39, count.Length > 2 ? 24 : count.Length > 1 ? 29 : 34, 8);
        Text(target, 13, InkText, remote ? 20 : 8, 61, remote ? 90 : 102);
        Text(second, 11, InkTextDim, 8, 83, 102);
        Text(destination, 11, InkTextDim, 8, 104, 102);
        return ops;
    }

    /// <summary>
    /// Counts above 99 are capped as "99+" so the widest count stays three characters.
    /// </summary>
    public static string Count(int n) => n <= 99 ? n.ToString(CultureInfo.InvariantCulture) : "99+";

    /// <summary>Truncates a string to maxW points, measured with the same weight's advances;
    /// a string that fits is returned whole.</summary>
    public static string Fit(string s, double maxW, double size, int weight, IMeasure measure) =>
        Truncate(s, maxW, size, weight, measure);

    /// <summary>
    /// Truncates a string to maxW points, measured with the same weight's advances: a
    /// string that fits is returned whole. Truncation counts USVs, never UTF-16 units,
    /// so a surrogate pair is never cut in half.
    /// </summary>
    private static string Truncate(string s, double maxW, double size, int weight, IMeasure measure)
    {
        // A string that fits, within a floor of one point, comes back unchanged; the search below
        // runs only when it does not.
        if (measure.Width(s, size, weight) <= Math.Max(1, maxW)) return s;
        // Search over the prefix length in runes and re-measure each prefix with the ellipsis
        // (width is not additive across a shortened prefix: advances round).
        int lo = 0, hi = s.EnumerateRunes().Count() - 1;
        string Prefix(int points)
        {
            int len = 0, i = 0;
            foreach (var rune in s.EnumerateRunes())
            {
                if (i == points) break;
                len += rune.Utf16SequenceLength;
                i++;
            }
            return s[..len];
        }
        while (lo < hi)
        {
            // Rounding mid up keeps the loop moving forward when lo = mid. With lo 2 and hi 3, mid
            // is 3, so a fit ends the loop and a miss sets hi to 2.
            int mid = (lo + hi + 1) / 2;
            if (measure.Width(Prefix(mid) + "…", size, weight) <= maxW) lo = mid; else hi = mid - 1;
        }
        // Spaces before the cut are dropped so the ellipsis sits right after the last visible
        // letter.
        return Prefix(lo).TrimEnd(' ') + "…";
    }

    /// <summary>The built-in agents, in the order the totals sort by; the rest follow ordinally.</summary>
    private static readonly string[] BuiltIns = { "claude-code", "codex", "zcode", "antigravity", "kimi-code" };

    internal static string CountLabel(int n) => n <= 99 ? n.ToString(CultureInfo.InvariantCulture) : "99+";
}

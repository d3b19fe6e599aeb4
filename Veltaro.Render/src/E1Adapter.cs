/*
 * Turns session snapshots, hub summaries and a pad layout into the render records that the drawing
 * side reads. State walks the layout keys once and adds one grid key per key. Session keys also
 * get a tile from Session, and hub keys a hub state from Hub, where the last hub key wins. Along
 * the way State collects the agent raw values in use, so that only those agents get palette specs.
 * Session gathers candidate detail lines and then drops any that repeat the name, state word, tool
 * name or an earlier line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veltaro.Sessions;

namespace Veltaro.Render;

/// Pure SessionSnapshot/PadLayout → RenderState layer. Every status word,
/// error detail and message text is preserved verbatim.
public static class E1Adapter
{
    /// <summary>
    /// Line breaks are LF, CR, the Unicode line and paragraph separators, NEL, vertical tab and
    /// form feed. A CRLF pair leaves an empty entry between its two characters, and
    /// RemoveEmptyEntries drops it.
    /// </summary>
    private static readonly char[] Newlines = { '\n', '\r', '\u2028', '\u2029', '\u0085', '\u000B', '\u000C' };

    /// enum → raw string.
    public static string Raw(SessionActivity a) => a switch
    {
        SessionActivity.Empty => "empty",
        SessionActivity.Starting => "starting",
        SessionActivity.Idle => "idle",
        SessionActivity.Thinking => "thinking",
        SessionActivity.Tool => "tool",
        SessionActivity.Streaming => "streaming",
        SessionActivity.WaitingPermission => "waitingPermission",
        SessionActivity.WaitingQuestion => "waitingQuestion",
        SessionActivity.Done => "done",
        SessionActivity.Error => "error",
        SessionActivity.Compacting => "compacting",
        _ => "offline",
    };

    /// ToolKind → raw string.
    public static string Raw(ToolKind k) => k switch
    {
        ToolKind.Shell => "shell",
        ToolKind.Edit => "edit",
        ToolKind.Read => "read",
        ToolKind.Web => "web",
        ToolKind.Delegate => "delegate",
        ToolKind.Plan => "plan",
        ToolKind.Integration => "integration",
        _ => "other",
    };

    /// The Hub card's status word ("Waiting" is the Hub's word; Phone says
    /// "Waiting for approval").
    public static string StateWord(SessionActivity a, StatusWording wording) => a switch
    {
        SessionActivity.WaitingPermission => wording == StatusWording.Hub ? "Waiting" : "Waiting for approval",
        SessionActivity.WaitingQuestion => "Question",
        SessionActivity.Empty => "Empty",
        SessionActivity.Starting => "Starting",
        SessionActivity.Idle => "Idle",
        SessionActivity.Thinking => "Thinking",
        SessionActivity.Tool => "Tool",
        SessionActivity.Streaming => "Writing",
        SessionActivity.Done => "Done",
        SessionActivity.Error => "Error",
        SessionActivity.Compacting => "Compacting",
        _ => "Offline",
    };

    /// <summary>
    /// Times before the Unix epoch clamp to 0, so the render state never carries negative
    /// milliseconds.
    /// </summary>
    private static long Ms(DateTimeOffset d) => Math.Max(0L, d.ToUnixTimeMilliseconds());

    /// First-word rule shared by tool labels: take the first line, split at
    /// the first space or tab, trim the detail of spaces/tabs only. An empty
    /// tail is an honest "" — callers apply their own fallback.
    public static (string word, string detail) Split(string label)
    {
        var line = OneLine(label);
        // "Bash  npm test" gives the word "Bash" and the detail "npm test". The substring starts
        // at the first space, and the trim absorbs the doubled space.
        var idx = line.IndexOfAny(new[] { ' ', '\t' });
        if (idx >= 0)
        {
            var word = line.Substring(0, idx);
            var detail = line.Substring(idx).Trim(' ', '\t');
            return (word, detail);
        }
        // With no space or tab, the whole first line is the word.
        return (line, "");
    }

    /// First non-empty line, trimmed of spaces/tabs.
    public static string OneLine(string s) =>
        s.Split(Newlines, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim(' ', '\t') ?? "";

    /// Last non-blank line, trimmed of spaces/tabs.
    public static string LastLine(string s) =>
        s.Split(Newlines, StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault(l => l.Trim(' ', '\t').Length > 0)?.Trim(' ', '\t') ?? "";

    /// <summary>
    /// Whole minutes, rounded down; a negative gap counts as zero. 59 s gives "just now", 150 s
    /// gives "2 min ago", and 7300 s is 121 min, which gives "2 h ago".
    /// </summary>
    private static string Ago(double dt)
    {
        var m = (int)(Math.Max(0d, dt) / 60d);
        return m < 1 ? "just now" : m < 60 ? $"{m} min ago" : $"{m / 60} h ago";
    }

    /// Tile row 3 for a live row.
    public static string RowDetail(SessionSnapshot s, DateTimeOffset now)
    {
        // This subagent suffix is the fallback text for Tool and Thinking rows; a zero or negative
        // count gives none.
        string? agents = s.SubagentCount <= 0 ? null
            : s.SubagentCount == 1 ? "+1 agent" : $"+{s.SubagentCount} agents";
        switch (s.Activity)
        {
            // A waiting row shows only the text after the first word and prefers StatusDetail over
            // ToolLabel. "Bash npm test" shows "npm test".
            case SessionActivity.WaitingPermission: return Split(s.StatusDetail ?? s.ToolLabel ?? "").detail;
            case SessionActivity.WaitingQuestion: return OneLine(s.StatusDetail ?? "");
            case SessionActivity.Error: return "";
            case SessionActivity.Tool:
                var t = Split(s.ToolLabel ?? "").detail;
                // The tool detail wins; without one, the row falls back to the agent suffix, then
                // to "".
                return t.Length != 0 ? t : agents ?? "";
            case SessionActivity.Streaming: return LastLine(s.MessageText ?? "");
            case SessionActivity.Thinking: return agents ?? "";
            // With no detail the row is empty; otherwise it shows only the first line.
            case SessionActivity.Compacting: return s.StatusDetail == null ? "" : OneLine(s.StatusDetail);
            case SessionActivity.Done: return LastLine(s.MessageText ?? "");
            case SessionActivity.Idle:
                // An idle session with no detail shows how long ago its last event was.
                return s.StatusDetail == null
                    ? "last turn " + Ago((now - s.LastEventAt).TotalSeconds)
                    : OneLine(s.StatusDetail);
            case SessionActivity.Starting:
                {
                    if (s.Cwd == null) return "";
                    var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    // A path under the user profile, matched case-insensitively, is shortened with
                    // a tilde: home /home/u with cwd /home/u/repo gives ~/repo. An empty profile
                    // path leaves the cwd as it is.
                    if (home.Length <= 0 || !s.Cwd.StartsWith(home, StringComparison.OrdinalIgnoreCase)) return s.Cwd;
                    return "~" + s.Cwd.Substring(home.Length);
                }
            case SessionActivity.Offline: return s.StatusDetail == null ? "" : OneLine(s.StatusDetail);
            default: return "";
        }
    }

    /// Lines shown on an inline action press.
    public static string ApprovalText(PendingApprovalInfo a)
    {
        // The header is the reason when it has text; otherwise it is a question built from the
        // tool name.
        var header = NonBlank(a.Reason) ?? "Allow " + a.ToolName + "?";
        // App-server generic actions: the request text is what to approve,
        // outranking the command/summary fallback.
        var body = a.AppServerTarget != null ? NonBlank(a.RequestText) : null;
        // When no app-server target has supplied a body, the order is command, then request text,
        // then the command summary.
        body ??= NonBlank(a.Command) ?? NonBlank(a.RequestText) ?? a.CommandSummary;
        // Empty parts are dropped, so a header alone has no trailing blank paragraph. Two parts
        // are separated by one empty line.
        return string.Join("\n\n", new[] { header, body }.Where(x => x.Length > 0));
    }

    public static string ApprovalDetailText(PendingApprovalInfo a) =>
        string.Join("\n\n", new[] { ApprovalText(a), (a.Cwd ?? "").Trim() }.Where(x => x.Length > 0));

    public static SessionTile Session(SessionSnapshot s, DateTimeOffset now, StatusWording wording)
    {
        var name = s.Title;
        var stateWord = StateWord(s.Activity, wording);
        var word = Split(s.ToolLabel ?? "").word;
        // A tool name appears only when the activity is Tool or IsWaiting holds. It is the first
        // word of ToolLabel, else the pending approval's tool name, else "".
        var toolName =
            s.Activity != SessionActivity.Tool && !SessionActivityExtensions.IsWaiting(s.Activity)
            ? ""
            : word.Length != 0 ? word : s.PendingApproval?.ToolName ?? "";
        // name/state/tool form the seen set, the row carries the rest verbatim.
        var lines = new List<string>();
        var rowInfo = RowDetail(s, now);
        if (rowInfo.Length > 0) lines.Add(rowInfo);
        if ((s.Activity == SessionActivity.Error || s.Activity == SessionActivity.Thinking) && s.StatusDetail != null)
        {
            var line = OneLine(s.StatusDetail);
            if (line.Length > 0) lines.Add(line);
        }
        var approval = s.PendingApproval;
        if (approval != null)
        {
            // Splits on '\n' with empty entries removed, so the blank separator lines that
            // ApprovalText inserts disappear.
            lines.AddRange(ApprovalText(approval).Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }
        var question = s.PendingQuestion?.Questions.FirstOrDefault()?.Text;
        if (question != null) lines.Add(question);
        var message = LastLine(s.MessageText ?? "");
        if (message.Length > 0) lines.Add(message);
        if (s.SubagentCount > 0)
        {
            lines.Add(s.SubagentCount == 1 ? "+1 agent" : $"+{s.SubagentCount} agents");
        }
        if (s.Host != "local") lines.Add("on " + s.Host);
        // HashSet.Add returns false for a repeat, so a line is dropped if it equals the name,
        // state word or tool name, or an earlier line, while order is kept. A command shown in the
        // row detail and repeated in the approval text therefore appears once.
        var seen = new HashSet<string>(new[] { name, stateWord, toolName }.Where(x => x.Length > 0));
        var detailLines = lines.Select(l => l.Trim(' ', '\t'))
            .Where(l => l.Length > 0 && seen.Add(l)).ToList();
        // The generic "Agent" display name is replaced with a name derived from the raw agent
        // value.
        var label = s.Agent.DisplayName == "Agent" ? HubLayout.DisplayName(s.Agent.RawValue) : s.Agent.DisplayName;
        // The separate row is shown only with Phone wording, and only while IsBusy or IsWaiting
        // holds.
        var showRow = wording == StatusWording.Phone
            && (SessionActivityExtensions.IsBusy(s.Activity) || SessionActivityExtensions.IsWaiting(s.Activity));
        return new SessionTile(
            s.Uid,
            name,
            s.Agent.RawValue,
            label,
            Raw(s.Activity),
            stateWord,
            Ms(s.ActivitySince),
            showRow,
            toolName,
            s.ToolKind is { } kind ? Raw(kind) : "",
            detailLines,
            s.SubagentCount,
            s.Host == "local" ? null : s.Host,
            s.Model ?? "",
            V3Seeds.Fnv1a(s.Uid)
        );
    }

    public static HubState Hub(HubSummary hub)
    {
        // "working" sums the counts of every activity for which IsBusy holds. The headline prefers
        // waiting over working over Quiet: 2 waiting and 5 working gives "2 waiting" with raw
        // state waitingPermission.
        var working = hub.Counts.Where(kv => SessionActivityExtensions.IsBusy(kv.Key)).Sum(kv => kv.Value);
        var waiting = hub.WaitingCount;
        // Activities with a zero count are left out, and the health counts are keyed by raw
        // activity string.
        var healthCounts = hub.Counts.Where(kv => kv.Value > 0).ToDictionary(kv => Raw(kv.Key), kv => kv.Value);
        var firstWaiting = hub.FirstWaitingName;
        // The page label is one-based and appears only when there are several pages: page 0 of 3
        // reads "Page 1 of 3". The last argument records whether a topic is active.
        return new HubState(
            "Hub",
            waiting > 0 ? $"{waiting} waiting" : working > 0 ? $"{working} working" : "Quiet",
            waiting > 0 ? "waitingPermission" : working > 0 ? "thinking" : "idle",
            hub.Page,
            hub.PageCount,
            hub.PageCount > 1 ? $"Page {hub.Page + 1} of {hub.PageCount}" : "",
            healthCounts,
            hub.PageActivities.Select(a => Raw(a)).ToList(),
            hub.PageAgents.Select(a => a.RawValue).ToList(),
            hub.LeadAgent?.RawValue ?? "",
            Array.Empty<string>(),
            "",
            firstWaiting != null ? new[] { firstWaiting } : Array.Empty<string>(),
            hub.WaitingTarget?.Name,
            hub.ActiveTopicID != null
        );
    }

    /// <summary>
    /// Null, empty and whitespace-only text become null, so the ?? chains move on to the next
    /// candidate. Text that is not blank comes back untrimmed.
    /// </summary>
    internal static string? NonBlank(string? t) => string.IsNullOrWhiteSpace(t) ? null : t;

    /// Pure layout + theme adapter. `specs` holds per-adapter palettes;
    /// unconfigured raw values fall back to AdapterPaletteSpec.BuiltInDefault.
    public static RenderState State(
        PadLayout layout,
        DateTimeOffset now,
        StatusWording wording,
        IReadOnlyDictionary<string, AdapterPaletteSpec>? specs = null,
        double brightness = 1,
        bool textHidden = false,
        bool keyGlyphs = true)
    {
        var keys = new List<GridKey>();
        var tiles = new Dictionary<string, SessionTile>();
        HubState? hubState = null;
        // These are the agent raw values on this page; only they get an entry in the theme's agent
        // map.
        var usedRaws = new HashSet<string>();
        foreach (var content in layout.Keys)
        {
            switch (content)
            {
                case KeyContent.Session sessionKey:
                    keys.Add(new GridKey("session", sessionKey.Snapshot.Uid));
                    // Tiles are keyed by uid, so a repeated uid overwrites the earlier tile while
                    // the grid keeps both keys.
                    tiles[sessionKey.Snapshot.Uid] = Session(sessionKey.Snapshot, now, wording);
                    usedRaws.Add(sessionKey.Snapshot.Agent.RawValue);
                    break;
                case KeyContent.Hub hubKey:
                    keys.Add(new GridKey("hub", ""));
                    hubState = Hub(hubKey.Summary);
                    foreach (var agent in hubKey.Summary.PageAgents) usedRaws.Add(agent.RawValue);
                    if (hubKey.Summary.LeadAgent is { } lead) usedRaws.Add(lead.RawValue);
                    break;
                // Focus keys only reference the uid, and no tile is built for them here.
                case KeyContent.Focus focusKey:
                    keys.Add(new GridKey("focus", focusKey.Snapshot.Uid));
                    break;
                case KeyContent.Topic:
                    keys.Add(new GridKey("topic", ""));
                    break;
                case KeyContent.Empty:
                    keys.Add(new GridKey("empty", ""));
                    break;
                // Any other key content becomes an image key.
                default:
                    keys.Add(new GridKey("image", ""));
                    break;
            }
        }
        var agents = new Dictionary<string, AgentSpec>();
        foreach (var raw in usedRaws)
        {
            // A configured spec for the raw value wins; otherwise the built-in default for that
            // agent kind is used.
            var spec = specs != null && specs.TryGetValue(raw, out var found)
                ? found
                : AdapterPaletteSpec.BuiltInDefault(new AgentKind(raw));
            // Per-state overrides are re-keyed from the activity enum to the name that
            // ActivityName returns. A null States map stays null.
            agents[raw] = new AgentSpec(
                spec.BaseHue,
                spec.Chroma,
                spec.Lightness,
                spec.AnchorAttention,
                spec.AttentionHue,
                spec.States?.ToDictionary(kv => ExternalAdapterSource.ActivityName(kv.Key), kv => kv.Value)
            );
        }
        // The theme starts with an empty colour-override map and carries the caller's brightness,
        // text and glyph flags.
        var theme = new RenderTheme(
            "frosted",
            new Dictionary<string, uint>(),
            brightness,
            textHidden,
            keyGlyphs,
            agents
        );
        // Any mode other than Grid or FocusMode maps to "subagents".
        var gridState = layout.Mode is PadMode.Grid ? "grid"
            : layout.Mode is PadMode.FocusMode ? "focus"
            : "subagents";
        // Without a hub key, the grid reports page 0 of 1.
        return new RenderState(
            Ms(now),
            theme,
            new GridState(gridState, hubState?.Page ?? 0, hubState?.PageCount ?? 1, keys),
            tiles,
            hubState
        );
    }
}

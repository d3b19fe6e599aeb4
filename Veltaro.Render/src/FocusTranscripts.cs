/*
 * Keeps a bounded transcript per session of tool labels and message text, built up from successive
 * session snapshots. The plan overload collects each session shown on a key once and passes it to
 * the snapshot overload, which updates that session's log. A shared tick counter makes generated
 * ids unique and records when each log was last noted, so the least recently seen session can be
 * evicted. Version rises only when an entry is added or rewritten, so readers can skip logs that
 * did not change.
 */
using Veltaro.Sessions;

namespace Veltaro.Render;
/// <summary>
/// Per-session transcript of observed tool labels and message texts,
/// bounded in entries, characters per entry and tracked sessions.
/// </summary>
public sealed class FocusTranscripts
{
    /// <summary>
    /// Tool separates tool-label entries from message entries, and TruncatedStart marks text whose
    /// beginning was cut off.
    /// </summary>
    public sealed record Entry(string Text, bool Tool, string Id = "",
        DateTimeOffset? At = null, ToolKind? ToolKind = null,
        bool TruncatedStart = false);

    public sealed class Log
    {
        public string Uid { get; set; }

        public int Version { get; set; }

        /// <summary>The current tool's id (null when no tool label is shown).</summary>
        public string ActiveToolID { get; set; }

        /// <summary>Fragments of one message id share one entry.</summary>
        public string MessageID { get; set; }

        public List<Entry> Entries { get; set; } = new();
        public string RawMessage { get; set; }
        public string RawTool { get; set; }
        /// <summary>
        /// Holds the tick of the latest Note for this session and is compared across logs to choose
        /// which one to evict.
        /// </summary>
        internal ulong Seen { get; set; }
    }

    public const int MaxEntries = 24;
    public const int MaxChars = 4000;
    public const int MaxSessions = 32;

    private readonly Dictionary<string, Log> logs = new();
    private ulong tick;

    public Log this[string uid] => logs.GetValueOrDefault(uid);

    public void Note(SessionSnapshot s)
    {
        tick++;
        if (!logs.TryGetValue(s.Uid, out var log))
            logs[s.Uid] = log = new Log { Uid = s.Uid };
        log.Seen = tick;
        var changed = false;

        if (s.ToolLabel != log.RawTool)
        {
            log.RawTool = s.ToolLabel;
            log.ActiveToolID = null;
            // Collapses runs of whitespace, so "  Read   file " becomes "Read file". A blank label
            // still clears ActiveToolID but adds no entry.
            var label = string.Join(" ", (s.ToolLabel ?? "").Split(
                (char[])null, StringSplitOptions.RemoveEmptyEntries));
            if (label.Length > 0)
            {
                log.ActiveToolID = $"{s.Uid}/observed-{tick}";
                log.Entries.Add(new Entry("› " + label, true,
                    $"{s.Uid}/observed-{tick}", s.LastEventAt, s.ToolKind));
                changed = true;
            }
        }

        if (s.MessageText != log.RawMessage || s.MessageID != log.MessageID)
        {
            var text = (s.MessageText ?? "").Trim();
            // Keeps only the tail. A 4500-character text keeps its last 4000 characters and is
            // flagged as truncated.
            var shown = text.Length <= MaxChars ? text
                : text[^MaxChars..];
            var truncated = text.Length > MaxChars;
            if (shown.Length > 0)
            {
                // Finds the newest message entry, skipping tool entries, so that a streamed
                // message updates its entry in place.
                var i = -1;
                for (var j = log.Entries.Count - 1; j >= 0; j--)
                    if (!log.Entries[j].Tool) { i = j; break; }
                bool same = false;
                if (i >= 0)
                    same = s.MessageID != null ? s.MessageID == log.MessageID
                        : shown.StartsWith(log.Entries[i].Text)
                            || log.Entries[i].Text.StartsWith(shown)
                            || (!string.IsNullOrEmpty(log.RawMessage)
                                && (s.MessageText ?? "").StartsWith(log.RawMessage));
                if (same)
                {
                    if (log.Entries[i].Text != shown
                        || log.Entries[i].TruncatedStart != truncated)
                    {
                        log.Entries[i] = log.Entries[i] with
                        {
                            Text = shown,
                            TruncatedStart = truncated,
                        };
                        changed = true;
                    }
                }
                else
                {
                    log.Entries.Add(new Entry(shown, false,
                        s.MessageID != null ? $"{s.Uid}/message-{s.MessageID}"
                            : $"{s.Uid}/observed-{tick}",
                        s.LastEventAt, null, truncated));
                    changed = true;
                }
            }
            // Both raw values are stored even when the text is blank, so a repeated snapshot skips
            // this block.
            log.RawMessage = s.MessageText;
            log.MessageID = s.MessageID;
        }
        // Drops the oldest entries first. With 26 entries, the first 2 are removed.
        if (log.Entries.Count > MaxEntries)
            log.Entries.RemoveRange(0, log.Entries.Count - MaxEntries);
        if (changed) log.Version++;

        if (logs.Count > MaxSessions)
        {
            var oldest = logs.MinBy(kv => kv.Value.Seen).Key;
            // Each call adds at most one log, so removing one keeps the count at MaxSessions.
            if (oldest != s.Uid) logs.Remove(oldest);
        }
    }

    /// <summary>Feed one pad plan: every session shown on a key, noted once.</summary>
    public void Note(PadPlan plan)
    {
        // Stops a session that appears on several keys from being noted twice, which would add a
        // second tick for it.
        var seen = new HashSet<string>();
        foreach (var c in plan.Layout.Keys)
        {
            var s = c is KeyContent.Session k ? k.Snapshot
                : c is KeyContent.Focus f ? f.Snapshot
                : null;
            if (s != null && seen.Add(s.Uid)) Note(s);
        }
    }
}

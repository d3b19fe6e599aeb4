using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Veltaro.Sessions;

/// <summary>
/// A long-running Claude session's transcript, at
/// `$CLAUDE_CONFIG_DIR/projects/<project-hash>/<claudeSessionId>.jsonl`.
/// </summary>
public static class ClaudeTranscript
{
    /// <summary>
    /// The largest fresh tail read for one published event.
    /// </summary>
    public const int TailBytes = 262144;

    /// <summary>
    /// The largest tail read for one subagent transcript.
    /// </summary>
    public const int SubagentTailBytes = 65536;

    /// <summary>
    /// Claude's configuration directory under the environment in which Claude
    /// documents binding it.
    /// </summary>
    /// <param name="environment">
    /// The environment to read, or <see langword="null"/> for the process
    /// environment. An empty-string override keeps Claude's own default: Claude
    /// treats an empty value as unset.
    /// </param>
    /// <param name="home">
    /// The home directory when no override applies, or <see langword="null"/>
    /// for the profile directory.
    /// </param>
    /// <returns>
    /// The override when it names a path, otherwise the home default.
    /// </returns>
    public static string ConfigDirectory(IDictionary<string, string> environment = null, string home = null)
    {
        if (environment == null)
        {
            // Only one value is kept per key, the first non-null one.
            environment = Environment.GetEnvironmentVariables()
                .Cast<System.Collections.DictionaryEntry>()
                .GroupBy(e => (string)e.Key, e => (string)e.Value)
                .ToDictionary(g => g.Key, g => g.First(v => v != null));
        }
        // An override that is empty or only whitespace falls through to the home default.
        if (environment.TryGetValue("CLAUDE_CONFIG_DIR", out var custom))
        {
            var trimmed = HookPayload.NonEmpty(custom);
            if (trimmed != null) return trimmed;
        }
        return Path.Combine(home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
    }

    /// <summary>
    /// Find a session's transcript by searching every project's directory for
    /// <paramref name="sessionID"/>.jsonl. The project hash is Claude's own
    /// encoding of the working directory and is not asked for separately, so
    /// the search spans projects instead.
    /// </summary>
    /// <param name="sessionID">Claude's session identifier.</param>
    /// <param name="configDirectory">Claude's configuration directory.</param>
    /// <returns>The transcript's location, or <see langword="null"/>.</returns>
    public static string Find(string sessionID, string configDirectory)
    {
        // Rejecting ids that are not plain file names keeps the joined path inside a project
        // directory.
        if (!ClaudeSubagentLifecycle.IsFileName(sessionID)) return null;
        var projectsDir = Path.Combine(configDirectory, "projects");
        if (!ClaudeSubagentLifecycle.IsPlainDirectory(projectsDir)) return null;
        string[] projects;
        // An unreadable projects directory counts as not found rather than an error.
        try { projects = Directory.GetDirectories(projectsDir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        foreach (var proj in projects)
        {
            if (!ClaudeSubagentLifecycle.IsPlainDirectory(proj)) continue;
            var candidate = Path.Combine(proj, sessionID + ".jsonl");
            // The first project holding the file wins. Directory order is not defined, so a
            // duplicate id in two projects may resolve to either.
            if (ClaudeSubagentLifecycle.PlainFileAttributes(candidate).HasValue) return candidate;
        }
        return null;
    }

    /// <summary>The most recent assistant turn's uuid and visible text, from the tail.</summary>
    public static (string Uuid, string Text) ? LatestAssistantTextAt(string url, int tailBytes = TailBytes)
    {
        var lines = TailLines(url, tailBytes);
        return lines == null ? null : LatestAssistantText(lines);
    }

    /// <summary>
    /// The most recent assistant turn in the given lines, newest first.
    /// </summary>
    public static (string Uuid, string Text) ? LatestAssistantText(List<byte[]> lines, Action onParse = null)
    {
        for (var i = lines.Count - 1; i >= 0; i--)
        {
            var r = ParseAssistantRecord(lines[i], onParse);
            if (r != null && r.VisibleText != null)
                return (r.Id, HookPayload.TruncateTail(r.VisibleText, 2048));
        }
        return null;
    }

    /// <summary>
    /// The newest custom and automatic titles in the given lines, searching
    /// from the end and stopping once both kinds have appeared.
    /// </summary>
    public static (string CustomTitle, string AiTitle) LatestTitles(List<byte[]> lines)
    {
        string custom = null;
        string ai = null;
        bool haveCustom = false, haveAi = false;
        // The loop ends once both kinds are found. An unset title keeps being searched for.
        for (var i = lines.Count - 1; i >= 0 && !(haveCustom && haveAi); i--)
        {
            // A cheap byte search skips the JSON parse on lines that cannot hold a title record.
            var wantCustom = !haveCustom && IndexOf(lines[i], Encoding.UTF8.GetBytes("\"custom-title\""), 0) >= 0;
            var wantAi = !haveAi && IndexOf(lines[i], Encoding.UTF8.GetBytes("\"ai-title\""), 0) >= 0;
            if (!wantCustom && !wantAi) continue;
            JsonValue rec;
            try { rec = JsonValue.Parse(lines[i]); }
            catch (System.Text.Json.JsonException) { continue; }
            // A line holding both markers can only supply the custom title, because of the else
            // branch.
            if (wantCustom && rec["type"]?.Str == "custom-title")
            {
                // A found record with a missing title still counts as found, so an older title is
                // never used instead of it.
                custom = rec["customTitle"]?.Str?.Trim();
                haveCustom = true;
            }
            else if (wantAi && rec["type"]?.Str == "ai-title")
            {
                ai = rec["aiTitle"]?.Str?.Trim();
                haveAi = true;
            }
        }
        return (custom, ai);
    }

    // MARK: - Subagents

    /// <summary>
    /// A subagent reconstructed for restore: whatever evidence the transcript
    /// alone can vouch for.
    /// </summary>
    public sealed record RestoredSubagent
    {
        /// <summary>Claude's own agent id.</summary>
        public required string Id { get; init; }

        /// <summary>The agent type, from the agent's metadata.</summary>
        public string AgentType { get; init; }

        /// <summary>The workflow run this subagent belongs to, if any.</summary>
        public string WorkflowRunID { get; init; }
        public ClaudeSubagentMeta Meta { get; init; }

        /// <summary>A tool still running when the transcript was read.</summary>
        public string OpenTool { get; init; }

        /// <summary>The open tool's id, for its matching end event.</summary>
        public string OpenToolID { get; init; }

        /// <summary>The latest visible text, clipped.</summary>
        public string LatestText { get; init; }

        /// <summary>The transcript's own time of last activity.</summary>
        public required DateTimeOffset LastSeen { get; init; }
    }

    /// <summary>
    /// The parent's running subagents, reconstructed from the transcript after
    /// the live set is lost. The <c>.meta.json</c> beside an agent's transcript
    /// supplies its type and the <c>subagents/workflows/&lt;run&gt;/</c> path supplies the run.
    /// <see cref="RestoredSubagent.LastSeen"/> and the terminal-record check
    /// decide which are still running.
    /// </summary>
    public static List<RestoredSubagent> RunningSubagents(
        string sessionID, string configDirectory, DateTimeOffset now, double maxSilence)
    {
        var transcript = Find(sessionID, configDirectory);
        // No transcript means no evidence at all, and no evidence is never a
        // reconstruction.
        if (transcript == null) return new List<RestoredSubagent>();
        var sessionDir = Path.ChangeExtension(transcript, null);
        var subagentsDir = Path.Combine(sessionDir, "subagents");
        // The session directory shares the transcript's path without ".jsonl", and must be a plain
        // directory with a subagents directory inside.
        if (!ClaudeSubagentLifecycle.IsPlainDirectory(sessionDir)||
            !ClaudeSubagentLifecycle.IsPlainDirectory(subagentsDir)) return new List<RestoredSubagent>();
        // Each workflow run's own dir, then `agent-*.jsonl` at the top level.
        var files = new List<(string File, string Run)>();
        var lifecycle = new ClaudeSubagentLifecycle();
        var workflowAgents = new Dictionary<string, HashSet<string>>();
        var journalSeen = new Dictionary<string, DateTimeOffset>();
        var workflows = Path.Combine(subagentsDir, "workflows");
        if (ClaudeSubagentLifecycle.IsPlainDirectory(workflows))
        {
            string[] runs;
            try { runs = Directory.GetDirectories(workflows); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { runs = Array.Empty<string>(); }
            foreach (var runDir in runs)
            {
                var run = Path.GetFileName(runDir);
                if (!ClaudeSubagentLifecycle.IsFileName(run) || !ClaudeSubagentLifecycle.IsPlainDirectory(runDir)) continue;
                string[] entries;
                try { entries = Directory.GetFiles(runDir); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { entries = Array.Empty<string>(); }
                files.AddRange(entries.Select(f => (f, run)));
                var agents = lifecycle.RunningAgentIDs(run, sessionDir);
                workflowAgents[run] = agents.ToHashSet();
                if (ClaudeSubagentLifecycle.PlainFileAttributes(Path.Combine(runDir, "journal.jsonl")) is { } jattrs)
                    journalSeen[run] = jattrs.Modified;
                // Agents reported running but with no file in the run directory get their expected
                // path added, so they are still considered below.
                var known = files.Select(f => f.File).ToHashSet(StringComparer.Ordinal);
                foreach (var agent in agents)
                {
                    var file = Path.Combine(runDir, "agent-" + agent + ".jsonl");
                    if (!known.Contains(file)) files.Add((file, run));
                }
            }
        }
        string[] topFiles;
        try { topFiles = Directory.GetFiles(subagentsDir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { topFiles = Array.Empty<string>(); }
        files.AddRange(topFiles.Select(f => (f, (string)null)));
        var restored = new List<RestoredSubagent>();
        foreach (var (file, fileRun) in files)
        {
            var name = Path.GetFileName(file);
            if (!name.StartsWith("agent-", StringComparison.Ordinal) ||
                !name.EndsWith(".jsonl", StringComparison.Ordinal)) continue;
            // "agent-X.jsonl" yields "X". The IsFileName check rejects ids that could leave the
            // directory.
            var id = name.Substring("agent-".Length, name.Length - ".jsonl".Length - "agent-".Length);
            if (!ClaudeSubagentLifecycle.IsFileName(id)) continue;
            var workflowAgent = fileRun != null && workflowAgents.TryGetValue(fileRun, out var agents) &&
                agents.Contains(id);
            var attrs = ClaudeSubagentLifecycle.PlainFileAttributes(file);
            // A workflow agent the lifecycle reports as running may have no transcript yet. Its
            // run's journal time stands in, and an agent with neither time is skipped.
            var modified = attrs?.Modified ??
                (workflowAgent && fileRun != null ? journalSeen.GetValueOrDefault(fileRun) : default(DateTimeOffset?));
            if (modified is not { } lastSeen) continue;
            // That same agent with an unreadable or absent transcript is still restored, with no
            // lines to scan.
            var lines = TailLines(file, SubagentTailBytes) ??
                (workflowAgent ? new List<byte[]>() : null);
            if (lines == null) continue;
            var restoredSubagent = new RestoredSubagent { Id = id, LastSeen = lastSeen };
            restoredSubagent = restoredSubagent with
            {
                Meta = ClaudeSubagentMeta.ReadAt(
                    Path.ChangeExtension(file, ".meta.json"), fileRun)
            };
            var type = restoredSubagent.Meta?.AgentType;
            var isWorkflow = fileRun != null ||
                (restoredSubagent.Meta?.IsWorkflow == true || type == "workflow-subagent");
            var evidence = fileRun != null
                ? lifecycle.Evidence(id, fileRun, sessionDir)
                : ClaudeSubagentLifecycle.TranscriptEvidence(file, id);
            if (evidence != ClaudeSubagentLifecycle.EvidenceKind.Completed)
            {
                var seen = false;
                var noPending = true;
                // Scanning runs newest first. The first assistant or user record fixes the pending
                // state, and the scan stops once that and some visible text have both been found.
                for (var i = lines.Count - 1; i >= 0; i--)
                {
                    var rec = ParseAssistantRecord(lines[i]);
                    if (rec != null)
                    {
                        restoredSubagent = restoredSubagent with
                            { LatestText = restoredSubagent.LatestText ?? (rec.VisibleText != null ? HookPayload.TruncateTail(rec.VisibleText, 2048) : null) };
                        if (!seen)
                        {
                            seen = true;
                            if (rec.ToolUses.Count > 0)
                            {
                                (var openID, var openTool) = rec.ToolUses[^1];
                                restoredSubagent = restoredSubagent with { OpenTool = openTool, OpenToolID = openID };
                            }
                            else noPending = rec.StopReason != "end_turn";
                        }
                    }
                    else if (!seen && ParseType(lines[i]) == "user") seen = true;
                    if (seen && restoredSubagent.LatestText != null) break;
                }
                restoredSubagent = restoredSubagent with
                {
                    AgentType = type,
                    WorkflowRunID = fileRun
                };
                // Silence for maxSilence seconds or more drops an agent. The exception is a
                // workflow agent whose lifecycle evidence still says Running, which is kept
                // however old its timestamps are.
                if ((now - lastSeen).TotalSeconds >= maxSilence &&
                    (!isWorkflow || evidence != ClaudeSubagentLifecycle.EvidenceKind.Running)) continue;
                // Workflow agents are judged by lifecycle evidence alone. Other agents are dropped
                // once their newest turn ended with "end_turn" and no tool call.
                if (isWorkflow ? evidence == ClaudeSubagentLifecycle.EvidenceKind.Completed : !noPending) continue;
                restored.Add(restoredSubagent);
            }
        }
        // Ordinal id order keeps the result stable however the directories were listed.
        return restored.OrderBy(a => a.Id, StringComparer.Ordinal).ToList();
    }

    private static string ParseType(byte[] line)
    {
        try { return JsonValue.Parse(line)["type"]?.Str; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>One assistant record, decoded.</summary>
    public sealed record AssistantRecord
    {
        public required string Id { get; init; }
        public string Text { get; init; }
        /// <summary>Spoken/displayed text, falling back to visible thinking.</summary>
        public string VisibleText { get; init; }
        public required IReadOnlyList<(string Id, string Name)> ToolUses { get; init; }
        public string StopReason { get; init; }
    }

    /// <summary>
    /// One assistant record decoded from a transcript line, or null when the
    /// line is not one. Its id is the record's uuid, else the message id, else
    /// a hash of its text, always prefixed with <c>tx:</c>.
    /// </summary>
    public static AssistantRecord ParseAssistantRecord(byte[] line, Action onParse = null)
    {
        // Lines without the "assistant" token are rejected before parsing. onParse runs only for
        // lines that pass this check.
        if (IndexOf(line, Encoding.UTF8.GetBytes("\"assistant\""), 0) < 0) return null;
        onParse?.Invoke();
        JsonValue record;
        try { record = JsonValue.Parse(line); }
        catch (System.Text.Json.JsonException) { return null; }
        if (record["type"]?.Str != "assistant") return null;
        var message = record["message"];
        var content = message?["content"]?.Arr;
        if (content == null) return null;
        var text = string.Join("\n", content.Where(b => b["type"]?.Str == "text").Select(b => b["text"]?.Str ?? ""))
            .Trim();
        // Thinking blocks that are empty or whitespace-only are skipped, so they add no blank
        // lines.
        var thinking = string.Join("\n",
                content.Where(b => b["type"]?.Str == "thinking" && HookPayload.NonEmpty(b["thinking"]?.Str) != null)
                    .Select(b => b["thinking"].Str.Trim())
                    .Where(trimmed => trimmed.Length > 0));
        // Visible text prefers spoken text and falls back to thinking only when there is no text
        // at all.
        var spoken = text.Length != 0 ? text : thinking;
        // Tool uses without an id are left out, since an end event could not be matched to them.
        var toolUses = content.Where(b => b["type"]?.Str == "tool_use" && b["id"]?.Str != null)
            .Select(b => (b["id"].Str, b["name"]?.Str ?? "Tool")).ToList();
        var id = HookPayload.NonEmpty(record["uuid"]?.Str)
            ?? HookPayload.NonEmpty(message?["id"]?.Str);
        return new AssistantRecord
        {
            Id = "tx:" + (id ?? TextFallbackHash(text).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            Text = text.Length == 0 ? null : text, VisibleText = spoken.Length == 0 ? null : spoken,
            ToolUses = toolUses, StopReason = message?["stop_reason"]?.Str
        };
    }

    /// <summary>FNV-1a over the text's UTF-8 bytes.</summary>
    public static long TextFallbackHash(string text)
    {
        // This is the 64-bit FNV offset basis, and the multiplier below is the FNV prime.
        // Multiplying inside unchecked wraps modulo 2^64.
        var hash = 14695981039346656037UL;
        foreach (var b in Encoding.UTF8.GetBytes(text))
        {
            hash ^= b;
            unchecked { hash *= 1099511628211UL; }
        }
        // The cast reinterprets the bits, so the result may be negative. It is formatted with the
        // invariant culture for the id.
        return (long)hash;
    }

    /// <summary>
    /// The last <paramref name="maxBytes"/> of the file, as whole lines, each
    /// without its newline. Null only when the file cannot be opened or read.
    /// </summary>
    public static List<byte[]> TailLines(string url, int maxBytes)
    {
        if (!TryOpenPlainFile(url, out var size)) return null;
        // A negative maxBytes counts as zero, which gives an empty list rather than null.
        long want = Math.Max(0, maxBytes);
        if (size == 0 || want == 0) return new List<byte[]>();
        // Only the last maxBytes are read. For a 300000-byte file and the default 262144, reading
        // starts at byte 37856.
        var start = size > want ? size - want : 0;
        try
        {
            // ReadWrite and Delete sharing lets the file be read while its writer keeps appending
            // or removes it.
            using var fh = new FileStream(
                url, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            fh.Position = start;
            var toRead = (int)Math.Min(want, size);
            var data = new byte[toRead];
            int total = 0;
            // A single Read may return fewer bytes than asked. A short file ends the loop early,
            // and the buffer is trimmed to what arrived.
            while (total < toRead)
            {
                var n = fh.Read(data, total, toRead - total);
                if (n <= 0) break;
                total += n;
            }
            if (total < toRead) data = data[..total];
            // A final line without a newline may still be being written, so everything after the
            // last newline is dropped. A tail with no newline at all yields no lines, not null.
            if (data.Length == 0 || data[^1] != (byte)'\n')
            {
                var lastNewline = Array.LastIndexOf(data, (byte)'\n');
                if (lastNewline < 0) return new List<byte[]>();
                data = data[..(lastNewline + 1)];
            }
            var lines = SplitLines(data);
            // A cut at start usually lands mid-line, so the first line is dropped unless the byte
            // just before start is a newline. The data[0] check keeps a line whose own newline was
            // the first byte read.
            if (start > 0 && lines.Count > 0 && data.Length > 0 && data[0] != (byte)'\n')
            {
                fh.Position = start - 1;
                if (fh.ReadByte() != (byte)'\n' && lines.Count > 0) lines.RemoveAt(0);
            }
            return lines;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static List<byte[]> SplitLines(byte[] data)
    {
        var lines = new List<byte[]>();
        int start = 0;
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] == (byte)'\n')
            {
                // Empty lines from consecutive newlines are skipped. A trailing "\r" stays part of
                // the line.
                if (i > start) lines.Add(data[start..i]);
                start = i + 1;
            }
        }
        return lines;
    }

    private static bool TryOpenPlainFile(string url, out long size)
    {
        if (ClaudeSubagentLifecycle.PlainFileAttributes(url) is not { } attrs)
        { size = 0; return false; }
        size = attrs.Size;
        return true;
    }

    internal static int IndexOf(byte[] haystack, byte[] needle, int from)
    {
        // When the needle is longer than the haystack, the loop never runs and the result is -1.
        for (int i = from; i <= haystack.Length - needle.Length; i++)
        {
            int j = 0;
            while (j < needle.Length && haystack[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }
}

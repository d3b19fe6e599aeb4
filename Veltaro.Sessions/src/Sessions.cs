using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;
using System.Globalization;
using System.Security.Cryptography;

namespace Veltaro.Sessions
{
    /// <summary>Metadata sidecar for Claude sub-agents and Workflow steps.</summary>
    /// <remarks>Path: <c>[session-directory]/subagents/agent-[id].meta.json</c>, or <c>subagents/workflows/[run-id]/agent-[id].meta.json</c> for Workflow steps. A regular file under 64 KiB that fails to parse as a JSON object is skipped, not treated as a sub-agent. A workflow without a <c>workflows/[run-id].json</c> record has its name recovered from the parent transcript.</remarks>
    public sealed partial record ClaudeSubagentMeta
    {
        /// <summary>Generic agent-type names whose value says nothing about the agent.</summary>
        public static readonly HashSet<string> GenericTypes = new HashSet<string> { "general-purpose", "workflow-subagent" };

        /// <summary>Largest sidecar read in full.</summary>
        public const int MaxFileBytes = 65_536;

        /// <summary>Largest forensic workflow record read in full.</summary>
        public const int MaxWorkflowRecordBytes = 1_048_576;

        /// <summary>Script prefix searched for a workflow name.</summary>
        public const int WorkflowScriptBytes = 8192;

        /// <summary>Longest name or phase retained.</summary>
        public const int MaxNameCharacters = 80;

        /// <summary>Largest transcript searched for a plugin workflow's inline script.</summary>
        public const long MaxTranscriptBytes = 1_073_741_824;

        /// <summary>Longest transcript record whose content is decoded.</summary>
        public const int MaxTranscriptLineBytes = 4_194_304;

        public string Description { get; init; }

        public string AgentType { get; init; }

        public string Model { get; init; }

        public string WorkflowPhase { get; init; }

        public string WorkflowRunID { get; init; }

        public bool IsWorkflow => WorkflowPhase != null || WorkflowRunID != null;

        public static ClaudeSubagentMeta Parse(byte[] data, string runID)
        {
            // This check repeats the one in ReadAt because Parse is public and can be handed bytes
            // from any source.
            if (data.Length > MaxFileBytes) return null;
            JsonValue root;
            try { root = JsonValue.Parse(data); } catch (JsonException) { return null; }
            // A valid JSON value that is not an object, such as an array or a string, is treated
            // as no sidecar at all.
            if (root.Obj == null) return null;
            return new ClaudeSubagentMeta
            {
                Description = Text(root["description"]),
                AgentType = HookPayload.NonEmpty(root["agentType"]?.Str),
                Model = Text(root["model"]),
                WorkflowPhase = Text(root["workflowPhase"]),
                WorkflowRunID = runID,
            };
        }

        /// <summary>Name a <c>SubagentStart</c> payload carries: the agent's description, or a Workflow step's name.</summary>
        public static string HookName(JsonValue payload) => Text(payload["agent_description"]) ?? Text(payload["workflow_name"]);

        /// <summary>Read a sidecar, rejecting reparse points and oversized files.</summary>
        public static ClaudeSubagentMeta ReadAt(string path, string runID)
        {
            var size = PlainFileSize(path);
            if (size == null || size.Value > MaxFileBytes) return null;
            try { return Parse(File.ReadAllBytes(path), runID); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>Find the sidecar for a sub-agent: sibling directory first, then nested Workflow runs.</summary>
        public static ClaudeSubagentMeta Find(string agentID, string sessionDirectory)
        {
            // agentID becomes part of a file name, so separators, a leading dot or NUL are
            // rejected before any path is built.
            if (!IsFileName(agentID) || !IsPlainDirectory(sessionDirectory)) return null;
            var subagents = Path.Combine(sessionDirectory, "subagents");
            if (!IsPlainDirectory(subagents)) return null;
            var name = "agent-" + agentID + ".meta.json";
            var direct = ReadAt(Path.Combine(subagents, name), null);
            if (direct != null) return direct;
            var workflows = Path.Combine(subagents, "workflows");
            if (!IsPlainDirectory(workflows)) return null;
            string[] runs;
            try { runs = Directory.GetDirectories(workflows).Select(Path.GetFileName).Where(n => n != null).Select(n => n!).ToArray(); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            // Runs are visited in ordinal order so that the same sidecar wins every time when the
            // agent id appears in more than one run. The directory listing's own order is not
            // relied on.
            foreach (var run in runs.OrderBy(r => r, StringComparer.Ordinal))
            {
                // Names such as dot-prefixed directories are skipped, because the run name is also
                // passed on as WorkflowRunID and later used to build a record path.
                if (!IsFileName(run)) continue;
                var path = Path.Combine(workflows, run);
                if (IsPlainDirectory(path))
                {
                    // The run directory's name becomes WorkflowRunID, which makes IsWorkflow true
                    // even when the sidecar has no workflowPhase.
                    var meta = ReadAt(Path.Combine(path, name), run);
                    if (meta != null) return meta;
                }
            }
            return null;
        }

        /// <summary>Resolve a Workflow step to its workflow's name: the forensic record first, then whatever the parent transcript records.</summary>
        public static string WorkflowName(string runID, string sessionDirectory)
        {
            // runID is joined into "workflows/[run-id].json" and into the transcript marker, so
            // unsafe names stop here.
            if (!IsFileName(runID)) return null;
            return RecordWorkflowName(runID, sessionDirectory) ?? LaunchWorkflowName(runID, sessionDirectory);
        }

        private static string RecordWorkflowName(string runID, string sessionDirectory)
        {
            var workflows = Path.Combine(sessionDirectory, "workflows");
            if (!IsPlainDirectory(workflows)) return null;
            var record = Path.Combine(workflows, runID + ".json");
            var size = PlainFileSize(record);
            if (size == null || size.Value > MaxWorkflowRecordBytes) return null;
            try
            {
                var root = JsonValue.Parse(File.ReadAllBytes(record));
                // An explicit workflowName is preferred. A script's meta name is used only when
                // workflowName is missing or cleans to empty.
                return Text(root["workflowName"]) ?? (root["script"]?.Str is { } script ? NameInScript(script) : null);
            }
            catch (IOException) { return null; }
            catch (JsonException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>Name declared in a script's <c>export const meta = { name: ... }</c> block, searched within the script's first bytes.</summary>
        public static string NameInScript(string script)
        {
            // This cuts at a byte count rather than a character count, so a multi-byte character
            // split at the boundary decodes to a replacement character instead of throwing.
            var head = Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(script).Take(WorkflowScriptBytes).ToArray());
            var match = NameRegex().Match(head);
            return match.Success ? Text((JsonValue)match.Groups[2].Value) : null;
        }

        /// <summary>
        /// The lazy {0,8192}? gap keeps the search inside the meta block's reach, and group 1 is
        /// the opening quote, so \1 requires the same quote to close the name. Group 2 is the name
        /// itself.
        /// </summary>
        [GeneratedRegex(@"export\s+const\s+meta\s*=\s*\{[\s\S]{0,8192}?\bname\s*:\s*(['""])(.*?)\1")]
        private static partial Regex NameRegex();

        /// <summary>The workflow a plugin run was launched with, recovered from the parent transcript: the launch's own result beside its "Run ID: <c>run-id</c>", then the named script behind that call's input.</summary>
        private static string LaunchWorkflowName(string runID, string sessionDirectory)
        {
            // The parent transcript is taken to be the sibling "[session-directory].jsonl". For
            // example, ".../abc" maps to ".../abc.jsonl".
            var transcript = Path.Combine(Path.GetDirectoryName(sessionDirectory), Path.GetFileName(sessionDirectory) + ".jsonl");
            var size = PlainFileSize(transcript);
            byte[] data;
            if (size == null || size.Value > MaxTranscriptBytes) return null;
            try { data = File.ReadAllBytes(transcript); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            var marker = "Run ID: " + runID;
            var at = 0;
            // The search resumes at the end of the previous hit, so each record holding the marker
            // is looked at once. Because the needle is rebuilt on every pass, a match can also be
            // a substring of a longer run id. Line 173's exact-line test filters those out.
            while (NextLineContaining(Encoding.UTF8.GetBytes(marker), data, at) is var line && line != null)
            {
                at = line.Value.End;
                // Lines longer than this are skipped without being parsed. "at" has already
                // advanced, so the scan still moves on past them.
                if (line.Value.Length > MaxTranscriptLineBytes) continue;
                JsonValue record;
                try { record = JsonValue.Parse(data.AsSpan(line.Value.Start, line.Value.Length).ToArray()); }
                catch (JsonException) { continue; }
                if (record["type"]?.Str != "user" ||
                    record["message"]?["content"]?.Arr is not { } content) continue;
                foreach (var block in content)
                {
                    if (block["type"]?.Str != "tool_result") continue;
                    var result = ResultText(block["content"]);
                    // The match must be a whole trimmed line. Without this, "Run ID: 1" would also
                    // accept the result for "Run ID: 12".
                    if (result == null || !result.Split('\n').Any(l => l.Trim() == marker)) continue;
                    // The name is tried from the cheapest source outward. First the launch
                    // result's own workflowName, then the inline script of the matching tool_use,
                    // and last a script file named in the result text, in toolUseResult, or in the
                    // call's input.
                    if (Text(record["toolUseResult"]?["workflowName"]) is { } named) return named;
                    var input = block["tool_use_id"]?.Str is { } id ? ToolInput(id, data) : null;
                    if (input?["script"]?.Str is { } script && NameInScript(script) is { } inline) return inline;
                    foreach (var path in new[] { ScriptFileIn(result), record["toolUseResult"]?["scriptPath"]?.Str, input?["scriptPath"]?.Str })
                        if (path != null && WorkflowNameInScriptFile(path) is { } file) return file;
                }
            }
            return null;
        }

        /// <summary>Name from the script a workflow launcher points to. Only a rooted path is read, and only its first bytes.</summary>
        public static string WorkflowNameInScriptFile(string path)
        {
            // Relative paths are refused so that a path written in the transcript never resolves
            // against the process's current directory.
            if (!Path.IsPathRooted(path) || path.Contains('\0')) return null;
            var size = PlainFileSize(path);
            if (size == null || size.Value > MaxWorkflowRecordBytes) return null;
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // The buffer is capped at WorkflowScriptBytes, so a script file of up to
                // MaxWorkflowRecordBytes still costs only one 8192-byte read. A shorter file is
                // read whole.
                var data = new byte[Math.Min(WorkflowScriptBytes, stream.Length)];
                stream.ReadExactly(data);
                return NameInScript(Encoding.UTF8.GetString(data));
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static string ScriptFileIn(string result) =>
            result.Split('\n').FirstOrDefault(l => l.StartsWith("Script file: ", StringComparison.Ordinal)) is { } line
                ? line["Script file: ".Length..].Trim() : null;

        /// <summary>Input of the <c>tool_use</c> with this id.</summary>
        private static JsonValue ToolInput(string id, byte[] data)
        {
            var at = 0;
            // The id is wrapped in quotes so that only a complete JSON string value matches. A
            // longer id that merely contains this one does not.
            var needle = Encoding.UTF8.GetBytes("\"" + id + "\"");
            while (NextLineContaining(needle, data, at) is { } record)
            {
                at = record.End;
                if (record.Length > MaxTranscriptLineBytes) continue;
                JsonValue line;
                try { line = JsonValue.Parse(data.AsSpan(record.Start, record.Length).ToArray()); }
                catch (JsonException) { continue; }
                if (line["type"]?.Str != "assistant" || line["message"]?["content"]?.Arr is not { } content) continue;
                if (content.FirstOrDefault(b => b["type"]?.Str == "tool_use" && b["id"]?.Str == id) is { } block) return block["input"];
            }
            return null;
        }

        /// <summary>A tool_result's body, with part lists flattened.</summary>
        private static string ResultText(JsonValue content)
        {
            if (content?.Str is { } direct) return direct;
            if (content?.Arr is not { } parts) return null;
            return string.Join("\n", parts.Where(b => b["text"]?.Str != null).Select(b => b["text"].Str));
        }

        /// <summary>First line containing <paramref name="needle"/>, bounds excluding the newline.</summary>
        private static (int Start, int End, int Length)? NextLineContaining(byte[] needle, byte[] data, int from)
        {
            // A start at or past the end stops the loops in the callers, because "at" becomes
            // data.Length after the last line has been used.
            if (from < 0 || from >= data.Length || needle.Length == 0) return null;
            var at = IndexOf(data, needle, from);
            if (at < 0) return null;
            var start = at;
            while (start > 0 && data[start - 1] != 10) start--;
            var end = Array.IndexOf(data, (byte)10, at);
            if (end < 0) end = data.Length;
            return (start, end, end - start);
        }

        private static int IndexOf(byte[] haystack, byte[] needle, int from)
        {
            // A naive byte-by-byte scan. If the needle is longer than the haystack, the loop never
            // runs and the method returns -1.
            for (var i = from; i <= haystack.Length - needle.Length; i++)
            {
                var j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        /// <summary>First parenthesized segment of the label: the agent type when it is specific, otherwise the model. The Workflow detail, when the caller supplies it, is the workflow name plus any phase.</summary>
        public string Detail(string workflowName)
        {
            // The phase is appended after " · ", for example "Build · review". Without a supplied
            // name, the step falls back to the type or model label.
            if (IsWorkflow && workflowName != null) return WorkflowPhase == null ? workflowName : workflowName + " · " + WorkflowPhase;
            // Generic type names say nothing about the agent, so the model label is used instead.
            if (AgentType is { } agentType && !GenericTypes.Contains(agentType) && Text((JsonValue)agentType) is { } named) return named;
            return ModelName(Model);
        }

        public static string ModelName(string model)
        {
            if (model == null) return null;
            var s = model;
            var at = s.IndexOf('[');
            if (at >= 0) s = s.Substring(0, at);
            if (s.StartsWith("claude-", StringComparison.Ordinal)) s = s["claude-".Length..];
            // The first all-letter segment is taken, after dropping any "[...]" suffix and a
            // "claude-" prefix. For example, "claude-opus-4-1[1m]" becomes "Opus". A model with no
            // all-letter segment yields null.
            var word = s.Split('-').FirstOrDefault(w => w.Length > 0 && w.All(char.IsLetter));
            return word == null ? null : char.ToUpper(word[0], CultureInfo.InvariantCulture) + word[1..];
        }

        /// <summary>Cleaned text of a JSON string value, or <c>null</c>. Bidirectional formatting marks are dropped and control characters become spaces.</summary>
        private static string Text(JsonValue v)
        {
            if (v?.Str is not { } raw) return null;
            var kept = new StringBuilder();
            foreach (var c in raw)
                if (c is not ('\u061C' or '\u200E' or '\u200F' or >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069')) kept.Append(char.IsControl(c) ? ' ' : c);
            var cleaned = ToolLabel.Clean(kept.ToString(), MaxNameCharacters);
            // A value that cleans to empty counts as absent, which lets the ?? fallbacks move on
            // to the next source.
            return cleaned.Length == 0 ? null : cleaned;
        }

        /// <summary>
        /// The method throws on null, so callers must pass a non-null string.
        /// </summary>
        public static bool IsFileName(string s) => s.Length > 0 && !s.Contains('/') && !s.Contains('\\') && !s.StartsWith('.') && !s.Contains('\0');

        /// <summary>Size of a regular file, refusing reparse points; <c>null</c> when there isn't one to read.</summary>
        public static long? PlainFileSize(string path)
        {
            try
            {
                var info = new FileInfo(path);
                // A reparse point is refused even when its target exists, so links never lead the
                // reads elsewhere.
                return (info.Attributes & FileAttributes.ReparsePoint) != 0 || !info.Exists ? null : info.Length;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        public static bool IsPlainDirectory(string path)
        {
            try
            {
                var info = new DirectoryInfo(path);
                return info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>Cheap, single-file snapshot of transcript creation time, mtime and size.</summary>
    public readonly record struct SessionFileRevision
    {
        public long CreationUtc { get; }

        public long Length { get; }

        public long LastWriteUtc { get; }

        private SessionFileRevision(long creationUtc, long length, long lastWriteUtc)
        {
            CreationUtc = creationUtc;
            Length = length;
            LastWriteUtc = lastWriteUtc;
        }

        public static SessionFileRevision? Read(string path)
        {
            try
            {
                var info = new FileInfo(path);
                // Links are reported as no revision, which matches the refusal used for sidecars.
                if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) return null;
                return new SessionFileRevision(info.CreationTimeUtc.Ticks, info.Length, info.LastWriteTimeUtc.Ticks);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
        }
    }
}

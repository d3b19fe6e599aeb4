/*
 * Turns each line of a Codex `rollout-*.jsonl` file into a CodexRolloutRecord whose event says
 * what the line reports. Parse(ReadOnlySpan) first runs Sniff, which looks for fixed byte markers
 * in the first 320 bytes of the line. When the type it finds is in SkippedKinds, the line becomes
 * a plain Activity record and is never JSON-decoded. Any other line is decoded and sent through
 * Parse(JsonValue), which hands it to EventMessage, CompletedItem or ResponseItem by its top-level
 * "type". The helpers build display labels and question text, and CodexAppLink builds thread deep
 * links.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using JsonException = System.Text.Json.JsonException;

namespace Veltaro.Sessions;

/// <summary>CodexRolloutRecord: one decoded `rollout-*.jsonl` line.</summary>
public sealed record CodexRolloutRecord(DateTimeOffset? Timestamp, int? Ordinal, CodexRolloutEvent Event, string? RequestText = null);

/// <summary>CodexRolloutParser: byte-level skeleton sniff for skipped kinds; full JSON decode otherwise.</summary>
public static class CodexRolloutParser
{
    /// <summary>
    /// Byte caps handed to TruncateTail and TruncateHead for agent messages and question text.
    /// </summary>
    public const int MaxMessageBytes = 2_048;
    public const int MaxQuestionBytes = 200;
    /// <summary>
    /// Each entry is either a bare top-level type or "type/payloadType", the two key shapes Sniff
    /// returns.
    /// </summary>
    public static readonly HashSet<string> SkippedKinds = new(StringComparer.Ordinal)
    {
        "response_item/message", "response_item/reasoning", "response_item/compaction",
        "response_item/agent_message", "event_msg/token_count", "compacted",
        "token_usage_record", "world_state", "inter_agent_communication_metadata",
    };

    /// <summary>
    /// Returns null when the line fails to decode or is not a JSON object; Sniff returning null
    /// only sends the line on to the full decode.
    /// </summary>
    public static CodexRolloutRecord? Parse(ReadOnlySpan<byte> line)
    {
        // Skip-set pre-check: skeleton markers found in bounded bytes, no decode.
        // Only type and timestamp are read; other payloads decode fully.
        var sniffed = Sniff(line);
        // Skipped lines keep their sniffed timestamp but get no ordinal and no request text.
        if (sniffed is { } sniff && SkippedKinds.Contains(sniff.type)) return new CodexRolloutRecord(sniff.timestamp, null, CodexRolloutEvent.Activity);
        JsonValue json;
        // Both exception types mean an undecodable line and give null rather than propagating.
        try { json = JsonValue.Parse(line); } catch (JsonException) { return null; } catch (InvalidOperationException) { return null; }
        if (json.Tag != JsonValue.TagKind.Object) return null;
        return Parse(json);
    }

    /// <summary>
    /// Encodes to UTF-8 so string input also goes through the Sniff pre-check.
    /// </summary>
    public static CodexRolloutRecord? Parse(string line) => Parse(System.Text.Encoding.UTF8.GetBytes(line));

    public static CodexRolloutRecord Parse(JsonValue json)
    {
        // A timestamp that ParseTimestamp rejects gives a null Timestamp and does not reject the
        // record.
        var timestamp = json["timestamp"]?.Str is { } ts ? ParseTimestamp(ts) : null;
        var ordinal = json["ordinal"]?.IntValue;
        var payload = json["payload"] ?? JsonValue.Null;
        // A session_meta line only becomes SessionMeta when its payload id passes NonEmpty;
        // otherwise it is Activity.
        var evt = json["type"]?.Str switch
        {
            "session_meta" => payload["id"]?.Str is { } id
                ? HookPayload.NonEmpty(id) is { } tid ? new CodexRolloutEvent.SessionMeta(new CodexThreadMeta(tid,
                    HookPayload.NonEmpty(payload["cwd"]?.Str), HookPayload.NonEmpty(payload["originator"]?.Str),
                    CodexThreadKind.From(payload["source"], payload["thread_source"]),
                    HookPayload.NonEmpty(payload["cli_version"]?.Str))) : CodexRolloutEvent.Activity
                : CodexRolloutEvent.Activity,
            "turn_context" => new CodexRolloutEvent.TurnContext(
                HookPayload.NonEmpty((payload["cwd"]?.Str)), HookPayload.NonEmpty(payload["model"]?.Str)),
            "event_msg" => EventMessage(payload),
            "response_item" => ResponseItem(payload),
            _ => CodexRolloutEvent.Activity,
        };
        // Request text is computed apart from evt: the name must start with request_user_input and
        // "arguments" must be a string that itself parses as JSON.
        string? requestText = null;
        if (json["type"]?.Str == "response_item" && (payload["name"]?.Str?.StartsWith("request_user_input", StringComparison.Ordinal) ?? false)
            && payload["arguments"]?.Str is { } arguments && TryParseJson(arguments) is { } questions)
            requestText = RequestText.Readable(questions);
        return new CodexRolloutRecord(timestamp, ordinal, evt, requestText);
    }

    /// <summary>
    /// turn_id is read once and shared by the task_started, task_complete and turn_aborted events.
    /// </summary>
    private static CodexRolloutEvent EventMessage(JsonValue p)
    {
        var turnID = HookPayload.NonEmpty(p["turn_id"]?.Str);
        return p["type"]?.Str switch
        {
            "task_started" => new CodexRolloutEvent.TaskStarted(turnID),
            "task_complete" => new CodexRolloutEvent.TaskComplete(turnID,
                HookPayload.NonEmpty(p["last_agent_message"]?.Str) is { } msg ? HookPayload.TruncateTail(msg, MaxMessageBytes) : null,
                ErrorClass(p["error"])),
            "turn_aborted" => new CodexRolloutEvent.TurnAborted(turnID, HookPayload.NonEmpty(p["reason"]?.Str)),
            "item_completed" => CompletedItem(p["item"] ?? JsonValue.Null),
            _ => CodexRolloutEvent.Activity,
        };
    }

    /// <summary>
    /// Only AgentMessage and CommandExecution items give their own events; any other item type
    /// becomes Activity.
    /// </summary>
    private static CodexRolloutEvent CompletedItem(JsonValue item)
    {
        switch (item["type"]?.Str)
        {
            case "AgentMessage":
                var items = item["content"]?.Arr ?? Array.Empty<JsonValue>();
                // Content parts without a "text" string are dropped, and the rest are joined with
                // no separator.
                var text = string.Concat(items.Select(c => c["text"]?.Str).Where(t => t != null));
                if (text.Length == 0) return CodexRolloutEvent.Activity;
                // string.GetHashCode is randomized per process in .NET, so this fallback id
                // repeats for the same text only within one running process.
                var fallbackID = "codex:" + text.GetHashCode();
                return new CodexRolloutEvent.AgentMessage(HookPayload.NonEmpty(item["id"]?.Str) ?? fallbackID, HookPayload.TruncateTail(text, MaxMessageBytes));
            case "CommandExecution":
                return new CodexRolloutEvent.CommandCompleted(CommandLabel(item));
            default:
                return CodexRolloutEvent.Activity;
        }
    }

    /// <summary>
    /// The three call types share one path, and the three output types share another; a missing
    /// call_id gives Activity in both.
    /// </summary>
    private static CodexRolloutEvent ResponseItem(JsonValue p)
    {
        switch (p["type"]?.Str)
        {
            case "custom_tool_call":
            case "function_call":
            case "local_shell_call":
                {
                    if (HookPayload.NonEmpty(p["call_id"]?.Str) is not { } callID) return CodexRolloutEvent.Activity;
                    var name = p["name"]?.Str ?? "tool";
                    var ns = HookPayload.NonEmpty(p["namespace"]?.Str);
                    // isQuestion needs the exact name, while the prefix test also accepts
                    // request_user_input_async, so both variants collect question text and specs.
                    var isQuestion = name == "request_user_input";
                    var isQuestionAsync = name.StartsWith("request_user_input", StringComparison.Ordinal);
                    var question = isQuestionAsync ? QuestionText(p["arguments"]) : null;
                    // local_shell_call is always the Shell kind, whatever its name says.
                    var label = p["type"]?.Str == "local_shell_call" ? ToolKind.Shell : ToolLabel.Kind(name, ns);
                    var questions = isQuestionAsync ? QuestionSpecs(p["arguments"]) : Array.Empty<QuestionSpec>();
                    // ToolLabelFor supplies the status verb, separate from the kind in label.
                    return new CodexRolloutEvent.ToolStarted(callID, ToolLabelFor(name, ns), question, isQuestion, label, questions);
                }
            case "custom_tool_call_output":
            case "function_call_output":
            case "local_shell_call_output":
                return HookPayload.NonEmpty(p["call_id"]?.Str) is { } finishedID ? new CodexRolloutEvent.ToolFinished(finishedID) : CodexRolloutEvent.Activity;
            default:
                return CodexRolloutEvent.Activity;
        }
    }

    // MARK: - tool → status verb

    public static string ToolLabelFor(string name, string? @namespace) => name switch
    {
        "exec" or "exec_command" or "shell" or "local_shell" or "container.exec" => "Running",
        "apply_patch" => "Edit",
        "request_user_input" or "request_user_input_async" => "Question",
        _ when @namespace == "clock" || name == "sleep" => "Waiting",
        _ when @namespace == "collaboration" || name is "spawn_agent" or "send_message" or "wait_agent" or "followup_task" or "list_agents" => "Agents",
        _ when name.StartsWith("mcp__", StringComparison.Ordinal) => ToolLabel.Summarize(name, null, null, false),
        _ => ToolLabel.Clean(@namespace is { } ns ? ns + "·" + name : name, 40),
    };

    /// <summary>CommandLabel: parsed_cmd summary (a search with neither query nor path labels the bare search), else the literal argv command.</summary>
    public static string CommandLabel(JsonValue item)
    {
        // Only the first parsed_cmd entry decides the label.
        var first = item["parsed_cmd"]?[0];
        string label;
        string? desc;
        switch (first?["type"]?.Str)
        {
            case "read":
                label = "Read";
                {
                    // "name" takes precedence over "path".
                    var path = Field(first, "name") ?? Field(first, "path");
                    desc = path is null ? null : ToolLabel.Basename(path);
                    break;
                }
            case "search":
                label = "Search";
                // The query wins over the path; with neither, the label is just "Search".
                desc = Field(first, "query")
                    ?? (Field(first, "path") is { } searchPath ? ToolLabel.Basename(searchPath) : null);
                break;
            case "list_files":
                label = "List";
                desc = Field(first, "path") is { } pathValue ? ToolLabel.Basename(pathValue) : null;
                break;
            default:
                label = "Shell";
                var argv = item["command"]?.Arr?.Select(v => v.Str).Where(v => v != null).ToList();
                // Uses "cmd", else the last argv element, else "command" as a plain string; for
                // argv ["bash","-lc","ls -la"] that gives "ls -la".
                desc = Field(first, "cmd")
                    ?? (argv is { Count: > 0 } ? argv[^1] : null)
                    ?? item["command"]?.Str;
                if (desc != null) desc = ToolLabel.FirstLine(desc);
                break;
        }
        var d = desc is null ? null : ToolLabel.Clean(desc, 80);
        // Label and description are joined with two spaces, and an empty description leaves the
        // label alone.
        return string.IsNullOrEmpty(d) ? label : label + "  " + d;
    }

    private static string? Field(JsonValue? first, string key) => HookPayload.NonEmpty(first?[key]?.Str);

    /// <summary>
    /// "arguments" holds JSON encoded as a string, so it is parsed a second time; only the first
    /// question is read, trying question, then title, then header.
    /// </summary>
    public static string? QuestionText(JsonValue? arguments)
    {
        if (arguments?.Str is not { } argsText || TryParseJson(argsText) is not { } args) return null;
        var q = args["questions"]?[0];
        var harvested = HookPayload.NonEmpty(q?["question"]?.Str) ?? HookPayload.NonEmpty(q?["title"]?.Str) ?? HookPayload.NonEmpty(q?["header"]?.Str);
        return harvested is { } h ? HookPayload.TruncateHead(h, MaxQuestionBytes) : null;
    }

    public static IReadOnlyList<QuestionSpec> QuestionSpecs(JsonValue? arguments)
    {
        // Any failure along the way gives an empty list, never null.
        if (arguments?.Str is not { } argsText || TryParseJson(argsText) is not { } args) return Array.Empty<QuestionSpec>();
        return (IReadOnlyList<QuestionSpec>?)HookPayload.QuestionSpecs(args["questions"]) ?? Array.Empty<QuestionSpec>();
    }

    /// <summary>
    /// A missing or JSON-null error gives null, and any other error gives at least "error".
    /// </summary>
    public static string? ErrorClass(JsonValue? error)
    {
        if (error == null || error.Tag == JsonValue.TagKind.Null) return null;
        var info = error["codex_error_info"];
        if (HookPayload.NonEmpty(info?.Str) is { } scalar) return HookPayload.TruncateHead(scalar, 60);
        // Keys are sorted ordinally so the result does not depend on object key order:
        // {"b":…,"a":…} gives "a".
        if (info?.Obj is { } obj && obj.Keys.OrderBy(k => k, StringComparer.Ordinal).FirstOrDefault() is { } firstKey) return HookPayload.TruncateHead(firstKey, 60);
        return "error";
    }

    /// <summary>
    /// Returns null when parsing throws JsonException.
    /// </summary>
    private static JsonValue? TryParseJson(string s) { try { return JsonValue.Parse(s); } catch (JsonException) { return null; } }

    // MARK: - skeleton marker search (Sniff)

    private static readonly byte[] TypeMarker = Encoding.UTF8.GetBytes("\"type\":\"");
    private static readonly byte[] TimestampMarker = Encoding.UTF8.GetBytes("\"timestamp\":\"");
    /// <summary>
    /// The leading comma makes this match only right after the closing quote of the top-level type
    /// value.
    /// </summary>
    private static readonly byte[] PayloadTypeMarker = Encoding.UTF8.GetBytes(",\"payload\":{\"type\":\"");

    /// <summary>Sniff: NEEDLE-STYLE on UTF-8 bytes, no String searches. Returns type+timestamp, plus the payload type if it sits immediately after the top-level type value.</summary>
    public static (string type, DateTimeOffset? timestamp)? Sniff(ReadOnlySpan<byte> bytes)
    {
        // Only the first 320 bytes are searched, and markers contain no whitespace, so `"type":
        // "x"` is not found and the line gets a full decode.
        var head = bytes[..Math.Min(bytes.Length, 320)];
        if (StringValue(TypeMarker, head, 0) is not { } typeHit) return null;
        var type = typeHit.value;
        var afterType = typeHit.end;
        // The timestamp is searched from the start on its own, so it may come before or after the
        // type.
        var timestamp = StringValue(TimestampMarker, head, 0) is { } t ? ParseTimestamp(t.value) : null;
        // payload type is only taken when it follows the top-level type directly
        if (head.Length >= afterType + PayloadTypeMarker.Length
            && head.Slice(afterType, PayloadTypeMarker.Length).SequenceEqual(PayloadTypeMarker)
            && StringValue(PayloadTypeMarker, head, afterType) is { } payloadHit)
            return (type + "/" + payloadHit.value, timestamp);
        // For `"type":"event_msg","payload":{"type":"token_count"` the key is
        // "event_msg/token_count"; without the payload marker it is just "event_msg".
        return (type, timestamp);
    }

    /// <summary>StringValue: the unescaped string value right after the first marker at or past <paramref name="from"/>, and the offset behind its closing quote.</summary>
    private static (string value, int end)? StringValue(ReadOnlySpan<byte> marker, ReadOnlySpan<byte> bytes, int from)
    {
        // Rejects a start offset that leaves no room for the marker.
        if (marker.Length > bytes.Length || from > bytes.Length - marker.Length) return null;
        for (int i = from; i <= bytes.Length - marker.Length; i++)
        {
            // Checking the first byte before SequenceEqual avoids a slice comparison at most
            // positions.
            if (bytes[i] != marker[0] || !bytes.Slice(i, marker.Length).SequenceEqual(marker)) continue;
            var start = i + marker.Length;
            var length = bytes[start..].IndexOf((byte)'"');
            // A value cut off by the 320-byte head has no closing quote, so null is returned.
            if (length < 0) return null;
            var value = bytes.Slice(start, length);
            // Escaped values are refused rather than unescaped, which sends the line to the full
            // JSON decode.
            if (value.IndexOf((byte)'\\') >= 0) return null;
            return (Encoding.UTF8.GetString(value), start + length + 1);
        }
        return null;
    }

    private static readonly string[] IsoFormats = { @"yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", @"yyyy-MM-dd'T'HH:mm:ss'Z'",
        @"yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", @"yyyy-MM-dd'T'HH:mm:sszzz" };

    /// <summary>Timestamp: No-Z rollout timestamps (`…T16:05:00` ending '0') stay nullable, no fabricated time.</summary>
    public static DateTimeOffset? ParseTimestamp(string s)
    {
        // ASCII fast path: manual UTC field math; other shapes go through the exact ISO formats (nullable, never fabricated).
        if (s.Length == 24 && s[4] == '-' && s[7] == '-' && s[10] == 'T' && s[13] == ':' && s[16] == ':' && s[19] == '.' && s[23] == 'Z'
            && Num(s, 0, 4) is { } yyyy && Num(s, 5, 2) is { } mm && Num(s, 8, 2) is { } dd && Num(s, 11, 2) is { } hh && Num(s, 14, 2) is { } mi && Num(s, 17, 2) is { } ss && Num(s, 20, 3) is { } ms
            && mm is >= 1 and <= 12 && dd is >= 1 and <= 31 && hh < 24 && mi < 60 && ss < 61 && yyyy >= 1)
        {
            // Starting from day 1 and adding days means an out-of-range day, such as 31 in a
            // 30-day month, rolls into the next month instead of throwing; a seconds value of 60
            // likewise carries into the next minute.
            return new DateTimeOffset(yyyy, mm, 1, 0, 0, 0, TimeSpan.Zero).AddDays(dd - 1).AddHours(hh).AddMinutes(mi).AddSeconds(ss).AddMilliseconds(ms);
        }
        // Any other shape must match one of IsoFormats exactly; a string with neither a Z nor an
        // offset matches none and gives null.
        return DateTimeOffset.TryParseExact(s, IsoFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Reads a fixed-width decimal field and returns null if any character is not 0–9: "12a4" gives
    /// null.
    /// </summary>
    private static int? Num(string s, int from, int count)
    {
        int v = 0;
        for (int i = from; i < from + count; i++) { var d = s[i] - '0'; if (d is < 0 or > 9) return null; v = v * 10 + d; }
        return v;
    }
}

/// <summary>CodexAppLink: the `codex://threads/<id>` deep link.</summary>
public static class CodexAppLink
{
    /// <summary>OpenURL: the desktop-app deep link for a rollout's thread, or null without a plausible thread id.</summary>
    public static Uri? OpenURL(string threadID) => IsThreadID(threadID) ? new Uri("codex://threads/" + threadID) : null;

    /// <summary>IsThreadID: the opener for `codex://threads/<id>` — lowercase UUID shape only.</summary>
    public static bool IsThreadID(string id)
    {
        // Needs exactly 36 characters, hyphens at 8, 13, 18 and 23, and lowercase hex everywhere
        // else, so an uppercase UUID is rejected.
        if (id.Length != 36) return false;
        for (int i = 0; i < id.Length; i++)
        {
            var c = id[i];
            if (i is 8 or 13 or 18 or 23) { if (c != '-') return false; }
            else if ((c < 'a' || c > 'f') && (c < '0' || c > '9')) return false;
        }
        return true;
    }
}

/*
 * Turns a raw hook request body into a HookEvent. Decode parses the bytes and requires a JSON
 * object. MakeEvent then takes the session ID and event name, and Strip rebuilds the payload with
 * only the fields known for that agent and event, cutting strings to byte limits. For local
 * permission prompts and interactive tool calls, approval fields from DecisionServer are merged
 * into the stripped payload. BoundedQuestions and QuestionSpecs cap question lists, and
 * TruncateHead and TruncateTail shorten text by UTF-8 bytes without splitting grapheme clusters,
 * marking the cut with an ellipsis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Veltaro.Sessions;

public static class HookPayload
{
    /// <summary>
    /// Byte caps, measured in UTF-8, used by Strip and BoundedQuestions; the truncation helpers
    /// count the ellipsis inside these caps.
    /// </summary>
    public const int MaxMessageBytes = 2048;
    public const int MaxShortBytes = 200;
    public const int MaxLabelArgumentCharacters = 80;
    public const int MaxQuestionTextBytes = 400;
    public const int MaxQuestionHeaderBytes = 40;
    public const int MaxOptionLabelBytes = 80;
    public const int MaxOptionDescriptionBytes = 200;

    /// <summary>
    /// Returns false with NotJSONObject when parsing throws JsonException or gives anything but an
    /// object, such as an array or a bare string; otherwise the result comes from MakeEvent.
    /// </summary>
    public static bool Decode(byte[] body, string pathEventName, string host, DateTimeOffset receivedAt, AgentKind agent, out HookEvent result, out HookDecodeError error)
    {
        JsonValue json;
        try
        {
            json = JsonValue.Parse(body);
        }
        catch (JsonException) { result = null; error = HookDecodeError.NotJSONObject; return false; }

        if (json.Tag != JsonValue.TagKind.Object)
        {
            result = null;
            error = HookDecodeError.NotJSONObject;
            return false;
        }

        return MakeEvent(json, pathEventName, host, receivedAt, agent, out result, out error);
    }

    public static bool MakeEvent(JsonValue json, string pathEventName, string host, DateTimeOffset receivedAt, AgentKind agent, out HookEvent result, out HookDecodeError error)
    {
        // A missing, non-string or empty session_id rejects the event before any other field is
        // read.
        var sessionID = json["session_id"]?.Str;
        if (sessionID is not { Length: > 0 })
        {
            result = null; error = HookDecodeError.MissingSessionID; return false;
        }

        // The body's hook_event_name wins; the name taken from the request path is used only when
        // the body has none or an empty one.
        var eventNameRaw = NonEmpty(json["hook_event_name"]?.Str) ?? NonEmpty(pathEventName);
        if (eventNameRaw is null) { result = null; error = HookDecodeError.MissingEventName; return false; }
        var @event = new HookEventName(eventNameRaw);

        var agentID = NonEmpty(json["agent_id"]?.Str);
        // Strip works from the full JSON, so fields it drops are gone from the stored payload but
        // still reach the approval lookup below, which re-encodes the full JSON.
        var payload = Strip(json, @event, agent);

        // Approval details are attached only on the local host, and only for permission requests
        // and for PreToolUse of a tool listed in InteractiveTools; every other case keeps the
        // stripped payload as is.
        if (host == "local"
            && (@event == HookEventName.PermissionRequest
                || (@event == HookEventName.PreToolUse && InteractiveTools.Contains(json["tool_name"]?.Str ?? ""))))
        {
            // The parsed JSON is encoded back to UTF-8 bytes because ApprovalFieldsOf takes a raw
            // body.
            var rawBody = json.Encoded();
            var approval = DecisionServer.ApprovalFieldsOf(Encoding.UTF8.GetBytes(rawBody));
            if (approval is not null)
            {
                // A new dictionary is filled from the stripped fields so they can be changed and
                // wrapped in a fresh object; a null object map starts it empty.
                var fields = new Dictionary<string, JsonValue>(payload.Obj ?? new Dictionary<string, JsonValue>());
                // When the source gives no request text the key is removed, so request_text is
                // absent rather than null next to request_shortened.
                if (approval.RequestText is not null)
                    fields["request_text"] = JsonValue.String(approval.RequestText);
                else
                    fields.Remove("request_text");
                fields["request_shortened"] = JsonValue.Bool(approval.ShortenedBySource);
                payload = JsonValue.Object(fields);
            }
        }

        result = new HookEvent
        {
            Name = @event,
            SessionID = sessionID,
            AgentID = agentID,
            Host = host,
            Agent = agent,
            ReceivedAt = receivedAt,
            Payload = payload,
        };
        error = HookDecodeError.NotJSONObject;
        return true;
    }

    /// <summary>
    /// Builds a new object holding only allowed keys. It takes the shared identity keys, then the
    /// agent-specific keys, then keys chosen by event name; events not listed add nothing beyond
    /// the shared set. A non-object payload gives an empty object.
    /// </summary>
    public static JsonValue Strip(JsonValue payload, HookEventName @event, AgentKind agent = default)
    {
        // A default or empty agent is treated as ClaudeCode, so callers that omit the agent get
        // the Claude key set.
        if (agent.RawValue is null or { Length: 0 }) agent = AgentKind.ClaudeCode;
        var src = payload.Obj;
        if (src is null) return JsonValue.Object(new Dictionary<string, JsonValue>());
        var output = new Dictionary<string, JsonValue>();

        // Codex rollout events pass their five keys through whole, with no truncation and no
        // per-event rules.
        if (agent == AgentKind.Codex && @event.RawValue == "VeltaroRollout")
        {
            foreach (var key in new[] { "session_id", "cwd", "model", "session_title", "rollout" })
                if (src.TryGetValue(key, out var v)) output[key] = v;
            return JsonValue.Object(output);
        }

        // W copies a key only when its value is a string, cut from the end to maxBytes; numbers,
        // objects and missing keys are skipped. WV copies any value as it is.
        void W(string key, int maxBytes = HookPayload.MaxShortBytes)
        {
            if (src.TryGetValue(key, out var v) && v.Str is { } s) output[key] = JsonValue.String(TruncateHead(s, maxBytes));
        }
        void WV(string key)
        {
            if (src.TryGetValue(key, out var v)) output[key] = v;
        }
        // The cmux block is kept only when both workspace and panel pass UuidValue; if either
        // fails the whole block is dropped, and no other keys inside it are ever copied.
        void WCmux()
        {
            if (src.GetValueOrDefault("veltaro_cmux")?.Obj is { } cmux &&
                UuidValue(cmux.GetValueOrDefault("workspace")) is { } workspace &&
                UuidValue(cmux.GetValueOrDefault("panel")) is { } panel)
            {
                output["veltaro_cmux"] = JsonValue.Object(new Dictionary<string, JsonValue>
                {
                    ["workspace"] = JsonValue.String(workspace),
                    ["panel"] = JsonValue.String(panel),
                });
            }
        }

        // These identity keys get a 1024-byte cap instead of the 200-byte default.
        foreach (var key in new[] { "session_id", "hook_event_name", "agent_id", "agent_type", "prompt_id", "cwd" })
            W(key, 1024);
        if (agent == AgentKind.ClaudeCode)
        {
            WV("veltaro_host_pid");
            WCmux();
            W("parent_session_id");
            W("agent_description");
            W("workflow_name");
            W("session_title");
        }
        if (agent == AgentKind.Codex || agent == AgentKind.ZCode)
        {
            foreach (var key in new[] { "turn_id", "tool_use_id", "permission_mode" })
                W(key, 1024);
            W("model");
            W("session_title");
            WCmux();
        }

        var eventName = @event.RawValue;
        var toolName = src.GetValueOrDefault("tool_name")?.Str ?? "";

        if (eventName == "SessionStart")
        {
            W("source"); W("model");
            // Claude sessions already copied session_title above, so only other agents add it
            // here.
            if (agent != AgentKind.ClaudeCode) W("session_title");
        }
        else if (eventName == "UserPromptSubmit")
        {
            WV("source");
        }
        else if (eventName == "PreToolUse" || eventName == "PermissionRequest")
        {
            // An explicit tool_label from the source wins. Otherwise ToolLabel.Summarize builds
            // one and is asked to prefer the shell command over its description for
            // PermissionRequest.
            W("tool_name"); W("tool_use_id", 1024);
            if (src.GetValueOrDefault("tool_label")?.Str is { } label) output["tool_label"] = JsonValue.String(TruncateHead(label, HookPayload.MaxShortBytes));
            else if (toolName.Length > 0)
                output["tool_label"] = JsonValue.String(TruncateHead(ToolLabel.Summarize(
                    toolName, src.GetValueOrDefault("tool_input"),
                    src.GetValueOrDefault("mcp_server")?["name"]?.Str,
                    eventName == "PermissionRequest"), HookPayload.MaxShortBytes));
            // A source tool_question is copied as given, while one derived from AskUserQuestion
            // input is capped at MaxShortBytes.
            if (src.GetValueOrDefault("tool_question")?.Str is { } question) output["tool_question"] = JsonValue.String(question);
            else if (ToolLabel.Question(toolName, src.GetValueOrDefault("tool_input")) is { } questionSummary)
                output["tool_question"] = JsonValue.String(TruncateHead(questionSummary, HookPayload.MaxShortBytes));
            // An explicit tool_questions value is preferred and AskUserQuestion input questions
            // are the fallback; the key is set only when BoundedQuestions keeps at least one
            // question.
            var extracted = BoundedQuestions(
                src.GetValueOrDefault("tool_questions")
                ?? (toolName == "AskUserQuestion" ? src.GetValueOrDefault("tool_input")?["questions"] : null));
            if (extracted is not null) output["tool_questions"] = extracted;
        }
        else if (eventName == "PostToolUse")
        {
            W("tool_name"); W("tool_use_id", 1024); WV("duration_ms");
        }
        else if (eventName == "PostToolUseFailure")
        {
            W("tool_name"); W("tool_use_id", 1024); WV("is_interrupt"); WV("duration_ms"); W("error", 120);
        }
        else if (eventName == "PostToolBatch")
        {
            /* keep none */
        }
        else if (eventName == "PermissionDenied")
        {
            W("tool_name"); W("tool_use_id", 1024); W("reason", 120);
        }
        else if (eventName == "Notification")
        {
            WV("notification_type"); W("message"); W("title");
        }
        else if (eventName == "MessageDisplay")
        {
            WV("message_id"); WV("turn_id"); WV("index"); WV("final");
            // Message text keeps its end, since TruncateTail drops the start when the text is over
            // MaxMessageBytes.
            if (src.GetValueOrDefault("delta")?.Str is { } delta) output["delta"] = JsonValue.String(TruncateTail(delta, MaxMessageBytes));
        }
        else if (eventName == "Stop")
        {
            WV("stop_hook_active");
            if (src.GetValueOrDefault("last_assistant_message")?.Str is { } last) output["last_assistant_message"] = JsonValue.String(TruncateTail(last, MaxMessageBytes));
            // The count prefers the length of a background_tasks array, then a numeric
            // background_task_count, then 0, so Stop payloads always carry this key.
            output["background_task_count"] = JsonValue.Number(
                src.GetValueOrDefault("background_tasks")?.Arr?.Length
                ?? src.GetValueOrDefault("background_task_count")?.IntValue
                ?? 0);
        }
        else if (eventName == "StopFailure")
        {
            W("error", 120); W("error_details");
        }
        else if (eventName == "SubagentStart")
        {
            /* keep parent_session_id, agent_type, prompt_id */
        }
        else if (eventName == "SubagentStop")
        {
            if (src.GetValueOrDefault("last_assistant_message")?.Str is { } last) output["last_assistant_message"] = JsonValue.String(TruncateTail(last, MaxMessageBytes));
        }
        else if (eventName == "PreCompact" || eventName == "PostCompact")
        {
            WV("trigger");
        }
        else if (eventName == "Elicitation")
        {
            WV("mcp_server_name"); W("message");
        }
        else if (eventName == "SessionEnd")
        {
            WV("reason");
        }

        return JsonValue.Object(output);
    }

    /// <summary>
    /// Keeps at most four questions, each with at most four options, in input order. Entries
    /// without a non-empty question or label are skipped and don't use up a slot. A missing header
    /// or description becomes an empty string and a missing multiSelect becomes false. Returns null
    /// for a non-array or when no question survives; six questions that all lack text give null.
    /// </summary>
    public static JsonValue BoundedQuestions(JsonValue value)
    {
        var items = value?.Arr;
        if (items is null) return null;

        var kept = new List<JsonValue>();
        foreach (var q in items)
        {
            if (kept.Count >= 4) break;
            if (NonEmpty(q["question"]?.Str) is not { } q1) continue;

            var kept2 = new List<JsonValue>();
            foreach (var o in q["options"]?.Arr ?? Array.Empty<JsonValue>())
            {
                if (kept2.Count >= 4) break;
                if (NonEmpty(o["label"]?.Str) is not { } l) continue;
                kept2.Add(JsonValue.Object(new Dictionary<string, JsonValue>
                {
                    ["label"] = JsonValue.String(TruncateHead(l, MaxOptionLabelBytes)),
                    ["description"] = JsonValue.String(TruncateHead(o["description"]?.Str ?? "", MaxOptionDescriptionBytes)),
                }));
            }
            kept.Add(JsonValue.Object(new Dictionary<string, JsonValue>
            {
                ["question"] = JsonValue.String(TruncateHead(q1, MaxQuestionTextBytes)),
                ["header"] = JsonValue.String(TruncateHead(q["header"]?.Str ?? "", MaxQuestionHeaderBytes)),
                ["multiSelect"] = JsonValue.Bool(q["multiSelect"]?.BoolValue ?? false),
                ["options"] = JsonValue.Array(kept2.ToArray()),
            }));
        }
        return kept.Count > 0 ? JsonValue.Array(kept.ToArray()) : null;
    }

    /// <summary>
    /// Applies the same bounds as BoundedQuestions and maps each kept question to a QuestionSpec,
    /// so a null result means no usable questions.
    /// </summary>
    public static List<QuestionSpec> QuestionSpecs(JsonValue value)
    {
        var array = BoundedQuestions(value)?.Arr;
        if (array is null) return null;
        return array.Select(q => new QuestionSpec
        {
            Text = q["question"]?.Str ?? "",
            Header = q["header"]?.Str ?? "",
            MultiSelect = q["multiSelect"]?.BoolValue ?? false,
            Options = (q["options"]?.Arr ?? Array.Empty<JsonValue>()).Select(o => new QuestionOption(o["label"]?.Str ?? "", o["description"]?.Str ?? "")).ToList(),
        }).ToList();
    }

    /// <summary>
    /// Keeps whole grapheme clusters from the start while they fit in maxBytes minus 3, the UTF-8
    /// size of the ellipsis added after them. For example, a 12-byte ASCII string with maxBytes 10
    /// keeps 7 characters plus the ellipsis, 10 bytes in all. A string already within the cap is
    /// returned unchanged, with no ellipsis.
    /// </summary>
    public static string TruncateHead(string s, int maxBytes)
    {
        if (Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;
        int used = 0;
        var output = new StringBuilder();
        foreach (var g in Graphemes(s))
        {
            int n = Encoding.UTF8.GetByteCount(g);
            if (used + n > maxBytes - 3) break;
            used += n;
            output.Append(g);
        }
        output.Append('…');
        return output.ToString();
    }

    /// <summary>
    /// Mirrors TruncateHead from the other end: it walks grapheme clusters backward, stops before
    /// passing maxBytes minus 3, then restores their order and puts the ellipsis first.
    /// </summary>
    public static string TruncateTail(string s, int maxBytes)
    {
        if (Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;
        int used = 0;
        var reversed = new List<string>();
        var allGraphemes = Graphemes(s).Reverse().ToList();
        foreach (var g in allGraphemes)
        {
            int n = Encoding.UTF8.GetByteCount(g);
            if (used + n > maxBytes - 3) break;
            used += n;
            reversed.Add(g);
        }
        reversed.Reverse();
        return "…" + string.Concat(reversed);
    }

    /// <summary>
    /// Splits the string into text elements, so emoji and combining sequences are never cut in
    /// half.
    /// </summary>
    private static IEnumerable<string> Graphemes(string s)
    {
        var e = StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) yield return (string)e.Current;
    }

    /// <summary>
    /// Maps null and empty to null, letting callers chain fallbacks with ??.
    /// </summary>
    public static string NonEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>
    /// Accepts only a 36-character string with hyphens at indices 8, 13, 18 and 23 and hex digits
    /// of either case elsewhere; the input is returned as given, not normalized.
    /// </summary>
    public static string UuidValue(JsonValue value)
    {
        var s = value?.Str;
        if (s is not { Length: 36 }) return null;
        var hyphens = new[] { 8, 13, 18, 23 };
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (hyphens.Contains(i)) { if (ch != '-') return null; }
            else if (!Uri.IsHexDigit(ch)) return null;
        }
        return s;
    }
}

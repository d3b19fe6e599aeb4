/*
 * Turns one NDJSON line read from a remote host's spool into a RemoteHookEvent, returning null
 * when a check fails. Parse enforces the byte caps, accepts either a wrapped record or a bare
 * payload, resolves the agent and event name, and admits the event only if it is in that agent's
 * AgentEvents list. The one exception is the VeltaroRollout event from codex, which goes through
 * ValidRollout. ValidRollout uses AllowedKeys, CappedString and RequiredCappedString to accept
 * only a fixed set of keys and shapes. The accepted payload is cloned so the result outlives the
 * parsed document.
 */
namespace Veltaro.Host;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

// v1 hook record: one NDJSON line is
// {"v":1, "agent":"claude-code"|"codex"|"zcode", "payload":{...}} OR the
// bare payload of that agent's hook.
// agent lets the host register the session under its real agent kind; bare
// lines default to claude. Normalized here into one dispatchable shape.
public sealed record RemoteHookEvent(string Agent, string Name, string SessionId,
    string? AgentId, string Host, JsonElement Payload);

// Hard caps keep a hostile or buggy remote spool from ballooning memory or
// the session table: lines are tiny in practice (one hook payload each).
public static class RemoteSpoolParser
{
    /// <summary>
    /// Checked against the raw line before it is copied or parsed; a rollout line must also fit in
    /// 16 KiB.
    /// </summary>
    public const int MaxLineBytes = 2 * 1024 * 1024;
    /// <summary>
    /// IdCapBytes and the caps below count UTF-8 bytes, not characters: 400 three-byte characters
    /// make 1200 bytes and exceed IdCapBytes.
    /// </summary>
    public const int IdCapBytes = 1024;
    public const int ShortCapBytes = 197;
    public const int MessageCapBytes = 2045;
    /// <summary>
    /// This event name skips the per-agent allowlist, but it is accepted only from codex and only
    /// when ValidRollout passes.
    /// </summary>
    public const string RolloutEvent = "VeltaroRollout";
    // Per-agent closed allowlists; unknown hooks never reach the local host.
    public static readonly IReadOnlyDictionary<string, string[]> AgentEvents = new Dictionary<string, string[]> {
        ["claude"] = ClaudeHooks.Events,
        ["codex"] = new[] { "SessionStart", "UserPromptSubmit", "PreToolUse", "PermissionRequest", "PostToolUse", "PreCompact", "PostCompact",
            "SubagentStart", "SubagentStop", "Stop", "Interrupt", "SessionEnd" },
        ["zcode"] = new[] { "SessionStart", "UserPromptSubmit", "PreToolUse", "PermissionRequest", "PostToolUse", "PostToolUseFailure", "Stop" },
    };
    public static RemoteHookEvent? Parse(ReadOnlySpan<byte> line, string host) {
        if (line.Length > MaxLineBytes) return null;
        var bytes = line.ToArray();
        JsonDocument document;
        try { document = JsonDocument.Parse(bytes); } catch (JsonException) { return null; }
        using var parsed = document;
        var root = parsed.RootElement; if (root.ValueKind != JsonValueKind.Object) return null;
        // The version field is optional, but if present it must be the number 1; 1.0 also passes
        // because the value is compared as a double.
        if (root.TryGetProperty("v", out var version) && (version.ValueKind != JsonValueKind.Number || version.GetDouble() != 1)) return null;
        var agent = "claude"; // bare records carry no agent field
        if (root.TryGetProperty("agent", out var agentElement)) {
            if (agentElement.ValueKind != JsonValueKind.String) return null;
            // Wire agent names map to the internal keys of AgentEvents; any other string maps to
            // empty and the line is dropped.
            agent = agentElement.GetString() switch { "claude-code" => "claude", "codex" => "codex", "zcode" => "zcode", _ => "" };
            if (agent.Length == 0) return null;
        }
        JsonElement payload, value;
        // A wrapped record takes its payload from payload. A bare line is its own payload and is
        // recognised by a root session_id; a line with neither is dropped.
        if (root.TryGetProperty("payload", out var wrapped)) {
            if (wrapped.ValueKind != JsonValueKind.Object) return null;
            payload = wrapped;
        } else if (root.TryGetProperty("session_id", out _)) {
            payload = root;
        } else return null;
        if (!payload.TryGetProperty("session_id", out var sessionElement) || sessionElement.ValueKind != JsonValueKind.String) return null;
        var sessionId = sessionElement.GetString() ?? "";
        if (sessionId.Length == 0 || Encoding.UTF8.GetByteCount(sessionId) > IdCapBytes) return null;
        // The top-level event wins unless it is missing, empty or Unknown, in which case the
        // payload's hook_event_name is used. So
        // {"event":"Unknown","payload":{"hook_event_name":"Stop",...}} yields Stop.
        string? eventName = root.TryGetProperty("event", out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        if (eventName is null or "" or "Unknown")
            eventName = PayloadString(payload, "hook_event_name");
        if (string.IsNullOrEmpty(eventName) || Encoding.UTF8.GetByteCount(eventName) > 64) return null;
        // Rollout records additionally need an explicit v of 1, at most 16 KiB, only the five
        // listed top-level keys and a capped host. Every other event name must be in the agent's
        // allowlist.
        if (eventName == RolloutEvent) {
            if (agent != "codex" || !root.TryGetProperty("v", out var replayVersion) || replayVersion.ValueKind != JsonValueKind.Number
                || replayVersion.GetDouble() != 1 || line.Length > 16 * 1024
                || !AllowedKeys(root, new[] { "v", "agent", "host", "event", "payload" }) || !CappedString(root, "host", IdCapBytes) || !ValidRollout(payload, sessionId)) return null;
        } else if (!AgentEvents[agent].Contains(eventName)) return null;
        // agent_id is optional: an empty string is stored as null, and an over-long one drops the
        // whole line.
        var agentId = PayloadString(payload, "agent_id");
        if (agentId != null && Encoding.UTF8.GetByteCount(agentId) > IdCapBytes) return null;
        // Clone copies the payload out of the document, which the using declaration disposes when
        // Parse returns.
        return new RemoteHookEvent(agent, eventName, sessionId, string.IsNullOrEmpty(agentId) ? null : agentId, host, payload.Clone());
    }

    /// <summary>
    /// Checks a rollout payload against a closed schema in order: top-level extras, then the
    /// rollout object, then a shape chosen by rollout type and, for event_msg, by the inner type.
    /// </summary>
    private static bool ValidRollout(JsonElement payload, string sessionId) {
        if (!AllowedKeys(payload, new[] { "session_id", "rollout", "cwd", "model", "session_title", "replay" })
            || !CappedString(payload, "cwd", 4096) || !CappedString(payload, "model", ShortCapBytes)
            || !CappedString(payload, "session_title", ShortCapBytes) || !payload.TryGetProperty("rollout", out var rollout)
            || rollout.ValueKind != JsonValueKind.Object || !AllowedKeys(rollout, new[] { "type", "payload", "timestamp", "ordinal" })
            || !CappedString(rollout, "timestamp", 64)
            || (payload.TryGetProperty("replay", out var replay) && replay.ValueKind is not JsonValueKind.True and not JsonValueKind.False)) return false;
        if (rollout.TryGetProperty("timestamp", out var timestamp) && timestamp.ValueKind == JsonValueKind.String && !Iso8601(timestamp.GetString())) return false;
        // ordinal must be a whole number from 0 to 2^53 - 1, the largest integer a double holds
        // exactly; 3.5 fails the Floor comparison.
        if (rollout.TryGetProperty("ordinal", out var ordinal) && (ordinal.ValueKind != JsonValueKind.Number
            || !double.IsFinite(ordinal.GetDouble()) || ordinal.GetDouble() is < 0 or > 9007199254740991 || Math.Floor(ordinal.GetDouble()) != ordinal.GetDouble())) return false;
        if (!rollout.TryGetProperty("payload", out var value) || value.ValueKind != JsonValueKind.Object) return false;
        var type = rollout.TryGetProperty("type", out var typeValue) && typeValue.ValueKind == JsonValueKind.String ? typeValue.GetString() : null;
        // session_meta and turn_context return their own verdict; event_msg falls through to the
        // inner type switch, and any other type is rejected.
        switch (type)
        {
            case "session_meta":
                // The metadata id must repeat the record's session_id, so a line cannot describe
                // one session while claiming another.
                return AllowedKeys(value, new[] { "id", "cwd", "originator", "source", "cli_version" })
                    && value.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && id.GetString() == sessionId && CappedString(value, "cwd", 4096)
                    && CappedString(value, "originator", ShortCapBytes) && CappedString(value, "cli_version", ShortCapBytes)
                    && value.TryGetProperty("source", out var source) && source.ValueKind == JsonValueKind.String && source.GetString() is "cli" or "exec" or "vscode";
            case "turn_context":
                return AllowedKeys(value, new[] { "cwd", "model" }) && CappedString(value, "cwd", 4096) && CappedString(value, "model", ShortCapBytes);
            case "event_msg": break;
            default: return false;
        }
        if (!value.TryGetProperty("type", out var kind) || kind.ValueKind != JsonValueKind.String) return false;
        switch (kind.GetString())
        {
            case "task_started": return AllowedKeys(value, new[] { "type", "turn_id" }) && CappedString(value, "turn_id", IdCapBytes);
            case "task_complete": return AllowedKeys(value, new[] { "type", "turn_id", "last_agent_message", "error" })
                && CappedString(value, "turn_id", IdCapBytes) && CappedString(value, "last_agent_message", MessageCapBytes) && CappedString(value, "error", ShortCapBytes);
            case "turn_aborted": return AllowedKeys(value, new[] { "type", "turn_id", "reason" }) && CappedString(value, "turn_id", IdCapBytes) && CappedString(value, "reason", ShortCapBytes);
            case "item_completed":
                if (!AllowedKeys(value, new[] { "type", "item", "turn_id" }) || !CappedString(value, "turn_id", IdCapBytes)
                    || !value.TryGetProperty("item", out var item) || item.ValueKind != JsonValueKind.Object || !AllowedKeys(item, new[] { "type", "id", "content" })
                    || !item.TryGetProperty("type", out var itemType) || itemType.ValueKind != JsonValueKind.String || itemType.GetString() != "AgentMessage" || !RequiredCappedString(item, "id", IdCapBytes)
                    || !item.TryGetProperty("content", out var content)) return false;
                // An empty content array, or one with more than 32 segments, rejects the message.
                if (content.ValueKind != JsonValueKind.Array || content.GetArrayLength() > 32 || content.GetArrayLength() == 0) return false;
                // Each segment may be up to MessageCapBytes on its own, but the sum is capped too:
                // two 1500-byte segments pass individually and fail here at 3000 bytes.
                var total = 0;
                foreach (var segment in content.EnumerateArray())
                {
                    if (segment.ValueKind != JsonValueKind.Object || !AllowedKeys(segment, new[] { "text" }) || !RequiredCappedString(segment, "text", MessageCapBytes)) return false;
                    total += Encoding.UTF8.GetByteCount(segment.GetProperty("text").GetString()!);
                }
                return total <= MessageCapBytes;
            default: return false;
        }
    }

    /// <summary>
    /// Only forbids unexpected keys; a listed key may be absent, so presence is enforced separately
    /// where needed.
    /// </summary>
    private static bool AllowedKeys(JsonElement value, string[] keys) {
        foreach (var property in value.EnumerateObject()) if (!keys.Contains(property.Name)) return false;
        return true;
    }

    private static string? PayloadString(JsonElement value, string key) =>
        value.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    /// <summary>
    /// An absent key passes; a present one must be a string within the cap, so a JSON null or
    /// number fails.
    /// </summary>
    private static bool CappedString(JsonElement value, string key, int cap) => !value.TryGetProperty(key, out var element) || (element.ValueKind == JsonValueKind.String && Encoding.UTF8.GetByteCount(element.GetString()!) <= cap);
    /// <summary>
    /// Unlike CappedString, the key must exist and the string must be non-empty.
    /// </summary>
    private static bool RequiredCappedString(JsonElement value, string key, int cap) => value.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.String && element.GetString()!.Length > 0 && Encoding.UTF8.GetByteCount(element.GetString()!) <= cap;
    /// <summary>
    /// Accepts only UTC times ending in Z, either without a fraction or with up to seven fractional
    /// digits; an offset such as +02:00 is rejected.
    /// </summary>
    private static bool Iso8601(string? value) => DateTimeOffset.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out _)
        || DateTimeOffset.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out _);
}

/*
 * Turns a raw Kimi Code hook POST body into a HookEvent. The body is checked for size, parsed, and
 * tested against the subscribed event list, and its session ID is validated. A fresh payload is
 * then built from a few copied, length-capped fields, and the Kimi event name is mapped onto the
 * shared HookEventName set, so no other body field reaches the event.
 */
namespace Veltaro.Sessions;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Decodes Kimi Code hooks SessionStart/Stop/… posted as JSON objects</summary>
public static class KimiCodeHookPayload
{
    /// <summary>Fixed 12-event subscription</summary>
    public static readonly IReadOnlyList<string> Events =
    [
        "SessionStart", "SessionEnd", "TurnStarted", "PostToolUse", "PostToolUseFailure",
        "PermissionRequest", "PermissionResult", "Stop", "Interrupt", "PreCompact", "PostCompact", "Error",
    ];

    /// <summary>
    /// Name used for PermissionResult hooks, built from the raw string rather than taken from
    /// HookEventName's members.
    /// </summary>
    public static readonly HookEventName PermissionResult = new("PermissionResult");

    public static bool Decode(byte[] body, string eventName, DateTimeOffset receivedAt,
        out HookEvent? result, out HookDecodeError error)
    {
        result = null;
        JsonValue? json;
        // Bodies over 1 MiB, unparsable bodies, non-object roots and event names outside Events
        // all fail with NotJSONObject; the size check comes first, so oversized bodies are never
        // parsed.
        if (body.Length > 1048576 || (json = AntigravityStore.ParseJson(body)) is not JsonValue root ||
            root.Tag != JsonValue.TagKind.Object || !Events.Contains(eventName))
        {
            error = HookDecodeError.NotJSONObject;
            return false;
        }

        string? sessionID = root["session_id"]?.Str;
        // A session_id that is absent or fails KimiCodeStore.ValidSessionID rejects the hook with
        // MissingSessionID.
        if (sessionID == null || !KimiCodeStore.ValidSessionID(sessionID))
        {
            error = HookDecodeError.MissingSessionID;
            return false;
        }

        var payload = new Dictionary<string, JsonValue>
        {
            ["session_id"] = JsonValue.String(sessionID),
            ["hook_event_name"] = JsonValue.String(eventName),
        };
        foreach (string field in new[] { "cwd", "model" })
        {
            if (HookPayload.NonEmpty(root[field]?.Str) is { } value)
            {
                // Fields for which NonEmpty yields null are left out; cwd goes through
                // TruncateHead with a limit of 1024 and model with 200.
                payload[field] = JsonValue.String(HookPayload.TruncateHead(value,
                    field == "cwd" ? 1024 : 200));
            }
        }
        if (HookPayload.NonEmpty(root["tool_name"]?.Str) is { } tool)
        {
            payload["tool_name"] = JsonValue.String(HookPayload.TruncateHead(tool, 200));
            payload["tool_label"] = payload["tool_name"];
        }
        // tool_use_id takes precedence; tool_call_id is used only when tool_use_id gives nothing.
        string? toolUseID = HookPayload.NonEmpty(root["tool_use_id"]?.Str) ?? HookPayload.NonEmpty(root["tool_call_id"]?.Str);
        if (toolUseID != null)
        {
            payload["tool_use_id"] = JsonValue.String(HookPayload.TruncateHead(toolUseID, 1024));
        }
        HookEventName name;
        switch (eventName)
        {
            case "SessionStart": name = HookEventName.SessionStart; break;
            case "TurnStarted": name = HookEventName.UserPromptSubmit; break;
            case "PostToolUse": name = HookEventName.PostToolUse; break;
            case "PostToolUseFailure": name = HookEventName.PostToolUseFailure; break;
            case "PermissionRequest": name = HookEventName.PermissionRequest; break;
            case "PermissionResult": name = PermissionResult; break;
            case "PreCompact": name = HookEventName.PreCompact; break;
            case "PostCompact": name = HookEventName.PostCompact; break;
            // Error events carry no detail from the body; a fixed message is attached instead.
            case "Error":
                name = HookEventName.StopFailure;
                payload["error"] = JsonValue.String("Kimi Code execution failed");
                break;
            // SessionEnd, Stop and Interrupt all land here, so all three are reported as Stop.
            default:
                name = HookEventName.Stop;
                break;
        }
        result = new HookEvent
        {
            Name = name, SessionID = sessionID, Host = "local", Agent = AgentKind.KimiCode,
            ReceivedAt = receivedAt, Payload = JsonValue.Object(payload),
        };
        // Out parameters must be assigned on every return path, so error is set even on success.
        error = HookDecodeError.NotJSONObject;
        return true;
    }
}

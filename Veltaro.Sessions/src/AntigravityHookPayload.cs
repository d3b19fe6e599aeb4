/*
 * Turns a raw Antigravity hook body into a HookEvent. The body must parse as a JSON object with a
 * UUID conversationId, the event name must be in Events, and any artifactDirectoryPath must
 * contain an "antigravity" path component. Selected fields are copied under new keys into a
 * payload with length caps, and the event name is mapped onto a HookEventName.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Veltaro.Sessions;

/// <summary>Decoder for Antigravity hook events.</summary>
public static class AntigravityHookPayload
{
    /// <summary>The event names we care about.</summary>
    public static readonly IReadOnlyList<string> Events = ["PreInvocation", "PostInvocation", "PreToolUse", "PostToolUse", "Stop"];

    /// <summary>Decode an Antigravity hook event.</summary>
    /// <param name="body">The raw body.</param>
    /// <param name="eventName">The event name.</param>
    /// <param name="receivedAt">When we received it.</param>
    /// <param name="result">The decoded hook event.</param>
    /// <param name="error">The reason if decoding fails.</param>
    public static bool Decode(byte[] body, string eventName, DateTimeOffset receivedAt, out HookEvent? result, out HookDecodeError error)
    {
        result = null;

        var parsed = AntigravityStore.ParseJson(body);
        if (parsed == null || parsed.Tag != JsonValue.TagKind.Object)
        {
            error = HookDecodeError.NotJSONObject;
            return false;
        }

        // The conversationId becomes the session id; a null from UuidValue rejects the body.
        var sid = HookPayload.UuidValue(parsed["conversationId"]);
        if (sid == null)
        {
            error = HookDecodeError.MissingSessionID;
            return false;
        }

        // The event name is checked only after parsing, so a malformed body reports NotJSONObject
        // even when the event name is also unknown.
        if (!Events.Contains(eventName))
        {
            error = HookDecodeError.MissingEventName;
            return false;
        }

        var artifactPath = parsed["artifactDirectoryPath"]?.Str;
        if (artifactPath != null)
        {
            // Splitting on both separators lets "C:\x\antigravity\y" and "/home/u/antigravity/z"
            // both match, but the match is per whole component, so "antigravity-old" does not.
            var components = PathComponents(artifactPath);
            if (!components.Contains("antigravity"))
            {
                error = HookDecodeError.MissingSessionID;
                return false;
            }
        }

        var payload = new Dictionary<string, JsonValue> { ["session_id"] = JsonValue.String(sid) };

        var workspace = parsed["workspacePaths"]?.Arr;
        if (workspace != null && workspace.Length > 0)
        {
            // Only the first workspace path is used, and a relative one is dropped rather than
            // stored.
            if (workspace[0].Str is var cwd && cwd != null && IsAbsolute(cwd))
            {
                payload["cwd"] = JsonValue.String(HookPayload.TruncateHead(cwd, 1024));
            }
        }

        if (parsed["modelName"]?.Str is var model && model != null)
        {
            payload["model"] = JsonValue.String(HookPayload.TruncateHead(model, 200));
        }

        // Negative step indexes are skipped; a stepIdx of 7 becomes tool_use_id "7", formatted
        // with the invariant culture.
        if (parsed["stepIdx"]?.IntValue is var stepIdx && stepIdx.HasValue && stepIdx.Value >= 0)
        {
            payload["tool_use_id"] = JsonValue.String(stepIdx.Value.ToString(CultureInfo.InvariantCulture));
        }

        if (parsed["toolCall"]?["name"]?.Str is var toolName && toolName != null)
        {
            payload["tool_name"] = JsonValue.String(HookPayload.TruncateHead(toolName, 200));
            // tool_label reuses the already-capped tool_name value.
            payload["tool_label"] = payload["tool_name"];
        }

        HookEventName hookEventName;
        switch (eventName)
        {
            case "PreInvocation":
                hookEventName = HookEventName.UserPromptSubmit;
                break;
            case "PostInvocation":
                hookEventName = HookEventName.PostToolBatch;
                break;
            case "PreToolUse":
                hookEventName = HookEventName.PreToolUse;
                break;
            case "PostToolUse":
                hookEventName = HookEventName.PostToolUse;
                break;
            // Given the earlier Events check, only "Stop" reaches here. An error wins first and
            // its details are replaced by a fixed message; otherwise only an explicit fullyIdle
            // true gives Stop, and a missing or false flag gives PostToolBatch.
            default:
                if (parsed["terminationReason"]?.Str == "error" || HookPayload.NonEmpty(parsed["error"]?.Str) != null)
                {
                    hookEventName = HookEventName.StopFailure;
                    payload["error"] = JsonValue.String("Antigravity execution failed");
                }
                else if (parsed["fullyIdle"]?.BoolValue ?? false)
                {
                    hookEventName = HookEventName.Stop;
                }
                else
                {
                    hookEventName = HookEventName.PostToolBatch;
                }
                break;
        }

        result = new HookEvent
        {
            Name = hookEventName,
            SessionID = sid,
            Host = "local",
            Agent = AgentKind.Antigravity,
            ReceivedAt = receivedAt,
            Payload = JsonValue.Object(payload),
        };
        // As an out parameter, error must be assigned before returning; callers go by the true
        // return.
        error = HookDecodeError.NotJSONObject;
        return true;
    }

    internal static string[] PathComponents(string path)
    {
        // RemoveEmptyEntries drops the leading empty piece of "/a/b" and any doubled separators.
        return path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
    }

    internal static bool IsAbsolute(string path)
    {
        // The leading-slash test treats POSIX paths as absolute even on Windows, where
        // IsPathFullyQualified alone would reject "/home/u".
        return path.StartsWith('/') || System.IO.Path.IsPathFullyQualified(path);
    }
}

/*
 * Turns a JSON body holding a window of conversation steps into the newest assistant reply of the
 * current turn. Decode checks its inputs, finds the last user-input step, then walks backwards
 * from the end for a planner response after it. The reply's ID combines the conversation ID, the
 * absolute step number and the planner's message ID.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace Veltaro.Sessions;

/// <summary>
/// Folds an Antigravity conversation's step bytes into the assistant's visible prose.
/// </summary>
public sealed record AntigravityResponse(string Text, string MessageID, int StepIndex, bool Generating)
{
    /// <summary>Body ceiling — a whole trajectory's step array can be megabytes, so larger bodies are rejected.</summary>
    public const int MaxBodyBytes = 2 * 1024 * 1024;

    public static AntigravityResponse? Decode(byte[] data, string conversationID, int stepOffset)
    {
        // Returns null when UuidValue rejects conversationID, the offset leaves 0 to 1,000,000, or
        // the body exceeds MaxBodyBytes.
        if (HookPayload.UuidValue(JsonValue.String(conversationID)) is null
            || stepOffset is < 0 or > 1_000_000
            || data.Length > MaxBodyBytes)
        {
            return null;
        }

        var root = AntigravityStore.ParseJson(data);
        // More than 64 steps, or any step that is not an object, also yields null.
        if (root is null || root.Tag != JsonValue.TagKind.Object
            || root["steps"]?.Arr is not { Length: <= 64 } steps
            || steps.Any(s => s.Tag != JsonValue.TagKind.Object))
        {
            return null;
        }

        // The step the current turn began at (-1 if it never did) — candidates must follow it.
        var turn = -1;
        for (var i = steps.Length - 1; i >= 0; i--)
        {
            if (steps[i]["type"]?.Str == "CORTEX_STEP_TYPE_USER_INPUT")
            {
                turn = i;
                break;
            }
        }

        // With turn at -1 every step is a candidate.
        for (var i = steps.Length - 1; i > turn; i--)
        {
            var step = steps[i];
            // A step is skipped when its embedded cascadeId names another conversation;
            // modifiedResponse wins over response.
            if (step["type"]?.Str != "CORTEX_STEP_TYPE_PLANNER_RESPONSE"
                || step["status"]?.Str is not { } status || !Statuses.Contains(status)
                || step["plannerResponse"] is not { Tag: JsonValue.TagKind.Object } planner
                || step["metadata"]?["sourceTrajectoryStepInfo"]?["cascadeId"]?.Str is { } embeddedId
                && embeddedId != conversationID
                || (HookPayload.NonEmpty(planner["modifiedResponse"]?.Str)
                    ?? HookPayload.NonEmpty(planner["response"]?.Str)) is not { } text)
            {
                continue;
            }

            // Offset 100 and index 3 give step 103.
            var absoluteStep = stepOffset + i;
            // A messageId over 256 UTF-8 bytes, or missing, falls back to "step".
            string messageID = (
                    planner["messageId"]?.Str is var mid and not null
                    && Encoding.UTF8.GetByteCount(mid) <= 256 ? HookPayload.NonEmpty(mid) : null
                ) ?? "step";
            // Example ID: "<conversationID>:103:step"; GENERATING or RUNNING status marks it
            // generating.
            return new AntigravityResponse(
                HookPayload.TruncateTail(text, 2048),
                $"{conversationID}:{absoluteStep.ToString(CultureInfo.InvariantCulture)}:{messageID}",
                absoluteStep,
                status is not "CORTEX_STEP_STATUS_DONE");
        }

        return null;
    }

    private static readonly string[] Statuses =
    [
        "CORTEX_STEP_STATUS_GENERATING",
        "CORTEX_STEP_STATUS_RUNNING",
        "CORTEX_STEP_STATUS_DONE",
    ];
}

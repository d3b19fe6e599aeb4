/*
 * Replays a session log of newline-separated JSON records into one snapshot of current activity,
 * latest message text and open tool. Decode walks each complete line in order and folds it into an
 * immutable record through `with` copies. Alongside the record it keeps per-turn local state: a
 * user-turn count, a map of open tool calls, a pending blocking request and a compaction flag.
 * Wrapped loop events are unwrapped before dispatch, while bare records are read directly. A line
 * that cannot be parsed yields an Offline recovery snapshot.
 */
using System.Text;

namespace Veltaro.Sessions;

public sealed record KimiCodeResponse
{
    /// <summary>
    /// Only these names are accepted as bare records. Every other recognized name must arrive
    /// wrapped in a loop event.
    /// </summary>
    private static readonly HashSet<string> TopLevel = new(["agent.turn.started", "turn.prompt", "agent.turn.ended",
        "turn.ended", "prompt.completed", "error"], StringComparer.Ordinal);

    /// <summary>
    /// Ordinal matching is case-sensitive, so dotted and PascalCase spellings of the same event are
    /// each listed.
    /// </summary>
    private static readonly HashSet<string> Recognized = new(
        TopLevel.Concat([
            "step.begin", "content.part", "tool.call", "tool.result", "step.end",
            "permission.request", "PermissionRequest", "question.request", "QuestionRequest",
            "permission.result", "PermissionResult", "question.result", "QuestionResult",
            "compact.begin", "PreCompact", "compact.end", "PostCompact", "tool.error"]), StringComparer.Ordinal);

    /// <summary>
    /// Caps both the whole input and any single text fragment.
    /// </summary>
    public const int MaxBytes = 2_097_152;
    /// <summary>
    /// Lines longer than this are skipped silently rather than triggering recovery.
    /// </summary>
    private const int MaxLineBytes = 131_072;

    /// <summary>
    /// Starting is also what a turn end with an unrecognized reason resolves to.
    /// </summary>
    public SessionActivity Activity { get; init; } = SessionActivity.Starting;
    public string? MessageText { get; init; }
    public string? MessageID { get; init; }
    public string? ToolLabel { get; init; }
    public ToolKind? ToolKind { get; init; }
    /// <summary>
    /// Only ever moves forward, because each update keeps the larger of the stored and incoming
    /// time.
    /// </summary>
    public DateTimeOffset? LastEventAt { get; init; }
    /// <summary>
    /// Holds timestamps of unrecognized bare records, which never touch LastEventAt.
    /// </summary>
    public DateTimeOffset? BookkeepingAt { get; init; }
    /// <summary>
    /// Copied from LastEventAt on each text fragment and cleared when a turn starts.
    /// </summary>
    public DateTimeOffset? TextChangedAt { get; init; }
    public bool TurnOpen { get; init; }
    public bool HadActivity { get; init; }

    /// <summary>
    /// Matches case-insensitively into three buckets. For example, "Canceled" becomes "canceled",
    /// which maps to "cancelled"; null or unknown input gives null.
    /// </summary>
    public static string? EndReason(string? raw) => raw?.ToLowerInvariant() switch
    {
        "done" or "completed" => "completed",
        "cancelled" or "canceled" or "interrupted" or "aborted" => "cancelled",
        "failure" or "error" or "failed" => "error",
        _ => null
    };

    public static KimiCodeResponse? Decode(byte[] data, string sessionID)
    {
        // An invalid session id returns null, which callers see as distinct from an Offline
        // snapshot.
        if (!KimiCodeStore.ValidSessionID(sessionID))
            return null;

        // Oversized input is reported as Offline without being parsed.
        if (data.Length > MaxBytes)
            return new KimiCodeResponse { Activity = SessionActivity.Offline };

        var text = Encoding.UTF8.GetString(data);
        var lines = text.Split('\n').ToList();
        // Splitting "a\nb" gives ["a","b"], and "b" is dropped as a partly written line. When text
        // ends with a newline, the last element is empty and is skipped below instead.
        if (!text.EndsWith('\n') && lines.Count > 0)
            lines.RemoveAt(lines.Count - 1);  // Ignore a trailing non-durable line.

        var record = new KimiCodeResponse();
        var userTurns = 0;
        var openTools = new Dictionary<string, string>();
        SessionActivity? blocking = null;
        var compacting = false;

        foreach (var rawLine in lines)
        {
            if (rawLine.Length == 0 || Encoding.UTF8.GetByteCount(rawLine) > MaxLineBytes)
                continue;

            var root = AntigravityStore.ParseJson(Encoding.UTF8.GetBytes(rawLine));
            // An unparsable line aborts the whole decode, whereas non-object or typeless lines are
            // only skipped.
            if (root is null)
                return Recovery();  // Malformed current leaf.
            if (root.Tag != JsonValue.TagKind.Object)
                continue;
            if (root["type"]?.Str is not { } type)
                continue;

            // "time" is preferred over "timestamp"; both are read as seconds.
            var date = Date(root["time"]?.DoubleValue ?? root["timestamp"]?.DoubleValue);

            JsonValue eventValue;
            string eventType;
            if (type == "context.append_loop_event")
            {
                if (root["event"] is not JsonValue loopEvent || loopEvent.Tag != JsonValue.TagKind.Object)
                    continue;
                if (loopEvent["type"]?.Str is not { } inner)
                    continue;
                var eventDate = Date(loopEvent["time"]?.DoubleValue ?? loopEvent["timestamp"]?.DoubleValue);
                // The inner event's own time advances LastEventAt, and the wrapper's time is
                // applied again after the branch.
                if (eventDate is { } eventAt)
                    record = record with { LastEventAt = record.LastEventAt is { } existing && existing > eventAt ? existing : eventAt };

                eventValue = loopEvent;
                eventType = inner;
            }
            else
            {
                // A loop-only event name appearing bare is treated as corruption.
                if (Recognized.Contains(type) && !TopLevel.Contains(type))
                    return Recovery();

                // Other non-durable records cannot raise current activity.
                if (!Recognized.Contains(type))
                {
                    if (date is { } bv)
                        record = record with { BookkeepingAt = record.BookkeepingAt is { } existing && existing > bv ? existing : bv };
                    continue;
                }

                eventValue = root;
                eventType = type;
            }

            if (date is { } at)
                record = record with { LastEventAt = record.LastEventAt is { } existing && existing > at ? existing : at };

            switch (eventType)
            {
                case "agent.turn.started":
                case "turn.prompt":
                    // turn.prompt counts a new turn only when no turn is open, while
                    // agent.turn.started always counts. Text, tools, blocking and compaction state
                    // all reset per turn.
                    if (eventType == "agent.turn.started" || !record.TurnOpen)
                        userTurns += 1;
                    record = record with
                    {
                        TurnOpen = true, HadActivity = true,
                        Activity = SessionActivity.Thinking,
                        MessageText = null, MessageID = null, TextChangedAt = null
                    };
                    openTools = new Dictionary<string, string>();
                    blocking = null;
                    compacting = false;
                    break;
                case "step.begin":
                    record = record with { TurnOpen = true, HadActivity = true };
                    // Thinking never overrides an open tool, a blocking request or compaction.
                    if (openTools.Count == 0 && blocking is null && !compacting)
                        record = record with { Activity = SessionActivity.Thinking };
                    break;
                case "content.part":
                {
                    // Inside this switch, `continue` moves to the next line, which is the same as
                    // break because nothing follows the switch.
                    if (eventValue["part"] is not JsonValue part || part.Tag != JsonValue.TagKind.Object)
                        continue;
                    if (part["type"]?.Str is not { } partType)
                        continue;

                    record = record with { TurnOpen = true, HadActivity = true };
                    if (partType is "think" or "thinking")
                    {
                        if (openTools.Count == 0 && blocking is null && !compacting)
                            record = record with { Activity = SessionActivity.Thinking };
                        break;
                    }
                    if (partType != "text")
                        break;

                    if (part["text"]?.Str is not { } fragment)
                        continue;
                    // A single oversized fragment aborts the decode.
                    if (Encoding.UTF8.GetByteCount(fragment) > MaxBytes)
                        return Recovery();

                    // messageId rides on the loop event or on the part;
                    // fall back to a per-turn slot.
                    var fragmentID = HookPayload.NonEmpty(eventValue["messageId"]?.Str)
                        ?? HookPayload.NonEmpty(part["messageId"]?.Str)
                        ?? "response";
                    // Text accumulates across every fragment of the turn whatever its message id,
                    // limited by TruncateTail to 2048. For session "s1" on turn 2 with no id,
                    // MessageID is "s1:2:response"; Math.Max keeps the turn at 1 before any turn
                    // start.
                    record = record with
                    {
                        MessageText = HookPayload.TruncateTail(record.MessageText + fragment, 2048),
                        MessageID = $"{sessionID}:{Math.Max(1, userTurns)}:{fragmentID}",
                        TextChangedAt = record.LastEventAt
                    };
                    if (openTools.Count == 0 && blocking is null && !compacting)
                        record = record with { Activity = SessionActivity.Streaming };
                    break;
                }
                case "tool.call":
                {
                    // Both an id and a name are required. A repeated id overwrites the stored
                    // name.
                    if (HookPayload.NonEmpty(eventValue["toolCallId"]?.Str) is not { } callId ||
                        HookPayload.NonEmpty(eventValue["name"]?.Str) is not { } toolName)
                        continue;
                    record = record with { TurnOpen = true, HadActivity = true };
                    openTools[callId] = toolName;
                    if (blocking is null && !compacting)
                        record = record with { Activity = SessionActivity.Tool };
                    break;
                }
                case "tool.result":
                {
                    if (HookPayload.NonEmpty(eventValue["toolCallId"]?.Str) is not { } resultID)
                        continue;
                    // Removing an unknown id does nothing, and activity then falls back through
                    // RestingActivity.
                    openTools.Remove(resultID);
                    if (blocking is null && !compacting)
                        record = record with { Activity = RestingActivity() };
                    break;
                }
                case "permission.request":
                case "PermissionRequest":
                    // A blocking request takes priority over tool, streaming and thinking until a
                    // result or a turn boundary.
                    record = record with { TurnOpen = true, HadActivity = true, Activity = SessionActivity.WaitingPermission };
                    blocking = SessionActivity.WaitingPermission;
                    break;
                case "question.request":
                case "QuestionRequest":
                    record = record with { TurnOpen = true, HadActivity = true, Activity = SessionActivity.WaitingQuestion };
                    blocking = SessionActivity.WaitingQuestion;
                    break;
                case "permission.result":
                case "PermissionResult":
                case "question.result":
                case "QuestionResult":
                    // Results clear the pending request and settle on the resting activity.
                    blocking = null;
                    record = record with { Activity = RestingActivity() };
                    break;
                case "PreCompact":
                case "compact.begin":
                    compacting = true;
                    record = record with { Activity = SessionActivity.Compacting };
                    break;
                case "compact.end":
                case "PostCompact":
                    compacting = false;
                    // When compaction ends, a still-pending request is restored before the resting
                    // activity.
                    record = record with { Activity = blocking ?? RestingActivity() };
                    break;
                case "turn.ended":
                case "agent.turn.ended":
                case "prompt.completed":
                {
                    // Fields are tried in the order outcome, reason, lastTurnReason. Only
                    // prompt.completed falls back to "completed".
                    var reason = eventValue["outcome"]?.Str ?? eventValue["reason"]?.Str
                        ?? eventValue["lastTurnReason"]?.Str
                        ?? (eventType == "prompt.completed" ? "completed" : null);
                    openTools = new Dictionary<string, string>();
                    blocking = null;
                    compacting = false;
                    // For example, "done" with no activity earlier in the log gives Idle rather
                    // than Done, and an unknown reason gives Starting.
                    var idle = EndReason(reason) switch
                    {
                        "completed" => record.HadActivity ? SessionActivity.Done : SessionActivity.Idle,
                        "cancelled" => SessionActivity.Idle,
                        "error" => SessionActivity.Error,
                        _ => SessionActivity.Starting
                    };
                    record = record with { TurnOpen = false, Activity = idle };
                    break;
                }
                case "tool.error":
                case "error":
                    // Errors close the turn but keep the open-tool map, so a tool label can still
                    // be reported.
                    record = record with { TurnOpen = false, Activity = SessionActivity.Error };
                    break;
                default:
                    continue;
            }
        }  // foreach

        // With several open tools the label is the ordinally greatest name, so "Bash" and "Read"
        // give "Read". With none, both label and kind are null.
        var label = openTools.Values.OrderBy(v => v, StringComparer.Ordinal).LastOrDefault();
        record = record with { ToolLabel = label, ToolKind = label is null ? null : Veltaro.Sessions.ToolLabel.Kind(label, null) };
        return record;

        // Reads record when called, so it keeps the latest event time gathered so far.
        KimiCodeResponse Recovery() =>
            // Malformed or non-UTF8 useful activity is a recovery state, not no activity.
            new() { Activity = SessionActivity.Offline, LastEventAt = record.LastEventAt };

        // The resting order is: any open tool, then any message text this turn, then thinking.
        SessionActivity RestingActivity()
        {
            if (openTools.Count > 0) return SessionActivity.Tool;
            if (record.MessageText is not null) return SessionActivity.Streaming;
            return SessionActivity.Thinking;
        }

        // Converts seconds through KimiCodeStore.Date; a missing value stays null.
        static DateTimeOffset? Date(double? seconds) =>
            seconds is { } value ? KimiCodeStore.Date(value) : null;
    }
}

/*
 * Tracks one host-backed codex session by feeding wire events into a CodexThreadState and deriving
 * its displayed state. Apply takes two routes: codex rollout frames are whitelisted by
 * DisplayPayload, parsed, filtered against turns already tracked by hooks, then applied; all other
 * events go through the thread's hook path. Both routes move LastEventAt forward, and Resolve
 * measures silence from it. Resolve works on a clone of the thread, so it can run at any time
 * without changing what Apply has built up.
 */
namespace Veltaro.Sessions;

/// <summary>
/// One remote (host-backed) codex session: a rollout/hook-fed state-machine thread plus its
/// activity, last-event time and start flag.
/// </summary>
public sealed class RemoteCodexSession
{
    /// <summary>
    /// Apply sends a codex event down the rollout path only when its raw name equals this value;
    /// other codex events take the hook path.
    /// </summary>
    public const string RolloutEvent = "VeltaroRollout";

    /// <summary>
    /// Created in the constructor with the session id; Apply mutates it and compares its Id to each
    /// rollout frame's session_id, while Resolve only reads a clone.
    /// </summary>
    public CodexThreadState Thread { get; }

    public SessionActivity Activity { get; set; } = SessionActivity.Idle;

    /// <summary>
    /// Resolve treats the gap between now and this value as silence, so it must only move forward
    /// once any rollout or hook event has been applied.
    /// </summary>
    public DateTimeOffset LastEventAt { get; set; }

    public DateTimeOffset ActivitySince { get; set; }

    /// <summary>Sticky: a <c>SessionStart</c> hook has been delivered for this session.</summary>
    public bool SawStart { get; set; }

    /// <summary>True once any rollout line has been applied to this session.</summary>
    public bool HasRolloutText => sawRollout;

    /// <summary>
    /// Set after the first rollout record the thread accepts; until then, or until a hook lands,
    /// the first event may move LastEventAt backwards.
    /// </summary>
    private bool sawRollout;

    /// <summary>
    /// Compared ordinally, so event names are case-sensitive.
    /// </summary>
    public static readonly HashSet<string> Events = new(StringComparer.Ordinal)
    {
        "SessionStart", "UserPromptSubmit", "PreToolUse", "PostToolUse",
        "PreCompact", "PostCompact", "Stop", "Interrupt", "SessionEnd", "VeltaroRollout"
    };

    /// <summary>
    /// PostToolUseFailure is listed here, but Apply renames it to PostToolUse before the thread
    /// sees it.
    /// </summary>
    public static readonly HashSet<string> ZCodeEvents = new(StringComparer.Ordinal)
    {
        "SessionStart", "UserPromptSubmit", "PreToolUse", "PermissionRequest",
        "PostToolUse", "PostToolUseFailure", "Stop"
    };

    /// <summary>
    /// Rejected frames return this; it has no session_id, so Apply's id check drops them.
    /// </summary>
    private static readonly JsonValue Empty = JsonValue.Object(new Dictionary<string, JsonValue>());

    public RemoteCodexSession(string id, DateTimeOffset now)
    {
        Thread = new CodexThreadState(id, now);
        LastEventAt = now;
        ActivitySince = now;
    }

    // MARK: Display sanitization

    /// <summary>
    /// Whitelists a host <c>VeltaroRollout</c> frame hook payload down to the fields this pipeline
    /// consumes (so the broadcast frames carry only what they use). Unknown event/item types,
    /// identity mismatches and malformed shapes yield an EMPTY object, which the apply path
    /// rejects; nested-bound limits keep an adversarial host from echoing large content.
    /// </summary>
    public static JsonValue DisplayPayload(JsonValue payload)
    {
        // The session id limit is checked in UTF-8 bytes; the same constants also serve as caps
        // passed to the truncation helpers.
        const int maxIDBytes = 1024;
        const int maxMetaBytes = 4096;
        var id = payload["session_id"]?.Str;
        // A frame needs a non-empty session id within the byte limit, plus a rollout object with a
        // string type and an object payload; anything else rejects the whole frame.
        if (!(id is { Length: > 0 } sid && System.Text.Encoding.UTF8.GetByteCount(sid) <= maxIDBytes
            && payload["rollout"] is { Obj: not null } rollout &&
            rollout["type"]?.Str is { } type &&
            rollout["payload"]?.Obj is { } fields))
            return Empty;
        var p = new Dictionary<string, JsonValue>();
        // Copies a field only when it is a string, truncated to the cap; absent or non-string
        // values are dropped without rejecting the frame.
        void Copy(string key, int cap = maxIDBytes)
        {
            if (fields.GetValueOrDefault(key)?.Str is { } value) p[key] = (JsonValue)HookPayload.TruncateHead(value, cap);
        }
        switch (type)
        {
            case "session_meta":
                // The metadata must describe the same session as the frame, or the frame is
                // rejected.
                if (fields.GetValueOrDefault("id")?.Str != sid) return Empty;
                p["id"] = (JsonValue)sid;
                // Any source outside these three values rejects the frame.
                if (fields.GetValueOrDefault("source")?.Str is not ("cli" or "exec" or "vscode")) return Empty;
                p["source"] = (JsonValue)fields["source"].Str!;
                Copy("cwd", maxMetaBytes);
                Copy("originator", maxIDBytes);
                Copy("cli_version", maxIDBytes);
                break;
            case "turn_context":
                Copy("cwd", maxMetaBytes);
                Copy("model", 200);
                break;
            // If the inner type is missing or not a string, the guard fails and control falls to
            // the default case, which rejects.
            case "event_msg" when fields.GetValueOrDefault("type")?.Str is { } eventType:
                p["type"] = (JsonValue)eventType;
                switch (eventType)
                {
                    case "task_started" or "task_complete" or "turn_aborted":
                        Copy("turn_id", maxIDBytes);
                        Copy("reason", 200);
                        if (eventType == "task_complete" && fields.GetValueOrDefault("last_agent_message")?.Str is { } last)
                            p["last_agent_message"] = (JsonValue)HookPayload.TruncateTail(last, 2048);
                        // The error may arrive as a bare string or as an object holding
                        // codex_error_info; both forms are rebuilt as that object, capped at 60.
                        if (eventType == "task_complete" &&
                            (fields.GetValueOrDefault("error")?.Str ?? fields.GetValueOrDefault("error")?["codex_error_info"]?.Str) is { } error)
                            p["error"] = JsonValue.Object(new Dictionary<string, JsonValue>
                            {
                                ["codex_error_info"] = (JsonValue)HookPayload.TruncateHead(error, 60)
                            });
                        break;
                    case "item_completed":
                        Copy("turn_id", maxIDBytes);
                        // Only AgentMessage items with a non-empty id and at most 32 content
                        // entries pass.
                        if (!(fields.GetValueOrDefault("item") is { } item &&
                            item["type"]?.Str == "AgentMessage" &&
                            item["id"]?.Str is { Length: > 0 } itemID &&
                            item["content"]?.Arr is { Length: <= 32 } content))
                            return Empty;
                        // Joins the string text of every entry and skips the rest, so a text "a",
                        // an image and a text "b" yield "ab", stored as one content entry.
                        var text = string.Concat(content.Select(c => c["text"]?.Str).OfType<string>());
                        p["item"] = JsonValue.Object(new Dictionary<string, JsonValue>
                        {
                            ["type"] = (JsonValue)"AgentMessage",
                            ["id"] = (JsonValue)HookPayload.TruncateHead(itemID, maxIDBytes),
                            ["content"] = JsonValue.Array(new[]
                            {
                                JsonValue.Object(new Dictionary<string, JsonValue>
                                {
                                    ["text"] = (JsonValue)HookPayload.TruncateTail(text, 2048)
                                })
                            })
                        });
                        break;
                    default:
                        return Empty;
                }
                break;
            default:
                return Empty;
        }
        // The rebuilt frame keeps only the type and the filtered payload, not the host's other
        // rollout keys.
        var frame = new Dictionary<string, JsonValue> { ["type"] = (JsonValue)type, ["payload"] = JsonValue.Object(p) };
        // Host-clock transcript metadata rides alongside the rollout record. It is optional,
        // but when present its shape must be valid.
        if (rollout["timestamp"] is { } stamp)
        {
            // The timestamp must be a string of at most 64 bytes that the rollout parser accepts;
            // it is then copied unchanged.
            if (stamp.Str is not { } wire || System.Text.Encoding.UTF8.GetByteCount(wire) > 64 ||
                CodexRolloutParser.ParseTimestamp(wire) == null) return Empty;
            frame["timestamp"] = stamp;
        }
        if (rollout["ordinal"] is { } ordinal)
        {
            // The ordinal must be a whole number from 0 to 2^53−1, the largest integer a double
            // holds exactly; 3.5 or -1 rejects the frame.
            if (ordinal.DoubleValue is not { } value || !double.IsFinite(value) || value < 0 ||
                value > 9_007_199_254_740_991 || Math.Round(value) != value) return Empty;
            frame["ordinal"] = ordinal;
        }
        var frameFields = new Dictionary<string, JsonValue> { ["session_id"] = (JsonValue)sid, ["rollout"] = JsonValue.Object(frame) };
        if (payload["replay"] is { } replay)
        {
            // A replay flag that is present but not a boolean rejects the frame.
            if (replay.BoolValue is null) return Empty;
            frameFields["replay"] = replay;
        }
        foreach (var key in new[] { "session_title", "model" })
        {
            if (payload[key]?.Str is { } value) frameFields[key] = (JsonValue)HookPayload.TruncateHead(value, 200);
        }
        if (payload["cwd"]?.Str is { } homeDirectory) frameFields["cwd"] = (JsonValue)HookPayload.TruncateHead(homeDirectory, maxMetaBytes);
        return JsonValue.Object(frameFields);
    }

    // MARK: Rollout / hook application

    /// <summary>
    /// Routes one wire event into this session's thread: a native codex
    /// <c>VeltaroRollout</c> record, or a generic hook event.
    /// </summary>
    public void Apply(HookEvent incoming)
    {
        if (incoming.Agent == AgentKind.Codex)
        {
            if (incoming.Name.RawValue == RolloutEvent)
            {
                // A mismatched or rejected frame stops here before anything is parsed.
                var display = DisplayPayload(incoming.Payload);
                if (display["session_id"]?.Str != Thread.Id || display["rollout"] is not { } framed) return;
                var record = CodexRolloutParser.Parse(framed);
                // Only an explicit false counts as live.
                var replay = display["replay"] != JsonValue.Bool(false); // absent means replay
                // True when hooks are already tracking a turn; rollout turn records then defer to
                // the hooks.
                var localActive = Thread.LastPromptHookAt != null || Thread.ClosedHookTurn != null ||
                    (Thread.LastHookAt != null && Thread.TurnID != null);
                if (record.Event is (CodexRolloutEvent.TaskStarted or CodexRolloutEvent.TaskComplete or CodexRolloutEvent.TurnAborted or CodexRolloutEvent.AgentMessage))
                {
                    // Replayed turn records would conflict with turns the hooks already hold, so
                    // they are dropped.
                    if (replay && localActive) return;
                    if (!replay && localActive && Thread.TurnID != null)
                    {
                        if (record.Event is (CodexRolloutEvent.TaskComplete or CodexRolloutEvent.TurnAborted))
                        {
                            // A live completion or abort must name the current turn.
                            if (framed["payload"]?["turn_id"]?.Str != Thread.TurnID) return;
                        }
                        else if (record.Event is CodexRolloutEvent.AgentMessage && !Thread.TurnOpen) return;
                    }
                    // A live record for another turn is dropped, except a TaskStarted arriving
                    // while no turn is open, which may begin a new turn.
                    if (!replay && localActive && framed["payload"]?["turn_id"]?.Str is { } supplied && supplied != Thread.TurnID
                        && !(record.Event is CodexRolloutEvent.TaskStarted && !Thread.TurnOpen)) return;
                }
                // Live records are stamped with the receive time, so host clock skew cannot affect
                // cadence.
                if (!replay) record = record with { Timestamp = incoming.ReceivedAt };
                // If the thread rejects the record, the session's timestamps and metadata stay
                // unchanged.
                if (!Thread.Apply(record, incoming.ReceivedAt)) return;
                // Clamp to receivedAt during replay: a stale rollout timestamp must not drag the
                // cadence set by this session's genuinely-live events back into age.
                var eventAt = record.Timestamp is { } stamp && stamp < incoming.ReceivedAt ? stamp : incoming.ReceivedAt;
                // The first applied event replaces the constructor time even if earlier. Created
                // at 10:00 with a replayed record at 09:50, LastEventAt becomes 09:50; a later
                // record at 09:45 leaves it there.
                LastEventAt = sawRollout || Thread.LastHookAt != null
                    ? (LastEventAt >= eventAt ? LastEventAt : eventAt)
                    : eventAt;
                sawRollout = true;
                // Frame-level title, model and cwd go to the Db fields, which hooks use separately
                // from the Context fields.
                if (display["session_title"]?.Str is { } rolloutTitle) Thread.DbName = rolloutTitle;
                if (display["model"]?.Str is { } rolloutModel) Thread.DbModel = rolloutModel;
                if (display["cwd"]?.Str is { } rolloutCwd) Thread.DbCwd = rolloutCwd;
                return;
            }
        }
        var normalized = incoming;
        // After this rename, a ZCode failure follows the same path as a successful tool use.
        if (normalized.Agent == AgentKind.ZCode && normalized.Name == HookEventName.PostToolUseFailure)
            normalized = normalized with { Name = HookEventName.PostToolUse }; // PostToolUseFailure collapsed to PostToolUse
        var eventTurnID = HookPayload.NonEmpty(normalized.Payload["turn_id"]?.Str);
        // A Stop for a turn the thread has never seen, with no turn open, is preceded by a
        // synthesized UserPromptSubmit so it has a turn to close; the result of that call is
        // ignored.
        if (normalized.Name == HookEventName.Stop && !Thread.TurnOpen && eventTurnID != null
            && !Thread.Turns.Contains(eventTurnID))
            Thread.ApplyHook(normalized with { Name = HookEventName.UserPromptSubmit }, normalized.ReceivedAt);
        // Rejected hooks leave timestamps and context untouched.
        if (!Thread.ApplyHook(normalized, normalized.ReceivedAt)) return;
        LastEventAt = LastEventAt >= normalized.ReceivedAt ? LastEventAt : normalized.ReceivedAt;
        var payload = normalized.Payload;
        if (HookPayload.NonEmpty(payload["cwd"]?.Str) is { } cwd) Thread.ContextCwd = cwd;
        if (HookPayload.NonEmpty(payload["model"]?.Str) is { } model) Thread.ContextModel = model;
        if (HookPayload.NonEmpty(payload["session_title"]?.Str) is { } title) Thread.DbName = title;
        // Never cleared here, so Resolve can report Starting for any session whose start hook was
        // seen.
        if (normalized.Name == HookEventName.SessionStart) SawStart = true;
        // Any real work proves the turn began.
        if (normalized.Name == HookEventName.UserPromptSubmit || normalized.Name == HookEventName.PreToolUse || normalized.Name == HookEventName.Stop)
            Thread.EverStarted = true;
    }

    // MARK: Resolution

    /// <summary>
    /// Resolves this session's state on a copy of its thread with the native engine marked running,
    /// then reports Offline when the host is disconnected or the session has gone quiet for too long,
    /// and Starting while a started session has not yet begun any work. <c>allowHeuristicWaits</c> is
    /// relayed unchanged to <see cref="CodexThreadState.Resolve"/>.
    /// </summary>
    public ResolvedState Resolve(DateTimeOffset now, bool disconnected, SessionTimings timings, bool allowHeuristicWaits = true)
    {
        var engine = new CodexEngineStatus(true, null);
        // Cloning keeps the NativeEngineRunning override and the resolution steps out of the live
        // thread.
        var snapshot = Thread.Clone();
        snapshot.NativeEngineRunning = true;
        var resolved = snapshot.Resolve(now, engine, timings, allowHeuristicWaits);
        // A waiting or error state survives disconnection rather than being replaced by Offline.
        if (disconnected && (resolved.Activity.IsWaiting() || resolved.Activity == SessionActivity.Error))
            return resolved;
        var silence = (now - LastEventAt).TotalSeconds;
        // Silence is in seconds, and the busy limit applies only while the thread looks busy or is
        // compacting. With a busy limit of 120 and an idle limit of 600, a busy thread silent for
        // 150 s is Offline, while an idle one is not.
        if (disconnected || silence > timings.StaleIdleAfter ||
            ((Thread.LooksBusy || Thread.HookCompacting) && silence > timings.StaleBusyAfter))
            return new ResolvedState
            {
                Activity = SessionActivity.Offline,
                StatusDetail = disconnected ? "host disconnected" : "no recent events"
            };
        // A started session that has done no work yet reads as Starting, but only within the
        // window; after that it falls through to the resolved state.
        if (SawStart && !Thread.EverStarted && silence < timings.StartingWindow)
            return new ResolvedState { Activity = SessionActivity.Starting };
        return resolved;
    }
}

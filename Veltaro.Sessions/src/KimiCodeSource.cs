/*
 * Tracks local Kimi Code sessions and publishes them as lists of SessionSnapshot to a single
 * onChange callback. Refresh_ reads the store listing on a timer, on file watcher events and on
 * demand, and merges it with hook events from Ingest. Publish then derives each row's activity,
 * filters rows by recency and count, and overlays approvals and questions learned from discovered
 * local servers. Server clients, feature probes, session lists and snapshots run asynchronously
 * and re-enter through Locked, which serialises all state on one gate and hands outputs to
 * onChange only after the outermost lock is released. Decide and AnswerQuestion re-check a pending
 * interaction against a fresh snapshot before posting the user's reply.
 */
namespace Veltaro.Sessions;

public sealed class KimiCodeSource : IDisposable
{
    public static readonly AgentKind AgentKindValue = AgentKind.KimiCode;

    /// <summary>
    /// Tuning values and test seams for the source; every duration here is in seconds.
    /// </summary>
    public sealed record Options
    {
        public required string Root { get; init; }
        /// <summary>
        /// Seconds between timer ticks; Start uses it as both the first delay and the period.
        /// </summary>
        public double PollInterval { get; init; } = 0.5;
        /// <summary>
        /// Seconds since a row's latest event after which a row with no open turn, wait or
        /// compaction is left out; 43200 seconds is twelve hours.
        /// </summary>
        public double RecencyWindow { get; init; } = 43200;
        /// <summary>
        /// Cap on rows that are shown only because they are recent; forced rows neither count
        /// toward it nor are limited by it.
        /// </summary>
        public int MaxSessions { get; init; } = 8;
        /// <summary>
        /// Seconds since the wire file was last written after which an open turn with no other sign
        /// of life counts as stale; 1800 seconds is thirty minutes.
        /// </summary>
        public double StaleTurnAfter { get; init; } = 1800;
        public bool UseFileWatcher { get; init; } = true;
        /// <summary>
        /// Clock used for every timing decision, so that tests can pin time.
        /// </summary>
        public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

        /// <summary>
        /// When set, replaces the client post for approvals and answers, taking session id,
        /// interaction id and body. Together with ServerSnapshotResponder it also turns off server
        /// discovery in UpdateServerInstances.
        /// </summary>
        public Func<string, string, byte[], KimiPostResult>? ServerPostResponder { get; init; }
        public Func<string, KimiSnapshotResponse?>? ServerSnapshotResponder { get; init; }
        /// <summary>
        /// Called on every refresh; its items are merged into serverSessionItems, which supply
        /// titles, working directories and update times for server-only rows.
        /// </summary>
        public Func<IReadOnlyList<KimiServerSessionItem>>? ServerSessionsResponder { get; init; }
        /// <summary>
        /// Invoked at the end of HandleUnauthorized, after the token has been re-read.
        /// </summary>
        public Action? OnTokenReread { get; init; }
        /// <summary>
        /// Used instead of a manager built from Root and Now when supplied.
        /// </summary>
        public KimiCodeServerManager? ServerManager { get; init; }
        /// <summary>
        /// Minimum seconds between session-list fetches for one server owner.
        /// </summary>
        public double ServerSessionsInterval { get; init; } = 5.0;
        /// <summary>
        /// Minimum seconds between snapshot requests for one owner and session pair.
        /// </summary>
        public double ServerSnapshotInterval { get; init; } = 2.0;

        public static Options Live => new() { Root = KimiCodeStore.LiveRoot };
    }

    /// <summary>
    /// Immutable list of snapshots; equality is element-wise, so Publish can skip an output
    /// identical to the last one.
    /// </summary>
    public sealed class Output : IEquatable<Output>
    {
        public static readonly Output Empty = new(Array.Empty<SessionSnapshot>());
        public IReadOnlyList<SessionSnapshot> Sessions { get; }
        public Output(IReadOnlyList<SessionSnapshot> sessions) => Sessions = sessions;
        public bool Equals(Output? other) => other != null && Sessions.SequenceEqual(other.Sessions);
        public override bool Equals(object? obj) => Equals(obj as Output);
        /// <summary>
        /// A hash based on the count stays consistent with Equals, because equal lists always have
        /// equal counts.
        /// </summary>
        public override int GetHashCode() => Sessions.Count;
    }

    /// <summary>
    /// Latest state derived from hook events for one session; Publish trusts it only for 30 seconds
    /// after ReceivedAt.
    /// </summary>
    private sealed record HookState
    {
        public DateTimeOffset ReceivedAt { get; init; }
        public SessionActivity? Activity { get; init; }
        /// <summary>
        /// Set by PermissionRequest; in Publish it takes precedence over Compacting and Activity.
        /// </summary>
        public SessionActivity? Waiting { get; init; }
        public bool Compacting { get; init; }
        public string? ToolLabel { get; init; }
        public ToolKind? ToolKind { get; init; }
        public string? Model { get; init; }
    }

    public Options Settings { get; }
    private readonly Action<Output> onChange;
    /// <summary>
    /// Guards every mutable field below. Monitor is reentrant, so nested Locked calls, and
    /// GetClient called from inside a body, do not block.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Outputs produced under the lock and waiting for delivery; depth counts nested Locked calls
    /// so that only the outermost call drains this list.
    /// </summary>
    private readonly List<Output> undelivered = new();
    private int depth;
    private CodexTicker? timer;
    private FileSystemWatcher? watcher;
    /// <summary>
    /// Holds 0 or 1 and is flipped with Interlocked, so a burst of watcher events queues at most
    /// one pending refresh.
    /// </summary>
    private int refreshScheduled;
    private bool running;
    private KimiCodeStore store;
    /// <summary>
    /// Last successfully read session per id; replaced wholesale by each readable listing.
    /// </summary>
    private Dictionary<string, KimiCodeSession> rows = new();
    /// <summary>
    /// False after a failed listing, which renders every row Offline.
    /// </summary>
    private bool readable = true;
    /// <summary>
    /// Ids that were listed but not parsed this time; their previous rows are kept but shown as
    /// Offline.
    /// </summary>
    private HashSet<string> unreadable = new();
    private Dictionary<string, HookState> hooks = new();
    /// <summary>
    /// Time at which a turn finished as Done without being acknowledged; Publish turns Done into
    /// Idle 180 seconds after it.
    /// </summary>
    private Dictionary<string, DateTimeOffset> doneAt = new();
    /// <summary>
    /// Sessions whose Done state was dismissed; cleared when a new turn opens or a new prompt is
    /// submitted.
    /// </summary>
    private HashSet<string> acknowledged = new();
    /// <summary>
    /// First time each session id was seen; drives the 0.5 second decay from Starting to Idle.
    /// </summary>
    private Dictionary<string, DateTimeOffset> firstObserved = new();
    /// <summary>
    /// Activity last published per row and the time it began, so ActivitySince stays fixed while
    /// the activity is unchanged.
    /// </summary>
    private Dictionary<string, (SessionActivity Activity, DateTimeOffset Since)> activitySince = new();
    private Output? previous;
    /// <summary>
    /// Volatile so that Latest can be read without taking the gate.
    /// </summary>
    private volatile Output latest = Output.Empty;
    public Output Latest => latest;

    /// <summary>
    /// Per-owner server state, keyed by the owner string of each discovered instance.
    /// </summary>
    private readonly Dictionary<string, KimiCodeServerClient> serverClients = new(StringComparer.Ordinal);
    /// <summary>
    /// Last known connection generation per owner. Request ids embed a generation and are rejected
    /// once it moves on; an absent owner counts as generation 1.
    /// </summary>
    private readonly Dictionary<string, int> serverGenerations = new(StringComparer.Ordinal);
    /// <summary>
    /// Result of feature detection; only owners mapped to true are polled.
    /// </summary>
    private readonly Dictionary<string, bool> serverCompatibility = new(StringComparer.Ordinal);
    /// <summary>
    /// Backoff after an unreachable feature probe: the earliest time to recreate the client, and on
    /// the next line the last delay in seconds.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> serverRetryAt = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> serverRetryDelay = new(StringComparer.Ordinal);
    /// <summary>
    /// Listed and running session sets per owner from the last good session list; a running session
    /// keeps its open turn from counting as stale.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> serverListedSessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<string>> serverRunningSessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> serverSessionsFetchedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Time of the last snapshot poll per key, where a key is the owner, a NUL character and the
    /// session id.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> snapshotPolledAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Sequence numbers per key, last requested here and last applied below, so that a late
    /// response cannot overwrite a newer one.
    /// </summary>
    private readonly Dictionary<string, int> snapshotRequested = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> snapshotApplied = new(StringComparer.Ordinal);
    /// <summary>
    /// At most one pending approval per session, tagged with the owner that reported it; questions
    /// below follow the same rule.
    /// </summary>
    private readonly Dictionary<string, (string Owner, KimiPendingApproval Approval)> serverPendingApprovals = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Owner, KimiPendingQuestion Question)> serverPendingQuestions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, KimiServerSessionItem> serverSessionItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Sessions whose ownership is ambiguous; their interactions are shown without actionable info
    /// and are refused by Decide and AnswerQuestion.
    /// </summary>
    private readonly HashSet<string> ambiguousSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Request ids already attempted, bounded to the most recent 1024 by the FIFO queue, so each id
    /// is acted on at most once within that window.
    /// </summary>
    private readonly HashSet<string> attemptedInteractions = new(StringComparer.Ordinal);
    private readonly Queue<string> attemptedInteractionOrder = new();
    /// <summary>
    /// Extra session ids that every compatible server polls for snapshots and that are re-requested
    /// on connect.
    /// </summary>
    private readonly HashSet<string> trackedSessionsForTesting = new(StringComparer.Ordinal);
    private KimiServerSessionRegistry sessionRegistry = new();

    private KimiServerStatus serverStatus = KimiServerStatus.NoServer;
    private KimiCodeServerManager? serverManager;

    /// <summary>
    /// Only records the settings and builds the store; nothing is read until Start.
    /// </summary>
    public KimiCodeSource(Options options, Action<Output> onChange)
    {
        Settings = options;
        this.onChange = onChange;
        store = new KimiCodeStore(options.Root);
    }

    public KimiCodeStore Store { get { lock (gate) return store; } }
    public bool Watching { get { lock (gate) return watcher is not null; } }

    /// <summary>
    /// Does nothing while already running. The first refresh runs synchronously before the timer
    /// and watcher exist, so Latest is populated and the first output has been handed to onChange
    /// by the time the outer Locked returns.
    /// </summary>
    public void Start()
    {
        Locked(() =>
        {
            if (running) { return; }
            running = true;
            Refresh_();
            var interval = TimeSpan.FromSeconds(Settings.PollInterval);
            // The ticker calls the public Refresh, which takes the lock itself.
            timer = new CodexTicker("kimi-code-source-tick", interval, interval, Refresh);
            StartWatcher();
        });
    }

    /// <summary>
    /// Resets session and server state to that of a new instance, so a later Start begins from
    /// scratch. Latest becomes Empty, but no output is queued, so onChange is not told about the
    /// reset.
    /// </summary>
    public void Stop()
    {
        Locked(() =>
        {
            running = false;
            timer?.Dispose(); timer = null;
            StopWatcher();
            // Disposes every server client and clears interaction and polling state; the server
            // manager itself is kept.
            StopServer();
            store = new KimiCodeStore(Settings.Root);
            rows = new();
            readable = true;
            unreadable = new();
            hooks = new();
            doneAt = new();
            acknowledged = new();
            firstObserved = new();
            activitySince = new();
            previous = null;
            latest = Output.Empty;
        });
    }
    public void Dispose() => Stop();

    public void Ingest(HookEvent e) => Locked(() =>
    {
        // Only local Kimi Code events count. Refreshing first makes rows current, which the Stop
        // branch reads to choose between Done and Idle.
        if (!running || e.Agent != AgentKind.KimiCode || e.Host != "local") { return; } Refresh_();
        var id = e.SessionID;
        // A session without state starts from an empty record stamped with this event's time, so
        // the ordering check below lets the event through.
        var state = hooks.GetValueOrDefault(id) ?? new HookState { ReceivedAt = e.ReceivedAt };
        // Events older than the last applied one are dropped; events with an equal time are still
        // applied, in arrival order.
        if (e.ReceivedAt < state.ReceivedAt) { return; }
        // The model is sticky: an event without a non-empty model keeps the previous one.
        state = state with { ReceivedAt = e.ReceivedAt, Model = HookPayload.NonEmpty(e.Payload["model"]?.Str) ?? state.Model };
        // UserPromptSubmit starts a fresh record with only the model carried over and clears Done
        // bookkeeping. PermissionRequest picks WaitingQuestion when the tool name contains
        // askuserquestion in any case, and WaitingPermission otherwise. Stop yields Done only when
        // the row's response showed activity, Idle otherwise, and clears waiting and compaction.
        // PostToolUse clears the tool label and kind. Events with any other name only update
        // ReceivedAt and Model.
        if (e.Name == HookEventName.SessionStart) state = state with { Activity = SessionActivity.Starting };
        else if (e.Name == HookEventName.UserPromptSubmit) { state = new HookState { ReceivedAt = e.ReceivedAt, Activity = SessionActivity.Thinking, Model = state.Model }; acknowledged.Remove(id); doneAt.Remove(id); }
        else if (e.Name == HookEventName.PostToolUse) state = state with { Activity = SessionActivity.Thinking, ToolLabel = null, ToolKind = null };
        else if (e.Name == HookEventName.PostToolUseFailure) state = state with { Activity = SessionActivity.Error };
        else if (e.Name == HookEventName.PermissionRequest) { var tool = (e.Payload["tool_name"]?.Str ?? "").ToLowerInvariant(); state = state with { Waiting = tool.Contains("askuserquestion") ? SessionActivity.WaitingQuestion : SessionActivity.WaitingPermission, Activity = null }; }
        else if (e.Name == KimiCodeHookPayload.PermissionResult) state = state with { Waiting = null, Activity = SessionActivity.Thinking };
        else if (e.Name == HookEventName.PreCompact) state = state with { Compacting = true };
        else if (e.Name == HookEventName.PostCompact) state = state with { Compacting = false, Activity = SessionActivity.Thinking };
        else if (e.Name == HookEventName.StopFailure) state = state with { Activity = SessionActivity.Error };
        else if (e.Name == HookEventName.Stop) state = state with { Activity = rows.TryGetValue(id, out var r) && r.Response.HadActivity ? SessionActivity.Done : SessionActivity.Idle, Waiting = null, Compacting = false };
        // The state is stored even when no branch matched, which restarts the 30 second window in
        // which Publish trusts it.
        hooks[id] = state; Publish();
    });
    /// <summary>
    /// Ignored for sessions not in rows. Marks Done as dismissed, so Publish shows Idle until the
    /// next turn.
    /// </summary>
    public void Acknowledge(string sessionID) => Locked(() => { if (!running || !rows.ContainsKey(sessionID)) { return; } acknowledged.Add(sessionID); doneAt.Remove(sessionID); Publish(); });
    public void Refresh() => Locked(Refresh_);

    /// <summary>
    /// Runs body under the gate with a nesting count. Queued outputs are copied and cleared only
    /// when the outermost call finishes, then delivered outside the lock in the order they were
    /// produced, so onChange can call back into this source without the gate held. If body throws,
    /// the count is restored and the exception propagates, leaving queued outputs for the next
    /// outermost call.
    /// </summary>
    private void Locked(Action body)
    {
        List<Output> toDeliver;
        lock (gate) { depth += 1; try { body(); } finally { depth -= 1; } if (depth > 0) return; toDeliver = new(undelivered); undelivered.Clear(); }
        foreach (var output in toDeliver) onChange(output);
    }

    /// <summary>
    /// Caller must hold the gate. On a readable listing it rebuilds rows, updates turn bookkeeping
    /// per row, and prunes per-session dictionaries to the new row set. On a failed listing rows
    /// stay as they were but render Offline. Server discovery and Publish follow in both cases.
    /// </summary>
    private void Refresh_()
    {
        if (!running) { return; }
        if (store.Listing() is var (sessions, ids))
        {
            readable = true;
            // Parsed sessions come first, then the previous rows of ids that failed to parse; an
            // unparsed id with no earlier row is dropped.
            var updated = sessions.Concat(ids.Where(rows.ContainsKey).Select(id => rows[id])).ToList();
            unreadable = ids.Where(rows.ContainsKey).ToHashSet();
            var now = Settings.Now();
            foreach (var row in updated)
            {
                if (!firstObserved.ContainsKey(row.Id)) firstObserved[row.Id] = now;
                // A turn that closed since the last read drops its hook state. If it closed as
                // Done and was not acknowledged, the Done timer starts now.
                if (rows.TryGetValue(row.Id, out var previousRow) && previousRow.Response.TurnOpen && !row.Response.TurnOpen) { hooks.Remove(row.Id); if (row.Response.Activity == SessionActivity.Done && !acknowledged.Contains(row.Id)) doneAt[row.Id] = now; }
                // A newly opened turn resets Done, acknowledgement and hook state, so the new
                // turn's file state wins.
                if (rows.TryGetValue(row.Id, out var beforeTurn) && !beforeTurn.Response.TurnOpen && row.Response.TurnOpen) { doneAt.Remove(row.Id); acknowledged.Remove(row.Id); hooks.Remove(row.Id); }
                // A Done row without a timer, such as one already finished when first seen, is
                // backdated to its last event or update time, capped at now. Example: a row
                // finished 200 seconds ago shows Idle at once, because more than 180 seconds have
                // passed.
                if (!doneAt.ContainsKey(row.Id) && !row.Response.TurnOpen && row.Response.Activity == SessionActivity.Done && !acknowledged.Contains(row.Id)) { var completedAt = row.Response.LastEventAt ?? row.UpdatedAt; doneAt[row.Id] = completedAt < now ? completedAt : now; }
            }
            rows = updated.ToDictionary(r => r.Id, r => r);
            // Hook, Done and first-seen entries, along with acknowledgements, are kept only for
            // sessions still present in rows.
            hooks = hooks.Where(kv => rows.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
            doneAt = doneAt.Where(kv => rows.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
            firstObserved = firstObserved.Where(kv => rows.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
            acknowledged.IntersectWith(rows.Keys);
        }
        else readable = false;

        // Server work runs even after a failed listing, so pending interactions stay current.
        UpdateServerInstances();
        Publish();
    }

    /// <summary>
    /// Caller must hold the gate. Builds snapshots newest first, ordered by UpdatedAt and then by
    /// Id in descending ordinal order, deriving each activity through the overrides below. It then
    /// overlays server interactions and queues the output only if it differs from the previous one.
    /// </summary>
    private void Publish()
    {
        var now = Settings.Now();
        var timings = new SessionTimings();
        var snapshots = new List<SessionSnapshot>();
        var live = 0;
        foreach (var row in rows.Values.OrderByDescending(r => r.UpdatedAt).ThenByDescending(r => r.Id, StringComparer.Ordinal))
        {
            // found is false after a failed listing and for unparsed rows; such rows show Offline
            // and ignore hooks and message text.
            var found = readable && !unreadable.Contains(row.Id);
            var activity = found ? row.Response.Activity : SessionActivity.Offline;
            var hook = hooks.GetValueOrDefault(row.Id);
            // A hook younger than 30 seconds wins: waiting comes first, then compaction, then the
            // hook's activity, and the file activity only when the hook has none.
            if (found && hook != null && (now - hook.ReceivedAt).TotalSeconds <= 30) { activity = hook.Waiting ?? (hook.Compacting ? SessionActivity.Compacting : hook.Activity ?? activity); }
            // Starting drops to Idle once the session has been known for at least 0.5 seconds.
            if (found && activity is SessionActivity.Starting && (now - firstObserved.GetValueOrDefault(row.Id, now)).TotalSeconds >= 0.5) { activity = SessionActivity.Idle; }
            // Streaming whose text has not changed for longer than the default SessionTimings
            // streaming window is shown as Thinking.
            if (found && activity is SessionActivity.Streaming && row.Response.TextChangedAt is {} changed && (now - changed).TotalSeconds > timings.StreamingWindow) { activity = SessionActivity.Thinking; }
            // Done becomes Idle once acknowledged, or 180 seconds after doneAt; a turn done at
            // time t shows Idle from t plus 180 seconds.
            if (found && activity is SessionActivity.Done && acknowledged.Contains(row.Id)) { activity = SessionActivity.Idle; }
            else if (found && activity is SessionActivity.Done && doneAt.TryGetValue(row.Id, out var finished) && (now - finished).TotalSeconds >= 180) { activity = SessionActivity.Idle; }
            // A stale open turn is shown as Idle and loses its forced status.
            var staleTurn = found && row.Response.TurnOpen && IsStaleTurn(row, hook, now);
            if (staleTurn) { activity = SessionActivity.Idle; }
            // Forced rows have a live open turn, a waiting state or compaction; they skip both the
            // recency window and the MaxSessions cap and use no slot. Example with MaxSessions 8:
            // of nine recent idle rows, the eight newest are shown, plus any number of forced
            // rows.
            var force = found && (row.Response.TurnOpen && !staleTurn || activity.IsWaiting() || activity == SessionActivity.Compacting);
            // The later of the hook time and the row's update time counts as the row's latest
            // event.
            var latestEvent = hook != null && hook.ReceivedAt > row.UpdatedAt ? hook.ReceivedAt : row.UpdatedAt;
            if (!force && (now - latestEvent).TotalSeconds > Settings.RecencyWindow) { continue; }
            if (!force) { if (live >= Settings.MaxSessions) { continue; } live += 1; }
            DateTimeOffset since;
            // ActivitySince keeps its start while the activity is unchanged. A row seen for the
            // first time starts at its latest event, capped at now, so an old session does not
            // look freshly started; any later change starts at now.
            if (activitySince.TryGetValue(row.Id, out var cached) && cached.Activity == activity) { since = cached.Since; }
            else { since = !activitySince.ContainsKey(row.Id) ? (now < latestEvent ? now : latestEvent) : now; activitySince[row.Id] = (activity, since); }
            // Tool label and kind are set only while the activity is Tool, taken from the file
            // first and the hook second; approvals and questions are filled in by
            // ApplyServerInteractions.
            snapshots.Add(new SessionSnapshot
            {
                Id = row.Id,
                Agent = AgentKind.KimiCode,
                Host = "local",
                Title = row.Title,
                Cwd = row.Cwd,
                Model = hook?.Model,
                Activity = activity,
                ActivitySince = since,
                ToolLabel = activity is SessionActivity.Tool ? (row.Response.ToolLabel ?? hook?.ToolLabel) : null,
                ToolKind = activity is SessionActivity.Tool ? (row.Response.ToolKind ?? hook?.ToolKind) : null,
                MessageText = found ? row.Response.MessageText : null,
                MessageID = found ? row.Response.MessageID : null,
                StatusDetail = activity == SessionActivity.Error ? "Kimi Code execution failed" : null,
                SubagentCount = 0,
                Slot = 0,
                Pid = null,
                Entrypoint = "kimi-code",
                OpenURL = null,
                IsBackground = false,
                ReceivesHooks = hook != null,
                LastEventAt = latestEvent,
                PendingApproval = null,
                PendingQuestion = null,
            });
        }
        ApplyServerInteractions(snapshots, now);
        // Cached start times are dropped for sessions no longer in rows.
        activitySince = activitySince.Where(kv => rows.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        var output = new Output(snapshots);
        // An output equal to the previous one is neither stored nor queued, so onChange sees only
        // changes.
        if (output.Equals(previous)) return;
        previous = output;
        latest = output;
        undelivered.Add(output);
    }

    /// <summary>
    /// An open turn is stale only when the wire file was written more than StaleTurnAfter seconds
    /// ago and nothing else shows life: no hook in the last 30 seconds, no pending server approval
    /// or question, and no server listing the session as running. A row without WireWrittenAt is
    /// never stale.
    /// </summary>
    private bool IsStaleTurn(KimiCodeSession row, HookState? hook, DateTimeOffset now)
    {
        if (!row.Response.TurnOpen || !(row.WireWrittenAt is {} written && (now - written).TotalSeconds > Settings.StaleTurnAfter)) { return false; }
        if (hook != null && (now - hook.ReceivedAt).TotalSeconds <= 30) { return false; }
        if (serverPendingApprovals.ContainsKey(row.Id) || serverPendingQuestions.ContainsKey(row.Id)) { return false; }
        if (serverRunningSessions.Values.Any(sessions => sessions.Contains(row.Id))) { return false; }
        return true;
    }

    /// <summary>
    /// Does nothing when watching is disabled, already active or the root does not exist yet;
    /// polling still covers those cases. A root that is a reparse point is not watched.
    /// </summary>
    private void StartWatcher()
    {
        if (!Settings.UseFileWatcher || watcher is not null || !Directory.Exists(store.Root)) { return; }
        try
        {
            if ((File.GetAttributes(store.Root) & FileAttributes.ReparsePoint) != 0) { return; }
            // Watches the whole tree for name, size and write changes, with a 64 KiB event buffer.
            var next = new FileSystemWatcher(store.Root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 65536,
            };
            // Every event, including watcher errors, only schedules a full refresh; event details
            // are not used.
            next.Changed += (_, _) => ScheduleRefresh();
            next.Created += (_, _) => ScheduleRefresh();
            next.Deleted += (_, _) => ScheduleRefresh();
            next.Renamed += (_, _) => ScheduleRefresh();
            next.Error += (_, _) => ScheduleRefresh();
            next.EnableRaisingEvents = true;
            watcher = next;
        }
        catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            watcher = null;
        }
    }
    /// <summary>
    /// Stops raising events before disposing and clearing the watcher.
    /// </summary>
    private void StopWatcher() { if (watcher is null) return; watcher.EnableRaisingEvents = false; watcher.Dispose(); watcher = null; }
    /// <summary>
    /// Coalesces bursts of watcher events: only the caller that flips the flag from 0 to 1 queues
    /// work. The worker clears the flag before refreshing, so a change that arrives during the
    /// refresh queues one more.
    /// </summary>
    private void ScheduleRefresh()
    {
        if (Interlocked.Exchange(ref refreshScheduled, 1) == 1) return;
        // Runs on the thread pool, so watcher callbacks never wait on the gate.
        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            Interlocked.Exchange(ref refreshScheduled, 0);
            Refresh();
        }, null);
    }

    /// <summary>
    /// Status as computed at the last discovery or feature probe.
    /// </summary>
    public KimiServerStatus ServerStatus
    {
        get { lock (gate) return serverStatus; }
    }

    /// <summary>
    /// Validates an approval request under the lock, then hands off to DecideAfterSnapshot; every
    /// completion call, here or later, runs inside the gate. The request id is recorded as
    /// attempted before the freshness check, so a retry of the same id, even after Expired, returns
    /// UnknownRequest.
    /// </summary>
    public void Decide(PendingApprovalInfo request, bool allow, Action<ApprovalDecisionOutcome> completion)
    {
        KimiInteractionIdentity? identity = null;
        var proceed = false;
        Locked(() =>
        {
            // Unparseable ids and ids already attempted are unknown; identity is assigned inside
            // the condition so that later checks can use it.
            if (!running || (identity = KimiInteractionIdentity.Parse(request.RequestID)) is null || attemptedInteractions.Contains(request.RequestID))
            {
                completion(ApprovalDecisionOutcome.UnknownRequest);
                return;
            }
            RecordAttemptedInteraction(request.RequestID);
            if (!request.IsFresh(Settings.Now()))
            {
                completion(ApprovalDecisionOutcome.Expired);
                return;
            }
            // Sessions whose ownership is ambiguous never accept decisions.
            if (ambiguousSessions.Contains(identity.SessionID) || sessionRegistry.IsAmbiguous(identity.SessionID))
            {
                completion(ApprovalDecisionOutcome.UnknownRequest);
                return;
            }
            // The current generation comes from a live client, else from the stored value, else 1;
            // an id minted before a reconnect carries an older generation and is refused.
            var generation = serverClients.GetValueOrDefault(identity.Owner)?.Generation
                ?? serverGenerations.GetValueOrDefault(identity.Owner, 1);
            if (identity.Generation != generation)
            {
                completion(ApprovalDecisionOutcome.UnknownRequest);
                return;
            }
            // The pending approval must belong to the same owner and carry the same approval id,
            // and rebuilding its request id must reproduce the one given.
            if (!serverPendingApprovals.TryGetValue(identity.SessionID, out var pending)
                || pending.Owner != identity.Owner
                || pending.Approval.ApprovalID != identity.InteractionID
                || pending.Approval.AsPendingApprovalInfo(identity.Owner, identity.Generation)?.RequestID != request.RequestID)
            {
                completion(ApprovalDecisionOutcome.UnknownRequest);
                return;
            }
            proceed = true;
        });
        // identity is non-null whenever proceed is true. The task is not awaited; its result
        // reaches the caller only through completion.
        if (proceed) _ = DecideAfterSnapshot(identity!, request, allow, completion);
    }

    /// <summary>
    /// Re-reads the session snapshot outside the lock, so the decision is posted only for an
    /// approval the server still reports. It runs in three phases: confirm the approval and its
    /// freshness under the lock, post without the lock, then record the outcome under the lock.
    /// </summary>
    private async Task DecideAfterSnapshot(
        KimiInteractionIdentity identity,
        PendingApprovalInfo request,
        bool allow,
        Action<ApprovalDecisionOutcome> completion)
    {
        var response = await FetchSnapshotForCommit(identity.Owner, identity.SessionID);
        var post = false;
        Locked(() =>
        {
            // A stopped source or a missing, failed or empty snapshot drops this owner's pending
            // state for the session.
            if (!running ||
                response?.Code != 0 ||
                response.Data is null)
            {
                HandleFailedSnapshot(identity.SessionID, identity.Owner);
                completion(ApprovalDecisionOutcome.UnknownRequest);
                return;
            }
            var approval = response.Data.PendingApprovals.FirstOrDefault(a => a.ApprovalID == identity.InteractionID && a.SessionID == identity.SessionID);
            // If the approval is gone it is removed locally; if it is present but its request id
            // no longer matches, local state is left for the next snapshot to update.
            if (approval?.AsPendingApprovalInfo(identity.Owner, identity.Generation)?.RequestID != request.RequestID)
            {
                if (approval is null) RemovePendingApproval(identity.SessionID, identity.Owner);
                completion(ApprovalDecisionOutcome.UnknownRequest);
                return;
            }
            if (!approval.AsPendingApprovalInfo(identity.Owner, identity.Generation)!.IsFresh(Settings.Now()))
            {
                completion(ApprovalDecisionOutcome.Expired);
                return;
            }
            post = true;
        });
        if (!post) return;

        // The post goes to the test responder if set, else to the owner's live client; with
        // neither, a result with the Unknown code and HTTP status 0 ends as UnknownRequest.
        var payload = KimiApprovalPayload.Make(allow);
        KimiPostResult result;
        if (Settings.ServerPostResponder is { } responder)
        {
            result = responder(identity.SessionID, identity.InteractionID, payload);
        }
        else if (GetClient(identity.Owner) is { } client)
        {
            result = await client.PostInteraction(identity.SessionID, identity.InteractionID, payload);
        }
        else
        {
            result = new KimiPostResult(KimiServerEnvelopeCode.Unknown, 0);
        }

        // Delivered requires HTTP 200, a Success envelope and an outcome matching the choice; a
        // mismatched outcome still ends as UnknownRequest.
        var expected = allow ? "approved" : "rejected";
        Locked(() =>
        {
            if (result.HTTPStatus == 200 && result.Code == KimiServerEnvelopeCode.Success && result.Outcome == expected)
            {
                RemovePendingApproval(identity.SessionID, identity.Owner);
                completion(ApprovalDecisionOutcome.Delivered);
                return;
            }
            // These codes mean the server no longer holds the approval, so it is removed; other
            // failures leave it in place.
            if (result.Code is KimiServerEnvelopeCode.InteractionNotFound or KimiServerEnvelopeCode.AlreadyResolved)
            {
                RemovePendingApproval(identity.SessionID, identity.Owner);
            }
            completion(ApprovalDecisionOutcome.UnknownRequest);
        });
    }

    /// <summary>
    /// Follows the same shape as Decide, for questions, with a digest of the question the caller
    /// saw. A digest mismatch yields Stale rather than UnknownRequest, and picks that
    /// KimiQuestionPayload.Build rejects yield Invalid. The request body is built under the lock
    /// before the snapshot round trip.
    /// </summary>
    public void AnswerQuestion(
        string requestID,
        string digest,
        IReadOnlyList<IReadOnlyList<int>> picks,
        Action<QuestionAnswerOutcome> completion)
    {
        KimiInteractionIdentity? identity = null;
        byte[]? body = null;
        Locked(() =>
        {
            if (!running || (identity = KimiInteractionIdentity.Parse(requestID)) is null || attemptedInteractions.Contains(requestID))
            {
                completion(QuestionAnswerOutcome.UnknownRequest);
                return;
            }
            RecordAttemptedInteraction(requestID);
            if (ambiguousSessions.Contains(identity.SessionID) || sessionRegistry.IsAmbiguous(identity.SessionID))
            {
                completion(QuestionAnswerOutcome.UnknownRequest);
                return;
            }
            var generation = serverClients.GetValueOrDefault(identity.Owner)?.Generation
                ?? serverGenerations.GetValueOrDefault(identity.Owner, 1);
            if (identity.Generation != generation)
            {
                completion(QuestionAnswerOutcome.UnknownRequest);
                return;
            }
            if (!serverPendingQuestions.TryGetValue(identity.SessionID, out var pending)
                || pending.Owner != identity.Owner
                || pending.Question.QuestionID != identity.InteractionID)
            {
                completion(QuestionAnswerOutcome.UnknownRequest);
                return;
            }
            var fresh = pending.Question.AsPendingQuestionInfo(identity.Owner, identity.Generation);
            // The digest is compared first, so a changed question reports Stale even when the
            // request id would differ too.
            if (fresh?.Digest != digest)
            {
                completion(QuestionAnswerOutcome.Stale);
                return;
            }
            if (fresh.RequestID != requestID)
            {
                completion(QuestionAnswerOutcome.UnknownRequest);
                return;
            }
            if (!fresh.IsFresh(Settings.Now()))
            {
                completion(QuestionAnswerOutcome.Expired);
                return;
            }
            body = KimiQuestionPayload.Build(pending.Question.Questions, picks);
            // A null body both reports Invalid and keeps the async path below from starting.
            if (body is null) completion(QuestionAnswerOutcome.Invalid);
        });
        if (body is not null)
            _ = AnswerAfterSnapshot(identity!, requestID, digest, body, completion);
    }

    /// <summary>
    /// Re-confirms the question against a fresh snapshot with the same digest and request id, posts
    /// the prepared body outside the lock, then records the outcome.
    /// </summary>
    private async Task AnswerAfterSnapshot(
        KimiInteractionIdentity identity,
        string requestID,
        string digest,
        byte[] body,
        Action<QuestionAnswerOutcome> completion)
    {
        var response = await FetchSnapshotForCommit(identity.Owner, identity.SessionID);
        var post = false;
        Locked(() =>
        {
            if (!running ||
                response?.Code != 0 ||
                response.Data is null)
            {
                HandleFailedSnapshot(identity.SessionID, identity.Owner);
                completion(QuestionAnswerOutcome.UnknownRequest);
                return;
            }
            var snapshotQuestion = response.Data.PendingQuestions.FirstOrDefault(q => q.QuestionID == identity.InteractionID && q.SessionID == identity.SessionID);
            var fresh = snapshotQuestion?.AsPendingQuestionInfo(identity.Owner, identity.Generation);
            // Any change in digest or request id is reported as UnknownRequest here; local state
            // is dropped only when the question is gone.
            if (fresh?.Digest != digest || fresh.RequestID != requestID)
            {
                if (snapshotQuestion is null) RemovePendingQuestion(identity.SessionID, identity.Owner);
                completion(QuestionAnswerOutcome.UnknownRequest);
                return;
            }
            if (!fresh.IsFresh(Settings.Now()))
            {
                completion(QuestionAnswerOutcome.Expired);
                return;
            }
            post = true;
        });
        if (!post) return;

        KimiPostResult result;
        if (Settings.ServerPostResponder is { } responder)
        {
            result = responder(identity.SessionID, identity.InteractionID, body);
        }
        else if (GetClient(identity.Owner) is { } client)
        {
            result = await client.PostInteraction(identity.SessionID, identity.InteractionID, body);
        }
        else
        {
            result = new KimiPostResult(KimiServerEnvelopeCode.Unknown, 0);
        }

        Locked(() =>
        {
            // Delivered requires HTTP 200, a Success envelope and the outcome answered.
            if (result.HTTPStatus == 200 && result.Code == KimiServerEnvelopeCode.Success && result.Outcome == "answered")
            {
                RemovePendingQuestion(identity.SessionID, identity.Owner);
                completion(QuestionAnswerOutcome.Delivered);
                return;
            }
            if (result.Code is KimiServerEnvelopeCode.InteractionNotFound or KimiServerEnvelopeCode.AlreadyResolved)
            {
                RemovePendingQuestion(identity.SessionID, identity.Owner);
            }
            // InvalidRequest from the server maps to Invalid; every other failure maps to
            // UnknownRequest.
            completion(result.Code == KimiServerEnvelopeCode.InvalidRequest
                ? QuestionAnswerOutcome.Invalid
                : QuestionAnswerOutcome.UnknownRequest);
        });
    }

    /// <summary>
    /// A live client takes priority, then the snapshot responder. With only a post responder, a
    /// snapshot is built from the approval and question held locally for the session, so the commit
    /// checks run against current local state. Otherwise the result is null, which callers treat as
    /// a failed snapshot.
    /// </summary>
    private async Task<KimiSnapshotResponse?> FetchSnapshotForCommit(string owner, string sessionID)
    {
        if (GetClient(owner) is { } client)
        {
            return await client.FetchSnapshot(sessionID);
        }
        if (Settings.ServerSnapshotResponder is { } responder)
        {
            return responder(sessionID);
        }
        if (Settings.ServerPostResponder is not null)
        {
            lock (gate)
            {
                // GetValueOrDefault yields a default tuple with null members when the session is
                // absent, which gives empty arrays below.
                var approval = serverPendingApprovals.GetValueOrDefault(sessionID).Approval;
                var question = serverPendingQuestions.GetValueOrDefault(sessionID).Question;
                return new KimiSnapshotResponse(0, new KimiSnapshotData(
                    null,
                    approval is null ? Array.Empty<KimiPendingApproval>() : new[] { approval },
                    question is null ? Array.Empty<KimiPendingQuestion>() : new[] { question }));
            }
        }
        return null;
    }

    /// <summary>
    /// Takes the gate because it is also called from async paths that do not hold it.
    /// </summary>
    private KimiCodeServerClient? GetClient(string owner)
    {
        lock (gate) return serverClients.GetValueOrDefault(owner);
    }

    /// <summary>
    /// Remembers up to 1024 attempted ids; adding the 1025th evicts the oldest, which could then be
    /// attempted again.
    /// </summary>
    private void RecordAttemptedInteraction(string id)
    {
        attemptedInteractions.Add(id);
        attemptedInteractionOrder.Enqueue(id);
        if (attemptedInteractionOrder.Count > 1024)
        {
            attemptedInteractions.Remove(attemptedInteractionOrder.Dequeue());
        }
    }

    /// <summary>
    /// Removes the entry only when this owner holds it; an absent entry has a null owner and is
    /// left alone. Publishes, so the row loses its prompt.
    /// </summary>
    private void RemovePendingApproval(string sessionID, string owner)
    {
        if (serverPendingApprovals.GetValueOrDefault(sessionID).Owner != owner)
        {
            return;
        }
        serverPendingApprovals.Remove(sessionID);
        sessionRegistry.Update(owner, sessionID, null);
        Publish();
    }

    private void RemovePendingQuestion(string sessionID, string owner)
    {
        if (serverPendingQuestions.GetValueOrDefault(sessionID).Owner != owner)
        {
            return;
        }
        serverPendingQuestions.Remove(sessionID);
        sessionRegistry.Update(owner, sessionID, null);
        Publish();
    }

    /// <summary>
    /// Installs a pending approval as a snapshot would, ignoring one whose SessionID differs from
    /// the key, and sets the owner's generation to 1 if it is unknown.
    /// </summary>
    public void SetPendingApprovalForTesting(string sessionID, string owner, KimiPendingApproval approval)
    {
        Locked(() =>
        {
            if (approval.SessionID != sessionID)
            {
                return;
            }
            if (!serverGenerations.ContainsKey(owner))
            {
                serverGenerations[owner] = 1;
            }
            serverPendingApprovals[sessionID] = (owner, approval);
            sessionRegistry.Update(owner, sessionID, approval.ApprovalID);
            Publish();
        });
    }

    /// <summary>
    /// Installs a pending question under the same rules as SetPendingApprovalForTesting.
    /// </summary>
    public void SetPendingQuestionForTesting(string sessionID, string owner, KimiPendingQuestion question)
    {
        Locked(() =>
        {
            if (question.SessionID != sessionID)
            {
                return;
            }
            if (!serverGenerations.ContainsKey(owner))
            {
                serverGenerations[owner] = 1;
            }
            serverPendingQuestions[sessionID] = (owner, question);
            sessionRegistry.Update(owner, sessionID, question.QuestionID);
            Publish();
        });
    }

    /// <summary>
    /// Marks a session as ambiguous; only Stop clears the mark.
    /// </summary>
    public void SetAmbiguousOwnershipForTesting(string sessionID)
    {
        Locked(() =>
        {
            ambiguousSessions.Add(sessionID);
            Publish();
        });
    }

    public void SetServerSessionForTesting(KimiServerSessionItem item)
    {
        Locked(() =>
        {
            serverSessionItems[item.ID] = item;
            Publish();
        });
    }

    /// <summary>
    /// Sets a generation without publishing, so existing request ids fail the generation check.
    /// </summary>
    public void SetServerGenerationForTesting(string owner, int generation)
    {
        Locked(() => serverGenerations[owner] = generation);
    }

    public void HandleFailedSnapshotForTesting(string sessionID, string owner)
    {
        Locked(() => HandleFailedSnapshot(sessionID, owner));
    }

    /// <summary>
    /// Adds a session to the snapshot polling of every compatible server and runs discovery at
    /// once.
    /// </summary>
    public void TrackSessionForTesting(string sessionID)
    {
        Locked(() =>
        {
            trackedSessionsForTesting.Add(sessionID);
            UpdateServerInstances();
        });
    }

    public void HandleWebSocketDropForTesting(string owner)
    {
        Locked(() => HandleWebSocketDrop(owner));
    }

    public void HandleHTTP401ForTesting(string owner)
    {
        Locked(() => HandleUnauthorized(owner));
    }

    /// <summary>
    /// Not wrapped in Locked, because HandleWSInteractionFrame takes the lock itself.
    /// </summary>
    public void HandleWSInteractionFrameForTesting(KimiWSInteractionFrame frame, string owner)
    {
        HandleWSInteractionFrame(frame, owner);
    }

    /// <summary>
    /// Advances the owner's generation, through the client when one exists, so request ids issued
    /// before the drop fail the generation check. It then drops the owner's pending interactions
    /// until snapshots rebuild them.
    /// </summary>
    private void HandleWebSocketDrop(string owner)
    {
        if (serverClients.GetValueOrDefault(owner) is { } client)
        {
            client.IncrementGeneration();
            serverGenerations[owner] = client.Generation;
        }
        else
        {
            serverGenerations[owner] = serverGenerations.GetValueOrDefault(owner, 1) + 1;
        }
        ClearOwnerPending(owner);
        Publish();
    }

    /// <summary>
    /// Clears this owner's approval and question for one session; entries held by another owner
    /// stay.
    /// </summary>
    private void HandleFailedSnapshot(string sessionID, string owner)
    {
        if (serverPendingApprovals.GetValueOrDefault(sessionID).Owner == owner)
        {
            serverPendingApprovals.Remove(sessionID);
            sessionRegistry.Update(owner, sessionID, null);
        }
        if (serverPendingQuestions.GetValueOrDefault(sessionID).Owner == owner)
        {
            serverPendingQuestions.Remove(sessionID);
            sessionRegistry.Update(owner, sessionID, null);
        }
        Publish();
    }

    /// <summary>
    /// Keys are copied to arrays first because the dictionaries are modified inside the loops. Does
    /// not publish; callers do.
    /// </summary>
    private void ClearOwnerPending(string owner)
    {
        foreach (var sessionID in serverPendingApprovals.Where(kv => kv.Value.Owner == owner).Select(kv => kv.Key).ToArray())
        {
            serverPendingApprovals.Remove(sessionID);
            sessionRegistry.Update(owner, sessionID, null);
        }
        foreach (var sessionID in serverPendingQuestions.Where(kv => kv.Value.Owner == owner).Select(kv => kv.Key).ToArray())
        {
            serverPendingQuestions.Remove(sessionID);
            sessionRegistry.Update(owner, sessionID, null);
        }
    }

    /// <summary>
    /// An approval wins over a question for the same session. Listed rows take the waiting activity
    /// whenever a pending entry exists, but the actionable info is attached only when the session
    /// is not ambiguous and the info is still fresh at now; an expired or ambiguous prompt shows as
    /// waiting without controls.
    /// </summary>
    private void ApplyServerInteractions(List<SessionSnapshot> snapshots, DateTimeOffset now)
    {
        // Merge pending approvals/questions into the matching rows
        for (int i = 0; i < snapshots.Count; i++)
        {
            var s = snapshots[i];
            bool isAmbiguous = ambiguousSessions.Contains(s.Id) || sessionRegistry.IsAmbiguous(s.Id);

            if (serverPendingApprovals.TryGetValue(s.Id, out var approvalWrapper))
            {
                // Info is rebuilt with the current generation, so request ids follow reconnects.
                var generation = serverClients.GetValueOrDefault(approvalWrapper.Owner)?.Generation ?? serverGenerations.GetValueOrDefault(approvalWrapper.Owner, 1);
                var info = isAmbiguous ? null : approvalWrapper.Approval.AsPendingApprovalInfo(approvalWrapper.Owner, generation);
                snapshots[i] = s with
                {
                    Activity = SessionActivity.WaitingPermission,
                    PendingApproval = info?.IsFresh(now) == true ? info : null,
                    PendingQuestion = null
                };
            }
            else if (serverPendingQuestions.TryGetValue(s.Id, out var questionWrapper))
            {
                var generation = serverClients.GetValueOrDefault(questionWrapper.Owner)?.Generation ?? serverGenerations.GetValueOrDefault(questionWrapper.Owner, 1);
                var info = isAmbiguous ? null : questionWrapper.Question.AsPendingQuestionInfo(questionWrapper.Owner, generation);
                snapshots[i] = s with
                {
                    Activity = SessionActivity.WaitingQuestion,
                    PendingApproval = null,
                    PendingQuestion = info?.IsFresh(now) == true ? info : null
                };
            }
        }

        // Add server-only rows for sessions with pending interactions
        var unlistedPendingSessions = serverPendingApprovals.Keys.Union(serverPendingQuestions.Keys)
            .Where(id => snapshots.All(s => s.Id != id))
            .ToList();

        // Pending sessions without a snapshot, because they are unknown locally or were filtered
        // out by recency or the cap, are appended as server-only rows after all local rows and are
        // not limited by MaxSessions.
        foreach (var id in unlistedPendingSessions)
        {
            // Serves as the fallback for ActivitySince and LastEventAt when the server gives no
            // creation or update time.
            if (!firstObserved.ContainsKey(id)) firstObserved[id] = now;

            var isAmbiguous = ambiguousSessions.Contains(id) || sessionRegistry.IsAmbiguous(id);
            PendingApprovalInfo? approvalInfo = null;
            PendingQuestionInfo? questionInfo = null;
            var activity = SessionActivity.WaitingPermission;
            DateTimeOffset? createdDate = null;

            if (serverPendingApprovals.TryGetValue(id, out var approvalWrapper))
            {
                createdDate = approvalWrapper.Approval.CreatedDate;
                var generation = serverClients.GetValueOrDefault(approvalWrapper.Owner)?.Generation ?? serverGenerations.GetValueOrDefault(approvalWrapper.Owner, 1);
                var info = isAmbiguous ? null : approvalWrapper.Approval.AsPendingApprovalInfo(approvalWrapper.Owner, generation);
                approvalInfo = info?.IsFresh(now) == true ? info : null;
            }
            else if (serverPendingQuestions.TryGetValue(id, out var questionWrapper))
            {
                activity = SessionActivity.WaitingQuestion;
                createdDate = questionWrapper.Question.CreatedDate;
                var generation = serverClients.GetValueOrDefault(questionWrapper.Owner)?.Generation ?? serverGenerations.GetValueOrDefault(questionWrapper.Owner, 1);
                var info = isAmbiguous ? null : questionWrapper.Question.AsPendingQuestionInfo(questionWrapper.Owner, generation);
                questionInfo = info?.IsFresh(now) == true ? info : null;
            }

            var item = serverSessionItems.GetValueOrDefault(id);
            // The title falls back to the agent's display name when the server item has none or
            // only whitespace.
            var fallbackTitle = string.IsNullOrWhiteSpace(item?.Title) ? AgentKind.KimiCode.DisplayName : item.Title.Trim();

            snapshots.Add(new SessionSnapshot
            {
                Id = id,
                Agent = AgentKind.KimiCode,
                Host = "local",
                Title = fallbackTitle,
                Cwd = item?.Cwd,
                Activity = activity,
                ActivitySince = createdDate ?? firstObserved[id],
                LastEventAt = item?.UpdatedAt ?? firstObserved[id],
                Entrypoint = "kimi-code",
                PendingApproval = approvalInfo,
                PendingQuestion = questionInfo,
            });
        }
    }

    /// <summary>
    /// Caller holds the gate. Discovers local servers, drops clients for owners that vanished, and
    /// creates clients for new owners once a token is readable and any backoff has passed. It then
    /// updates ServerStatus and schedules session-list and snapshot polls for compatible owners.
    /// Network work starts without being awaited and re-enters through Locked.
    /// </summary>
    private void UpdateServerInstances()
    {
        // Created once and kept across Stop and Start.
        serverManager ??= Settings.ServerManager ?? new KimiCodeServerManager(Settings.Root, Settings.Now);

        if (Settings.ServerSessionsResponder is { } sessionsResponder)
        {
            foreach (var item in sessionsResponder())
            {
                serverSessionItems[item.ID] = item;
            }
        }

        // Unit test skip: if test responders are used, skip scanning/websocket creation entirely
        if (Settings.ServerPostResponder is not null || Settings.ServerSnapshotResponder is not null)
        {
            return;
        }

        var instances = serverManager.DiscoverInstances();

        var active = instances.Select(i => i.Owner).ToHashSet(StringComparer.Ordinal);
        // A vanished owner loses its client, compatibility, registry entries, pending interactions
        // and polling state; its generation is kept.
        foreach (var owner in serverClients.Keys.Where(o => !active.Contains(o)).ToArray())
        {
            serverClients[owner].Dispose();
            serverClients.Remove(owner);
            serverCompatibility.Remove(owner);
            sessionRegistry.RemoveServer(owner);
            ClearOwnerPending(owner);
            ForgetServerPolling(owner);
        }
        // Backoff for vanished owners is forgotten, so a returning server is tried at once.
        serverRetryAt.Keys.Where(o => !active.Contains(o)).ToArray().ToList().ForEach(o => serverRetryAt.Remove(o));
        serverRetryDelay.Keys.Where(o => !active.Contains(o)).ToArray().ToList().ForEach(o => serverRetryDelay.Remove(o));

        var token = serverManager.ReadToken();
        var now = Settings.Now();
        // Without a token no client is created; existing clients are untouched.
        if (token != null)
        {
            // Owners already connected or still backing off are skipped; the MinValue default
            // means the owner never failed.
            foreach (var instance in instances.Where(i => !serverClients.ContainsKey(i.Owner) && serverRetryAt.GetValueOrDefault(i.Owner, DateTimeOffset.MinValue) <= now))
            {
                var client = new KimiCodeServerClient(instance, token);
                // The frame handler takes the lock itself; the other callbacks enter through
                // Locked here.
                client.OnInteractionFrame = frame => HandleWSInteractionFrame(frame, instance.Owner);
                client.OnDisconnect = () => Locked(() => HandleWebSocketDrop(instance.Owner));
                client.OnConnected = () => Locked(() => HandleWebSocketConnected(instance.Owner));
                client.OnUnauthorized = () => Locked(() => HandleUnauthorized(instance.Owner));
                serverClients[instance.Owner] = client;
                // The generation is recorded from the new client right away.
                serverGenerations[instance.Owner] = client.Generation;
                // Feature probing decides reachability and compatibility later; until then the
                // owner is not polled.
                _ = DetectFeatures(client, instances.Count);
            }
        }

        UpdateServerStatus(instances.Count);

        // Only owners whose probe found them compatible are polled.
        foreach (var (owner, client) in serverClients.Where(kv => serverCompatibility.GetValueOrDefault(kv.Key)))
        {
            // Session lists are fetched at most once per ServerSessionsInterval per owner; the
            // time is stamped before the fetch, so a slow request is not repeated.
            if ((now - serverSessionsFetchedAt.GetValueOrDefault(owner, DateTimeOffset.MinValue)).TotalSeconds >= Settings.ServerSessionsInterval)
            {
                serverSessionsFetchedAt[owner] = now;
                _ = FetchServerSessions(owner, client);
            }

            var listed = serverListedSessions.GetValueOrDefault(owner) ?? new();
            var runningSessions = serverRunningSessions.GetValueOrDefault(owner) ?? new();
            var interactionSessions = serverPendingApprovals
                .Where(kv => kv.Value.Owner == owner)
                .Select(kv => kv.Key)
                .Union(serverPendingQuestions.Where(kv => kv.Value.Owner == owner).Select(kv => kv.Key));
            // Snapshots are wanted for listed sessions that the owner reports running or that have
            // a live open turn locally, plus any session with a pending interaction from this
            // owner and the tracked ones. A locally open turn on a session the owner never listed
            // is not polled.
            var eligible = listed
                .Where(id => runningSessions.Contains(id)
                    || rows.GetValueOrDefault(id)?.Response.TurnOpen == true && !IsStaleTurn(rows[id], hooks.GetValueOrDefault(id), now))
                .Union(interactionSessions)
                .Union(trackedSessionsForTesting);
            foreach (var sessionID in eligible)
            {
                // Allows at most one snapshot request per owner and session per
                // ServerSnapshotInterval; with 2 seconds and the default 0.5 second tick, roughly
                // every fourth tick polls.
                var key = owner + "\0" + sessionID;
                if ((now - snapshotPolledAt.GetValueOrDefault(key, DateTimeOffset.MinValue)).TotalSeconds < Settings.ServerSnapshotInterval) continue;
                snapshotPolledAt[key] = now;
                RequestSnapshot(owner, sessionID, client);
            }
        }
    }

    /// <summary>
    /// Probes a new client's features and applies the result only if the client is still the one
    /// registered for its owner.
    /// </summary>
    private async Task DetectFeatures(KimiCodeServerClient client, int instancesCount)
    {
        var result = await client.FetchFeatureSpecs();
        Locked(() =>
        {
            var owner = client.Instance.Owner;
            // Check current entry matches to avoid races with cleanup/unauthorized drops
            if (serverClients.GetValueOrDefault(owner) != client) return;

            if (!result.IsReachable)
            {
                // Unreachable servers back off by doubling from 1 second up to 30: 1, 2, 4, 8, 16,
                // 30, 30 seconds. The client is dropped, and UpdateServerInstances recreates one
                // after serverRetryAt.
                var delay = Math.Min(30, Math.Max(1, serverRetryDelay.GetValueOrDefault(owner, 0.5) * 2));
                serverRetryDelay[owner] = delay;
                serverRetryAt[owner] = Settings.Now().AddSeconds(delay);
                client.Dispose();
                serverClients.Remove(owner);
                serverCompatibility.Remove(owner);
                ForgetServerPolling(owner);
            }
            else
            {
                serverRetryAt.Remove(owner);
                serverRetryDelay.Remove(owner);
                // A reachable server resets the backoff; only a compatible one opens the web
                // socket, seeded with the current row ids.
                serverCompatibility[owner] = result.IsCompatible;
                if (result.IsCompatible) client.StartWebSocket(rows.Keys);
            }
            // Status uses the instance count captured at discovery time.
            UpdateServerStatus(instancesCount);
            Publish();
        });
    }

    /// <summary>
    /// Ignored when the client was replaced or the response failed. Otherwise item metadata is
    /// merged, and this owner's listed and running sets are replaced, with running matched
    /// case-insensitively.
    /// </summary>
    private async Task FetchServerSessions(string owner, KimiCodeServerClient client)
    {
        var response = await client.FetchSessions();
        Locked(() =>
        {
            if (serverClients.GetValueOrDefault(owner) != client || response?.Code != 0) return;

            foreach (var item in response.Items)
            {
                serverSessionItems[item.ID] = item;
            }
            serverListedSessions[owner] = response.Items.Select(i => i.ID).ToHashSet(StringComparer.Ordinal);
            serverRunningSessions[owner] = response.Items
                .Where(i => i.Status?.Equals("running", StringComparison.OrdinalIgnoreCase) == true)
                .Select(i => i.ID).ToHashSet(StringComparer.Ordinal);
            Publish();
        });
    }

    /// <summary>
    /// Syncs the stored generation with the reconnected client, then asks for snapshots of every
    /// session with a live open turn, every session with a pending interaction from any owner, and
    /// the tracked ones, so pending state cleared by the drop is rebuilt.
    /// </summary>
    private void HandleWebSocketConnected(string owner)
    {
        if (serverClients.GetValueOrDefault(owner) is not { } client) return;
        serverGenerations[owner] = client.Generation;

        var activeOrInteractionSessions = rows
            .Where(kv => kv.Value.Response.TurnOpen && !IsStaleTurn(kv.Value, hooks.GetValueOrDefault(kv.Key), Settings.Now()))
            .Select(kv => kv.Key)
            .Union(serverPendingApprovals.Keys)
            .Union(serverPendingQuestions.Keys)
            .Union(trackedSessionsForTesting);

        foreach (var sessionID in activeOrInteractionSessions)
        {
            RequestSnapshot(owner, sessionID, client);
        }
    }

    /// <summary>
    /// Each request takes the next sequence number for its owner and session key before the fetch
    /// starts.
    /// </summary>
    private void RequestSnapshot(string owner, string sessionID, KimiCodeServerClient client)
    {
        var key = owner + "\0" + sessionID;
        var sequence = snapshotRequested.GetValueOrDefault(key) + 1;
        snapshotRequested[key] = sequence;
        _ = ApplySnapshot(owner, sessionID, client, key, sequence);
    }

    /// <summary>
    /// Applies a snapshot only if its client is still current and its sequence is newer than the
    /// last one applied. Example: requests 3 and 4 are in flight; if 4 lands first, 3 is discarded
    /// when it arrives. A failed fetch still consumes its sequence and clears this owner's pending
    /// state for the session.
    /// </summary>
    private async Task ApplySnapshot(string owner, string sessionID, KimiCodeServerClient client, string key, int sequence)
    {
        var response = await client.FetchSnapshot(sessionID);
        Locked(() =>
        {
            if (serverClients.GetValueOrDefault(owner) != client || sequence <= snapshotApplied.GetValueOrDefault(key)) return;
            snapshotApplied[key] = sequence;
            if (response?.Code != 0 || response.Data is null)
            {
                HandleFailedSnapshot(sessionID, owner);
                return;
            }

            // An approval in the snapshot is taken over by this owner even if another owner held
            // it; when the approval is absent, only this owner's entry is removed.
            if (response.Data.PendingApprovals.FirstOrDefault(a => a.SessionID == sessionID) is { } approval)
            {
                serverPendingApprovals[sessionID] = (owner, approval);
                sessionRegistry.Update(owner, sessionID, approval.ApprovalID);
            }
            else if (serverPendingApprovals.GetValueOrDefault(sessionID).Owner == owner)
            {
                serverPendingApprovals.Remove(sessionID);
                sessionRegistry.Update(owner, sessionID, null);
            }

            // Questions follow the same takeover and removal rule as approvals.
            if (response.Data.PendingQuestions.FirstOrDefault(q => q.SessionID == sessionID) is { } question)
            {
                serverPendingQuestions[sessionID] = (owner, question);
                sessionRegistry.Update(owner, sessionID, question.QuestionID);
            }
            else if (serverPendingQuestions.GetValueOrDefault(sessionID).Owner == owner)
            {
                serverPendingQuestions.Remove(sessionID);
                sessionRegistry.Update(owner, sessionID, null);
            }

            Publish();
        });
    }

    /// <summary>
    /// Frames without a valid session id are ignored. Ended removes the local approval or question
    /// whose id matches, and only when this owner holds it; Pending loads the details through a
    /// snapshot request instead of using the frame.
    /// </summary>
    private void HandleWSInteractionFrame(KimiWSInteractionFrame frame, string owner)
    {
        Locked(() =>
        {
            if (!running ||
                frame.SessionID is not { } sessionID ||
                !KimiInteractionIdentity.IsValidSessionID(sessionID)) return;

            if (frame.Status == KimiWSInteractionStatus.Ended)
            {
                if (serverPendingApprovals.GetValueOrDefault(sessionID).Approval?.ApprovalID == frame.InteractionID)
                {
                    RemovePendingApproval(sessionID, owner);
                }
                if (serverPendingQuestions.GetValueOrDefault(sessionID).Question?.QuestionID == frame.InteractionID)
                {
                    RemovePendingQuestion(sessionID, owner);
                }
                Publish();
            }
            else if (frame.Status == KimiWSInteractionStatus.Pending)
            {
                if (serverClients.GetValueOrDefault(owner) is { } client)
                {
                    RequestSnapshot(owner, sessionID, client);
                }
            }
        });
    }

    /// <summary>
    /// Drops the owner's client and all its state without setting a backoff, re-reads the token
    /// through the manager and notifies OnTokenReread; the next discovery creates a fresh client if
    /// a token is available.
    /// </summary>
    private void HandleUnauthorized(string owner)
    {
        if (serverClients.Remove(owner, out var client)) client.Dispose();
        ForgetServerPolling(owner);
        serverCompatibility.Remove(owner);
        sessionRegistry.RemoveServer(owner);
        ClearOwnerPending(owner);
        Publish();
        serverManager?.ReadToken();
        Settings.OnTokenReread?.Invoke();
    }

    /// <summary>
    /// Keys for this owner start with the owner and a NUL separator. The sequence counters are
    /// kept, so later responses are still compared against them.
    /// </summary>
    private void ForgetServerPolling(string owner)
    {
        serverListedSessions.Remove(owner);
        serverRunningSessions.Remove(owner);
        serverSessionsFetchedAt.Remove(owner);
        foreach (var key in snapshotPolledAt.Keys.Where(k => k.StartsWith(owner + "\0", StringComparison.Ordinal)).ToArray()) snapshotPolledAt.Remove(key);
    }

    /// <summary>
    /// NoServer when nothing is discovered, RunningCompatible when any probed owner is compatible,
    /// and RunningIncompatible otherwise, which also covers servers still being probed.
    /// </summary>
    private void UpdateServerStatus(int instancesCount)
    {
        serverStatus = instancesCount == 0 ? KimiServerStatus.NoServer : serverCompatibility.Values.Contains(true) ? KimiServerStatus.RunningCompatible : KimiServerStatus.RunningIncompatible;
    }

    /// <summary>
    /// Caller holds the gate. Disposes the clients and clears every server dictionary and the
    /// registry; generations are cleared too, so each owner returns to the default of 1.
    /// </summary>
    private void StopServer()
    {
        foreach (var client in serverClients.Values) client.Dispose();
        serverClients.Clear();
        serverCompatibility.Clear();
        serverRetryAt.Clear();
        serverRetryDelay.Clear();
        serverListedSessions.Clear();
        serverRunningSessions.Clear();
        serverSessionsFetchedAt.Clear();
        snapshotPolledAt.Clear();
        snapshotRequested.Clear();
        snapshotApplied.Clear();
        sessionRegistry = new();
        serverPendingApprovals.Clear();
        serverPendingQuestions.Clear();
        serverSessionItems.Clear();
        ambiguousSessions.Clear();
        attemptedInteractions.Clear();
        attemptedInteractionOrder.Clear();
        serverGenerations.Clear();
        trackedSessionsForTesting.Clear();
        serverStatus = KimiServerStatus.NoServer;
    }
}

/*
 * Merges agent sessions from many feeds into one ordered list of SessionSnapshot rows. Claude Code
 * and other hook events arrive through Ingest, while the Codex, Z Code, Antigravity, Kimi Code and
 * external adapter sources push whole outputs through their Apply methods. Most inputs change
 * tracker state and then call Publish, which rebuilds the list under nativeAwayGate, raises
 * OnChange only when the list differs, and reports native Codex away-approval changes outside the
 * lock. Tick drives the timed work: deferred transcript reads, tombstone expiry, idle removal and
 * subagent reconciliation. Nothing is published between Stop and Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SkiaSharp;

namespace Veltaro.Sessions;

public sealed partial class SessionTracker
{
    /// <summary>
    /// All intervals and lifetimes below are seconds, compared against TotalSeconds of time
    /// differences; a tombstone lasts 600 seconds, ten minutes.
    /// </summary>
    public static readonly double TombstoneLifetime = 600;
    public static readonly double TranscriptReadInterval = 0.5;
    public static readonly double TranscriptRetryInterval = 5;
    public static readonly double MetaRetryInterval = 2;
    public static readonly double MetaRetryWindow = 60;
    public static readonly double WorkflowNameRetryInterval = 30;
    public static readonly double SessionDirectoryRetryInterval = 10;
    public static readonly double MetaReconcileInterval = 2;
    /// <summary>
    /// Caps new remote sessions per host and agent in HandleRemoteHook, where tombstones of that
    /// host and agent count toward the cap.
    /// </summary>
    public const int MaxRemoteSessionsPerHost = 128;
    public const int MaxRemoteCodexSessionsPerHost = 128;
    /// <summary>
    /// Matched against the raw event name; only these events trigger a transcript backfill of the
    /// latest message.
    /// </summary>
    private static readonly HashSet<string> BackfillEvents = new() { "PreToolUse", "PostToolUse", "PostToolBatch", "Stop", "UserPromptSubmit", "SessionStart" };
    /// <summary>
    /// Events that leave a held approval in place; any other later event from the same session and
    /// subagent releases it.
    /// </summary>
    private static readonly HashSet<HookEventName> ApprovalKeepingEvents = new() { HookEventName.PermissionRequest, HookEventName.Notification };
    /// <summary>
    /// Question holds also survive PreToolUse, which approvals do not.
    /// </summary>
    private static readonly HashSet<HookEventName> QuestionKeepingEvents = new() { HookEventName.PermissionRequest, HookEventName.Notification, HookEventName.PreToolUse };
    /// <summary>
    /// Clock used for every time decision, injectable so tests can fix the time.
    /// </summary>
    private readonly Func<DateTimeOffset> now;
    private readonly string? claudeConfigDirectory;
    private ReorderOn reorderOn;
    private SessionTrackingConfiguration? config;
    private bool running;
    private DecisionServer? server;
    private Action<AwayApprovalLifecycleEvent>? awayApprovalObserver;
    private Func<string, AgentKind, string, string, bool>? awaySessionGrantMatcher;
    /// <summary>
    /// Seconds a non-live, unpinned session stays listed after its last activity; 30 minutes is
    /// 1800 seconds.
    /// </summary>
    private double recencyWindow = 30 * 60;
    private SessionTimings timings = new();
    private HashSet<AgentKind> enabled = new(AgentKind.BuiltIns);
    /// <summary>
    /// Lock taken by Start, Stop, the Codex apply methods, the keypad and enabled-agent setters,
    /// the native away-decision paths and Publish's build.
    /// </summary>
    private readonly object nativeAwayGate = new();
    /// <summary>
    /// Native Codex away requests already announced to the observer, from request id to session
    /// uid, with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, string> activeNativeCodexAwayRequests = new(StringComparer.Ordinal);
    /// <summary>
    /// Both sets are volatile and are replaced whole, never changed in place, so Approves can read
    /// them from any thread.
    /// </summary>
    private volatile HashSet<AgentKind> approveAgents = new();
    private volatile HashSet<AgentKind> enabledAgentsSnapshot = new(AgentKind.BuiltIns);
    /// <summary>
    /// Claude and generic hook records, keyed by host, hook session id and agent; the display key
    /// may use IdentityID instead.
    /// </summary>
    private Dictionary<SessionKey, SessionRecord> records = new();
    private GridSessionOrder order = new();
    private TopicIndex topicIndex = new();
    private TopicPreferences topicPreferences = new(TopicGrouping.None, TopicOrderPolicy.Fixed, "all");
    private HashSet<string> retainedTopics = new();
    /// <summary>
    /// Slot of each row from the last build, keyed by the row's hook key; the next build reads it
    /// and then rebuilds it.
    /// </summary>
    private Dictionary<SessionKey, int> slots = new();
    private DateTimeOffset lastPadInputAt = Dates.DistantPast;
    /// <summary>
    /// Ended sessions with end time and pid; late events for them are ignored until
    /// TombstoneLifetime passes.
    /// </summary>
    private Dictionary<SessionKey, (DateTimeOffset At, int? Pid)> tombstones = new();
    private HashSet<SessionKey> remoteDownKeys = new();
    private HashSet<string> remoteDown = new();
    private HashSet<string> connectedRemoteAliases = new();
    /// <summary>
    /// Time of the last transcript read per session, used to throttle reads to one per
    /// TranscriptReadInterval.
    /// </summary>
    private Dictionary<SessionKey, DateTimeOffset> transcriptReadAt = new();
    private ClaudeTranscriptReader transcriptReader = new();
    /// <summary>
    /// Found transcript path per session (null when the search failed) with the time of that
    /// search.
    /// </summary>
    private Dictionary<SessionKey, (string? Path, DateTimeOffset Try)> transcripts = new();
    /// <summary>
    /// Time at which Tick should perform a deferred transcript read.
    /// </summary>
    private Dictionary<SessionKey, DateTimeOffset> transcriptPending = new();
    /// <summary>
    /// Transcript event id present when the current prompt was submitted, so that message is not
    /// shown again as the new reply.
    /// </summary>
    private Dictionary<SessionKey, string> transcriptTurnBase = new();
    private Dictionary<string, ClaudeSubagentMeta> subagentMetas = new();
    private ClaudeSubagentLifecycle subagentLifecycle = new();
    private Dictionary<SessionKey, DateTimeOffset> subagentLifecycleReadAt = new();
    private Dictionary<SessionKey, string> subagentLifecycleDirectories = new();
    /// <summary>
    /// First attempt and last try per subagent uid, bounding sidecar metadata retries.
    /// </summary>
    private Dictionary<string, (DateTimeOffset First, DateTimeOffset Try)> subagentMetaTries = new();
    private Dictionary<SessionKey, string> sessionDirectories = new();
    private Dictionary<SessionKey, DateTimeOffset> sessionDirectoryMisses = new();
    private Dictionary<string, string> workflowNames = new();
    private Dictionary<string, DateTimeOffset> workflowNameTries = new();
    private Dictionary<string, SubagentOrder> subagentOrders = new();
    /// <summary>
    /// Activity and the time it began per subagent uid, so ActivitySince stays stable across
    /// builds.
    /// </summary>
    private Dictionary<string, (SessionActivity Activity, DateTimeOffset Since)> subagentSince = new();
    private Dictionary<SessionKey, RemoteCodexSession> remoteSessions = new();
    /// <summary>
    /// Server holds keyed by session uid agent/host/session; each table holds at most one entry per
    /// session.
    /// </summary>
    private Dictionary<string, HeldApproval> approvals = new();
    private Dictionary<string, HeldApproval> questionHolds = new();
    private Dictionary<string, PendingQuestionInfo> readOnlyQuestions = new();
    /// <summary>
    /// Recent question releases, capped at KeptQuestionReleases entries, oldest first.
    /// </summary>
    private readonly List<(string RequestID, QuestionRelease Release)> questionReleases = new();
    private const int KeptQuestionReleases = 16;
    private HashSet<SessionKey> superseded = new();
    /// <summary>
    /// Last published list; Publish replaces it only when a build differs.
    /// </summary>
    private List<SessionSnapshot> published = new();
    public SessionTrackerDiagnostics Diagnostics { get; } = new();
    public CodexSnapshots CodexThreads { get; } = new();
    public CodexNativeState CodexNative { get; } = new();
    private ExternalAdapterSource.Output externalOutput = ExternalAdapterSource.Output.Empty;
    private IReadOnlyList<ExternalAdapterInfo> externalAdapters = Array.Empty<ExternalAdapterInfo>();
    private ZCodeSource.Output zcodeOutput = ZCodeSource.Output.Empty;
    private Dictionary<string, (SessionActivity Activity, DateTimeOffset Since)> zcodeSince = new();
    /// <summary>
    /// Request ids of Z Code holds whose task has already been seen waiting for permission.
    /// </summary>
    private HashSet<string> zcodeApprovalsSeenWaiting = new();
    private Dictionary<string, string> zcodeTaskTitles = new();
    private AntigravitySource.Output antigravityOutput = AntigravitySource.Output.Empty;
    private KimiCodeSource.Output kimiCodeOutput = KimiCodeSource.Output.Empty;
    private CodexAppSource? codexSource;
    private AntigravitySource? antigravitySource;
    private KimiCodeSource? kimiCodeSource;

    public event Action<IReadOnlyList<SessionSnapshot>>? OnChange;

    /// <summary>
    /// The last published list, replaced as a whole when a changed build is published.
    /// </summary>
    public IReadOnlyList<SessionSnapshot> Sessions => published;
    /// <summary>
    /// Keyed by each listed row's hook key, not its identity key.
    /// </summary>
    public IReadOnlyDictionary<SessionKey, int> SlotAssignments => slots;

    public ExternalAdapterSource AdapterAPI { get; }

    public event Action? ExternalChanged;

    /// <summary>
    /// When now is null the clock is UTC wall time; while claudeConfigDirectory is null the local
    /// transcript and subagent readers all return early.
    /// </summary>
    public SessionTracker(Func<DateTimeOffset>? now = null, string? claudeConfigDirectory = null, SessionTimings? timingsOverride = null, Func<int, bool>? isOwnLiveProcess = null, TimeSpan? adapterSweepEvery = null)
    {
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.claudeConfigDirectory = claudeConfigDirectory;
        if (timingsOverride is not null) timings = timingsOverride;
        // The adapter change callback reads ExternalChanged once into a local: if a subscriber is
        // present it gets the notice instead of ApplyExternal running inline, so the host chooses
        // the thread that applies it; with no subscriber the change is applied at once.
        AdapterAPI = new ExternalAdapterSource(this.now, null, isOwnLiveProcess, _ => { var exact = ExternalChanged; if (exact is not null) exact(); else ApplyExternal(); }, adapterSweepEvery);
    }

    /// Recompute after an external adapter state change.
    public void ApplyExternal()
    {
        // Publish runs before OnExternalAdaptersChange, so its listeners already see rows built
        // from the same output; the adapter list is compared element by element and the event
        // fires only on a change.
        var output = AdapterAPI.Latest;
        externalOutput = output;
        Publish();
        if (!externalAdapters.SequenceEqual(output.Adapters))
        {
            externalAdapters = output.Adapters;
            OnExternalAdaptersChange?.Invoke(output.Adapters);
        }
    }

    /// Navigate to an external adapter record.
    public bool TapExternalSession(string uid) => AdapterAPI.Tap(uid);

    /// Adapter identity facts published with every update.
    public IReadOnlyList<ExternalAdapterInfo> ExternalAdapters => externalAdapters;
    public event Action<IReadOnlyList<ExternalAdapterInfo>>? OnExternalAdaptersChange;

    /// Raised with the task id when a Z Code task is acknowledged.
    public event Action<string>? ZCodeAcknowledged;

    public void ApplyZCode(ZCodeSource.Output output)
    {
        // A disabled Z Code agent keeps an empty output, so its tasks drop from the next build
        // even if the source still reports them.
        zcodeOutput = enabled.Contains(AgentKind.ZCode) ? output : ZCodeSource.Output.Empty;
        Publish();
    }

    public void AttachCodex(CodexAppSource? source)
    {
        // The source and Codex state are swapped under the gate because Publish and the
        // away-decision paths read them there; detaching clears both Codex holders and publishes,
        // attaching waits for output.
        lock (nativeAwayGate) { codexSource = source; if (source is null) { CodexThreads.Reset(); CodexNative.Reset(); } }
        if (source is null) Publish();
    }

    public void ApplyCodex(CodexAppSource.Output output)
    {
        lock (nativeAwayGate)
        {
            // Returning here also skips Publish, so Codex output received while Codex is disabled
            // changes nothing.
            if (!enabled.Contains(AgentKind.Codex)) return;
            CodexThreads.Apply(output);
            // Local targets come from the app output; desktop targets also take Codex sessions on
            // remote hosts that are connected and not down.
            CodexNative.UpdateLocalTargets(output, now(), recencyWindow);
            CodexNative.UpdateDesktopTargets(output, RemoteDesktopCandidates(), now(), recencyWindow, codexSource);
        }
        Publish();
    }

    public void ApplyCodexApprovals(CodexApprovalSource.Output output)
    {
        lock (nativeAwayGate) CodexNative.ApplyApprovals(output, codexSource);
        Publish();
    }

    public void ApplyCodexDesktop(CodexDesktopBusSource.Output output)
    {
        lock (nativeAwayGate)
        {
            var released = CodexNative.ApplyDesktop(output, codexSource);
            // Questions the desktop reports answered are noted as AnsweredOnScreen; only the first
            // release per request is kept, so a later Closed note cannot override it.
            foreach (var request in released.AnsweredQuestionIDs) NoteQuestionRelease(request, QuestionRelease.AnsweredOnScreen);
            UpdateCodexDesktopTargets();
        }
        Publish();
    }

    /// <summary>
    /// Routes a decision through the handlers in turn: Kimi Code claims its requests first, then a
    /// native Codex id is tried only while a published snapshot still surfaces it as a pending
    /// approval; anything unclaimed goes to the synchronous Decide, whose outcome reaches
    /// completion at once.
    /// </summary>
    public void Decide(string requestID, bool allow, Action<ApprovalDecisionOutcome> completion)
    {
        if (KimiCodeTracking.Decide(requestID, allow, approveAgents, enabled, kimiCodeSource, published, completion)) return;
        if (CodexNativeState.IsNativeRequestID(requestID))
        {
            // The search reads the published list, so a request not yet published or already gone
            // is not decided natively.
            var surfaced = published.Select(s => s.PendingApproval).FirstOrDefault(p => p?.RequestID == requestID);
            if (surfaced is not null && CodexNative.TryDecide(surfaced, allow, completion)) return;
        }
        completion(Decide(requestID, allow));
    }

    public void AttachAntigravity(AntigravitySource? source)
    {
        antigravitySource = source;
        // The source learns at attach time whether keypad answers are allowed;
        // SetApproveFromKeypad updates it later.
        source?.SetQuestionAnswersEnabled(AntigravityTracking.AnswersEnabled(approveAgents));
        if (source is null)
        {
            // Detaching swaps in the disabled output and publishes; attaching waits for the
            // source's first output.
            antigravityOutput = AntigravityTracking.Disabled;
            Publish();
        }
    }

    public void ApplyAntigravity(AntigravitySource.Output output)
    {
        antigravityOutput = enabled.Contains(AgentKind.Antigravity) ? output : AntigravityTracking.Disabled;
        Publish();
    }

    public void AttachKimiCode(KimiCodeSource? source)
    {
        kimiCodeSource = source;
        if (source is null)
        {
            kimiCodeOutput = KimiCodeTracking.Disabled;
            Publish();
        }
    }

    public void ApplyKimiCode(KimiCodeSource.Output output)
    {
        kimiCodeOutput = enabled.Contains(AgentKind.KimiCode) ? output : KimiCodeTracking.Disabled;
        Publish();
    }

    public void AnswerQuestion(
        string requestID,
        string digest,
        IReadOnlyList<IReadOnlyList<int>> picks,
        Action<QuestionAnswerOutcome> completion)
    {
        // Same chain as the asynchronous Decide: Kimi Code, Antigravity, native Codex, then the
        // synchronous path; each handler returns true when it took the request and calls
        // completion itself.
        if (KimiCodeTracking.AnswerQuestion(requestID, digest, picks, approveAgents, enabled, kimiCodeSource, completion)) return;
        if (AntigravityTracking.AnswerQuestion(requestID, digest, picks, approveAgents, enabled, antigravitySource, completion)) return;
        if (CodexNative.TryAnswerQuestion(requestID, digest, picks, completion)) return;
        completion(AnswerQuestion(requestID, digest, picks));
    }

    /// Focus-card title for a Z Code row. Null until a title is known.
    public string? ZCodeTaskTitle(string id) => zcodeTaskTitles.GetValueOrDefault(id);

    /// <summary>
    /// Applies the configuration and resets all tracking state under the gate, then publishes the
    /// first list.
    /// </summary>
    public void Start(SessionTrackingConfiguration configuration)
    {
        List<AwayApprovalLifecycleEvent> released;
        lock (nativeAwayGate)
        {
            config = configuration;
            enabled = new(configuration.EnabledAgents);
            enabledAgentsSnapshot = new(configuration.EnabledAgents);
            running = true;
            // Native away requests still marked active are drained, and their Released events go
            // to the observer only after the lock is left, so the observer may call back into the
            // tracker.
            released = DrainNativeCodexAwayRequestsLocked();
            ResetState();
        }
        foreach (var lifecycleEvent in released) awayApprovalObserver?.Invoke(lifecycleEvent);
        Publish();
    }

    public void Stop()
    {
        List<AwayApprovalLifecycleEvent> released;
        lock (nativeAwayGate)
        {
            // With running false, later Publish calls return at once, which is why the empty list
            // is announced directly below.
            running = false;
            AdapterAPI.Reset();
            released = DrainNativeCodexAwayRequestsLocked();
            ResetState();
            // Clearing published means Sessions reads empty until the next Start builds a new
            // list.
            published = new();
        }
        foreach (var lifecycleEvent in released) awayApprovalObserver?.Invoke(lifecycleEvent);
        OnChange?.Invoke(Array.Empty<SessionSnapshot>());
    }

    /// <summary>
    /// Drops every per-session cache and source output but keeps settings: reorder mode, recency
    /// window, topic preferences, retained topics, the keypad approval set and the recent question
    /// releases survive a restart.
    /// </summary>
    private void ResetState()
    {
        records = new();
        order = new();
        topicIndex = new();
        slots = new();
        lastPadInputAt = Dates.DistantPast;
        transcriptReadAt = new();
        transcriptReader = new();
        transcripts = new();
        transcriptPending = new();
        transcriptTurnBase = new();
        tombstones = new();
        remoteSessions = new();
        superseded = new();
        subagentMetas = new();
        subagentLifecycle = new();
        subagentLifecycleReadAt = new();
        subagentLifecycleDirectories = new();
        subagentMetaTries = new();
        sessionDirectories = new();
        sessionDirectoryMisses = new();
        workflowNames = new();
        workflowNameTries = new();
        subagentOrders = new();
        subagentSince = new();
        remoteDown = new();
        connectedRemoteAliases = new();
        // CodexNative asks whether a host is down through this delegate, which reads the
        // remoteDown field on each call and so follows the fresh set created above.
        CodexNative.RemoteDown = host => remoteDown.Contains(host);
        approvals = new();
        questionHolds = new();
        readOnlyQuestions = new();
        externalOutput = ExternalAdapterSource.Output.Empty;
        zcodeOutput = ZCodeSource.Output.Empty;
        antigravityOutput = AntigravityTracking.Disabled;
        kimiCodeOutput = KimiCodeTracking.Disabled;
        CodexThreads.Reset();
        CodexNative.Reset();
        zcodeSince = new();
        zcodeApprovalsSeenWaiting = new();
        zcodeTaskTitles = new();
    }

    /// Apply one hook event.
    public void Ingest(HookEvent @event)
    {
        // Ping events are dropped before any state is touched.
        if (@event.Name == HookEventName.VeltaroPing) return;
        if (!enabled.Contains(@event.Agent)) return;
        // Codex and Z Code events from another host go to the bounded remote session table instead
        // of the local routing below.
        if (@event.Host != "local" && (@event.Agent == AgentKind.Codex || @event.Agent == AgentKind.ZCode))
        {
            HandleRemoteHook(@event);
            return;
        }
        // Holds and read-only questions are updated before routing, so they follow every local
        // event even when a source such as the Codex app takes the event itself.
        ReleaseApprovalIfMovedOn(@event);
        NoteQuestions(@event);
        // Local Z Code state comes from ZCodeSource output, so its hooks serve only the hold
        // bookkeeping above.
        if (@event.Agent == AgentKind.ZCode) return;
        // With a Codex app source attached, local Codex hooks are handed to it and no record is
        // kept here.
        if (@event.Agent == AgentKind.Codex && codexSource is not null) { codexSource.Ingest(@event); return; }
        if (antigravitySource is not null && AntigravityTracking.RouteHook(@event, enabled, antigravitySource)) return;
        if (KimiCodeTracking.RouteHook(@event, enabled, kimiCodeSource)) return;
        if (@event.Agent == AgentKind.ClaudeCode) { HandleClaude(@event); return; }
        // Agents without a dedicated source keep a plain record keyed by host, session id and
        // agent.
        var key = new SessionKey(@event.Host, @event.SessionID, @event.Agent);
        // An ended session ignores late events for TombstoneLifetime seconds; only SessionStart or
        // UserPromptSubmit revives it, and removing the tombstone lets a fresh record start.
        if (tombstones.ContainsKey(key))
        {
            if (@event.Name != HookEventName.SessionStart && @event.Name != HookEventName.UserPromptSubmit) return;
            tombstones.Remove(key);
        }
        var record = records.GetValueOrDefault(key) ?? NewRecord(key, @event.ReceivedAt);
        record.Apply(@event);
        // An ending event moves the record into a tombstone through End instead of storing it.
        if (record.Ended) End(key, @event.ReceivedAt, record);
        else records[key] = record;
        Publish();
    }

    /// <summary>
    /// Claude Code path: like the generic one, but it also tracks the host connection flag,
    /// subagent workflow runs, subagent reconciliation on Stop and transcript backfill of the
    /// latest message.
    /// </summary>
    private void HandleClaude(HookEvent e)
    {
        var key = new SessionKey(e.Host, e.SessionID, AgentKind.ClaudeCode);
        if (tombstones.ContainsKey(key))
        {
            if (e.Name != HookEventName.SessionStart && e.Name != HookEventName.UserPromptSubmit) return;
            tombstones.Remove(key);
        }
        var record = records.GetValueOrDefault(key) ?? NewRecord(key, e.ReceivedAt);
        // Remote Claude records take the host's current connection state as set by SetRemoteHost.
        if (e.Host != "local") record.RemoteDisconnected = remoteDown.Contains(e.Host);
        // Recover the workflow run before Apply() changes session-level state.
        string? recoveredWorkflowRun = null;
        // A starting subagent drops any cached sidecar metadata and retry state so they are looked
        // up anew, and clears the session's reconcile throttle so the next reconcile is not
        // skipped.
        if (e.Name == HookEventName.SubagentStart && e.AgentID is { } startedID)
        {
            var uid = key.Uid + "/" + startedID;
            subagentMetas.Remove(uid); subagentMetaTries.Remove(uid);
            subagentLifecycleReadAt.Remove(key);
            if (LifecycleSessionDirectory(key) is { } childDirectory)
            {
                // The run id comes from the subagent's metadata file when present, else from the
                // lifecycle data under the session directory; when one is found the lifecycle
                // tracker records the start.
                if ((ClaudeSubagentMeta.Find(startedID, childDirectory)?.WorkflowRunID ?? ClaudeSubagentLifecycle.WorkflowRunID(startedID, childDirectory)) is { } workflowRun)
                {
                    subagentLifecycle.Begin(startedID, workflowRun, childDirectory);
                    recoveredWorkflowRun = workflowRun;
                }
            }
        }
        // On Stop the subagents are reconciled against disk before the event is applied, so
        // completions found on disk are recorded first.
        if (e.Name == HookEventName.Stop) ReconcileClaudeSubagents(record, e.ReceivedAt);
        record.Apply(e);
        // Apply may create the child entry, so the recovered run is stamped afterwards and the
        // entry written back to the dictionary.
        if (recoveredWorkflowRun is not null && e.AgentID is { } id && record.Subagents.TryGetValue(id, out var child))
        {
            child.WorkflowRunID = recoveredWorkflowRun; child.IsWorkflow = true;
            record.Subagents[id] = child;
        }
        BackfillMessage(record, e);
        if (record.Ended) End(key, e.ReceivedAt, record);
        else records[key] = record;
        Publish();
    }

    /// <summary>
    /// Creates a record and, for local sessions with a config directory, restores subagents the
    /// session transcript shows running within SubagentForgetAfter, so a tracker started
    /// mid-session still lists them.
    /// </summary>
    private SessionRecord NewRecord(SessionKey key, DateTimeOffset at)
    {
        var record = new SessionRecord(key, at);
        if (key.Host != "local" || claudeConfigDirectory is null) return record;
        foreach (var restored in ClaudeTranscript.RunningSubagents(key.Id, claudeConfigDirectory, at, timings.SubagentForgetAfter))
        {
            // LastSeen is clamped to the record's creation time, so a transcript stamp later than
            // the first event cannot place the subagent after it.
            var info = new SubagentInfo(restored.LastSeen < at ? restored.LastSeen : at, null)
            {
                AgentType = restored.AgentType,
                WorkflowRunID = restored.WorkflowRunID,
                IsWorkflow = restored.WorkflowRunID is not null,
                HasRunningEvidence = restored.WorkflowRunID is not null,
                LatestText = restored.LatestText,
            };
            if (restored.Meta is { } meta)
            {
                subagentMetas[key.Uid + "/" + restored.Id] = meta;
                // A subagent counts as a workflow if the transcript named a run, the metadata says
                // so, or its agent type is workflow-subagent; only workflows get running evidence
                // at restore.
                info.IsWorkflow = info.IsWorkflow || meta.IsWorkflow || meta.AgentType == "workflow-subagent";
                info.HasRunningEvidence = info.IsWorkflow;
            }
            if (restored.OpenTool is { } tool)
                info.OpenTools.Add(new OpenTool { Id = restored.OpenToolID ?? tool + "@restored", Name = tool, Label = tool });
            record.Subagents[restored.Id] = info;
        }
        return record;
    }

    /// <summary>
    /// Order and topic bookkeeping use the display key, built from IdentityID when set, while the
    /// tombstone and caches use the hook key; the record's pid goes into the tombstone.
    /// </summary>
    private void End(SessionKey key, DateTimeOffset at, SessionRecord record)
    {
        var displayKey = new SessionKey(key.Host, record.IdentityID ?? key.Id, key.Agent);
        order.SessionEnded(displayKey);
        topicIndex.SessionEnded(displayKey);
        tombstones[key] = (at, record.Pid);
        records.Remove(key);
        transcriptReadAt.Remove(key);
        transcriptPending.Remove(key);
        if (transcripts.GetValueOrDefault(key).Path is { } path) transcriptReader.Forget(path);
        transcripts.Remove(key);
        transcriptTurnBase.Remove(key);
        subagentLifecycleReadAt.Remove(key);
        subagentLifecycleDirectories.Remove(key);
        // The observer receives the hook key's uid, not the display uid.
        awayApprovalObserver?.Invoke(new AwayApprovalLifecycleEvent.SessionEnded(Uid(key)));
    }

    /// <summary>
    /// Only main-agent, local events of the BackfillEvents kinds on a live record, with a config
    /// directory set, read the transcript.
    /// </summary>
    private void BackfillMessage(SessionRecord r, HookEvent e)
    {
        if (claudeConfigDirectory is null || e.AgentID != null || e.Host != "local"
            || !BackfillEvents.Contains(e.Name.RawValue) || r.Ended) return;
        var key = r.Key;

        if (e.Name == HookEventName.UserPromptSubmit)
        {
            // A new prompt reads at once, bypassing the throttle, and applies only titles, not the
            // message.
            var contents = ReadTranscript(key, e.ReceivedAt);
            // Remember the message already on disk so this turn does not show it again.
            transcriptTurnBase[key] = contents?.Latest?.Item1 ?? "";
            ApplyTranscriptTitles(contents, r);
            return;
        }

        var lastRead = transcriptReadAt.GetValueOrDefault(key);
        // Reads are throttled to one per TranscriptReadInterval: after a read at 10.0 s, an event
        // at 10.3 s schedules a pending read at 10.5 s that Tick performs; an event stamped before
        // the last read skips the throttle and reads now.
        if (e.ReceivedAt >= lastRead && (e.ReceivedAt - lastRead).TotalSeconds < TranscriptReadInterval)
        {
            if (!transcriptPending.ContainsKey(key)) transcriptPending[key] = lastRead.AddSeconds(TranscriptReadInterval);
            return;
        }
        ApplyTranscript(ReadTranscript(key, e.ReceivedAt), r, e.ReceivedAt);
    }

    /// <summary>
    /// Reads the session's transcript snapshot and stamps the read time for the throttle.
    /// </summary>
    private ClaudeTranscriptReader.Snapshot? ReadTranscript(SessionKey key, DateTimeOffset t)
    {
        if (claudeConfigDirectory is null) return null;
        transcriptReadAt[key] = t;
        var known = transcripts.GetValueOrDefault(key);
        // A cached path that is no longer a plain file is forgotten in the reader and the cache;
        // the local copy still holds it, so the new search happens on the next call.
        if (known.Path is { } stale && !ClaudeSubagentLifecycle.PlainFileAttributes(stale).HasValue)
        {
            transcriptReader.Forget(stale);
            transcripts.Remove(key);
        }
        var retry = known.Path is null || (t - known.Try).TotalSeconds >= TranscriptRetryInterval;
        // A search runs whenever no path is cached, and a failed search is stored as a null path
        // with its time; a cached path that stays a plain file is never searched again.
        if (known.Path is null && retry || known.Path is null && !transcripts.ContainsKey(key))
            transcripts[key] = (ClaudeTranscript.Find(key.Id, claudeConfigDirectory), t);
        return transcripts.GetValueOrDefault(key).Path is { } p ? transcriptReader.ReadAt(p) : null;
    }

    /// <summary>
    /// Takes the transcript's latest event id and text into the record and calls MarkAny at t.
    /// </summary>
    private void ApplyTranscript(ClaudeTranscriptReader.Snapshot? snapshot, SessionRecord r, DateTimeOffset t)
    {
        if (snapshot is null) return;
        ApplyTranscriptTitles(snapshot, r);
        if (snapshot.Latest is not { } latest) return;
        var (eventID, text) = latest;
        if (r.MessageID == eventID && r.Message == text) return;
        // Skips the message that was on disk when the current prompt was submitted, so the
        // previous turn's reply is not shown as new.
        if (transcriptTurnBase.GetValueOrDefault(r.Key) == eventID) return;
        r.Message = text; r.MessageID = eventID; r.LastMessageAt = t;
        r.MarkAny(t);
    }

    /// <summary>
    /// Each title overwrites the record only when the transcript has one; a missing value never
    /// clears an earlier title.
    /// </summary>
    private static void ApplyTranscriptTitles(ClaudeTranscriptReader.Snapshot? c, SessionRecord r)
    {
        if (c?.CustomTitle is { } rename) r.CustomTitle = rename;
        if (c?.AiTitle is { } generated) r.AiTitle = generated;
    }

    /// <summary>
    /// Brings local subagents in line with their files on disk: it settles workflow flags and run
    /// ids, reads lifecycle or transcript evidence, advances LastSeen, and completes subagents
    /// whose evidence says Completed.
    /// </summary>
    private void ReconcileClaudeSubagents(SessionRecord record, DateTimeOffset nowAt)
    {
        if (record.Key.Host != "local" || claudeConfigDirectory is null) return;
        var last = subagentLifecycleReadAt.GetValueOrDefault(record.Key);
        var age = nowAt - last;
        // At most one pass per MetaReconcileInterval per session: after a pass at 3.0 s, a call at
        // 4.0 s returns here.
        if (age.TotalSeconds < MetaReconcileInterval) return;
        subagentLifecycleReadAt[record.Key] = nowAt;
        // Running evidence is cleared first, so if the session directory is missing every subagent
        // is left without it until a later pass finds evidence.
        foreach (var key in record.Subagents.Keys.ToList()) record.Subagents[key].HasRunningEvidence = false;
        var directory = LifecycleSessionDirectory(record.Key);
        if (directory is null || !ClaudeSubagentLifecycle.IsPlainDirectory(directory)) return;
        foreach (var key in record.Subagents.Keys.ToList())
        {
            if (!record.Subagents.TryGetValue(key, out var info)) continue;
            // Finished subagents are left untouched.
            if (info.DoneAt is not null) continue;
            // Cached metadata is preferred; otherwise the sidecar is read directly without
            // touching the retry bookkeeping.
            var hotMeta = subagentMetas.GetValueOrDefault(record.Key.Uid + "/" + key) ?? ClaudeSubagentMeta.Find(key, directory);
            info.IsWorkflow = info.IsWorkflow || hotMeta?.IsWorkflow == true || info.AgentType == "workflow-subagent";
            if (hotMeta?.WorkflowRunID is { } m) info.WorkflowRunID = m;
            if (info.IsWorkflow && info.WorkflowRunID is null) info.WorkflowRunID = ClaudeSubagentLifecycle.WorkflowRunID(key, directory);

            var path = Path.Combine(directory, "subagents");
            // The id must be a plain file name and subagents a plain directory before any path
            // built from them is read.
            if (!ClaudeSubagentLifecycle.IsFileName(key) || !ClaudeSubagentLifecycle.IsPlainDirectory(path)) continue;
            string transcript; ClaudeSubagentLifecycle.EvidenceKind evidence;
            // Workflow subagents are judged by lifecycle evidence for their run, and their
            // transcript lives under workflows/<run>; the run id must also be a plain file name.
            if (info.IsWorkflow && info.WorkflowRunID is { } workflowRun)
            {
                var workflows = Path.Combine(path, "workflows");
                var workflowRunPath = Path.Combine(workflows, workflowRun);
                if (!ClaudeSubagentLifecycle.IsFileName(workflowRun) || !ClaudeSubagentLifecycle.IsPlainDirectory(workflows) || !ClaudeSubagentLifecycle.IsPlainDirectory(workflowRunPath))
                    continue;
                transcript = Path.Combine(workflowRunPath, "agent-" + key + ".jsonl");
                evidence = subagentLifecycle.Evidence(key, workflowRun, directory, info.LifecycleNotBefore);
            }
            else
            {
                transcript = Path.Combine(path, "agent-" + key + ".jsonl");
                var attributes = ClaudeSubagentLifecycle.PlainFileAttributes(transcript);
                // transcriptChanged is true when a LifecycleNotBefore is set and the transcript,
                // or a missing one counted as DistantPast, was last modified before it; such a
                // file gives Unknown instead of being parsed.
                var transcriptChanged = info.LifecycleNotBefore is { } started && (attributes?.Modified ?? Dates.DistantPast) < started;
                evidence = transcriptChanged ? ClaudeSubagentLifecycle.EvidenceKind.Unknown : ClaudeSubagentLifecycle.TranscriptEvidence(transcript, key, true);
            }
            var transcriptAt = ClaudeSubagentLifecycle.PlainFileAttributes(transcript)?.Modified;
            // LastSeen only moves forward and never past nowAt, so a file time in the future is
            // ignored.
            if (transcriptAt is { } modified && modified <= nowAt && modified > info.LastSeen) info.LastSeen = modified;
            // Only workflow subagents can hold running evidence; plain subagents always end a pass
            // with it false.
            info.HasRunningEvidence = info.IsWorkflow && evidence == ClaudeSubagentLifecycle.EvidenceKind.Running;
            record.Subagents[key] = info;
            // A completed subagent is closed at nowAt, and if the session's held approval belongs
            // to it, the hold is dropped and its server request cancelled.
            if (evidence == ClaudeSubagentLifecycle.EvidenceKind.Completed)
            {
                record.CompleteSubagent(key, nowAt);
                if (approvals.TryGetValue(record.Key.Uid, out var approval) && approval.AgentID == key) { approvals.Remove(record.Key.Uid); server?.CancelPendingApproval(approval.RequestID); }
            }
        }
    }

    /// <summary>
    /// Finds the directory beside the session transcript, preferring the lifecycle cache, then the
    /// SessionDirectory cache; a failed search is not cached, so each call searches again.
    /// </summary>
    private string? LifecycleSessionDirectory(SessionKey key)
    {
        if (key.Host != "local" || claudeConfigDirectory is null) return null;
        if (subagentLifecycleDirectories.TryGetValue(key, out var existing)) return existing;
        if (sessionDirectories.TryGetValue(key, out var materialized)) return materialized;
        var path = ClaudeTranscript.Find(key.Id, claudeConfigDirectory); if (path is null) return null;
        // Removing the extension gives the sibling directory, e.g. x.jsonl becomes x.
        var directory = Path.ChangeExtension(path, null)!;
        subagentLifecycleDirectories[key] = directory;
        return directory;
    }

    /// <summary>
    /// Same lookup with a miss back-off: after a failed search, calls within
    /// SessionDirectoryRetryInterval return null without touching disk, e.g. a miss at 100 s blocks
    /// until 110 s; the default miss time is DateTimeOffset's minimum, so the first call searches.
    /// </summary>
    private string? SessionDirectory(SessionKey key, DateTimeOffset nowAt)
    {
        if (sessionDirectories.TryGetValue(key, out var cached)) return cached;
        var missedAt = sessionDirectoryMisses.GetValueOrDefault(key);
        if ((nowAt - missedAt).TotalSeconds < SessionDirectoryRetryInterval) return null;
        if (claudeConfigDirectory is null) return null;
        var path = ClaudeTranscript.Find(key.Id, claudeConfigDirectory);
        if (path is null) { sessionDirectoryMisses[key] = nowAt; return null; }
        var directory = Path.ChangeExtension(path, null)!;
        sessionDirectories[key] = directory;
        sessionDirectoryMisses.Remove(key);
        return directory;
    }

    /// <summary>
    /// Reads a subagent's sidecar metadata with bounded retries and caches a hit, removing its
    /// retry state.
    /// </summary>
    private ClaudeSubagentMeta? SubagentMeta(SessionKey key, string id, DateTimeOffset nowAt)
    {
        var uid = key.Uid + "/" + id;
        if (subagentMetas.TryGetValue(uid, out var meta)) return meta;
        if (key.Host != "local" || claudeConfigDirectory is null) return null; // remote sidecars are not readable here
        var state = subagentMetaTries.TryGetValue(uid, out var known) ? known : (First: nowAt, Try: Dates.DistantPast);
        // Tries repeat at most every MetaRetryInterval and stop once MetaRetryWindow has passed
        // since the first: a subagent first seen at 0 s is tried at most at 0, 2 … 58 s, 30 times,
        // then gets null until pruning drops the entry.
        if ((nowAt - state.First).TotalSeconds >= MetaRetryWindow
            || (nowAt - state.Try).TotalSeconds < MetaRetryInterval) return null;
        subagentMetaTries[uid] = (state.First, nowAt);
        if (SessionDirectory(key, nowAt) is { } directory && ClaudeSubagentMeta.Find(id, directory) is { } fresh)
        {
            subagentMetas[uid] = fresh;
            subagentMetaTries.Remove(uid);
            return fresh;
        }
        return null;
    }

    /// <summary>
    /// Looks up a workflow run's name, caching hits under session uid plus run id and retrying
    /// misses at most every WorkflowNameRetryInterval; non-workflow metadata or a missing run id
    /// gives null without a lookup.
    /// </summary>
    private string? WorkflowName(SessionKey key, ClaudeSubagentMeta meta, DateTimeOffset nowAt)
    {
        if (!meta.IsWorkflow || meta.WorkflowRunID is not { } run) return null;
        var cacheKey = key.Uid + "/" + run;
        if (workflowNames.TryGetValue(cacheKey, out var known)) return known;
        var lastAt = workflowNameTries.GetValueOrDefault(cacheKey);
        if ((nowAt - lastAt).TotalSeconds < WorkflowNameRetryInterval) return null;
        workflowNameTries[cacheKey] = nowAt;
        if (SessionDirectory(key, nowAt) is { } dir && ClaudeSubagentMeta.WorkflowName(run, dir) is { } name)
        {
            workflowNames[cacheKey] = name;
            workflowNameTries.Remove(cacheKey);
            return name;
        }
        return null;
    }

    // MARK: - Remote Codex hook feed

    private void HandleRemoteHook(HookEvent e) {
            // Drops subagent events, event names outside the agent's accepted set, and session ids
            // that are empty or longer than 1024 UTF-8 bytes before any state is kept.
            if (e.AgentID != null || (!(e.Agent == AgentKind.ZCode ? RemoteCodexSession.ZCodeEvents : RemoteCodexSession.Events).Contains(e.Name.RawValue)) || e.SessionID.Length == 0 || Encoding.UTF8.GetByteCount(e.SessionID) > 1024) return;
            // A rollout event is accepted only from Codex, with a rollout payload and a session_id
            // equal to the event's own.
            if (e.Name.RawValue == RemoteCodexSessionConstants.RolloutEvent) {
                if (e.Agent != AgentKind.Codex || e.Payload["rollout"] == null || e.Payload["session_id"]?.Str != e.SessionID) return;
            }
            var key = new SessionKey(e.Host, e.SessionID, e.Agent);
            // A new session is refused once live plus tombstoned sessions of the same host and
            // agent reach MaxRemoteSessionsPerHost, so ended sessions hold their place until they
            // expire; known sessions always pass.
            if (!remoteSessions.ContainsKey(key) && !tombstones.ContainsKey(key)) {
                var sameHostAgentLimit = remoteSessions.Keys.Count(k => k.Host == e.Host && k.Agent == e.Agent)
                    + tombstones.Keys.Count(k => k.Agent == e.Agent && k.Host == e.Host);
                if (sameHostAgentLimit >= MaxRemoteSessionsPerHost) return;
            }
            if (tombstones.ContainsKey(key)) {
                if (e.Name != HookEventName.SessionStart && e.Name != HookEventName.UserPromptSubmit) return;
                tombstones.Remove(key);
            }
            // SessionEnd removes the session and tombstones it without a pid, as End does for
            // records.
            if (e.Name == HookEventName.SessionEnd) {
                order.SessionEnded(key); topicIndex.SessionEnded(key);
                remoteSessions.Remove(key);
                tombstones[key] = (e.ReceivedAt, null);
            }
            else {
                var entry = remoteSessions.GetValueOrDefault(key) ?? new RemoteCodexSession(e.SessionID, e.ReceivedAt);
                entry.Apply(e);
                remoteSessions[key] = entry;
            }
            // Every accepted event refreshes the desktop and remote approval targets, since both
            // derive from the remote session table.
            UpdateCodexDesktopTargets(); UpdateRemoteCodexTargets();
            Publish();
        }

    /// <summary>
    /// Only a session waiting on a question gets one; the desktop's question for the thread wins
    /// over the thread's own waiting questions, and with neither the result is null.
    /// </summary>
    private PendingQuestionInfo? RemoteCodexQuestion(CodexThreadState t, SessionActivity activity, string host, DateTimeOffset since, DateTimeOffset nowAt)
    {
        if (activity != SessionActivity.WaitingQuestion) return null;
        if (CodexNative.DesktopQuestion(t.Id, host, nowAt, out var desktop)) return desktop;
        return t.WaitingQuestions.Count == 0 ? null : new PendingQuestionInfo { Questions = t.WaitingQuestions, RequestedAt = since, RequestText = t.WaitingRequestText };
    }

    /// <summary>
    /// Only Codex sessions on hosts that are connected and not marked down are offered as desktop
    /// candidates.
    /// </summary>
    private List<CodexDesktopWiring.RemoteCandidate> RemoteDesktopCandidates() => remoteSessions
        .Where(kv => kv.Key.Agent == AgentKind.Codex && connectedRemoteAliases.Contains(kv.Key.Host) && !remoteDown.Contains(kv.Key.Host))
        .Select(kv => CodexDesktopWiring.Candidate(kv.Key.Host, kv.Value.Thread)).ToList();

    private void UpdateCodexDesktopTargets()
    {
        if (!enabled.Contains(AgentKind.Codex)) return;
        CodexNative.UpdateDesktopTargets(CodexThreads.Output, RemoteDesktopCandidates(), now(), recencyWindow, codexSource);
    }

    /// <summary>
    /// For every host that has remote approvals, CodexNative gets that host's Codex sessions as id
    /// and busy flag.
    /// </summary>
    private void UpdateRemoteCodexTargets()
    {
        foreach (var host in CodexNative.RemoteApprovals.Keys.ToList()) CodexNative.UpdateRemoteTargets(host, remoteSessions.Where(kv => kv.Key.Agent == AgentKind.Codex && kv.Key.Host == host).Select(kv => (kv.Key.Id, kv.Value.Thread.LooksBusy)));
    }

    public void Acknowledge(string sessionID) => Acknowledge(sessionID, null, null);

    public void Acknowledge(string sessionID, AgentKind agent) => Acknowledge(sessionID, agent, null);

    /// <summary>
    /// The uid is agent/host/session; splitting into at most three parts keeps further slashes in
    /// the session id, e.g. a/h/x/y gives session x/y, and anything shorter is ignored.
    /// </summary>
    public void AcknowledgeUid(string uid)
    {
        var parts = uid.Split('/', 3);
        if (parts.Length != 3) return;
        Acknowledge(parts[2], new AgentKind(parts[0]), parts[1]);
    }

    /// <summary>
    /// Acknowledges matching sessions in every source; a null agent or host matches any, so the
    /// one-argument overload clears a session id across all agents and hosts, and one Publish
    /// follows.
    /// </summary>
    private void Acknowledge(string sessionID, AgentKind? agents, string? host)
    {
        if ((host is null || host == "local") && (agents is null || agents == AgentKind.ZCode) && zcodeOutput.Tasks.Any(t => t.Id == sessionID))
        {
            zcodeOutput = zcodeOutput with { Tasks = zcodeOutput.Tasks.Select(t => t.Id == sessionID ? t.Acknowledged() : t).ToList() };
            ZCodeAcknowledged?.Invoke(sessionID);
        }
        antigravityOutput = AntigravityTracking.Acknowledge(antigravityOutput, antigravitySource, sessionID, agents, host);
        kimiCodeOutput = KimiCodeTracking.Acknowledge(kimiCodeOutput, kimiCodeSource, sessionID, agents, host);
        if ((host is null || host == "local") && (agents is null || agents == AgentKind.Codex) && CodexThreads.Acknowledge(sessionID))
            codexSource?.Acknowledge(sessionID);
        // Adapter sessions are acknowledged through the adapter API by uid, each match separately.
        foreach (var adapter in externalOutput.Sessions.Where(s => s.Id == sessionID && (agents is null || s.Adapter == agents) && (host is null || s.Host == host)).ToArray())
            AdapterAPI.Acknowledge(adapter.Uid);
        // Records match on hook id or IdentityID, so either id acknowledges the session.
        foreach (var key in records.Keys.Where(k => (k.Id == sessionID || records[k].IdentityID == sessionID) && (agents is null || k.Agent == agents) && (host is null || k.Host == host)).ToArray())
            records[key].Acknowledge();
        foreach (var key in remoteSessions.Keys.Where(k => k.Id == sessionID && (agents is null || k.Agent == agents) && (host is null || k.Host == host)).ToArray())
            remoteSessions[key].Thread.Acknowledge();
        Publish();
    }

    /// <summary>
    /// Pins go by the identity key used for display, so a pin follows a session whose hook id
    /// differs from its identity id; only a change publishes.
    /// </summary>
    public void SetPinned(SessionSnapshot session, bool pinned)
    {
        var key = new SessionKey(session.Host, session.IdentityID ?? session.Id, session.Agent);
        if (order.SetPinned(key, pinned, session.Slot)) Publish();
    }

    /// <summary>
    /// The pad input time is passed to session and subagent placement at the next build; nothing
    /// publishes here.
    /// </summary>
    public void NotePadInput() => lastPadInputAt = now();

    public void SetReorderOn(ReorderOn mode) { reorderOn = mode; Publish(); }

    /// <summary>
    /// Minutes below 1 are raised to 1: 0 gives 60 seconds and 15 gives 900.
    /// </summary>
    public void SetRecencyMinutes(int minutes) { recencyWindow = Math.Max(1, minutes) * 60.0; Publish(); }

    public void SetShowBackgroundSessions(bool show)
    {
        // Before Start there is no configuration, so the call is ignored; an unchanged value does
        // not publish.
        if (config is null || config.ShowBackgroundSessions == show) return;
        config.ShowBackgroundSessions = show;
        Publish();
    }

    /// True when a live (not-ended) record is marked IsBackground.
    public bool AnyBackgroundSession()
    {
        foreach (var record in records.Values)
            if (!record.Ended && record.IsBackground) return true;
        return false;
    }

    /// Record a remote host's connection state.
    public void SetRemoteHost(string alias, bool connected)
    {
        // The down and connected sets stay complementary for each alias; a connected alias is a
        // desktop candidate until reported down.
        if (connected)
        {
            remoteDown.Remove(alias);
            connectedRemoteAliases.Add(alias);
        }
        else
        {
            remoteDown.Add(alias);
            connectedRemoteAliases.Remove(alias);
        }
        UpdateCodexDesktopTargets();
        // Existing records of the host take the flag now; new ones pick it up in HandleClaude.
        foreach (var key in records.Keys.Where(k => k.Host == alias).ToArray())
            records[key].RemoteDisconnected = !connected;
        Publish();
    }

    public void ConfigureTopics(TopicPreferences preferences, IReadOnlySet<string> retaining)
    {
        // Equal preferences and the same retained set do not publish; the set is copied so later
        // changes by the caller do not leak in.
        if (topicPreferences.Equals(preferences) && retainedTopics.SetEquals(retaining)) return;
        topicPreferences = preferences;
        retainedTopics = new(retaining);
        Publish();
    }

    public void RebuildTopicCatalog(IReadOnlySet<string> retaining)
    {
        topicIndex.RemoveEmptyTopics(retaining);
        Publish();
    }

    public void SetTopicPinned(string uid, string topicID, int slot, bool pinned)
    {
        if (topicIndex.SetPinned(uid, topicID, slot, pinned)) Publish();
    }

    public TopicCatalog TopicCatalogValue => topicIndex.Catalog;

    public void AttachDecisionServer(DecisionServer decisionServer) => server = decisionServer;

    /// <summary>
    /// Codex is never approved here, as its keypad approval is the separate NativeApproval flag;
    /// others need both the keypad set and the enabled snapshot.
    /// </summary>
    public bool Approves(AgentKind agent) => agent != AgentKind.Codex && approveAgents.Contains(agent) && enabledAgentsSnapshot.Contains(agent);

    public void SetApproveFromKeypad(IEnumerable<AgentKind> agents)
    {
        lock (nativeAwayGate)
        {
            // Codex is split off: the rest form the keypad set shared with the adapter API and
            // Antigravity, while Codex only toggles native approval.
            var approved = agents.Where(a => a != AgentKind.Codex).ToHashSet();
            approveAgents = approved;
            AdapterAPI.SetApproveFromKeypad(approved);
            CodexNative.NativeApproval = agents.Contains(AgentKind.Codex);
            antigravitySource?.SetQuestionAnswersEnabled(AntigravityTracking.AnswersEnabled(approved));
            // Holds of agents no longer approved, and any Codex hold, are removed from both tables
            // and cancelled at the server.
            foreach (var held in approvals.Values.Concat(questionHolds.Values).ToList())
            {
                if (held.Agent == AgentKind.Codex || !approved.Contains(held.Agent))
                {
                    approvals.Remove(held.SessionUID);
                    questionHolds.Remove(held.SessionUID);
                    server?.CancelPendingApproval(held.RequestID);
                }
            }
        }
        Publish();
    }

    public void SetEnabledAgents(IEnumerable<AgentKind> agents)
    {
        lock (nativeAwayGate)
        {
            // Ignored before Start, which sets the enabled set from configuration.
            if (!running) return;
            var set = agents.ToHashSet();
            enabled = set;
            enabledAgentsSnapshot = new(set);
            // Held approvals and questions of disabled agents are cancelled at the server.
            foreach (var held in approvals.Values.Concat(questionHolds.Values).Where(h => !set.Contains(h.Agent)).ToList())
                server?.CancelPendingApproval(held.RequestID);
            // Records, remote sessions and slots of disabled agents are dropped at once, without
            // tombstones.
            foreach (var key in records.Keys.Where(k => !set.Contains(k.Agent)).ToList())
                records.Remove(key);
            foreach (var key in remoteSessions.Keys.Where(k => !set.Contains(k.Agent)).ToList())
                remoteSessions.Remove(key);
            if (!set.Contains(AgentKind.ZCode))
            {
                zcodeOutput = ZCodeSource.Output.Empty;
                zcodeSince = new();
            }
            if (!set.Contains(AgentKind.Antigravity)) antigravityOutput = AntigravityTracking.Disabled;
            if (!set.Contains(AgentKind.KimiCode)) kimiCodeOutput = KimiCodeTracking.Disabled;
            // Native Codex work follows the enabled flag, and disabling Codex also clears its
            // thread and native state.
            CodexNative.Enabled = set.Contains(AgentKind.Codex);
            if (!set.Contains(AgentKind.Codex))
            {
                CodexThreads.Reset();
                CodexNative.Reset();
            }
            slots = slots.Where(kv => set.Contains(kv.Key.Agent)).ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        Publish();
    }

    /// <summary>
    /// Native Codex, Antigravity and Kimi Code ids resolve only through the asynchronous Decide, so
    /// here they are unknown; adapter ids go to the adapter API, the rest to the decision server,
    /// and with no server the result is UnknownRequest.
    /// </summary>
    public ApprovalDecisionOutcome Decide(string requestID, bool allow)
    {
        if (requestID.StartsWith("codex-app-server:", StringComparison.Ordinal) || requestID.StartsWith("codex-desktop:", StringComparison.Ordinal)
            || requestID.StartsWith("antigravity:", StringComparison.Ordinal) || KimiCodeTracking.IsKimiRequest(requestID))
            return ApprovalDecisionOutcome.UnknownRequest;
        if (requestID.StartsWith("adapter:", StringComparison.Ordinal)) return AdapterAPI.Decide(requestID, allow);
        return server?.DeliverApprovalDecision(requestID, allow) ?? ApprovalDecisionOutcome.UnknownRequest;
    }

    public QuestionAnswerOutcome AnswerQuestion(string requestID, string digest, IReadOnlyList<IReadOnlyList<int>> picks)
    {
        if (requestID.StartsWith("codex-app-server:", StringComparison.Ordinal) || requestID.StartsWith("codex-desktop:", StringComparison.Ordinal)
            || requestID.StartsWith("antigravity:", StringComparison.Ordinal) || KimiCodeTracking.IsKimiRequest(requestID))
            return QuestionAnswerOutcome.UnknownRequest;
        if (requestID.StartsWith("adapter:", StringComparison.Ordinal)) return AdapterAPI.AnswerQuestion(requestID, digest, picks);
        return server?.DeliverQuestionAnswer(requestID, digest, picks) ?? QuestionAnswerOutcome.UnknownRequest;
    }

    /// <summary>
    /// Searches newest first; null means no release was noted or it has rolled out of the last
    /// KeptQuestionReleases entries.
    /// </summary>
    public QuestionRelease? QuestionReleaseOf(string requestID)
    {
        for (var i = questionReleases.Count - 1; i >= 0; i--)
            if (questionReleases[i].RequestID == requestID) return questionReleases[i].Release;
        return null;
    }

    /// <summary>
    /// Releases the session's held approval when ShouldReleaseApproval says so and cancels it at
    /// the server.
    /// </summary>
    private void ReleaseApprovalIfMovedOn(HookEvent e)
    {
        var uid = $"{e.Agent.RawValue}/{e.Host}/{e.SessionID}";
        if (approvals.TryGetValue(uid, out var held) && ShouldReleaseApproval(held, e))
        {
            approvals.Remove(uid);
            server?.CancelPendingApproval(held.RequestID);
        }
        // A question hold follows the same rule, except PreToolUse also keeps it; a PostToolUse of
        // AskUserQuestion counts as answered on screen, any other releasing event as closed.
        if (questionHolds.TryGetValue(uid, out var question) && e.AgentID == question.AgentID
            && !QuestionKeepingEvents.Contains(e.Name) && e.ReceivedAt > question.ReceivedAt)
        {
            questionHolds.Remove(uid);
            var answered = e.Name == HookEventName.PostToolUse && e.Payload["tool_name"]?.Str == "AskUserQuestion";
            NoteQuestionRelease(question.RequestID, answered ? QuestionRelease.AnsweredOnScreen : QuestionRelease.Closed);
            server?.CancelPendingApproval(question.RequestID);
        }
    }

    /// <summary>
    /// True when the event is from the same session and subagent (both main agent when AgentID is
    /// null), is not a permission request or notification, and arrived strictly after the hold; an
    /// event with the same timestamp keeps it.
    /// </summary>
    public static bool ShouldReleaseApproval(HeldApproval held, HookEvent e)
        => held.SessionUID == $"{e.Agent.RawValue}/{e.Host}/{e.SessionID}" && e.AgentID == held.AgentID
           && !ApprovalKeepingEvents.Contains(e.Name) && e.ReceivedAt > held.ReceivedAt;

    /// <summary>
    /// Keeps the first release noted per request in a list capped at KeptQuestionReleases: the 17th
    /// entry pushes out the oldest.
    /// </summary>
    private void NoteQuestionRelease(string requestID, QuestionRelease release)
    {
        if (questionReleases.Any(r => r.RequestID == requestID)) return;
        questionReleases.Add((requestID, release));
        if (questionReleases.Count > KeptQuestionReleases) questionReleases.RemoveAt(0);
    }

    /// <summary>
    /// Tracks questions seen in Claude main-agent events, kept for display without an answerable
    /// server hold.
    /// </summary>
    private void NoteQuestions(HookEvent e)
    {
        if (e.AgentID != null || e.Agent != AgentKind.ClaudeCode) return;
        var uid = $"{e.Agent.RawValue}/{e.Host}/{e.SessionID}";
        if (HookPayload.QuestionSpecs(e.Payload["tool_questions"]) is { } questions
            && (e.Name == HookEventName.PreToolUse || e.Name == HookEventName.PermissionRequest))
        {
            // The same question list again keeps the first RequestedAt, so the 600-second age runs
            // from the first sighting.
            if (readOnlyQuestions.TryGetValue(uid, out var known) && known.Questions.SequenceEqual(questions)) return;
            readOnlyQuestions[uid] = new PendingQuestionInfo
            {
                Questions = questions,
                RequestedAt = e.ReceivedAt,
                MaxAgeSeconds = 600,
                RequestText = e.Payload["request_text"]?.Str,
                ShortenedBySource = e.Payload["request_shortened"]?.BoolValue,
            };
            return;
        }
        // Any event outside QuestionKeepingEvents clears the read-only question.
        if (!QuestionKeepingEvents.Contains(e.Name)) readOnlyQuestions.Remove(uid);
    }

    public void SetAwayApprovalObserver(Action<AwayApprovalLifecycleEvent>? observer) => awayApprovalObserver = observer;

    public void SetAwaySessionGrantMatcher(Func<string, AgentKind, string, string, bool>? matcher) => awaySessionGrantMatcher = matcher;

    /// <summary>
    /// Without a matcher no away grant matches.
    /// </summary>
    public bool MatchesAwaySessionGrant(string sessionUid, AgentKind agent, string toolName, string inputDigest)
        => awaySessionGrantMatcher?.Invoke(sessionUid, agent, toolName, inputDigest) ?? false;

    /// <summary>
    /// Native Codex request ids are not server holds here, so extending them is skipped;
    /// ReleaseAwayPendingApprovalEarly skips them the same way.
    /// </summary>
    public void ExtendAwayPendingApproval(string requestID, DateTimeOffset deadline)
    {
        if (requestID.StartsWith("codex-app-server:", StringComparison.Ordinal) || requestID.StartsWith("codex-desktop:", StringComparison.Ordinal)) return;
        server?.ExtendPendingApproval(requestID, deadline);
    }

    public void ReleaseAwayPendingApprovalEarly(string requestID)
    {
        if (requestID.StartsWith("codex-app-server:", StringComparison.Ordinal) || requestID.StartsWith("codex-desktop:", StringComparison.Ordinal)) return;
        server?.ReleaseEarly(requestID);
    }

    /// <summary>
    /// Away decisions for server holds go to the relay; Antigravity, Kimi and adapter ids are
    /// unknown on this path, and native Codex ids are checked and delivered below.
    /// </summary>
    public ApprovalDecisionOutcome DeliverAwayApprovalDecision(string requestID, bool allow)
    {
        if (!requestID.StartsWith("codex-app-server:", StringComparison.Ordinal) && !requestID.StartsWith("codex-desktop:", StringComparison.Ordinal))
        {
            if (requestID.StartsWith("antigravity:", StringComparison.Ordinal) || requestID.StartsWith("kimi:", StringComparison.Ordinal)
                || requestID.StartsWith("adapter:", StringComparison.Ordinal))
                return ApprovalDecisionOutcome.UnknownRequest;
            return server?.DeliverRelayApprovalDecision(requestID, allow) ?? ApprovalDecisionOutcome.UnknownRequest;
        }

        Action<Action<ApprovalDecisionOutcome>>? deliver = null;
        var immediate = ApprovalDecisionOutcome.UnknownRequest;
        lock (nativeAwayGate)
        {
            // A native decision needs a running tracker with Codex enabled and native approval on;
            // otherwise the result is Disabled.
            if (!running || !enabled.Contains(AgentKind.Codex) || !CodexNative.NativeApproval) return ApprovalDecisionOutcome.Disabled;
            // The request comes from the local Codex snapshot showing it, else from CodexNative's
            // own lookup.
            var pending = published.FirstOrDefault(s => s.Agent == AgentKind.Codex && s.Host == "local" && s.PendingApproval?.RequestID == requestID)?.PendingApproval
                ?? CodexNative.FindLocalApproval(requestID, now());
            if (pending is null) return ApprovalDecisionOutcome.UnknownRequest;
            // An app-server request must target the local host and carry decision authority; a
            // desktop request needs a local target whose identity is this request and whose thread
            // the desktop covers.
            if (requestID.StartsWith("codex-app-server:", StringComparison.Ordinal))
            {
                if (pending.AppServerTarget?.Host != "local" || !CodexNative.HasAppServerApprovalAuthority(pending))
                    return ApprovalDecisionOutcome.UnknownRequest;
            }
            else if (pending.DesktopTarget is not { } target || target.HostID != "local" || target.Identity != requestID
                     || !CodexNative.DesktopCovered(target.ThreadID, "local"))
                return ApprovalDecisionOutcome.UnknownRequest;
            // A stale request is Expired, and a choice the request does not permit is reported as
            // unknown.
            if (!pending.IsFresh(now())) return ApprovalDecisionOutcome.Expired;
            if (!pending.Permits(allow)) return ApprovalDecisionOutcome.UnknownRequest;
            // PrepareDecide sets either an immediate outcome or a deliver action, which runs after
            // the lock is released.
            CodexNative.PrepareDecide(pending, allow, out immediate, out deliver);
        }
        if (deliver is null) return immediate;
        // The caller blocks up to five seconds for the outcome; if none arrives in time, Sent is
        // returned instead.
        using var done = new ManualResetEventSlim(false);
        var outcome = ApprovalDecisionOutcome.UnknownRequest;
        deliver(o => { outcome = o; done.Set(); });
        return done.Wait(TimeSpan.FromSeconds(5)) ? outcome : ApprovalDecisionOutcome.Sent;
    }

    public QuestionAnswerOutcome DeliverAwayQuestionAnswer(string requestID, string digest, IReadOnlyList<IReadOnlyList<int>> picks)
    {
        // Only desktop question ids are answered natively; app-server, Antigravity, Kimi and
        // adapter ids are unknown on this path, and the rest go to the server relay.
        if (!requestID.StartsWith("codex-desktop:", StringComparison.Ordinal))
        {
            if (requestID.StartsWith("codex-app-server:", StringComparison.Ordinal) || requestID.StartsWith("antigravity:", StringComparison.Ordinal)
                || requestID.StartsWith("kimi:", StringComparison.Ordinal) || requestID.StartsWith("adapter:", StringComparison.Ordinal))
                return QuestionAnswerOutcome.UnknownRequest;
            return server?.DeliverRelayQuestionAnswer(requestID, digest, picks) ?? QuestionAnswerOutcome.UnknownRequest;
        }

        Action<Action<QuestionAnswerOutcome>>? deliver = null;
        var immediate = QuestionAnswerOutcome.UnknownRequest;
        lock (nativeAwayGate)
        {
            if (!running || !enabled.Contains(AgentKind.Codex) || !CodexNative.NativeApproval) return QuestionAnswerOutcome.Disabled;
            CodexNative.PrepareAnswerQuestion(requestID, digest, picks, out immediate, out deliver);
        }
        // As with approvals, delivery runs outside the lock and waits up to five seconds before
        // returning Sent.
        if (deliver is null) return immediate;
        using var done = new ManualResetEventSlim(false);
        var outcome = QuestionAnswerOutcome.UnknownRequest;
        deliver(o => { outcome = o; done.Set(); });
        return done.Wait(TimeSpan.FromSeconds(5)) ? outcome : QuestionAnswerOutcome.Sent;
    }

    /// <summary>
    /// Mirrors the decision server's holds into the approval and question tables and tells the away
    /// observer, then publishes.
    /// </summary>
    public void ApplyApproval(ApprovalServerEvent @event)
    {
        switch (@event)
        {
            case ApprovalServerEvent.Held held:
                var info = held.Info;
                if (info.Agent == AgentKind.Codex)
                {
                    // Codex holds are cancelled at once, because Codex approvals use the native
                    // path.
                    server?.CancelPendingApproval(info.RequestID);
                    return;
                }
                // A new hold replaces any earlier entry for the same session uid in its table.
                if (info.IsQuestion) questionHolds[info.SessionUID] = info;
                else approvals[info.SessionUID] = info;
                awayApprovalObserver?.Invoke(new AwayApprovalLifecycleEvent.Held(info));
                break;
            case ApprovalServerEvent.Released released:
                // A release removes an entry only when its request id matches, so a late release
                // of an older request cannot drop a newer hold; the observer hears every release
                // either way.
                if (approvals.TryGetValue(released.SessionUID, out var approval) && approval.RequestID == released.RequestID)
                    approvals.Remove(released.SessionUID);
                if (questionHolds.TryGetValue(released.SessionUID, out var question) && question.RequestID == released.RequestID)
                {
                    questionHolds.Remove(released.SessionUID);
                    NoteQuestionRelease(released.RequestID, QuestionRelease.Closed);
                }
                awayApprovalObserver?.Invoke(new AwayApprovalLifecycleEvent.Released(released.RequestID, released.SessionUID));
                break;
        }
        Publish();
    }

    /// <summary>
    /// A server-held question is preferred because it has a request id and digest for answering;
    /// otherwise the read-only question, if any, is shown.
    /// </summary>
    private PendingQuestionInfo? PendingQuestionFor(string uid, SessionActivity activity)
    {
        if (activity != SessionActivity.WaitingQuestion) return null;
        if (questionHolds.TryGetValue(uid, out var held) && held.Questions is { } questions)
            return new PendingQuestionInfo
            {
                RequestID = held.RequestID,
                Digest = held.Digest,
                Questions = questions,
                RequestedAt = held.ReceivedAt,
                MaxAgeSeconds = 600,
                RequestText = held.RequestText,
                ShortenedBySource = held.ShortenedBySource,
            };
        return readOnlyQuestions.GetValueOrDefault(uid);
    }

    /// <summary>
    /// Approvals show only while the session waits for permission, never for Codex or tools in
    /// InteractiveTools, with a 120-second card age against 600 for questions.
    /// </summary>
    private PendingApprovalInfo? PendingApprovalFor(string uid, SessionActivity activity)
    {
        if (activity != SessionActivity.WaitingPermission || !approvals.TryGetValue(uid, out var held)
            || held.Agent == AgentKind.Codex || InteractiveTools.Contains(held.ToolName)) return null;
        return new PendingApprovalInfo
        {
            RequestID = held.RequestID,
            ToolName = held.ToolName,
            CommandSummary = held.CommandSummary,
            RequestedAt = held.ReceivedAt,
            MaxAgeSeconds = 120,
            RequestText = held.RequestText,
            ShortenedBySource = held.ShortenedBySource,
        };
    }

    /// <summary>
    /// Z Code holds are released in two steps: the request is noted once its task shows
    /// WaitingPermission, and cancelled when a later build shows any other activity. E.g. a hold
    /// arriving while the task shows Tool is kept; WaitingPermission notes it; Thinking then
    /// cancels it.
    /// </summary>
    private void ReleaseZCodeApprovalIfResolved(string uid, SessionActivity activity)
    {
        if (!approvals.TryGetValue(uid, out var held) || held.Agent != AgentKind.ZCode) return;
        if (activity == SessionActivity.WaitingPermission)
        {
            zcodeApprovalsSeenWaiting.Add(held.RequestID);
            return;
        }
        if (zcodeApprovalsSeenWaiting.Contains(held.RequestID))
        {
            approvals.Remove(uid);
            zcodeApprovalsSeenWaiting.Remove(held.RequestID);
            server?.CancelPendingApproval(held.RequestID);
        }
    }

    /// <summary>
    /// Runs the timed work in a fixed order and ends with one Publish.
    /// </summary>
    public void Tick()
    {
        var nowAt = now();
        // Deferred transcript reads that are due run now, but only for records still live.
        foreach (var key in transcriptPending.Where(kv => nowAt >= kv.Value).Select(kv => kv.Key).ToArray())
        {
            transcriptPending.Remove(key);
            var record = records.GetValueOrDefault(key);
            if (record is not null && !record.Ended) ApplyTranscript(ReadTranscript(key, nowAt), record, nowAt);
        }
        // Tombstones older than TombstoneLifetime expire, after which the session can be tracked
        // again from any event.
        foreach (var key in tombstones.Where(kv => (nowAt - kv.Value.At).TotalSeconds >= TombstoneLifetime).Select(kv => kv.Key).ToArray())
            tombstones.Remove(key);
        // Remote sessions silent longer than RemoveAfter are ended and tombstoned, unless the
        // desktop reports a wait for that thread id.
        foreach (var key in remoteSessions.Keys.Where(k => (nowAt - remoteSessions[k].LastEventAt).TotalSeconds > timings.RemoveAfter
                     && CodexNative.DesktopOutput.States.GetValueOrDefault(k.Id)?.Wait is null).ToArray())
        {
            order.SessionEnded(key); topicIndex.SessionEnded(key);
            remoteSessions.Remove(key);
            tombstones[key] = (nowAt, null);
        }
        // ReconcileRegistry runs before the idle sweep, which skips records whose IsRegistryBacked
        // is set.
        ReconcileRegistry(nowAt);
        foreach (var key in records.Keys.Where(k => !records[k].IsRegistryBacked && (nowAt - records[k].LastEventAt).TotalSeconds > timings.RemoveAfter).ToArray())
            End(key, nowAt, records[key]);
        // Records with subagents are reconciled, throttled per session, and then expire subagents
        // with the configured timings.
        foreach (var key in records.Keys.Where(k => records[k].Subagents.Count > 0).ToArray())
        {
            var record = records[key];
            ReconcileClaudeSubagents(record, nowAt);
            record.ExpireSubagents(nowAt, timings);
        }
        Publish();
    }

    /// <summary>
    /// Returns before building when stopped; native away requests are reconciled on every call even
    /// if the list is unchanged, and the observer and OnChange run after the lock is released.
    /// </summary>
    private void Publish()
    {
        List<SessionSnapshot> snapshots;
        List<AwayApprovalLifecycleEvent> lifecycle;
        bool changed;
        lock (nativeAwayGate)
        {
            if (!running) return;
            var nowAt = now();
            snapshots = BuildSnapshots(nowAt);
            // Snapshots compare by value, so a rebuild with identical rows raises nothing.
            changed = !snapshots.SequenceEqual(published);
            if (changed) published = snapshots;
            lifecycle = ReconcileNativeCodexAwayRequestsLocked(snapshots, nowAt);
        }
        foreach (var lifecycleEvent in lifecycle) awayApprovalObserver?.Invoke(lifecycleEvent);
        if (changed) OnChange?.Invoke(snapshots);
    }

    /// <summary>
    /// Produces a Released event for each native request still marked active and forgets them all;
    /// callers hold the gate.
    /// </summary>
    private List<AwayApprovalLifecycleEvent> DrainNativeCodexAwayRequestsLocked()
    {
        var released = new List<AwayApprovalLifecycleEvent>(activeNativeCodexAwayRequests.Count);
        foreach (var (requestID, sessionUID) in activeNativeCodexAwayRequests)
            released.Add(new AwayApprovalLifecycleEvent.Released(requestID, sessionUID));
        activeNativeCodexAwayRequests.Clear();
        return released;
    }

    /// <summary>
    /// Diffs native Codex requests now surfaced against those already announced; with Codex
    /// disabled the current set is empty and all are released. E.g. active {r1→s1} and current
    /// {r1→s2, r2→s3} give Released r1, then Held r1 and Held r2.
    /// </summary>
    private List<AwayApprovalLifecycleEvent> ReconcileNativeCodexAwayRequestsLocked(IReadOnlyList<SessionSnapshot> snapshots, DateTimeOffset nowAt)
    {
        var events = new List<AwayApprovalLifecycleEvent>();
        var current = enabled.Contains(AgentKind.Codex)
            ? CodexNative.CollectLocalAwayRequests(snapshots, nowAt)
            : new Dictionary<string, HeldApproval>(StringComparer.Ordinal);
        foreach (var (requestID, sessionUID) in activeNativeCodexAwayRequests.ToList())
        {
            if (!current.TryGetValue(requestID, out var held) || held.SessionUID != sessionUID)
            {
                activeNativeCodexAwayRequests.Remove(requestID);
                events.Add(new AwayApprovalLifecycleEvent.Released(requestID, sessionUID));
            }
        }
        foreach (var (requestID, held) in current)
        {
            if (!activeNativeCodexAwayRequests.ContainsKey(requestID))
            {
                activeNativeCodexAwayRequests[requestID] = held.SessionUID;
                events.Add(new AwayApprovalLifecycleEvent.Held(held));
            }
        }
        return events;
    }

    /// <summary>
    /// Activities that keep a session listed past the recency window; any other activity lets the
    /// window hide it.
    /// </summary>
    private static bool IsLive(SessionActivity activity) => activity is SessionActivity.Starting or SessionActivity.Thinking
        or SessionActivity.Tool or SessionActivity.Streaming or SessionActivity.WaitingPermission
        or SessionActivity.WaitingQuestion or SessionActivity.Compacting;

    /// <summary>
    /// Needs at least one value, the first seeding the maximum.
    /// </summary>
    private static DateTimeOffset Max(params DateTimeOffset[] values)
    {
        var latest = values[0];
        foreach (var value in values)
            if (value > latest) latest = value;
        return latest;
    }

    private string Uid(SessionKey key) => key.Uid;

    /// <summary>
    /// Swaps in IdentityID when set, so subagent parents match the display key: agent a, host h, id
    /// k, identity i give a/h/i.
    /// </summary>
    private string DisplayUid(SessionRecord r) => r.Key.Agent.RawValue + "/" + r.Key.Host + "/" + (r.IdentityID ?? r.Key.Id);

    /// <summary>
    /// Builds the full list: records, remote sessions, Codex threads, Z Code, Antigravity, Kimi
    /// Code, then adapters; it then places slots and topics and prunes caches. It also changes
    /// state, including record activity times, slots and the Z Code and subagent timing maps.
    /// </summary>
    public List<SessionSnapshot> BuildSnapshots(DateTimeOffset nowAt)
    {
        var showBackground = config?.ShowBackgroundSessions ?? false;
        // Sessions pinned by the user or by a live topic pin stay listed however old.
        var retentionPins = order.UserPins.Union(topicIndex.LivePins).ToHashSet();
        var snapshots = new List<SessionSnapshot>();
        var seenSubagents = new HashSet<string>();
        // These maps feed order.Place and topicIndex.Update under the same keys the rows are
        // placed by.
        var finished = new Dictionary<SessionKey, DateTimeOffset>();
        var responded = new Dictionary<SessionKey, DateTimeOffset>();
        var latestActivity = new Dictionary<SessionKey, DateTimeOffset>();

        foreach (var key in records.Keys.Where(k => !records[k].Ended).ToList())
        {
            var r = records[key];
            if (!showBackground && r.IsBackground) continue;
            var displayKey = new SessionKey(key.Host, r.IdentityID ?? key.Id, key.Agent);
            // Ordering facts are recorded before the recency check, so a record hidden by age
            // still contributes them.
            finished[displayKey] = r.DoneAt ?? Dates.DistantPast;
            responded[displayKey] = r.LastMessageAt ?? Dates.DistantPast;
            var registryAt = r.RegistryStatusAt ?? Dates.DistantPast;
            latestActivity[displayKey] = r.LastEventAt > registryAt ? r.LastEventAt : registryAt;
            var state = r.Resolve(nowAt, timings);
            var lastAt = Max(r.LastEventAt, r.LastMessageAt ?? Dates.DistantPast, r.StartedAt ?? Dates.DistantPast);
            // A record neither live nor pinned is hidden once its latest event, message or start
            // time is older than the window, e.g. 1801 s ago with the 1800 s default.
            if (!retentionPins.Contains(displayKey) && !IsLive(state.Activity) && (nowAt - lastAt).TotalSeconds > recencyWindow) continue;
            // ActivitySince moves only when the resolved activity changes, so the time in a state
            // survives rebuilds.
            if (state.Activity != r.Activity)
            {
                r.Activity = state.Activity;
                r.ActivitySince = nowAt;
            }
            snapshots.Add(new SessionSnapshot
            {
                Id = r.Key.Id,
                IdentityID = r.IdentityID,
                Agent = r.Key.Agent,
                Host = r.Key.Host,
                Title = HookPayload.TruncateHead(r.Title, 200),
                Cwd = r.Cwd,
                Model = r.Model,
                Activity = state.Activity,
                ActivitySince = r.ActivitySince,
                ToolLabel = state.Activity == SessionActivity.Tool ? state.ToolLabel : null,
                ToolKind = state.Activity == SessionActivity.Tool ? state.ToolKind : null,
                MessageText = r.Message,
                MessageID = r.MessageID,
                StatusDetail = state.StatusDetail,
                SubagentCount = r.RunningSubagentCount,
                Slot = slots.GetValueOrDefault(key),
                Pid = r.Pid,
                CmuxWorkspaceID = r.CmuxWorkspaceID,
                CmuxPanelID = r.CmuxPanelID,
                Entrypoint = r.Entrypoint,
                IsBackground = r.IsBackground,
                ReceivesHooks = r.ReceivesHooks,
                LastEventAt = r.LastEventAt,
                RequestText = state.Activity == SessionActivity.WaitingPermission ? r.Permission?.RequestText : null,
                RequestShortenedBySource = state.Activity == SessionActivity.WaitingPermission ? r.Permission?.ShortenedBySource : null,
                Qualifier = r.Qualifier(nowAt, false),
                PendingApproval = PendingApprovalFor(key.Uid, state.Activity),
                PendingQuestion = PendingQuestionFor(key.Uid, state.Activity),
                Subagents = PlaceSubagents(ClaudeSubagents(r, nowAt), DisplayUid(r), nowAt, showBackground, seenSubagents),
            });
        }

        foreach (var (remoteKey, session) in remoteSessions)
        {
            var down = remoteDown.Contains(remoteKey.Host);
            // Remote sessions resolve with the host's down flag; for Codex, CodexNative may then
            // override activity and status from a remote approval.
            var state = session.Resolve(nowAt, down, timings, remoteKey.Agent != AgentKind.Codex);
            var activity = state.Activity;
            var statusDetail = state.StatusDetail;
            PendingApprovalInfo? approval = null;
            // The returned approval, if any, becomes the row's pending approval and clears the
            // FinalTextOnly qualifier.
            if (remoteKey.Agent == AgentKind.Codex) approval = CodexNative.OverlayRemote(remoteKey.Host, remoteKey.Id, ref activity, ref statusDetail);
            if (!retentionPins.Contains(remoteKey) && !IsLive(activity) && (nowAt - session.LastEventAt).TotalSeconds > recencyWindow) continue;
            if (session.Activity != activity)
            {
                session.Activity = activity;
                session.ActivitySince = nowAt;
            }
            var thread = session.Thread;
            // A remote Z Code session with no name and no cwd is titled from its id's last six
            // characters: id 0123456789 gives ZCode 456789, and ids of six or fewer characters are
            // used whole.
            var title = remoteKey.Agent == AgentKind.ZCode && thread.DbName is null && thread.Cwd is null
                ? "ZCode " + (remoteKey.Id.Length <= 6 ? remoteKey.Id : remoteKey.Id.Substring(remoteKey.Id.Length - 6))
                : thread.Title;
            // Remote rows never have a pid or subagents; the qualifier is HostDisconnected when
            // the host is down, else FinalTextOnly unless an approval shows or a Codex session has
            // rollout text.
            finished[remoteKey] = thread.DoneAt ?? Dates.DistantPast;
            responded[remoteKey] = thread.LastMessageAt ?? Dates.DistantPast;
            latestActivity[remoteKey] = session.LastEventAt;
            snapshots.Add(new SessionSnapshot
            {
                Id = remoteKey.Id,
                Agent = remoteKey.Agent,
                Host = remoteKey.Host,
                Title = HookPayload.TruncateHead(title, 200),
                Cwd = thread.Cwd,
                Model = thread.Model,
                Activity = activity,
                ActivitySince = session.ActivitySince,
                ToolLabel = activity == SessionActivity.Tool ? state.ToolLabel : null,
                ToolKind = activity == SessionActivity.Tool ? state.ToolKind : null,
                MessageText = thread.Message,
                MessageID = thread.MessageID,
                StatusDetail = statusDetail,
                SubagentCount = 0,
                Slot = slots.GetValueOrDefault(remoteKey),
                Pid = null,
                Entrypoint = remoteKey.Agent.RawValue + "-remote",
                OpenURL = null,
                IsBackground = false,
                ReceivesHooks = thread.LastHookAt.HasValue,
                LastEventAt = session.LastEventAt,
                Qualifier = down
                    ? SessionQualifier.HostDisconnected
                    : approval is null && !(remoteKey.Agent == AgentKind.Codex && session.HasRolloutText)
                        ? SessionQualifier.FinalTextOnly
                        : null,
                PendingApproval = approval,
                PendingQuestion = remoteKey.Agent == AgentKind.Codex ? RemoteCodexQuestion(thread, activity, remoteKey.Host, session.ActivitySince, nowAt) : null,
            });
        }

        // Codex app threads build their own rows and ordering facts, sharing the slot lookup and
        // subagent placement.
        if (enabled.Contains(AgentKind.Codex))
        {
            foreach (var entry in CodexThreads.Build(nowAt, timings, recencyWindow, retentionPins, false,
                         k => slots.GetValueOrDefault(k),
                         (subs, uid) => PlaceSubagents(subs, uid, nowAt, showBackground, seenSubagents),
                         CodexNative))
            {
                snapshots.Add(entry.Snapshot);
                finished[entry.Key] = entry.FinishedAt;
                responded[entry.Key] = entry.ResponseAt;
                latestActivity[entry.Key] = entry.LatestActivityAt;
            }
        }

        // Z Code tasks are kept when the background setting allows them and they are pinned, busy
        // or active within the recency window.
        var zcodeTasks = zcodeOutput.Tasks.Where(t => (showBackground || !t.IsBackground)
            && (retentionPins.Contains(new SessionKey("local", t.Id, AgentKind.ZCode)) || t.LooksBusy
                || (nowAt - t.LastActivityAt).TotalSeconds <= recencyWindow)).ToList();
        foreach (var task in zcodeTasks)
        {
            var taskKey = new SessionKey("local", task.Id, AgentKind.ZCode);
            finished[taskKey] = task.Facts?.TurnEndedAt ?? Dates.DistantPast;
            responded[taskKey] = task.Facts?.TextEndedAt ?? Dates.DistantPast;
            var state = task.Resolve(nowAt, zcodeOutput.Engine, timings);
            DateTimeOffset since;
            // A first sighting dates the state from the task's last activity, capped at now; a
            // later change of activity dates it now. E.g. first seen at 100 s with last activity
            // 90 s reads 90 s; turning to Tool at 120 s reads 120 s.
            if (zcodeSince.TryGetValue(task.Id, out var known) && known.Activity == state.Activity)
                since = known.Since;
            else
            {
                since = !zcodeSince.ContainsKey(task.Id) ? (nowAt < task.LastActivityAt ? nowAt : task.LastActivityAt) : nowAt;
                zcodeSince[task.Id] = (state.Activity, since);
            }
            // Runs on every build so the two-step Z Code hold release sees each state change.
            ReleaseZCodeApprovalIfResolved(taskKey.Uid, state.Activity);
            // In WaitingQuestion, the first question tool's questions become the pending question,
            // dated from the tool start or else the state time.
            var questionTool = state.Activity == SessionActivity.WaitingQuestion ? task.Facts?.Tools.FirstOrDefault(x => x.IsQuestion) : null;
            snapshots.Add(new SessionSnapshot
            {
                Id = task.Id,
                Agent = AgentKind.ZCode,
                Host = "local",
                Title = task.Title,
                Cwd = task.Cwd,
                Model = task.Model,
                Activity = state.Activity,
                ActivitySince = since,
                ToolLabel = state.Activity == SessionActivity.Tool ? state.ToolLabel : null,
                ToolKind = state.Activity == SessionActivity.Tool ? state.ToolKind : null,
                MessageText = task.Message,
                MessageID = task.MessageID,
                StatusDetail = state.StatusDetail,
                SubagentCount = task.SubagentCount,
                Slot = slots.GetValueOrDefault(taskKey),
                Entrypoint = task.Entrypoint,
                IsBackground = task.IsBackground,
                ReceivesHooks = true,
                LastEventAt = task.LastActivityAt,
                PendingApproval = PendingApprovalFor(taskKey.Uid, state.Activity),
                PendingQuestion = questionTool?.Questions is { Count: > 0 } questions
                    ? new PendingQuestionInfo { Questions = questions, RequestedAt = questionTool.StartedAt ?? since }
                    : null,
                Subagents = PlaceSubagents(task.Subagents(taskKey.Uid, nowAt, zcodeOutput.Engine, timings), taskKey.Uid, nowAt, showBackground, seenSubagents),
            });
        }
        // Timing stays only for listed tasks, and seen-waiting marks only for requests still held.
        var zcodeIDs = zcodeTasks.Select(t => t.Id).ToHashSet();
        zcodeSince = zcodeSince.Where(kv => zcodeIDs.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        zcodeApprovalsSeenWaiting.IntersectWith(approvals.Values.Select(a => a.RequestID));
        // Focus titles come from all tasks, listed or not; for a repeated id the first title wins.
        zcodeTaskTitles = zcodeOutput.Tasks.Where(t => t.FocusTitle != null).GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First().FocusTitle!);

        // Antigravity and Kimi Code add their rows and fill the ordering maps themselves.
        snapshots.AddRange(AntigravityTracking.Snapshots(antigravityOutput, enabled, nowAt, recencyWindow, retentionPins, slots, finished, latestActivity));
        snapshots.AddRange(KimiCodeTracking.Snapshots(kimiCodeOutput, enabled, nowAt, recencyWindow, retentionPins, slots, finished, latestActivity));

        foreach (var adapterSession in externalOutput.Sessions)
        {
            var adapterKey = new SessionKey(adapterSession.Host, adapterSession.Id, adapterSession.Adapter);
            // Adapter sessions must be visible, pass the background setting, and be pinned, live
            // or recent.
            if (!adapterSession.Visible || (!showBackground && adapterSession.IsBackground)) continue;
            if (!retentionPins.Contains(adapterKey) && !IsLive(adapterSession.Activity)
                && (nowAt - adapterSession.LastEventAt).TotalSeconds > recencyWindow) continue;
            snapshots.Add(new SessionSnapshot
            {
                Id = adapterSession.Id,
                Agent = adapterSession.Adapter,
                Host = adapterSession.Host,
                Title = adapterSession.Title,
                Cwd = adapterSession.Cwd,
                Project = adapterSession.Project,
                Model = adapterSession.Model,
                Activity = adapterSession.Activity,
                ActivitySince = adapterSession.ActivitySince,
                ToolLabel = adapterSession.Activity == SessionActivity.Tool ? adapterSession.ToolLabel : null,
                ToolKind = adapterSession.Activity == SessionActivity.Tool ? adapterSession.ToolKind : null,
                MessageText = adapterSession.MessageText,
                MessageID = adapterSession.MessageID,
                StatusDetail = adapterSession.StatusDetail,
                SubagentCount = adapterSession.SubagentCount,
                Slot = slots.GetValueOrDefault(adapterKey),
                Pid = adapterSession.Pid,
                OpenURL = adapterSession.OpenURL,
                IsBackground = adapterSession.IsBackground,
                ReceivesHooks = adapterSession.LiveText,
                LastEventAt = adapterSession.LastEventAt,
                PendingApproval = adapterSession.PendingApproval,
                PendingQuestion = adapterSession.PendingQuestion,
            });
        }

        // Placement uses the identity key, so the Slot values filled above from the previous build
        // are replaced here, and slots is rebuilt under each row's hook key for the next build.
        var placed = order.Place(snapshots, nowAt, lastPadInputAt, reorderOn, finished, responded, latestActivity, null);
        slots = new();
        for (var i = 0; i < snapshots.Count; i++)
        {
            var slotKey = new SessionKey(snapshots[i].Host, snapshots[i].Id, snapshots[i].Agent);
            var pinKey = new SessionKey(snapshots[i].Host, snapshots[i].IdentityID ?? snapshots[i].Id, snapshots[i].Agent);
            snapshots[i] = snapshots[i] with { Slot = placed.GetValueOrDefault(pinKey), IsPinned = order.UserPins.Contains(pinKey) };
            slots[slotKey] = snapshots[i].Slot;
        }
        // Topics update after slots are final; adapter descriptors are passed by adapter id, first
        // one per id.
        topicIndex.Update(snapshots, topicPreferences, retainedTopics, nowAt, lastPadInputAt, reorderOn, finished, responded, latestActivity, null,
            externalOutput.Adapters.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First().Descriptor));

        // Subagent timing stays only for subagents placed in this build, and subagent order only
        // for parents still listed.
        subagentSince = subagentSince.Where(kv => seenSubagents.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        var parents = snapshots.Select(s => s.Uid).ToHashSet();
        subagentOrders = subagentOrders.Where(kv => parents.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        PruneSubagentLookups();
        // Rows are sorted by slot, then host and id, before display text cleanup.
        return AgentDisplayText.CleanSnapshots(snapshots.OrderBy(s => (s.Slot, s.Host, s.Id)));
    }

    /// <summary>
    /// Builds subagent rows for one record, leaving out any subagent for which SubagentActivityOf
    /// gives no activity.
    /// </summary>
    private List<SubagentSnapshot> ClaudeSubagents(SessionRecord r, DateTimeOffset nowAt)
    {
        var parentUID = DisplayUid(r);
        var result = new List<SubagentSnapshot>();
        foreach (var (id, info) in r.Subagents)
        {
            if (r.SubagentActivityOf(id) is not { } resolved) continue;
            var activity = resolved;
            // A thinking subagent whose message is younger than StreamingWindow shows as
            // Streaming.
            if (activity == SessionActivity.Thinking && info.LastMessageAt is { } messageAt
                && (nowAt - messageAt).TotalSeconds < timings.StreamingWindow)
                activity = SessionActivity.Streaming;
            // Permission and question labels come from the parent record's pending permission or
            // question.
            var statusDetail = activity switch
            {
                SessionActivity.WaitingPermission => r.Permission?.Label,
                SessionActivity.WaitingQuestion => r.Question?.Label,
                _ => null,
            };
            // Metadata may be null during its retry window; the name then falls back to the agent
            // type, then agent, and ActivitySince starts as done time or last seen until
            // PlaceSubagents replaces it.
            var meta = SubagentMeta(r.Key, id, nowAt);
            var agentType = info.AgentType ?? meta?.AgentType;
            result.Add(new SubagentSnapshot
            {
                Id = id,
                ParentUID = parentUID,
                Name = meta?.Description ?? agentType ?? "agent",
                AgentType = agentType,
                Activity = activity,
                ActivitySince = info.DoneAt ?? info.LastSeen,
                StartedAt = info.StartedAt,
                ToolLabel = activity == SessionActivity.Tool ? info.ToolLabelValue : null,
                ToolKind = activity == SessionActivity.Tool ? info.ToolKind : null,
                MessageText = info.LatestText,
                StatusDetail = statusDetail,
                LastActivityAt = info.LastSeen,
                DoneAt = info.DoneAt,
                Detail = meta?.Detail(WorkflowName(r.Key, meta, nowAt)),
            });
        }
        return result;
    }

    /// <summary>
    /// Places visible subagents with the parent's SubagentOrder, tracking each one's ActivitySince
    /// by the same first-sighting rule as Z Code tasks and adding every placed uid to seen for
    /// pruning.
    /// </summary>
    private List<SubagentSnapshot> PlaceSubagents(List<SubagentSnapshot> subs, string parentUID, DateTimeOffset nowAt, bool showBackground, HashSet<string> seen)
    {
        var visible = subs.Where(s => showBackground || !s.IsBackground).ToList();
        // With nothing visible and no order yet, no order is created; once created, an order is
        // kept while its parent is listed, even when empty.
        if (visible.Count == 0 && !subagentOrders.ContainsKey(parentUID)) return new();
        var subagentOrder = subagentOrders.GetValueOrDefault(parentUID) ?? new SubagentOrder();
        var placed = subagentOrder.Place(visible, nowAt, lastPadInputAt);
        subagentOrders[parentUID] = subagentOrder;
        var result = new List<SubagentSnapshot>();
        foreach (var sub in visible)
        {
            var child = sub;
            if (subagentSince.TryGetValue(child.Uid, out var known) && known.Activity == child.Activity)
                child = child with { ActivitySince = known.Since };
            else
            {
                // A first sighting uses the earlier of now and the incoming time; a change of
                // activity uses now.
                var since = !subagentSince.ContainsKey(child.Uid) ? (nowAt < child.ActivitySince ? nowAt : child.ActivitySince) : nowAt;
                subagentSince[child.Uid] = (child.Activity, since);
                child = child with { ActivitySince = since };
            }
            child = child with { Slot = placed.GetValueOrDefault(child.Id) };
            seen.Add(child.Uid);
            result.Add(child);
        }
        // Equal slots fall back to ordinal id order, so the result is deterministic.
        result.Sort((a, b) => a.Slot == b.Slot ? string.CompareOrdinal(a.Id, b.Id) : a.Slot.CompareTo(b.Slot));
        return result;
    }

    /// <summary>
    /// Drops caches tied to subagents or sessions no longer in records: metadata and retries by
    /// session/subagent uid, directory caches by session key, and workflow names by session uid
    /// prefix.
    /// </summary>
    private void PruneSubagentLookups()
    {
        var live = records.SelectMany(kv => kv.Value.Subagents.Keys.Select(id => kv.Key.Uid + "/" + id)).ToHashSet();
        foreach (var key in subagentMetas.Keys.Where(k => !live.Contains(k)).ToArray()) subagentMetas.Remove(key);
        foreach (var key in subagentMetaTries.Keys.Where(k => !live.Contains(k)).ToArray()) subagentMetaTries.Remove(key);
        foreach (var key in subagentLifecycleReadAt.Keys.Where(k => !records.ContainsKey(k)).ToArray()) subagentLifecycleReadAt.Remove(key);
        foreach (var key in subagentLifecycleDirectories.Keys.Where(k => !records.ContainsKey(k)).ToArray()) subagentLifecycleDirectories.Remove(key);
        // Retain runs after the lifecycle directory cache is pruned but before the session
        // directory caches are, so directories of sessions that just left records are kept for one
        // more pass.
        subagentLifecycle.Retain(sessionDirectories.Values.Concat(subagentLifecycleDirectories.Values).ToList());
        foreach (var key in sessionDirectories.Keys.Where(k => !records.ContainsKey(k)).ToArray()) sessionDirectories.Remove(key);
        foreach (var key in sessionDirectoryMisses.Keys.Where(k => !records.ContainsKey(k)).ToArray()) sessionDirectoryMisses.Remove(key);
        var sessions = records.Keys.Select(k => k.Uid + "/").ToList();
        // A cache key is live when it begins with some live session uid followed by a slash.
        bool HasSession(string cacheKey) => sessions.Any(cacheKey.StartsWith);
        foreach (var key in workflowNames.Keys.Where(k => !HasSession(k)).ToArray()) workflowNames.Remove(key);
        foreach (var key in workflowNameTries.Keys.Where(k => !HasSession(k)).ToArray()) workflowNameTries.Remove(key);
    }

    /// <summary>
    /// Names the rollout event checked in HandleRemoteHook and exposes the accepted remote event
    /// sets of RemoteCodexSession.
    /// </summary>
    public static class RemoteCodexSessionConstants
    {
        public const string RolloutEvent = "VeltaroRollout";
        public static IReadOnlySet<string> Events => RemoteCodexSession.Events;
        public static IReadOnlySet<string> ZCodeEvents => RemoteCodexSession.ZCodeEvents;
    }
}

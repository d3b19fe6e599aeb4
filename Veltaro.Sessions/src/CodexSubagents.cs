namespace Veltaro.Sessions;

using System.Diagnostics.CodeAnalysis;


/// <summary>
/// One pass of the app-server's state through the same resolver the hooks feed. After
/// an engine-native label (compaction) the thread goes silent, so the silence window
/// cannot speak - what the engine last said is what it still says. The protocol spells
/// only that one status; every other one (`systemError` included) is the same frozen
/// record, and a stale record must not paint a red dot onto a live session. The one
/// engine error that does cost a turn arrives as a `Failed` turn, and terminal wins
/// in the resolver - the same code that decides a failed hook turn.
/// </summary>
public sealed class CodexSnapshots
{

    /// <summary>
    /// Replaced whole by Apply, Reset and Acknowledge rather than mutated, so a reader holding the
    /// old Output keeps a consistent view.
    /// </summary>
    public CodexAppSource.Output Output { get; private set; } = new();
    /// <summary>
    /// Keyed by thread id with ordinal comparison; holds the activity last shown and when that
    /// reading began, so an unchanged status keeps its start across builds.
    /// </summary>
    private readonly Dictionary<string, (SessionActivity Activity, DateTimeOffset Since)> since =
        new(StringComparer.Ordinal);

    public void Apply(CodexAppSource.Output output) => Output = output;

    /// <summary>
    /// Forget the app-server's whole state together with the local since-ledger, so the
    /// next `Build` re-derives both from scratch.
    /// </summary>
    public void Reset()
    {
        Output = new CodexAppSource.Output();
        since.Clear();
    }

    /// <summary>Clear a waiting answer the app snapshot still reports.</summary>
    public bool Acknowledge(string sessionID)
    {
        // Works on a copy and a cloned thread so the previous Output's list and thread object are
        // left untouched; unknown ids return false and change nothing.
        var threads = Output.Threads.ToList();
        var index = threads.FindIndex(t => t.Id == sessionID);
        if (index < 0) return false;
        var acknowledged = threads[index].Clone();
        acknowledged.Acknowledge();
        threads[index] = acknowledged;
        Output = Output with { Threads = threads };
        return true;
    }

    /// <summary>
    /// The threads worth showing: a pinned session, a present native wait, a busy thread,
    /// or one active within the recency window (in seconds).
    /// </summary>
    public List<CodexThreadState> VisibleThreads(
        DateTimeOffset now,
        double recencyWindow,
        IReadOnlySet<SessionKey> retentionPins,
        Func<string, bool>? nativeWaiting = null) =>
        Output.Threads.Where(t =>
            retentionPins.Contains(Key(t.Id)) ||
            (nativeWaiting?.Invoke(t.Id) ?? false) ||
            t.LooksBusy ||
            (now - t.LastActivityAt).TotalSeconds <= recencyWindow).ToList();

    /// <summary>
    /// Every Codex thread is keyed as host "local"; pins and slots only match keys built the same
    /// way.
    /// </summary>
    public static SessionKey Key(string threadID) =>
        new SessionKey("local", threadID, AgentKind.Codex);

    public List<CodexSnapshotEntry> Build(
        DateTimeOffset now, SessionTimings timings, double recencyWindow,
        IReadOnlySet<SessionKey> retentionPins, bool hooksExpected,
        Func<SessionKey, int> slotOf,
        Func<List<SubagentSnapshot>, string /*parentUID*/, IReadOnlyList<SubagentSnapshot>> placeSubagents,
        // Absent, every Codex thread takes thread/list's word.
        CodexNativeOverlays? native = null)
    {
        var entries = new List<CodexSnapshotEntry>();
        // The native-wait predicate only exists with overlays, so without them a thread stays
        // visible only by pin, busy look or recency.
        var threads = VisibleThreads(now, recencyWindow, retentionPins,
            native is null ? null : id => native.DesktopWait(id) is not null);

        foreach (var thread in threads)
        {
            var key = Key(thread.Id);
            // Resolution runs before the local overlay, so the overlay sees the listed reading and
            // may only replace it.
            var resolved = thread.Resolve(now, Output.Engine, timings, false);
            var activity = resolved.Activity;
            var statusDetail = resolved.StatusDetail;

            // Local speed first: a turn this island sent can read as holding only to a
            // projection that has not yet caught it.
            native?.OverlayLocal(thread.Id, ref activity, ref statusDetail);

            // One since-ledger: an unchanged reading keeps its start; a first sighting
            // dates back to the thread's last record, a changed one starts now.
            DateTimeOffset sinceDate;
            // Equality is on activity alone: a change in status detail or tool label keeps the old
            // start.
            if (since.TryGetValue(thread.Id, out var prior) && prior.Activity == activity) sinceDate = prior.Since;
            else
            {
                // Only a first sighting may date back, and never past now: a record stamped in the
                // future is clamped. Example: first seen at 12:00:10 with last record at 12:00:02
                // gives 12:00:02; a later change at 12:05 gives 12:05.
                var start = since.ContainsKey(thread.Id) ? now : Min(now, thread.LastRecordAt ?? now);
                sinceDate = start;
                since[thread.Id] = (activity, start);
            }

            // Children resolve against the thread's own engine status, not the overlaid activity.
            var subagents = Subagents(thread, key.Uid, now, Output.Engine, timings);
            var snapshot = new SessionSnapshot
            {
                Id = thread.Id,
                Agent = AgentKind.Codex,
                Host = key.Host,
                Title = thread.Title,
                Cwd = thread.Cwd,
                Model = thread.Model,
                Activity = activity,
                ActivitySince = sinceDate,
                ToolLabel = activity == SessionActivity.Tool ? resolved.ToolLabel : null,
                ToolKind = activity == SessionActivity.Tool ? resolved.ToolKind : null,
                MessageText = thread.Message,
                MessageID = thread.MessageID,
                StatusDetail = statusDetail,
                SubagentCount = thread.SubagentCount,
                Slot = slotOf(key),
                Pid = null,
                CmuxWorkspaceID = thread.CmuxWorkspaceID,
                CmuxPanelID = thread.CmuxPanelID,
                Entrypoint = thread.Entrypoint,
                OpenURL = CodexAppLink.OpenURL(thread.Id),
                IsBackground = false,
                // Veltaro installs the Codex hook bridge and can merge hook-owned status.
                ReceivesHooks = true,
                // Only the open turn lost its prompt hook. Turn presence is the island's
                // `Elapsed` meta, so this marker speaks for the missed work alone.
                Qualifier = thread.TurnOpen && thread.MissedPromptHook && hooksExpected
                    ? SessionQualifier.HooksNotReceived : null,
                LastEventAt = thread.LastActivityAt,
                RequestText = native?.LocalRequestText(thread.Id),
                // The ask persists through the slow window just like Codex hook waits.
                PendingApproval = native?.LocalApproval(thread.Id, now),
                PendingQuestion = Question(thread, activity, sinceDate, native, now),
                Subagents = placeSubagents(subagents, key.Uid),
            };
            // Missing done and message times become the distant past so they sort last instead of
            // being null.
            entries.Add(new CodexSnapshotEntry(
                key, snapshot, thread.DoneAt ?? Dates.DistantPast,
                thread.LastMessageAt ?? Dates.DistantPast,
                // Hook evidence is direct proof that the session is alive now.
                // Rollout timestamps remain the fallback; never discard a newer hook.
                Max(thread.LastActivityAt, thread.LastHookAt ?? Dates.DistantPast)));
        }

        // Forget only absent identities: a still-present thread can transiently stop
        // looking busy, but the same label/since must resume instead of restarting its
        // animation phase on every falling edge.
        var ids = threads.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        // Materialised with ToList first because removing while enumerating the dictionary's keys
        // would throw.
        foreach (var stale in since.Keys.Where(id => !ids.Contains(id)).ToList()) since.Remove(stale);
        return entries;
    }

    /// <summary>
    /// The question the island draws: the most-local engine's own text first, then the
    /// rollouts' `request_user_input` quoted.
    /// </summary>
    private static PendingQuestionInfo? Question(
        CodexThreadState t, SessionActivity activity, DateTimeOffset since,
        CodexNativeOverlays? native, DateTimeOffset now)
    {
        // Any activity other than a question wait yields no question, even if waiting questions
        // are still recorded.
        if (activity != SessionActivity.WaitingQuestion) return null;
        if (native is not null && native.DesktopQuestion(t.Id, now, out var desktop)) return desktop;
        // With no desktop answer and no recorded questions, the wait shows without a question card
        // rather than an empty one.
        if (t.WaitingQuestions.Count == 0) return null;
        return new PendingQuestionInfo { Questions = t.WaitingQuestions, RequestedAt = since, RequestText = t.WaitingRequestText };
    }

    /// <summary>The subagent rows a Codex thread's own evidence describes.</summary>
    public static List<SubagentSnapshot> Subagents(
        CodexThreadState t, string parentUID, DateTimeOffset now, CodexEngineStatus engine,
        SessionTimings timings)
    {
        var result = new List<SubagentSnapshot>();
        foreach (var child in t.Children)
        {
            // Idle children stay listed only while their done time is under DoneDecay old; an idle
            // child with no done time is dropped at once.
            if (!child.LooksBusy)
            {
                if (child.DoneAt is not { } doneAt || now - doneAt >= SubagentSnapshot.DoneDecay)
                    continue;
            }
            var resolvedChild = child.Resolve(now, t.EngineStatus(engine), timings, true);
            // A done time is reported only while the child still resolves as Done, so a child that
            // resumed never shows a stale finish.
            var childDoneAt = resolvedChild.Activity == SessionActivity.Done ? child.DoneAt : null;
            result.Add(new SubagentSnapshot
            {
                Id = child.Id, ParentUID = parentUID, Name = child.Title, Activity = resolvedChild.Activity,
                ActivitySince = childDoneAt ?? child.LastRecordAt ?? now,
                StartedAt = child.FirstSeenAt,
                ToolLabel = resolvedChild.Activity == SessionActivity.Tool ? resolvedChild.ToolLabel : null,
                ToolKind = resolvedChild.Activity == SessionActivity.Tool ? resolvedChild.ToolKind : null,
                MessageText = child.Message, StatusDetail = resolvedChild.StatusDetail,
                LastActivityAt = child.LastActivityAt, DoneAt = childDoneAt, Slot = 0,
            });
        }
        return result;
    }

    /// <summary>
    /// Both Min and Max return the first argument on a tie.
    /// </summary>
    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a <= b ? a : b;
    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a >= b ? a : b;
}

/// <summary>One built Codex session together with the timestamps that order it.</summary>
public sealed record CodexSnapshotEntry(
    SessionKey Key,
    SessionSnapshot Snapshot,
    DateTimeOffset FinishedAt,
    DateTimeOffset ResponseAt,
    DateTimeOffset LatestActivityAt);

/// <summary>The live, local readings that can overlay a thread's listed state.</summary>
public abstract class CodexNativeOverlays
{
    public abstract string? DesktopWait(string threadID);
    public abstract void OverlayLocal(string threadID, ref SessionActivity activity, ref string statusDetail);
    public abstract string? LocalRequestText(string threadID);
    public abstract PendingApprovalInfo? LocalApproval(string threadID, DateTimeOffset now);
    public abstract bool DesktopQuestion(string threadID, DateTimeOffset now, [NotNullWhen(true)] out PendingQuestionInfo? question);
}

/// <summary>
/// The app-server directory's answer for one thread: `thread/list`, asked only for what a
/// guess cannot supply - the one kind the rollout opinion duplicates, identity for the new
/// and the foreign, and archival/persistence state. Archived is carried on principle: a
/// package may rightly keep such a thread hidden, but Veltaro is a control panel rather
/// than the Codex list.
/// </summary>
public sealed record CodexThreadRow
{
    public required string Id { get; init; }
    /// <summary>JSONL transcript path reported by Codex; absent on app-synthesized rows.</summary>
    public string? RolloutPath { get; init; }
    public string? Name { get; init; }
    public string? Title { get; init; }
    public string? Cwd { get; init; }
    public string? Model { get; init; }
    public string? Originator { get; init; }
    public required CodexThreadKind Kind { get; init; }
    /// <summary>True only when the app's list/read protocol reports the thread archived.</summary>
    public bool Archived { get; init; }
    /// <summary>Latest recency evidence the app reports for this thread.</summary>
    public DateTimeOffset? RecencyAt { get; init; }
}

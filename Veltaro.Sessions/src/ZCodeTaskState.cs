/*
 * Merges one session's entry in the app index with the facts its log has recorded into display
 * values: a title, working directory, model, last-activity time and an ordering key. Resolve turns
 * those facts, the engine's running state and the timing windows into a single activity, testing
 * the conditions of an open turn in a fixed priority. Subagents applies the same priority to child
 * sessions and builds one snapshot per child it keeps. Acknowledged returns a copy that marks the
 * current turn as seen, and Resolve uses that mark to stop showing a finished turn as unread.
 */
using System.Linq;

namespace Veltaro.Sessions;

/// Every observable fact about one ZCode session, drawn from the app's index of local
/// sessions and from what its log has recorded for the session.
public sealed record ZCodeTaskState
{
    /// <summary>
    /// Caps both the session title and each subagent name when ToolLabel.Clean trims them.
    /// </summary>
    public const int MaxTitleCharacters = 80;

    public required string Id { get; init; }
    public required System.DateTimeOffset FirstSeenAt { get; init; }

    public string? IndexTitle { get; init; }
    public string? WorkspacePath { get; init; }
    public string? IndexModel { get; init; }                    // "provider/segments$profile"

    public bool Unread { get; init; }
    public bool IsBackground { get; init; }

    public System.DateTimeOffset? CreatedAt { get; init; }
    public System.DateTimeOffset? IndexUpdatedAt { get; init; }

    public ZCodeSessionFacts? Facts { get; init; }              // null until the log has seen the session

    /// <summary>
    /// Compared with Facts.TurnID in Resolve: when the two match, a finished turn resolves to Idle
    /// instead of Done or Error.
    /// </summary>
    public string? AcknowledgedTurn { get; init; }
    public bool EndedWhileWatched { get; init; }
    public int SubagentCount { get; init; }

    /// The index's title, or the title the log recorded for the session.
    public string? FocusTitle => HookPayload.NonEmpty(IndexTitle) ?? HookPayload.NonEmpty(Facts?.Title);

    public string Title
    {
        get
        {
            // The fallbacks run in order: the recorded title (first line, cleaned), then the last
            // directory name, then a suffix of the Id.
            if (FocusTitle is { } raw)
                return ToolLabel.Clean(ToolLabel.FirstLine(raw), MaxTitleCharacters);

            // Without a title, the last component of the working directory names the session.
            if (Cwd is { } cwd)
            {
                var name = LastPathComponent(cwd);
                // LastPathComponent returns "/" for a path made only of separators, such as "///",
                // and that value is rejected here so the Id fallback applies.
                if (name.Length > 0 && name != "/")
                    return name;
            }

            // For example, Id "abc123def" (nine characters) gives "ZCode 123def", while an Id of
            // six or fewer characters is shown whole.
            return "ZCode " + (Id.Length <= 6 ? Id : Id[^6..]);
        }
    }

    private static string LastPathComponent(string path)
    {
        // Both separator kinds are trimmed, so "/home/me/app/" becomes "/home/me/app" and yields
        // "app", and "C:\work\proj\" yields "proj".
        var trimmed = path.TrimEnd('/', '\\');
        if (trimmed.Length == 0)
            return path.Length > 0 ? "/" : "";
        // With no separator left, the whole trimmed string is the name.
        var slash = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        return slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
    }

    /// The index's workspace path when it has one, the log's directory otherwise.
    public string? Cwd => HookPayload.NonEmpty(WorkspacePath) ?? Facts?.Directory;

    public string? Model
    {
        // The log's model wins. Otherwise an index value such as "openai/gpt/x$fast" splits to its
        // last segment "x$fast" and keeps "x".
        get
        {
            if (Facts?.Model is { } turn)
                return turn;

            // Fallback: the last "/" segment of the index's model, without its "$profile".
            return HookPayload.NonEmpty(IndexModel)?.Split('/').Last().Split('$', 2)[0] is { } m ? HookPayload.NonEmpty(m) : null;
        }
    }

    public string? Message => Facts?.Text;

    public string? MessageID => Facts?.TextID;

    /// <summary>
    /// A fixed value: every ZCode session reports the same entrypoint.
    /// </summary>
    public string Entrypoint => "zcode-desktop";

    /// The newest time the index or the log carries for this session.
    public System.DateTimeOffset LastActivityAt
    {
        get
        {
            // The tools entry is null when Facts is null or no tool has a start time, because Max
            // over an empty nullable sequence returns null.
            var times = new System.DateTimeOffset?[]
            {
                IndexUpdatedAt,
                CreatedAt,
                Facts?.UpdatedAt,
                Facts?.TurnStartedAt,
                Facts?.TurnEndedAt,
                Facts?.TextEndedAt,
                Facts?.Tools.Select(t => t.StartedAt).Where(x => x.HasValue).Max(),
            };
            var real = times.Where(t => t.HasValue).Select(t => t.Value).ToList();
            // FirstSeenAt is used only when neither the index nor the log supplies any time.
            return real.Count > 0 ? real.Max() : FirstSeenAt;
        }
    }

    /// The ordering key. With `All`, every recorded time counts; otherwise only the
    /// creation, the turn's start and end, and tools waiting on the user.
    public System.DateTimeOffset OrderRank(ReorderOn mode)
    {
        // In both modes, the creation time, the turn bounds and the start of any tool waiting on
        // permission or a question count. This means an ordinary tool or streamed text moves a
        // session only in All mode.
        var times = new System.Collections.Generic.List<System.DateTimeOffset?>
        {
            CreatedAt,
            Facts?.TurnStartedAt,
            Facts?.TurnEndedAt,
        };
        times.AddRange((Facts?.Tools ?? System.Linq.Enumerable.Empty<ZCodeRunningTool>()).Where(t => t.AwaitsPermission || t.IsQuestion).Select(t => t.StartedAt));
        if (mode == ReorderOn.All)
        {
            times.Add(Facts?.TextEndedAt);
            times.Add(Facts?.UpdatedAt);
            times.AddRange((Facts?.Tools ?? System.Linq.Enumerable.Empty<ZCodeRunningTool>()).Select(t => t.StartedAt));
        }
        var real = times.Where(t => t.HasValue).Select(t => t.Value).ToList();
        return real.Count > 0 ? real.Max() : FirstSeenAt;
    }

    /// True while the log shows an open turn.
    public bool LooksBusy => Facts?.TurnOpen ?? false;

    /// <summary>
    /// Returns a copy with AcknowledgedTurn set and leaves this instance unchanged. With no facts,
    /// AcknowledgedTurn becomes null.
    /// </summary>
    public ZCodeTaskState Acknowledged() => this with { AcknowledgedTurn = Facts?.TurnID };

    public ResolvedState Resolve(System.DateTimeOffset now, ZCodeEngineStatus engine, SessionTimings timings)
    {
        // With no log facts, a session created less than StartingWindow seconds ago shows
        // Starting. For example, one created 3 s ago with a 10 s window is Starting. A session
        // with no CreatedAt is Idle.
        if (Facts is not { } f)
        {
            return new ResolvedState
            {
                Activity = CreatedAt is { } c && (now - c).TotalSeconds < timings.StartingWindow
                    ? SessionActivity.Starting : SessionActivity.Idle,
            };
        }

        // Checks for an open turn run in priority order: engine offline, interrupted, compacting,
        // permission, question, any tool, streaming, and finally thinking.
        if (f.TurnOpen)
        {
            if (!engine.Running)
                return new ResolvedState { Activity = SessionActivity.Offline, StatusDetail = "ZCode not running" };

            // A turn still open from before the current engine started was interrupted.
            if (engine.StartedAt is { } enginestart && f.TurnStartedAt is { } turnstart && turnstart < enginestart)
                return new ResolvedState { Activity = SessionActivity.Idle, StatusDetail = "interrupted" };
            if (f.CompactingSince is not null)
                return new ResolvedState { Activity = SessionActivity.Compacting };
            // Of several tools, the first one waiting on permission outranks any question, and a
            // question outranks a plain running tool.
            if (f.Tools.FirstOrDefault(t => t.AwaitsPermission) is { } perm)
                return new ResolvedState { Activity = SessionActivity.WaitingPermission, ToolLabel = perm.Label, StatusDetail = perm.Label };
            if (f.Tools.FirstOrDefault(t => t.IsQuestion) is { } question)
                return new ResolvedState { Activity = SessionActivity.WaitingQuestion, ToolLabel = question.Label, StatusDetail = question.Question ?? "question" };
            if (f.Tools.FirstOrDefault() is { } tool)
                return new ResolvedState { Activity = SessionActivity.Tool, ToolLabel = tool.Label, StatusDetail = SubagentDetail, ToolKind = tool.Kind };
            // For example, with a 5 s StreamingWindow, text that ended 2 s ago shows Streaming,
            // while text that ended 8 s ago falls through to Thinking.
            if (f.TextEndedAt is { } streamed && f.Text is not null && (now - streamed).TotalSeconds <= timings.StreamingWindow)
                return new ResolvedState { Activity = SessionActivity.Streaming };
            return new ResolvedState { Activity = SessionActivity.Thinking, StatusDetail = SubagentDetail };
        }

        // A finished turn shows as unread until that turn has been acknowledged.
        bool unread = AcknowledgedTurn != f.TurnID && (Unread || EndedWhileWatched);
        // With TurnID "t2", AcknowledgedTurn "t1" and Unread set, a completed turn shows Done, and
        // after Acknowledged it shows Idle. An error appears only while the turn is unread, a
        // cancelled turn is always Idle with "interrupted", and any other status is Idle.
        switch (f.TurnStatus)
        {
            case "completed":
                return new ResolvedState { Activity = unread ? SessionActivity.Done : SessionActivity.Idle };
            case "error" when unread:
                return new ResolvedState { Activity = SessionActivity.Error, StatusDetail = f.ErrorDetail ?? "error" };
            case "error":
                return new ResolvedState { Activity = SessionActivity.Idle };
            case "cancelled":
                return new ResolvedState { Activity = SessionActivity.Idle, StatusDetail = "interrupted" };
            default:
                return new ResolvedState { Activity = SessionActivity.Idle };
        }
    }

    /// <summary>
    /// Gives null for 0, "1 agent" for 1 and, for example, "3 agents" for 3.
    /// </summary>
    private string? SubagentDetail => SubagentCount switch
    {
        0 => null,
        1 => "1 agent",
        var n => $"{n} agents",
    };

    /// The session's subagents as snapshots: the active ones, and the finished ones
    /// still inside their DoneDecay window.
    public System.Collections.Generic.List<SubagentSnapshot> Subagents(string parentUID, System.DateTimeOffset now, ZCodeEngineStatus engine, SessionTimings timings)
    {
        var result = new System.Collections.Generic.List<SubagentSnapshot>();
        // When there are no facts, there are no children and the list comes back empty.
        foreach (var c in Facts?.Children ?? System.Array.Empty<ZCodeChildFacts>())
        {
            SessionActivity activity;
            string? tool = null, detail = null;
            System.DateTimeOffset? doneAt = null;
            ToolKind? kind = null;
            System.Collections.Generic.List<System.DateTimeOffset> times;
            // A child with an open turn passes the same checks as its parent. A finished child
            // needs an end time, and a child with neither an open turn nor an end time is skipped.
            if (c.TurnOpen)
            {
                // A child whose turn predates the running engine died with the previous one.
                if (!engine.Running) continue;
                // A missing start time counts as the distant past, so when the engine's start is
                // known, an open child with no start time is dropped.
                if (engine.StartedAt is { } e2 && (c.TurnStartedAt ?? Dates.DistantPast) < e2) continue;
                if (c.Tools.FirstOrDefault(t => t.AwaitsPermission) is { } perm) { activity = SessionActivity.WaitingPermission; detail = perm.Label; }
                else if (c.Tools.FirstOrDefault(t => t.IsQuestion) is { } q) { activity = SessionActivity.WaitingQuestion; detail = q.Question ?? "question"; }
                else if (c.Tools.FirstOrDefault() is { } tl) { activity = SessionActivity.Tool; tool = tl.Label; kind = tl.Kind; }
                else if (c.TextEndedAt is { } ts && c.Text is not null && (now - ts).TotalSeconds <= timings.StreamingWindow) activity = SessionActivity.Streaming;
                else activity = SessionActivity.Thinking;
            }
            else if (c.TurnEndedAt is { } ended)
            {
                // A finished child stays while it ended less than DoneDecay ago, and one exactly
                // DoneDecay old is dropped.
                if (now - ended >= SubagentSnapshot.DoneDecay) continue;
                switch (c.TurnStatus)
                {
                    case "error": activity = SessionActivity.Error; detail = c.ErrorDetail ?? "error"; break;
                    case "cancelled": activity = SessionActivity.Idle; detail = "interrupted"; break;
                    default: activity = SessionActivity.Done; break;
                }
                doneAt = ended;
            }
            else continue;
            // The newest of the child's own times and its tool starts sets LastActivityAt, with
            // now used when none exist.
            times = new[] { c.TurnStartedAt, c.TurnEndedAt, c.TextEndedAt, c.UpdatedAt }
                .Concat(c.Tools.Select(t => t.StartedAt))
                .Where(x => x.HasValue).Select(x => x!.Value).ToList();
            var last = times.Count > 0 ? times.Max() : now;
            // The name is the child's cleaned title, then its agent type, then the literal
            // "agent".
            var nm = HookPayload.NonEmpty(c.Title) is { } st ? ToolLabel.Clean(ToolLabel.FirstLine(st), MaxTitleCharacters) : HookPayload.NonEmpty(c.Agent) ?? "agent";
            // ActivitySince takes the end time for finished children, then the turn start, then
            // the last activity time.
            result.Add(new SubagentSnapshot
            {
                Id = c.Id,
                ParentUID = parentUID,
                Name = nm,
                AgentType = HookPayload.NonEmpty(c.Agent),
                Activity = activity,
                ActivitySince = doneAt ?? c.TurnStartedAt ?? last,
                StartedAt = c.TurnStartedAt ?? last,
                ToolLabel = tool,
                ToolKind = kind,
                MessageText = c.Text,
                StatusDetail = detail,
                LastActivityAt = last,
                DoneAt = doneAt,
                Slot = 0,
            });
        }
        // Snapshots follow the order of Facts.Children, minus the children that were skipped.
        return result;
    }
}

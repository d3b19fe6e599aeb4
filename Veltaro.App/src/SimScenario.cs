/*
 * Loads a JSON scenario of simulated sessions and clips, then answers, for a clip and a sim frame,
 * which session snapshots, slot grid, clock instant and focus-page state a renderer should show.
 * Parse reads the document through strict helpers that throw FormatException on a missing or
 * mistyped field. It builds the steady sessions, the two decision sessions with their named
 * branches, and grid and focus clips whose names are unique across both sets. SessionsAt joins
 * constant steady snapshots to decision snapshots chosen by the clip's scene and the time, then
 * overrides slots from HeldSlots, which is computed once and cached. FocusState and FocusPlan
 * build a single-session view from fixed clip names, and CrossfadeBgra blends frame buffers in
 * place for loop seams.
 */
using System.Text.Json;
using System.Text;
using Veltaro.Sessions;

namespace Veltaro.App;

/// <summary>
/// Every property is init-only; the only field written after construction is the heldSlots cache,
/// filled on the first HeldSlots read.
/// </summary>
public sealed class SimScenario
{
    /// <summary>
    /// Default blend length for CrossfadeBgra. With 18 steps, step 17 gives (17+1)/18 = 1.0, so the
    /// last step shows the preroll fully.
    /// </summary>
    public const int BlendFrames = 18;

    /// <summary>
    /// Parse rejects values of zero or below, so every frame-to-seconds division here has a
    /// positive divisor when the scenario came from Parse.
    /// </summary>
    public required double Fps { get; init; }
    /// <summary>
    /// Comes from an integer "version" field; Parse uses 1 when the field is absent or not an
    /// Int32.
    /// </summary>
    public required int Version { get; init; }
    /// <summary>
    /// Parse keeps only the "slots" entries whose value is an Int32 number and skips the rest
    /// without error. Keys are compared ordinally.
    /// </summary>
    public required IReadOnlyDictionary<string, int> Slots { get; init; }
    /// <summary>
    /// Kept in document order; these come first in every list that SessionsAt and ComputeHeldSlots
    /// build.
    /// </summary>
    public required IReadOnlyList<SimSteadySession> SteadySessions { get; init; }
    /// <summary>
    /// Holds the "allowed" and "denied" branches, which the a1b1, a0b2 and bonly scenes select.
    /// </summary>
    public required SimDecisionSession SessionA { get; init; }
    /// <summary>
    /// Holds the "light" and "dark" branches, which the a1b1, a0b2 and aonly scenes select.
    /// </summary>
    public required SimDecisionSession SessionB { get; init; }

    /// <summary>The grid clips, keyed by clip name.</summary>
    public required IReadOnlyDictionary<string, SimClip> GridClips { get; init; }

    /// <summary>The focus-screen clips, keyed by clip name.</summary>
    public required IReadOnlyDictionary<string, SimFocusClip> FocusClips { get; init; }

    /// <summary>The grid clip <paramref name="name"/>.</summary>
    public SimClip GridClip(string name)
    {
        // The error message lists every clip name, grid clips first, so a bad command-line name
        // shows the valid choices.
        if (!GridClips.TryGetValue(name, out var clip))
        {
            throw new ArgumentException(
                $"unknown --sim-clip '{name}' (the scenario's clips: {string.Join(", ", AllClipNames)})");
        }
        return clip;
    }

    /// <summary>The focus clip <paramref name="name"/>, or null when it is not one.</summary>
    public SimFocusClip? FocusClipOrNull(string name)
        => FocusClips.GetValueOrDefault(name);

    /// <summary>
    /// Throwing counterpart of FocusClipOrNull, with the same message as GridClip.
    /// </summary>
    public SimFocusClip FocusClip(string name)
        => FocusClipOrNull(name) ?? throw new ArgumentException(
            $"unknown --sim-clip '{name}' (the scenario's clips: {string.Join(", ", AllClipNames)})");

    /// <summary>
    /// Grid names come before focus names. Parse rejects a name that appears in both sets, so this
    /// sequence has no repeats.
    /// </summary>
    public IEnumerable<string> AllClipNames => GridClips.Keys.Concat(FocusClips.Keys);

    public bool IsFocusClip(string name) => FocusClips.ContainsKey(name);
    /// <summary>
    /// Returns null for an absent key, where indexing Slots would throw.
    /// </summary>
    public int? Slot(string key) => Slots.TryGetValue(key, out var slot) ? slot : null;

    /// <summary>The snapshot set at sim time <paramref name="simFrame"/> of the clip
    /// <paramref name="clip"/>. The two decision sessions follow the clip's scene; the steadies
    /// are constant. Slots are taken from <see cref="HeldSlots"/>.</summary>
    public IReadOnlyList<SessionSnapshot> SessionsAt(SimClip clip, int simFrame)
    {
        // Converts the frame to seconds for Pick; for example, frame 45 at 30 fps gives 1.5 s.
        var target = simFrame / Fps;
        // Capacity covers the steadies plus the two decision sessions.
        var results = new List<SessionSnapshot>(SteadySessions.Count + 2);
        foreach (var steady in SteadySessions)
        {
            results.Add(SteadySnapshot(steady));
        }
        // Only the decision sessions vary with the scene and the time; the steady snapshots are
        // the same on every frame.
        results.Add(DecisionSnapshot(SessionA, isA: true, clip.Scene, target));
        results.Add(DecisionSnapshot(SessionB, isA: false, clip.Scene, target));
        // HeldSlots is read once here and not inside the lambda below, so the cache check runs a
        // single time per call.
        var held = HeldSlots;
        // Each snapshot is copied with the held slot for its Id, or keeps its own slot when the Id
        // is absent. The grid therefore stays fixed while a decision session switches between its
        // wait, branch and done snapshots.
        return results.Select(s => s with { Slot = held.TryGetValue(s.Id, out var slot) ? slot : s.Slot }).ToList();
    }

    /// <summary>The slot grid held throughout a sweep: computed once, with both decision
    /// sessions waiting, placed at sim frame 0.</summary>
    public IReadOnlyDictionary<string, int> HeldSlots => heldSlots ??= ComputeHeldSlots();
    /// <summary>
    /// Null until HeldSlots is first read; afterwards it holds the placement reused for the whole
    /// sweep.
    /// </summary>
    private IReadOnlyDictionary<string, int>? heldSlots;

    /// <summary>
    /// Both decision sessions are placed in their wait state, so the resulting grid does not depend
    /// on any clip or scene. The snapshot order matches SessionsAt. ToDictionary throws if two
    /// snapshots share an Id.
    /// </summary>
    private IReadOnlyDictionary<string, int> ComputeHeldSlots()
    {
        var results = new List<SessionSnapshot>(SteadySessions.Count + 2);
        foreach (var steady in SteadySessions)
        {
            results.Add(SteadySnapshot(steady));
        }
        results.Add(WaitSnapshot(SessionA));
        results.Add(WaitSnapshot(SessionB));

        return new SessionRenderOrder()
            .Place(results, NowAt(simFrame: 0))
            .ToDictionary(s => s.Id, s => s.Slot);
    }

    /// <summary>The sim clock at sim frame <paramref name="simFrame"/> — the reference instant
    /// advancing 1/fps per frame.</summary>
    public DateTimeOffset NowAt(int simFrame) => Dates.FromReference(798644016.0 + simFrame / Fps);

    /// <summary>The "now" for the labelled PNGs: for a one-shot clip it is the render instant,
    /// for a looped clip the instant of the loop's poster frame.</summary>
    public DateTimeOffset LabelNowAt(SimClip clip, int simFrame)
    {
        // A one-shot clip labels each frame with its own sim-clock instant.
        if (!clip.Loop)
        {
            return NowAt(simFrame);
        }
        // The poster frame is one before StartFrame when the clip has an intro end. For example,
        // with StartFrame 40 at 20 fps, an intro gives frame 39 and 1.95 s past the reference
        // instant; without one it gives frame 40 and 2.0 s.
        var posterFrame = clip.IntroEnd is not null ? clip.StartFrame - 1 : clip.StartFrame;
        // Same instant as NowAt(posterFrame), and simFrame is ignored, so every label of a looped
        // clip shows one fixed time.
        return Dates.FromReference(798644016.0 + posterFrame / Fps);
    }

    /// <inheritdoc cref="LabelNowAt(SimClip, int)"/>
    public DateTimeOffset LabelNowAt(SimFocusClip clip, int simFrame)
        => clip.Loop ? Dates.FromReference(798644016.0) : NowAt(simFrame);

    /// <summary>The state of a focus clip's session at <paramref name="t"/> seconds — session A
    /// drives the approval key, session B the question page.</summary>
    public SimFocusState FocusState(SimFocusClip clip, double t)
    {
        // Any session value other than "a" means session B; ParseFocusClip admits only "a" and
        // "b".
        var isApproval = clip.Session == "a";
        // The focus snapshot's DISPLAY slot is 0 (the fixture convention); the on-screen
        // slot arrives through the layout, not the snapshot.
        var snapshot = (isApproval ? WaitSnapshot(SessionA) : WaitSnapshot(SessionB)) with { Slot = 0 };
        if (isApproval)
        {
            // Trace of appr-allow: t = 0.3 gives a first value of 0.5 with no feedback; t = 1.0
            // falls in [0.6, 1.6) and gives 1.0 with Allowed; t = 2.0 gives min(2/0.6, 1) = 1.0
            // again without feedback; and t ≤ 0 gives 0. appr-deny shows Denied at 0 from the
            // first frame.
            var approval = clip.Name switch
            {
                "appr-loop" => new ApprovalKeyState(0.0, null),
                "appr-allow" => t >= 0.6 && t < 1.6
                    ? new ApprovalKeyState(1.0, ApprovalFeedback.Allowed)
                    : new ApprovalKeyState(t > 0.0 ? Math.Min(t / 0.6, 1.0) : 0.0, null),
                "appr-deny" => new ApprovalKeyState(0.0, ApprovalFeedback.Denied),
                _ => throw new FormatException($"unknown approval focus clip '{clip.Name}'"),
            };
            // An approval clip carries no question state.
            return new SimFocusState(
                snapshot,
                approval,
                null);
        }

        // Session B's wait must declare a pending_question object; otherwise every question clip
        // fails at render time rather than at load time.
        var pending = snapshot.PendingQuestion
            ?? throw new FormatException($"focus clip '{clip.Name}' needs session B's pending question");
        // Selected option indices. The q-sel1 and q-send1 clips pick index 0, the q-sel2 and
        // q-send2 clips pick index 1, and the enter and plain loop clips pick none.
        int[] selection = clip.Name switch
        {
            "q-sel1-loop" or "q-send1" => new[] { 0 },
            "q-sel2-loop" or "q-send2" => new[] { 1 },
            "q-enter" or "q-loop" => Array.Empty<int>(),
            _ => throw new FormatException($"unknown question focus clip '{clip.Name}'"),
        };
        // Only the two send clips animate. Pressing covers [0, 0.6) and sending covers [0.6, 1.6),
        // with half-open windows that meet at 0.6.
        var sends = clip.Name is "q-send1" or "q-send2";
        var sending = sends && t >= 0.6 && t < 1.6;
        // At t = 0.3 the press fraction passed below is 0.3/0.6 = 0.5. At t = 1.0 it is 0 and the
        // send mode is Send. After 1.6 s both are off.
        var pressing = sends && t >= 0.0 && t < 0.6;
        // q-enter is stamped at the reference instant itself, and every other question clip 6
        // seconds before it.
        var enteredAt = Dates.FromReference(798644016.0 + (clip.Name == "q-enter" ? 0 : -6));
        // The selection is wrapped in a one-element array of lists, and the third argument is 0.
        var question = new QuestionViewState(
            snapshot.Uid,
            pending,
            0,
            new[] { new List<int>(selection) },
            pressing ? t / 0.6 : 0.0,
            sending ? QuestionSendMode.Send : null,
            enteredAt);
        // A question clip carries no approval state.
        return new SimFocusState(
            snapshot,
            null,
            question);
    }

    public sealed record SimFocusState(SessionSnapshot Session, ApprovalKeyState? Approval, QuestionViewState? Question);

    /// <summary>The agent set that admits the simulated focus question.</summary>
    public static IReadOnlySet<AgentKind> FocusAnswerAgents { get; } =
        new HashSet<AgentKind> { AgentKind.ClaudeCode };

    /// <summary>The placed layout of the focus page: the <see cref="PadLayoutPlanner"/> plan
    /// over the clip state in focus mode.</summary>
    public PadPlan FocusPlan(SimFocusClip clip, int simFrame)
    {
        // FocusState receives seconds, so the clip's time windows are measured in seconds, not
        // frames.
        var state = FocusState(clip, simFrame / Fps);
        // The plan covers a single session at index 0, in focus mode keyed by that session's Uid.
        // The "HID" string and the agent set are passed as they are.
        return PadLayoutPlanner.Plan(
            new[] { state.Session },
            0,
            new PadMode.FocusMode(state.Session.Uid),
            "HID", state.Approval, state.Question, FocusAnswerAgents);
    }

    // ---- snapshot construction ---------------------------------------------------------

    private SessionSnapshot DecisionSnapshot(SimDecisionSession session, bool isA, string scene, double t)
    {
        // Scenes are not checked in ParseClip, so an unknown scene surfaces here on the first
        // render of that clip. In aonly, A waits while B is done on light; in bonly, A is done on
        // allowed while B waits.
        return scene switch
        {
            "wait" => WaitSnapshot(session),
            "a1b1" => BranchSnapshot(session, isA ? "allowed" : "light", t),
            "a0b2" => BranchSnapshot(session, isA ? "denied" : "dark", t),
            "aonly" => isA ? WaitSnapshot(session) : DoneSnapshot(session, "light"),
            "bonly" => isA ? DoneSnapshot(session, "allowed") : WaitSnapshot(session),
            _ => throw new FormatException($"unknown scene '{scene}'"),
        };
    }

    /// <summary>
    /// Carries the wait's pending approval or question. The tool and message stay null, so Build
    /// derives no tool kind.
    /// </summary>
    private SessionSnapshot WaitSnapshot(SimDecisionSession session)
        => Build(session.Id, session.AgentKey, session.Title,
            Activity(session.Wait.State), session.Wait.SinceSeconds, session.Slot,
            tool: null, detail: session.Wait.Detail,
            message: null,
            approval: session.Wait.PendingApproval, question: session.Wait.PendingQuestion);

    private SessionSnapshot BranchSnapshot(SimDecisionSession session, string branchName, double t)
    {
        // ParseDecision always creates both branch entries, but a branch may still have an empty
        // snapshots array, and Pick needs at least one snapshot.
        if (!session.Branches.TryGetValue(branchName, out var branch) || branch.Snapshots.Count == 0)
        {
            throw new FormatException($"session '{session.Id}' has no '{branchName}' branch");
        }
        // Picks the snapshot whose time range covers t, in seconds since the clip began.
        var spec = Pick(branch.Snapshots, t);
        // Branch snapshots never carry a pending approval or question.
        return Build(session.Id, session.AgentKey, session.Title,
            Activity(spec.State), spec.SinceSeconds, session.Slot,
            spec.Tool, spec.Detail, spec.Message, null, null);
    }

    /// <summary>How long before the reference instant a finished session has been done.</summary>
    private const double SteadyDoneSince = -140.0;
    /// <summary>A session's finished state: done since <see cref="SteadyDoneSince"/>, carrying
    /// the message of the chosen branch's last snapshot.</summary>
    private SessionSnapshot DoneSnapshot(SimDecisionSession session, string branchName)
    {
        // Same guard as BranchSnapshot, because the last element is read below.
        if (!session.Branches.TryGetValue(branchName, out var branch) || branch.Snapshots.Count == 0)
        {
            throw new FormatException($"session '{session.Id}' has no '{branchName}' branch");
        }
        // Only the message of the final snapshot is used; its state, tool and times are ignored in
        // favour of Done at SteadyDoneSince.
        var terminal = branch.Snapshots[branch.Snapshots.Count - 1];
        return Build(session.Id, session.AgentKey, session.Title,
            SessionActivity.Done, SteadyDoneSince, session.Slot,
            tool: null, detail: null,
            message: terminal.Message,
            approval: null, question: null);
    }

    /// <summary>
    /// The caller guarantees a non-empty list. Ranges are half-open and scanned in list order, so
    /// the first match wins if ranges overlap.
    /// </summary>
    private static SimSnapshotSpec Pick(IReadOnlyList<SimSnapshotSpec> snapshots, double t)
    {
        foreach (var spec in snapshots)
        {
            if (t >= spec.FromSeconds && t < spec.ToSeconds)
            {
                return spec;
            }
        }
        // Past the last range -> the last snapshot; before the first -> the first.
        return t < snapshots[0].FromSeconds ? snapshots[0] : snapshots[^1];
    }

    /// <summary>
    /// Steady sessions never carry a pending approval or question.
    /// </summary>
    private static SessionSnapshot SteadySnapshot(SimSteadySession steady)
        => Build(steady.Id, steady.AgentKey, steady.Title,
            Activity(steady.State), steady.SinceSeconds, steady.Slot,
            steady.Tool, steady.Detail, steady.Message, null, null);

    private static SessionSnapshot Build(
        string id, string agentKey, string title, SessionActivity activity, double since,
        int slot, string? tool, string? detail, string? message,
        PendingApprovalInfo? approval, PendingQuestionInfo? question)
    {
        // Times are offsets from the fixed reference instant; a negative since, such as
        // SteadyDoneSince at -140, places the instant before it.
        var at = Dates.FromReference(798644016.0 + since);
        // Only the first space-separated word classifies the tool; for example, "git status" is
        // classified as "git".
        var commandTool = tool?.Split(' ')[0];
        // The tool kind is set only when the activity is Tool and a tool string exists; otherwise
        // it stays null even if a tool label is shown.
        var toolKind = activity == SessionActivity.Tool && tool is not null
            ? ToolLabel.Kind(commandTool!, null) : (ToolKind?)null;
        // ActivitySince and LastEventAt share one instant. MessageID is derived from the session
        // id, so each session has at most one message id.
        return new SessionSnapshot
        {
            Id = id,
            Agent = Agent(agentKey),
            Title = title,
            Activity = activity,
            ActivitySince = at,
            ToolLabel = tool,
            ToolKind = toolKind,
            MessageText = message,
            MessageID = message is not null ? id + "-msg" : null,
            StatusDetail = detail,
            Slot = slot,
            ReceivesHooks = true,
            LastEventAt = at,
            PendingApproval = approval,
            PendingQuestion = question,
        };
    }

    /// <summary>
    /// Lowercased first, so case does not matter. The first two kinds accept both hyphenated and
    /// unhyphenated spellings.
    /// </summary>
    public static AgentKind Agent(string key) => key.ToLowerInvariant() switch
    {
        "claudecode" or "claude-code" => AgentKind.ClaudeCode,
        "kimicode" or "kimi-code" => AgentKind.KimiCode,
        "codex" => AgentKind.Codex,
        "zcode" => AgentKind.ZCode,
        "antigravity" => AgentKind.Antigravity,
        _ => throw new FormatException($"unknown agent_kind '{key}'"),
    };

    /// <summary>
    /// Enum.TryParse ignores case here and also accepts numeric strings, so "3" maps to the enum
    /// value 3 without an error.
    /// </summary>
    public static SessionActivity Activity(string state) =>
        Enum.TryParse<SessionActivity>(state, ignoreCase: true, out var activity)
            ? activity
            : throw new FormatException($"unknown state '{state}'");

    // ---- load ---------------------------------------------------------------------------

    public static SimScenario Load(string path) => Parse(File.ReadAllText(path), path);

    /// <summary>
    /// JSON comments are skipped. The document is disposed when Parse returns, which is why every
    /// Select below ends in ToList and reads its elements while the document is still alive.
    /// </summary>
    public static SimScenario Parse(string json, string source = "<scenario>")
    {
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
        });
        var root = document.RootElement;
        // Errors from this method itself are prefixed with the source, but those thrown by the
        // field helpers name only the missing field.
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException($"{source}: not a JSON object");
        }
        // A missing or non-numeric fps throws inside Num before this range check.
        var fps = Num(root, "fps");
        if (fps <= 0)
        {
            throw new FormatException($"{source}: fps must be positive");
        }

        // A missing "slots" object throws, but an empty one is allowed.
        var slots = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var property in Obj(root, "slots").EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out var n))
            {
                slots[property.Name] = n;
            }
        }

        // A missing or non-integer slot becomes 0, and so does one that does not fit an Int32.
        var steadies = Arr(root, "steady_sessions").EnumerateArray().Select(e => new SimSteadySession
        {
            Id = Str(e, "id"),
            AgentKey = Str(e, "agent_kind"),
            Title = Str(e, "title"),
            State = Str(e, "state"),
            SinceSeconds = Num(e, "since_seconds"),
            Slot = IntOrNull(e, "slot") ?? 0,
            Detail = StrOrNull(e, "detail"),
            Tool = StrOrNull(e, "tool"),
            Message = StrOrNull(e, "message"),
        }).ToList();

        // Each decision session must contain both of its named branch objects; the branch names
        // chosen here are the ones the scenes look up.
        var sessionA = ParseDecision(Obj(root, "session_a"), first: "allowed", second: "denied");
        var sessionB = ParseDecision(Obj(root, "session_b"), first: "light", second: "dark");

        // Ordinal keys, so names that differ only in case count as distinct clips.
        var gridClips = new Dictionary<string, SimClip>(StringComparer.Ordinal);
        foreach (var element in Arr(root, "grid_clips").EnumerateArray())
        {
            var clip = ParseClip(element);
            // TryAdd returns false on a repeated name, which is turned into an error rather than a
            // silent overwrite.
            if (!gridClips.TryAdd(clip.Name, clip))
            {
                throw new FormatException($"{source}: duplicate grid clip '{clip.Name}'");
            }
        }

        var focusClips = new Dictionary<string, SimFocusClip>(StringComparer.Ordinal);
        foreach (var element in Arr(root, "focus_clips").EnumerateArray())
        {
            var clip = ParseFocusClip(element);
            // A focus clip may not reuse a grid clip name either, which keeps AllClipNames free of
            // repeats.
            if (gridClips.ContainsKey(clip.Name) || !focusClips.TryAdd(clip.Name, clip))
            {
                throw new FormatException($"{source}: duplicate clip '{clip.Name}'");
            }
        }

        // Version is read last and is optional, unlike every other top-level field.
        return new SimScenario
        {
            Version = root.TryGetProperty("version", out var v) && v.TryGetInt32(out var version) ? version : 1,
            Fps = fps,
            Slots = slots,
            SteadySessions = steadies,
            SessionA = sessionA,
            SessionB = sessionB,
            GridClips = gridClips,
            FocusClips = focusClips,
        };
    }

    private static SimFocusClip ParseFocusClip(JsonElement e)
    {
        // The name is read first so the session error below can mention it.
        var name = Str(e, "name");
        var session = Str(e, "session");
        // Case-sensitive: "A" is rejected.
        if (session != "a" && session != "b")
        {
            throw new FormatException($"focus clip '{name}': unknown session '{session}'");
        }
        // A missing "shows" becomes an empty string; every other field is required.
        return new SimFocusClip
        {
            Name = name,
            Source = Str(e, "src"),
            Loop = Bool(e, "loop"),
            Frames = Int(e, "frames"),
            DurationSeconds = Num(e, "duration_seconds"),
            WarmupSeconds = Num(e, "warmup_seconds"),
            PosterFrame = Int(e, "poster_frame"),
            Session = session,
            Theme = Str(e, "theme"),
            Shows = StrOrNull(e, "shows") ?? "",
        };
    }

    /// <summary>
    /// The two branch names are supplied by Parse, so both objects must exist under exactly those
    /// keys.
    /// </summary>
    private static SimDecisionSession ParseDecision(JsonElement e, string first, string second)
    {
        var branches = new Dictionary<string, SimBranch>(StringComparer.Ordinal)
        {
            [first] = ParseBranch(Obj(e, first)),
            [second] = ParseBranch(Obj(e, second)),
        };
        // A missing or non-integer slot becomes 0, as for steady sessions.
        return new SimDecisionSession
        {
            Id = Str(e, "id"),
            AgentKey = Str(e, "agent_kind"),
            Title = Str(e, "title"),
            Slot = IntOrNull(e, "slot") ?? 0,
            Wait = ParseWait(Obj(e, "wait")),
            Branches = branches,
        };
    }

    /// <summary>
    /// EndSeconds takes intro_end_seconds when it is a number, otherwise answer_end_seconds,
    /// otherwise null.
    /// </summary>
    private static SimBranch ParseBranch(JsonElement e) => new()
    {
        IntroClip = StrOrNull(e, "intro_clip"),
        LoopClip = StrOrNull(e, "loop_clip"),
        EndSeconds = NumOrNull(e, "intro_end_seconds") ?? NumOrNull(e, "answer_end_seconds"),
        Snapshots = Arr(e, "snapshots").EnumerateArray().Select(s => new SimSnapshotSpec
        {
            FromSeconds = Num(s, "from_seconds"),
            ToSeconds = Num(s, "to_seconds"),
            State = Str(s, "state"),
            SinceSeconds = Num(s, "since_seconds"),
            Tool = StrOrNull(s, "tool"),
            Detail = StrOrNull(s, "detail"),
            Message = StrOrNull(s, "message"),
        }).ToList(),
    };

    /// <summary>
    /// A pending approval or question is read only when its property is a JSON object; any other
    /// value, or none, yields null without an error.
    /// </summary>
    private static SimWait ParseWait(JsonElement e)
    {
        // Requested times are offsets from the same reference instant that Build uses.
        PendingApprovalInfo? approval = null;
        if (e.TryGetProperty("pending_approval", out var a) && a.ValueKind == JsonValueKind.Object)
        {
            approval = new PendingApprovalInfo
            {
                RequestID = Str(a, "request_id"),
                ToolName = Str(a, "tool_name"),
                CommandSummary = Str(a, "command_summary"),
                RequestedAt = Dates.FromReference(798644016.0 + Num(a, "requested_at_seconds")),
            };
        }
        // Every question needs a text and an options array. Each option's label is required and
        // its second value is set to an empty string.
        PendingQuestionInfo? question = null;
        if (e.TryGetProperty("pending_question", out var q) && q.ValueKind == JsonValueKind.Object)
        {
            question = new PendingQuestionInfo
            {
                RequestID = Str(q, "request_id"),
                Digest = StrOrNull(q, "digest"),
                RequestedAt = Dates.FromReference(798644016.0 + Num(q, "requested_at_seconds")),
                Questions = Arr(q, "questions").EnumerateArray().Select(spec => new QuestionSpec
                {
                    Text = Str(spec, "text"),
                    Header = StrOrNull(spec, "header") ?? "",
                    Options = Arr(spec, "options").EnumerateArray()
                        .Select(o => new QuestionOption(Str(o, "label"), "")).ToList(),
                }).ToList(),
            };
        }
        // The wait state, its since offset and its detail are the parts every decision session
        // must or may supply.
        return new SimWait
        {
            State = Str(e, "state"),
            SinceSeconds = Num(e, "since_seconds"),
            Detail = StrOrNull(e, "detail"),
            PendingApproval = approval,
            PendingQuestion = question,
        };
    }

    /// <summary>
    /// "sim_ranges" is required even when both intro ends are absent, and both steady bounds must
    /// be integers.
    /// </summary>
    private static SimClip ParseClip(JsonElement e)
    {
        var ranges = Obj(e, "sim_ranges");
        // The key counts only when it is an Int32 number. The slot table is optional, but each of
        // its segments must have integer bounds and integer slot values; GetInt32 throws
        // otherwise, and ToDictionary throws if a segment repeats a slot name.
        return new SimClip
        {
            Name = Str(e, "name"),
            Source = Str(e, "src"),
            Loop = Bool(e, "loop"),
            Frames = Int(e, "frames"),
            Key = e.TryGetProperty("key", out var key) && key.ValueKind == JsonValueKind.Number && key.TryGetInt32(out var k) ? k : null,
            Scene = Str(e, "scene"),
            PosterFrame = Int(e, "poster_frame"),
            IntroEndA = IntOrNull(ranges, "introEndA"),
            IntroEndB = IntOrNull(ranges, "introEndB"),
            SteadyStart = Int(ranges, "steadyStart"),
            SteadyEnd = Int(ranges, "steadyEnd"),
            Shows = StrOrNull(e, "shows") ?? "",
            SlotTable = e.TryGetProperty("slot_table", out var slotTable) && slotTable.ValueKind == JsonValueKind.Array
                ? slotTable.EnumerateArray().Select(seg => new SimSlotSegment(
                    Int(seg, "from_frame"), Int(seg, "to_frame"),
                    Obj(seg, "slots").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetInt32()))).ToList()
                : new List<SimSlotSegment>(),
        };
    }

    // ---- json helpers ---------------------------------------------------------------------

    private static JsonElement Obj(JsonElement e, string name)
        => e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
            ? value : throw new FormatException($"missing object '{name}'");

    /// <summary>
    /// Like Obj, it rejects both a missing property and one of another JSON kind with the same
    /// message.
    /// </summary>
    private static JsonElement Arr(JsonElement e, string name)
        => e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value : throw new FormatException($"missing array '{name}'");

    /// <summary>
    /// A JSON null counts as missing, so the non-null assertion on GetString holds.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()! : throw new FormatException($"missing string '{name}'");

    /// <summary>
    /// Treats absent, null and non-string values alike as null.
    /// </summary>
    private static string? StrOrNull(JsonElement e, string name)
        => e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Any JSON number is accepted, including negatives and fractions.
    /// </summary>
    private static double Num(JsonElement e, string name)
        => e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble() : throw new FormatException($"missing number '{name}'");

    private static double? NumOrNull(JsonElement e, string name)
        => e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    /// <summary>
    /// A number that is fractional or outside the Int32 range is reported as missing, not as
    /// malformed.
    /// </summary>
    private static int Int(JsonElement e, string name)
        => e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n)
            ? n : throw new FormatException($"missing integer '{name}'");

    /// <summary>
    /// The optional form maps the same fractional or out-of-range cases to null.
    /// </summary>
    private static int? IntOrNull(JsonElement e, string name)
        => e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n) ? n : null;

    /// <summary>
    /// Only the JSON literals true and false are accepted; strings such as "true" throw.
    /// </summary>
    private static bool Bool(JsonElement e, string name)
        => e.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : throw new FormatException($"missing boolean '{name}'");

    // ---- pixel helpers ----------------------------------------------------------------------

    /// <summary>The fade between the two halves at every loop point (smoothstep).</summary>
    public static double Smoothstep(double t)
    {
        // Inputs outside [0,1] are clamped, so the curve holds at 0 before and 1 after.
        var c = Math.Clamp(t, 0.0, 1.0);
        // For example, t = 0.5 gives 0.25 × 2 = 0.5, and t = 0.25 gives 0.0625 × 2.5 = 0.15625.
        return c * c * (3.0 - 2.0 * c);
    }

    /// <summary>Blend <paramref name="preroll"/> into <paramref name="tail"/> at blend step
    /// <paramref name="step"/>, with the overlay strength reaching 1.0 at the last step. Both
    /// buffers are BGRA; each colour channel becomes
    /// <c>(dst·(256−a) + src·a + 128) >> 8</c>, alpha is left as it is.</summary>
    public static void CrossfadeBgra(byte[] tail, byte[] preroll, int step, int blend = SimScenario.BlendFrames)
    {
        // With blend 18: step 0 gives t = 1/18 and a strength of about 2.28, rounded to 2; step 8
        // gives t = 0.5 and a strength of 128; step 17 gives 256, so keep is 0 and (p·256 + 128)
        // >> 8 equals p exactly.
        var strength = (int)Math.Round(Smoothstep((step + 1.0) / blend) * 256.0);
        var keep = 256 - strength;
        // Only the overlapping prefix of the two buffers is blended, and tail keeps any bytes
        // beyond it.
        var count = Math.Min(tail.Length, preroll.Length);
        // A pixel is processed only when its three colour bytes lie in range; the alpha byte at i
        // + 3 is never written.
        for (var i = 0; i + 2 < count; i += 4)
        {
            // The largest sum, 255·256 + 128 = 65408, shifts down to 255, so the byte cast never
            // wraps.
            tail[i] = (byte)((tail[i] * keep + preroll[i] * strength + 128) >> 8);
            tail[i + 1] = (byte)((tail[i + 1] * keep + preroll[i + 1] * strength + 128) >> 8);
            tail[i + 2] = (byte)((tail[i + 2] * keep + preroll[i + 2] * strength + 128) >> 8);
        }
    }
}

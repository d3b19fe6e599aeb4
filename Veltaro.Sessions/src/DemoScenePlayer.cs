namespace Veltaro.Sessions;

/// Plays a scripted demo scene on the pad. The run holds at the scene's press
/// gate until a key answers it, then plays the decision's outcome.
public sealed class DemoScenePlayer : IDisposable
{
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(0.2);

    private readonly Scene scene;
    private readonly bool looping;
    private readonly Func<DateTimeOffset> now;
    private readonly object gate = new();

    private Timer? timer;
    private DateTimeOffset? startedAt;

    private DemoPressPhase phase;
    private DateTimeOffset? waitStartedAt;
    /// Reference-time offset the waiting clock is shifted by. It is fixed when
    /// the gate opens.
    private double? waitOffset;
    /// Set when a wait times out, so a loop doesn't re-latch the same gate on
    /// this pass. It clears once the clock falls behind the gate.
    private bool gateSpent;
    private DemoPressDecision? decision;
    private DateTimeOffset? decisionAt;
    private QuestionPicker? picker;
    /// Wall time the held send began.
    private DateTimeOffset? sendHoldStartedAt;
    /// Elapsed time the current pass began at.
    private double? passBase;

    public DemoScenePlayer(Scene scene, bool loop, Func<DateTimeOffset>? now = null)
    {
        this.scene = scene;
        looping = loop;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public bool IsLooping => looping;

    /// The 30 fps frame the presentation clock stopped on and the scene's loop
    /// profile. Null when the scene has no loop clock.
    public DemoLoopClock? LoopClock(double elapsed)
    {
        var profile = scene.LoopClockProfile;
        // Negative elapsed counts as frame 0. For example, 1.05 s gives frame 31.
        return profile is null ? null : new DemoLoopClock(
            (int)Math.Floor(Math.Max(0, elapsed) * 30), profile.Value);
    }

    /// As `LoopClock`, but measured from the run's own start time.
    public DemoLoopClock? LoopClockAt(DateTimeOffset wallNow)
    {
        DateTimeOffset startedAt;
        // Copies the start time under the lock, because `Stop` can clear it from another thread.
        lock (gate) { if (this.startedAt is not { } started) return null; startedAt = started; }
        return LoopClock((wallNow - startedAt).TotalSeconds);
    }

    /// Scene time at `elapsed` seconds past the run's start. A one-shot run
    /// clamps at the duration, and a looping run wraps around.
    public double SceneTime(double elapsed)
    {
        if (elapsed <= 0) return 0;
        // A one-shot run, or a duration of zero, negative or NaN, clamps here. This also keeps the
        // modulo below from dividing by zero.
        if (!looping || !(scene.Duration > 0)) return Math.Min(elapsed, scene.Duration);
        // For example, a duration of 10 and elapsed 23 give 3.
        return elapsed % scene.Duration;
    }

    public State StateAt(double elapsed, DateTimeOffset wallNow)
    {
        lock (gate) return StateLocked(elapsed, wallNow);
    }

    /// The press gate while the pad waits at it, so a key can release it.
    public DemoPressGate? WaitingGate
    {
        get { lock (gate) return phase == DemoPressPhase.Waiting ? scene.PressGate : null; }
    }

    /// The scene's declared press, even before that beat opens.
    public DemoPressGate? PressGate => scene.PressGate;

    public DemoPressPhase PressPhase { get { lock (gate) return phase; } }

    /// Question-card state, only while the pad waits at the gate.
    public QuestionViewState? QuestionPressState
    {
        get { lock (gate) return phase == DemoPressPhase.Waiting ? picker?.State : null; }
    }

    public DateTimeOffset? QuestionArmedAt
    {
        get { lock (gate) return phase == DemoPressPhase.Waiting ? picker?.ArmedAt : null; }
    }

    public bool QuestionSendReady
    {
        get { lock (gate) return phase == DemoPressPhase.Waiting && picker?.SendReady == true; }
    }

    public bool Pick(int option)
    {
        lock (gate)
        {
            if (phase != DemoPressPhase.Waiting || scene.PressGate?.Gate != DemoPressGate.GateKind.Question ||
                picker is not { } current) return false;
            // An accepted pick restarts the wait's timeout clock.
            var now0 = now(); if (!current.Pick(option, now0)) return false; waitStartedAt = now0; return true;
        }
    }

    public bool NextQuestion()
    {
        lock (gate)
        {
            if (phase != DemoPressPhase.Waiting || scene.PressGate?.Gate != DemoPressGate.GateKind.Question ||
                picker is not { } current) return false;
            var now0 = now(); if (!current.Next(now0)) return false; waitStartedAt = now0; return true;
        }
    }

    public bool StepQuestion(int delta) => Step(delta);

    private bool Step(int delta)
    {
        lock (gate)
        {
            if (phase != DemoPressPhase.Waiting || scene.PressGate?.Gate != DemoPressGate.GateKind.Question ||
                picker is not { } current) return false;
            var now0 = now(); if (!current.Step(delta, now0)) return false; waitStartedAt = now0; return true;
        }
    }

    /// Starts the held send while the question is ready to send. Each call
    /// starts a fresh hold.
    public void BeginSendHold()
    {
        lock (gate)
        {
            if (phase != DemoPressPhase.Waiting || scene.PressGate?.Gate != DemoPressGate.GateKind.Question ||
                picker?.SendReady != true) return;
            var started = now();
            sendHoldStartedAt = started;
            waitStartedAt = started;
        }
    }

    public void CancelSendHold()
    {
        lock (gate) sendHoldStartedAt = null;
    }

    /// Completes a held send with the current picks.
    public bool CompleteSend()
    {
        lock (gate)
        {
            // A send needs a hold begun in this wait. `EnterWait` and `Start` both clear the hold.
            if (sendHoldStartedAt is null || phase != DemoPressPhase.Waiting ||
                scene.PressGate?.Gate != DemoPressGate.GateKind.Question ||
                picker is not { SendReady: true } sent) return false;
            // Copies each pick list, so the recorded decision does not depend on the picker's
            // later state.
            Start(DemoPressDecision.Answered([.. sent.Picks.Select(x => new List<int>(x))]));
            return true;
        }
    }

    public bool CompleteAllow()
    {
        lock (gate)
        {
            if (phase != DemoPressPhase.Waiting ||
                scene.PressGate?.Gate != DemoPressGate.GateKind.Approval) return false;
            Start(DemoPressDecision.Allowed); return true;
        }
    }

    public bool CompleteDeny()
    {
        lock (gate)
        {
            if (phase != DemoPressPhase.Waiting ||
                scene.PressGate?.Gate != DemoPressGate.GateKind.Approval) return false;
            Start(DemoPressDecision.Denied); return true;
        }
    }

    public State? CurrentState()
    {
        lock (gate)
        {
            if (startedAt is not { } started) return null;
            var wallNow = now();
            return StateLocked((wallNow - started).TotalSeconds, wallNow);
        }
    }

    private void Start(DemoPressDecision decided)
    {
        phase = DemoPressPhase.Performed;
        decision = decided;
        decisionAt = now();
        // Any pending send hold ends with the decision. This also keeps a stale hold from
        // completing a later wait.
        sendHoldStartedAt = null;
        waitStartedAt = null;
    }

    private State StateLocked(double elapsed, DateTimeOffset wallNow)
    {
        Advance(wallNow, elapsed);
        if (scene.PressGate is not { } answerGate) return PlayState(elapsed, wallNow);
        return phase switch
        {
            DemoPressPhase.Waiting => WaitingState(answerGate, wallNow),
            DemoPressPhase.Performed => PerformedState(answerGate, wallNow),
            _ => PlayState(elapsed, wallNow),
        };
    }

    private double SceneTimeFor(double elapsed) =>
        SceneTime(elapsed - (passBase ?? 0));

    /// The animation running normally. Reaching the gate's time opens the wait.
    /// `gateSpent` keeps a loop from re-latching on the same pass, and it
    /// re-arms once the clock falls behind the gate.
    private State PlayState(double elapsed, DateTimeOffset wallNow)
    {
        var t = SceneTimeFor(elapsed);
        if (scene.PressGate is { } g)
        {
            if (gateSpent) { if (t < g.At) gateSpent = false; }
            else if (t >= g.At) { EnterWait(g, wallNow); return WaitingState(g, wallNow); }
        }
        var clockElapsed = elapsed - (passBase ?? 0);
        // A looping scene that holds scripted positions feeds `Sessions` the unwrapped pass time,
        // so it never jumps back at the wrap. Every other scene uses the wrapped or clamped `t`.
        var clock = looping && scene.HoldsScriptedPositions ? Math.Max(0, clockElapsed) : t;
        var T0 = 7.8644016e8;
        // Lays the script's clock on wall time. Script timestamps sit on the reference base T0, so
        // adding `offset` makes script time `clock` read as `wallNow`, and session ages count from
        // the present.
        var offset = Dates.ToReference(wallNow) - (T0 + clock);
        var question = scene.Question(t);
        if (question is not null)
            question = question with { ShownAt = Dates.FromReference(Dates.ToReference(question.ShownAt) + offset) };
        return new State(t, scene.Sessions(clock).Select(s => Shifted(s, offset)).ToList(), scene.Mode(t), question, scene.Approval(t),
            scene.ThemeAt?.Invoke(t) ?? scene.Theme, scene.AnswerAgents, DemoPressPhase.Playing, scene.PressGate);
    }

    /// The gate was reached, so the deck holds on the beat until a key
    /// answers. A question gate opens its picker here.
    private void EnterWait(DemoPressGate g, DateTimeOffset wallNow)
    {
        phase = DemoPressPhase.Waiting;
        waitStartedAt = wallNow;
        // Fixed once, when the wait opens. The frozen gate-time snapshot then keeps pinned wall
        // timestamps, and its ages go on growing while the pad holds.
        waitOffset = Dates.ToReference(wallNow) - (7.8644016e8 + g.At);
        decision = null;
        decisionAt = null;
        sendHoldStartedAt = null;
        // The picker is built only once per wait. A null question info leaves the gate waiting
        // without a picker, and the picking calls then return false.
        if (g.Gate == DemoPressGate.GateKind.Question && picker == null &&
            scene.Question(g.At)?.Info is { } freshPrompt)
        {
            // Shifts the prompt's request time by the same wait offset as the sessions, so both
            // read as one clock.
            var beatPrompt = freshPrompt with { RequestedAt = freshPrompt.RequestedAt.AddSeconds(waitOffset.Value) };
            picker = new QuestionPicker(g.Uid, beatPrompt, wallNow);
        }
    }

    /// The pad held at the gate time, with the picker's state and send-hold
    /// progress for a question gate.
    private State WaitingState(DemoPressGate g, DateTimeOffset wallNow)
    {
        var gateAt = g.At;
        // Falls back to an offset computed now when no wait offset was stored.
        var offset = waitOffset ?? Dates.ToReference(wallNow) - (7.8644016e8 + gateAt);
        QuestionViewState? question = null;
        if (g.Gate == DemoPressGate.GateKind.Question && picker is { } current)
            question = current.State with { SendHold = sendHoldStartedAt is { } started
                ? Math.Clamp((wallNow - started).TotalSeconds / 0.6, 0, 1)
                : 0 };
        return new State(gateAt, scene.Sessions(gateAt).Select(s => Shifted(s, offset)).ToList(),
            scene.Mode(gateAt), question, null,
            scene.ThemeAt?.Invoke(gateAt) ?? scene.Theme, scene.AnswerAgents,
            DemoPressPhase.Waiting, g);
    }

    /// The performed pass is the decision applied at the gate time. The gated
    /// session plays its outcome on the decision's own clock. For the first
    /// second the pad shows the pressed key, then it returns to the grid.
    private State PerformedState(DemoPressGate g, DateTimeOffset wallNow)
    {
        var gateAt = g.At;
        // Covers a performed phase without a recorded decision by showing the wait instead.
        if (decision is not { } decided || decisionAt is not { } took)
            return WaitingState(g, wallNow);
        // Age of the decision, floored at 0 in case the clock reads earlier than the decision
        // time.
        var t = Math.Max(0, (wallNow - took).TotalSeconds);
        // Recomputed on every call, unlike `waitOffset`. The gate-time snapshot is re-anchored to
        // the present on each frame of the performed pass.
        var offset = Dates.ToReference(wallNow) - (7.8644016e8 + gateAt);
        var shifted = scene.Sessions(gateAt).Select(s => Shifted(s, offset)).ToList();
        // When no session matches the gate's Uid, the outcome is not drawn on any session.
        if (shifted.FindIndex(s => s.Uid == g.Uid) is var hit and >= 0)
            shifted[hit] = Performed(shifted[hit], decided, picker?.Picks, t, took);
        // The pressed-key feedback shows only during the decision's first second.
        var pressed = t < 1;
        QuestionViewState? question = null;
        if (g.Gate == DemoPressGate.GateKind.Question && pressed && picker is { } current)
            question = current.State with { Feedback = QuestionSendMode.Sent, SendHold = 0 };
        var approval = g.Gate == DemoPressGate.GateKind.Approval && pressed
            ? new ApprovalKeyState(1, decided.Kind == DemoPressDecision.Decision.Denied ? ApprovalFeedback.Denied : ApprovalFeedback.Allowed)
            : null;
        // After that first second, the pad returns to the grid.
        return new State(gateAt, shifted, pressed ? scene.Mode(gateAt) : new PadMode.Grid(),
            question, approval,
            scene.ThemeAt?.Invoke(gateAt) ?? scene.Theme, scene.AnswerAgents,
            DemoPressPhase.Performed, g);
    }

    /// Advances the run by state. A wait times out after 20 seconds and play
    /// resumes past the gate. A looping run restarts once the decision's
    /// outcome has stood.
    private void Advance(DateTimeOffset wallNow, double elapsed)
    {
        switch (phase)
        {
            case DemoPressPhase.Playing:
                break;
            case DemoPressPhase.Waiting:
                // `waitStartedAt` restarts on every pick, step, question change and send hold, so
                // the 20 seconds count from the last interaction. A wait with no start time never
                // times out.
                if (waitStartedAt is not { } since || (wallNow - since).TotalSeconds < 20) break;
                phase = DemoPressPhase.Playing;
                // Without this flag, `t >= At` on the next state would latch the same gate again
                // at once.
                gateSpent = true;
                // Sets the pass base so that `SceneTimeFor` returns exactly `At` now. Play resumes
                // just past the gate instead of restarting. For example, with the gate at 6 and
                // elapsed at 31, the base is 25.
                passBase = elapsed - (scene.PressGate?.At ?? 0);
                waitStartedAt = null;
                waitOffset = null;
                picker = null;
                sendHoldStartedAt = null;
                break;
            case DemoPressPhase.Performed:
                // A one-shot run stays in `Performed` forever, because only a looping run leaves
                // it.
                if (looping && decision is { } d && decisionAt is { } t
                    && (wallNow - t).TotalSeconds >= OutcomeDuration(d))
                {
                    phase = DemoPressPhase.Playing;
                    // The new pass starts at scene time 0, which is already behind the gate, so
                    // the gate can latch again on this pass.
                    passBase = elapsed;
                    gateSpent = false;
                    decision = null;
                    decisionAt = null;
                    picker = null;
                }
                break;
        }
    }

    /// How long a decision's outcome stands before a looping run restarts,
    /// by kind.
    public static double OutcomeDuration(DemoPressDecision decided) => decided.Kind switch
    {
        DemoPressDecision.Decision.Allowed => 7.5,
        DemoPressDecision.Decision.Denied => 5.5,
        _ => 7.0,
    };

    /// The session's outcome for `decided`, phased by the decision's age in
    /// seconds. An allow runs the tool, streams a reply and then finishes. A
    /// denial streams its reply and then finishes. An answer thinks, streams
    /// the committed answer and then finishes.
    public static SessionSnapshot Performed(SessionSnapshot @base,
        DemoPressDecision decided,
        IReadOnlyList<List<int>>? picks, double age, DateTimeOffset decisionAt)
    {
        // Clears every prompt and message field first, so each phase sets only what it shows.
        var s = @base with { PendingApproval = null, PendingQuestion = null, StatusDetail = null, MessageText = null, MessageID = null, ToolLabel = null, ToolKind = null };
        switch (decided.Kind)
        {
            case DemoPressDecision.Decision.Allowed:
                // Null parts are dropped. When both are null the label is empty and falls back to
                // "Bash" below.
                var tool = string.Join("  ", new[] { @base.PendingApproval?.ToolName, @base.PendingApproval?.CommandSummary }.Where(x => x != null));
                if (age < 2)
                    s = s with { Activity = SessionActivity.Tool, ToolLabel = tool.Length == 0 ? "Bash" : tool, ToolKind = ToolLabelKind(@base.PendingApproval?.ToolName ?? "Bash"), ActivitySince = decisionAt };
                else if (age < 4.5)
                    s = s with { Activity = SessionActivity.Streaming, MessageText = "The suite is running; writing up the results.", MessageID = @base.Id + "-allowed", ActivitySince = decisionAt.AddSeconds(2) };
                else
                    s = s with { Activity = SessionActivity.Done, MessageText = "All tests passed.", MessageID = @base.Id + "-done", ActivitySince = decisionAt.AddSeconds(4.5) };
                return s;
            case DemoPressDecision.Decision.Denied:
                s = age < 2.5
                    ? s with { Activity = SessionActivity.Streaming, MessageText = "Okay, I won't run it. Tell me when you want it.", MessageID = @base.Id + "-denied", ActivitySince = decisionAt }
                    : s with { Activity = SessionActivity.Done, MessageText = "Okay, I won't run it. Tell me when you want it.", MessageID = @base.Id + "-denied", ActivitySince = decisionAt.AddSeconds(2.5) };
                return s;
            default:
                var answer = AnswerMessage(@base.PendingQuestion, picks);
                if (age < 1.5) return s with { Activity = SessionActivity.Thinking, StatusDetail = "apply the answer", ActivitySince = decisionAt };
                if (age < 4) return s with { Activity = SessionActivity.Streaming, MessageText = answer, MessageID = @base.Id + "-answer", ActivitySince = decisionAt.AddSeconds(1.5) };
                return s with { Activity = SessionActivity.Done, MessageText = answer, MessageID = @base.Id + "-answer", ActivitySince = decisionAt.AddSeconds(4) };
        }
    }

    private static ToolKind ToolLabelKind(string tool) =>
        ToolLabel.Kind(tool.Split(' ')[0], null);

    /// Terse committed answers, one "Header: label, label." per answered
    /// question, with a bare confirm when nothing was picked.
    public static string AnswerMessage(PendingQuestionInfo? info,
        IReadOnlyList<List<int>>? picks)
    {
        if (info is null) return "Applied the answer.";
        var parts = new List<string>();
        for (var i = 0; i < info.Questions.Count; i++)
        {
            var question = info.Questions[i];
            // A question without a pick list counts as unanswered.
            var chosen = (picks is not null && i < picks.Count) ? picks[i] : [];
            // Out-of-range option indexes are ignored rather than thrown on.
            var labels = chosen.Where(o => o >= 0 && o < question.Options.Count)
                .Select(o => question.Options[o].Label).ToList();
            if (labels.Count != 0)
                parts.Add((question.Header.Length == 0 ? "Answer" : question.Header) + ": " + string.Join(", ", labels) + ".");
        }
        return parts.Count == 0 ? "Applied the answer." : string.Join(" ", parts);
    }


    // MARK: Ticking

    /// The host gets the state the instant `Start` runs, then again every
    /// `TickInterval`.
    public Action<State>? OnState;

    public void Start()
    {
        State first;
        lock (gate)
        {
            // A second `Start` while running does nothing.
            if (timer != null) return;
            startedAt = now();
            // `StateAt` takes the same lock again. Monitor locks are re-entrant on the same
            // thread, so this does not block.
            first = StateAt(0, startedAt.Value);
            timer = new Timer(_ => Tick(), null, TickInterval, TickInterval);
        }
        // The host callback runs outside the lock, so host code never holds up the timer or the
        // key calls.
        OnState?.Invoke(first);
    }

    public void Stop()
    {
        lock (gate)
        {
            timer?.Dispose();
            timer = null;
            startedAt = null;
            phase = DemoPressPhase.Playing;
            waitStartedAt = null;
            waitOffset = null;
            gateSpent = false;
            decision = null;
            decisionAt = null;
            picker = null;
            sendHoldStartedAt = null;
            passBase = null;
        }
    }

    public void Dispose() => Stop();

    private void Tick()
    {
        State current;
        lock (gate)
        {
            // A tick that fires after `Stop` finds no start time and sends nothing.
            if (startedAt is not { } started) return;
            var wallNow = now();
            current = StateLocked((wallNow - started).TotalSeconds, wallNow);
        }
        OnState?.Invoke(current);
    }

    /// Moves every timestamp of a session, its pending prompts and its
    /// subagents by `offset` seconds.
    private static SessionSnapshot Shifted(SessionSnapshot s, double offset) => s with
    {
        ActivitySince = s.ActivitySince.AddSeconds(offset),
        LastEventAt = s.LastEventAt.AddSeconds(offset),
        PendingApproval = s.PendingApproval is null
            ? null
            : s.PendingApproval with { RequestedAt = s.PendingApproval.RequestedAt.AddSeconds(offset) },
        PendingQuestion = s.PendingQuestion is null
            ? null
            : s.PendingQuestion with { RequestedAt = s.PendingQuestion.RequestedAt.AddSeconds(offset) },
        Subagents = s.Subagents.Select(sub => sub with
        {
            ActivitySince = sub.ActivitySince.AddSeconds(offset),
            StartedAt = sub.StartedAt.AddSeconds(offset),
            LastActivityAt = sub.LastActivityAt.AddSeconds(offset),
            DoneAt = sub.DoneAt?.AddSeconds(offset),
        }).ToList(),
    };

    /// What the player hands the host at scene time `T`.
    public sealed record State(
        double T,
        IReadOnlyList<SessionSnapshot> Sessions,
        PadMode Mode,
        QuestionViewState? Question,
        ApprovalKeyState? Approval,
        string Theme,
        IReadOnlySet<AgentKind> AnswerAgents,
        DemoPressPhase Phase = DemoPressPhase.Playing,
        DemoPressGate? Gate = null);
}

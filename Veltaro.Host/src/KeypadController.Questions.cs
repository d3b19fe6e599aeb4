/*
 * Handles keypad decisions on pending approvals, answers to pending questions, subagent navigation
 * and topic picking for the focused session. Almost every entry point checks demoSceneID first and
 * hands off to the demo player, so none of the live host calls run in demo mode. Approvals and
 * answers call the host inside RunDecision and then apply the outcome under the gate lock, first
 * checking that focus and the request are still the same. Question pickers are stored per session
 * uid in questionPickers and reconciled by SyncQuestionView, which several property getters call,
 * so reading those properties can change state. Sending an answer takes a hold: BeginSendHold
 * records the view and arm time, and CommitSend checks them all again before submitting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veltaro.Render.Keypad;
using Veltaro.Sessions;

namespace Veltaro.Host;

public sealed partial class KeypadController : IKeyInputTarget, IKeyInputActions, IDisposable
{
    // ─────────────────────────────────── deny / approve ──────────────────────────────────

    public void CommitDenyPress()
    {
        // In demo mode the press is handled by the demo flow, and the live press state is left
        // alone.
        if (demoSceneID != null)
        {
            CommitDemoDeny();
            return;
        }
        // denyPressRequest holds the session uid and approval captured when the press began; with
        // no press in progress there is nothing to commit.
        if (denyPressRequest is not { } request)
            return;
        try
        {
            // Each early return below still passes through the finally block, so a rejected press
            // is cleared rather than left waiting.
            if (link != KeypadLink.InControl || !settings.KeyActionsEnabled || !DenyPending)
                return;
            SessionSnapshot? focused = FocusedSession;
            // The press only counts if focus is still on the same session and the same approval is
            // still pending; a new approval that arrived during the press is never denied by it.
            if (focused is null || focused.Uid != request.Item1 || focused.PendingApproval != request.Item2)
                return;
            // Approvals routed to a desktop or app-server target also need the native deny to have
            // been presented for this exact uid and approval pair.
            if (request.Item2.DesktopTarget != null || request.Item2.AppServerTarget != null)
            {
                if (nativeDenyPresented is not { } presented || presented.Item1 != request.Item1 || presented.Item2 != request.Item2)
                    return;
            }
            Decide(request.Item2, request.Item1, false);
        }
        finally
        {
            // Clearing the press on every path, including an exception from Decide, keeps a stale
            // request from being committed by a later press.
            CancelDenyPress();
        }
    }

    /// <summary>
    /// One-shot deny that runs a full press at once, so it goes through the same checks as a held
    /// press.
    /// </summary>
    public void Deny()
    {
        BeginDenyPress();
        CommitDenyPress();
    }

    /// <summary>
    /// The phone path uses the phone gates instead of the keypad press request and native
    /// presentation checks, and takes the approval straight from the focused session.
    /// </summary>
    private void DenyPhone()
    {
        if (demoSceneID != null)
        {
            CommitDemoDeny();
            return;
        }
        if (!PhoneInputAllowed || !PhonePresentationMatches || !PhoneApprovalPending)
            return;
        if (FocusedSession is not { PendingApproval: { } approval } focused)
            return;
        Decide(approval, focused.Uid, false);
    }

    /// <summary>
    /// Sends allow or deny for one approval; the host call runs through RunDecision and the result
    /// is applied by DecisionCompleted.
    /// </summary>
    private void Decide(PendingApprovalInfo request, string uid, bool allow)
    {
        if (demoSceneID != null)
        {
            log("keypad decision absorbed (demo mode): session=" + uid + " tool=" + request.ToolName);
            return;
        }
        RunDecision(() =>
        {
            ApprovalDecisionOutcome outcome = allow
                ? host.Allow(uid, request.RequestID, null)
                : host.Deny(uid, request.RequestID, null);
            // The completion may run outside the controller's normal flow, so shared state is only
            // touched while holding gate.
            lock (gate)
            {
                DecisionCompleted(outcome, request, uid, allow);
            }
        });
    }

    private void DecisionCompleted(ApprovalDecisionOutcome outcome, PendingApprovalInfo request, string uid, bool allow)
    {
        log($"KEYPAD_DECISION {(allow ? "allow" : "deny")} session={uid} tool={request.ToolName} -> {outcome}");
        // A result is ignored once focus has moved to another session or mode.
        if (!mode.Equals(new PadMode.FocusMode(uid)))
            return;
        PendingApprovalInfo? current = FocusedSession?.PendingApproval;
        // A null current approval (already cleared) still gets feedback; only a different approval
        // now pending drops it.
        if (current is not null && current != request)
            return;
        // A decision handed on without confirmation yet (Sent) still counts as handled, so it shows
        // feedback instead of being treated as a failure.
        bool delivered = outcome is ApprovalDecisionOutcome.Delivered or ApprovalDecisionOutcome.Sent;
        if (!delivered)
        {
            // A failed decision leaves focus at once and shows no feedback.
            ExitFocus();
            return;
        }
        allowHoldStart = null;
        ApprovalFeedback feedback = outcome == ApprovalDecisionOutcome.Sent
            ? ApprovalFeedback.Sent
            : allow ? ApprovalFeedback.Allowed : ApprovalFeedback.Denied;
        // Feedback stays until one second after now; for example, a decision completing at t shows
        // Allowed, Denied or Sent until t+1s.
        approvalFeedback = (feedback, RefTime.Of(seams.Now()) + 1d);
        loopPoke = true;
        // Focus is left after the same second, but only if the pad is still focused on this
        // session by then.
        After(TimeSpan.FromSeconds(1d), () =>
        {
            if (mode.Equals(new PadMode.FocusMode(uid)))
                ExitFocus();
        });
    }

    // ─────────────────────────────────── questions ──────────────────────────────────

    private QuestionPicker? SyncQuestionView(bool rearm = false)
    {
        DateTimeOffset now = seams.Now();
        // The keys are copied because entries are removed while looping.
        foreach (string uid in questionPickers.Keys.ToList())
        {
            QuestionPicker existing = questionPickers[uid];
            bool keep;
            // A picker that is showing feedback is kept whatever the session now reports, so the
            // feedback can finish.
            if (existing.State.Feedback.HasValue)
            {
                keep = true;
            }
            else
            {
                PendingQuestionInfo? waiting = sessions.FirstOrDefault(s => s.Uid == uid)?.PendingQuestion;
                // Otherwise a picker is kept while its session still has the same pending
                // question, or while that session is focused.
                keep = (waiting is not null && existing.State.BelongsTo(waiting)) || FocusedSession?.Uid == uid;
            }
            if (!keep)
                questionPickers.Remove(uid);
        }

        SessionSnapshot? focused = FocusedSession;
        if (focused is null)
        {
            SetQuestionView(null);
            return null;
        }
        questionPickers.TryGetValue(focused.Uid, out QuestionPicker? picker);
        // A picker showing feedback or still sending is left as it is; a missing picker counts as
        // neither.
        if ((picker is null || !picker.State.Feedback.HasValue) && picker?.State.Sending != true)
        {
            // requestGone means the picker had a request id but the session no longer reports one,
            // so the question was resolved elsewhere.
            bool requestGone = picker?.Info.RequestID != null && focused.PendingQuestion?.RequestID == null;
            PendingQuestionInfo? pending = focused.PendingQuestion;
            if (pending is not null && pending.Questions.Count > 0 && !requestGone)
            {
                // The same question reuses its picker and keeps its picks, rearming only on
                // request; a different question gets a new picker.
                if (picker is not null && picker.State.BelongsTo(pending))
                {
                    if (rearm)
                        picker.Rearm(now);
                }
                else
                {
                    picker = new QuestionPicker(focused.Uid, pending, now);
                }
            }
            else if (picker is not null)
            {
                // When the question has vanished from under a picker, the host is asked how it was
                // released and the user sees Answered or Closed.
                QuestionPicker left = picker;
                picker = null;
                questionPickers.Remove(focused.Uid);
                if (left.Info.RequestID is { } requestID)
                {
                    bool answered = host.QuestionRelease(requestID) == QuestionRelease.AnsweredOnScreen;
                    log("KEYPAD_QUESTION left: session=" + focused.Uid + " " + (answered ? "answered on screen" : "closed"));
                    // The picker is put back so ShowQuestionFeedback can find it, and the map is
                    // read again because that call may have changed the entry.
                    questionPickers[focused.Uid] = left;
                    ShowQuestionFeedback(answered ? QuestionSendMode.Answered : QuestionSendMode.Closed, focused.Uid, false);
                    return questionPickers.GetValueOrDefault(focused.Uid);
                }
            }
        }
        if (picker is not null)
            questionPickers[focused.Uid] = picker;
        else
            questionPickers.Remove(focused.Uid);
        SetQuestionView(picker?.State);
        return picker;
    }

    private void SetQuestionView(QuestionViewState? state)
    {
        // Any change in what is presented clears questionPresented, which voids the arm time that
        // QuestionArmedAt derives from it.
        if (!SameQuestionPresentation(questionView, state))
            questionPresented = null;
        questionView = state;
        // Once feedback shows, any send hold in progress is dropped.
        if (state is not null && state.Feedback.HasValue)
            sendHoldStart = null;
    }

    /// <summary>
    /// Views showing feedback never match, so entering or leaving feedback always counts as a new
    /// presentation.
    /// </summary>
    private static bool SameQuestionPresentation(QuestionViewState? left, QuestionViewState? right)
    {
        return left is not null
            && right is not null
            && left.Uid == right.Uid
            && left.Info.Equals(right.Info)
            && left.Index == right.Index
            && left.ShownAt == right.ShownAt
            && !left.Feedback.HasValue
            && !right.Feedback.HasValue;
    }

    public bool QuestionViewActive
    {
        get
        {
            // Reading this property reconciles pickers through SyncQuestionView.
            if (demoSceneID == null)
                return IsFocused && SyncQuestionView() != null;
            return IsFocused && DemoWaitingGate?.Gate == DemoPressGate.GateKind.Question;
        }
    }

    /// <summary>
    /// Arm time is the moment the current presentation was shown plus ArmDelay; it is null unless
    /// the pad is focused on the picker's session, keys are not limited to orbs, and the presented
    /// view still matches the picker.
    /// </summary>
    public DateTimeOffset? QuestionArmedAt
    {
        get
        {
            if (demoSceneID != null)
            {
                if (DemoWaitingGate?.Gate != DemoPressGate.GateKind.Question)
                    return null;
                return demoPlayer?.QuestionArmedAt;
            }
            SessionSnapshot? focused = FocusedSession;
            if (focused is null || !questionPickers.TryGetValue(focused.Uid, out QuestionPicker? picker))
                return null;
            if (!mode.Equals(new PadMode.FocusMode(picker.State.Uid)) || keysWhileAway == Veltaro.Host.KeysWhileAway.OrbsOnly)
                return null;
            if (questionPresented is not { } presented || !SameQuestionPresentation(presented.Item1, picker.State))
                return null;
            // For example, a question presented at t becomes pressable at t plus ArmDelay.
            return presented.Item2.Add(QuestionPicker.ArmDelay);
        }
    }

    public QuestionViewState? QuestionPressState
    {
        get
        {
            // Outside demo mode this getter reconciles pickers as a side effect.
            if (demoSceneID == null)
                return SyncQuestionView()?.State;
            if (DemoWaitingGate?.Gate != DemoPressGate.GateKind.Question)
                return null;
            return demoPlayer?.QuestionPressState;
        }
    }

    public DateTimeOffset? QuestionNavigationArmedAt
    {
        get
        {
            if (demoSceneID == null)
                return SyncQuestionView()?.ArmedAt;
            return QuestionArmedAt;
        }
    }

    public bool QuestionSendReady
    {
        get
        {
            if (demoSceneID == null)
                return QuestionSendReadyAt(QuestionArmedAt);
            if (DemoWaitingGate?.Gate == DemoPressGate.GateKind.Question)
                return demoPlayer?.QuestionSendReady ?? false;
            return false;
        }
    }

    /// <summary>
    /// Decides whether the focused session's agent accepts answers from the keypad.
    /// </summary>
    private bool AnswersFromKeypad(SessionSnapshot s)
    {
        bool supported = s.Agent == AgentKind.ClaudeCode
            || s.Agent == AgentKind.Codex
            || s.Agent == AgentKind.Antigravity
            || s.Agent == AgentKind.KimiCode
            || s.Agent.IsExternal;
        if (!supported || !ApproveFromKeypad.Approves(s.Agent))
            return false;
        // These agents also need a local host and a request id carrying the agent's own prefix;
        // any other request for them is not answered from the pad.
        if (s.Agent == AgentKind.Codex || s.Agent == AgentKind.Antigravity || s.Agent == AgentKind.KimiCode)
        {
            string prefix = s.Agent == AgentKind.Codex
                ? "codex-desktop:"
                : s.Agent == AgentKind.KimiCode ? "kimi:" : "antigravity:";
            return s.Host == "local"
                && s.PendingQuestion?.RequestID?.StartsWith(prefix, StringComparison.Ordinal) == true;
        }
        return true;
    }

    private bool QuestionSendReadyAt(DateTimeOffset? armedAt, bool allowWhileDisplayAway = false)
    {
        // While any display is away, sending is blocked unless the caller opts in.
        if (displayAway.Count > 0 && !allowWhileDisplayAway)
            return false;
        SessionSnapshot? focused = FocusedSession;
        if (focused is null || !AnswersFromKeypad(focused))
            return false;
        DateTimeOffset now = seams.Now();
        // Sending needs a picker whose question is still fresh, a known arm time that has passed,
        // and a picker that reports itself ready.
        if (!questionPickers.TryGetValue(focused.Uid, out QuestionPicker? picker)
            || !picker.Info.IsFresh(now)
            || armedAt is not { } armed
            || now < armed)
            return false;
        return picker.SendReady;
    }

    public bool QuestionPages
    {
        get
        {
            // In demo mode pages show whenever the demo question set has two or more questions.
            if (demoSceneID != null)
                return (demoPlayer?.QuestionPressState?.Info.Questions.Count ?? 0) >= 2;
            SessionSnapshot? focused = FocusedSession;
            if (focused is null || !questionPickers.TryGetValue(focused.Uid, out QuestionPicker? picker))
                return false;
            // Claude Code questions that cannot be answered do not page, even with several
            // questions.
            if (!picker.Info.Answerable && focused.Agent == AgentKind.ClaudeCode)
                return false;
            return picker.Info.Questions.Count >= 2;
        }
    }

    /// <summary>
    /// change reports whether it altered the picker; only then is the view refreshed and the frame
    /// loop poked.
    /// </summary>
    private void UpdatePicker(Func<QuestionPicker, DateTimeOffset, bool> change)
    {
        SessionSnapshot? focused = FocusedSession;
        if (focused is null
            || !questionPickers.TryGetValue(focused.Uid, out QuestionPicker? picker)
            || !change(picker, seams.Now()))
            return;
        SetQuestionView(picker.State);
        loopPoke = true;
    }

    public void PickOption(int option)
    {
        if (demoSceneID != null)
        {
            if (demoPlayer?.Pick(option) ?? false)
                PublishDemoNow();
            return;
        }
        SessionSnapshot? focused = FocusedSession;
        // Picking an option needs an agent that answers from the keypad, while Next and Step below
        // only check for a focused picker.
        if (focused is null || !AnswersFromKeypad(focused))
            return;
        UpdatePicker((p, now) => p.Pick(option, now));
    }

    public void QuestionNext()
    {
        if (demoSceneID != null)
        {
            if (demoPlayer?.NextQuestion() ?? false)
                PublishDemoNow();
            return;
        }
        UpdatePicker((p, now) => p.Next(now));
    }

    public void QuestionStep(int delta)
    {
        if (demoSceneID != null)
        {
            if (demoPlayer?.StepQuestion(delta) ?? false)
                PublishDemoNow();
            return;
        }
        UpdatePicker((p, now) => p.Step(delta, now));
    }

    public void BeginSendHold()
    {
        if (demoSceneID != null)
        {
            if (DemoWaitingGate?.Gate != DemoPressGate.GateKind.Question || demoPlayer?.QuestionSendReady != true)
                return;
            demoPlayer.BeginSendHold();
            sendHoldStart = RefTime.Of(seams.Now());
            return;
        }
        // QuestionPressState reconciles pickers, and the snapshot taken here is what CommitSend
        // compares against.
        if (!QuestionSendReady || QuestionPressState is not { } state)
            return;
        sendHoldState = state;
        // The arm time is captured so a re-presentation during the hold can be detected at commit.
        sendHoldArmedAt = QuestionArmedAt;
        sendHoldStart = RefTime.Of(seams.Now());
    }

    private void BeginPhoneSendHold()
    {
        if (demoSceneID != null)
        {
            BeginSendHold();
            return;
        }
        // The phone hold uses the phone readiness and arm time but fills the same hold fields as
        // the keypad.
        if (!PhoneQuestionSendReady || QuestionPressState is not { } state)
            return;
        sendHoldState = state;
        sendHoldArmedAt = PhoneQuestionArmedAt;
        sendHoldStart = RefTime.Of(seams.Now());
    }

    public void CancelSendHold()
    {
        if (demoSceneID != null)
        {
            demoPlayer?.CancelSendHold();
            sendHoldStart = null;
            return;
        }
        sendHoldState = null;
        sendHoldArmedAt = null;
        sendHoldStart = null;
    }

    public void CommitSend()
    {
        CommitSend(false);
    }

    private void CommitSend(bool phone)
    {
        if (demoSceneID != null)
        {
            CommitDemoSend();
            return;
        }
        // With no hold started, a commit does nothing.
        QuestionViewState? held = sendHoldState;
        if (held is null)
            return;
        DateTimeOffset? heldArmedAt = sendHoldArmedAt;
        // The hold is cleared before any check, so each hold allows at most one commit attempt.
        CancelSendHold();
        DateTimeOffset now = seams.Now();
        // Readiness and arm time are read again now, from the phone or keypad source depending on
        // where the hold began.
        bool ready = phone
            ? PhoneInputAllowed && PhonePresentationMatches && PhoneQuestionSendReady
            : link == KeypadLink.InControl && settings.KeyActionsEnabled && QuestionSendReady;
        DateTimeOffset? armedAt = phone ? PhoneQuestionArmedAt : QuestionArmedAt;
        if (!ready)
            return;
        SessionSnapshot? focused = FocusedSession;
        if (focused is null || focused.Uid != held.Uid)
            return;
        PendingQuestionInfo? pending = focused.PendingQuestion;
        if (pending is null
            || pending.RequestID != held.Info.RequestID
            || !held.BelongsTo(pending)
            || armedAt is not { } armed)
            return;
        // The arm time must be unchanged since the hold began and already reached; a new
        // presentation during the hold voids it.
        if (heldArmedAt != armed || now < armed)
            return;
        // A page or pick change during the hold makes the current view differ from the snapshot,
        // and the send is dropped.
        if (QuestionPressState is not { } current || !held.Equals(current))
            return;
        if (!questionPickers.TryGetValue(focused.Uid, out QuestionPicker? picker)
            || !picker.Info.IsFresh(now)
            || !picker.SendReady)
            return;
        // Without a request id and digest there is nothing to answer against.
        if (picker.Info.RequestID is not { } requestID || picker.Info.Digest == null)
            return;
        SubmitQuestionAnswers(focused, picker, requestID);
    }

    private void SubmitQuestionAnswers(SessionSnapshot s, QuestionPicker p, string id)
    {
        if (demoSceneID != null)
        {
            log("keypad answer absorbed (demo mode): session=" + s.Uid);
            return;
        }
        // Answers are only sent for sessions on the local host.
        if (s.Host != "local")
            return;
        bool native = s.Agent == AgentKind.Codex || s.Agent == AgentKind.Antigravity || s.Agent == AgentKind.KimiCode;
        string uid = s.Uid;
        int count = p.Info.Questions.Count;
        // The picks are copied into new lists, so the background call gets a fixed set even if the
        // picker changes meanwhile.
        List<IReadOnlyList<int>> picks = p.Picks.Select<List<int>, IReadOnlyList<int>>(x => x.ToList()).ToList();
        // Each send gets a fresh token per uid; a completion whose token was replaced by a later
        // send is discarded.
        Guid token = Guid.NewGuid();
        questionSends[uid] = token;
        if (native)
        {
            // Native agents show a sending state, which SyncQuestionView keeps in place until the
            // outcome arrives.
            p.BeginSending();
            SetQuestionView(p.State);
        }
        RunDecision(() =>
        {
            QuestionAnswerOutcome outcome = host.Answer(uid, picks, id, null);
            lock (gate)
            {
                if (questionSends.GetValueOrDefault(uid) != token)
                    return;
                questionSends.Remove(uid);
                // The outcome is only shown if the session's picker is still for the request that
                // was answered.
                if (questionPickers.GetValueOrDefault(uid)?.Info.RequestID != id)
                    return;
                log($"KEYPAD_ANSWER session={uid} questions={count} -> {outcome}");
                QuestionSendMode feedback;
                if (!native)
                {
                    // For other agents only Delivered counts as sent; every other outcome shows
                    // NotSent.
                    feedback = outcome == QuestionAnswerOutcome.Delivered ? QuestionSendMode.Sent : QuestionSendMode.NotSent;
                }
                else
                {
                    // For native agents, Sent means the answer was sent by this call, while
                    // Delivered is shown as answered.
                    feedback = outcome switch
                    {
                        QuestionAnswerOutcome.Sent => QuestionSendMode.Sent,
                        QuestionAnswerOutcome.Delivered => QuestionSendMode.Answered,
                        _ => QuestionSendMode.NotSent,
                    };
                }
                ShowQuestionFeedback(feedback, uid, true);
            }
        });
    }

    /// <summary>
    /// Opens the focused session so an answer can be written there, then leaves focus on the pad.
    /// </summary>
    public void QuestionOther()
    {
        if (demoSceneID != null)
            return;
        SessionSnapshot? focused = FocusedSession;
        if (focused is null)
            return;
        Open(focused);
        ExitFocus();
    }

    // ─────────────────────────────────── subagents ──────────────────────────────────

    public bool IsSubagentsView => mode is PadMode.Subagents;

    public bool IsSubagentFocused => mode is PadMode.SubagentFocus;

    public PadMode InputMode => mode;

    public ulong InputNavigationRevision => topicNavigation.Revision;

    public bool ShowsSubagent(int key)
    {
        // A key shows a subagent only when the parent session still exists and the layout places
        // one at that key on the current page.
        if (mode is PadMode.Subagents sub && sessions.FirstOrDefault(s => s.Uid == sub.ParentUID) is { } parent)
            return PadLayoutPlanner.SubagentAtKey(key, sub.Page, parent) != null;
        return false;
    }

    public void CloseSubagentsView()
    {
        if (mode is PadMode.Subagents sub)
            ChangePadMode(new PadMode.FocusMode(sub.ParentUID));
    }

    public void CloseSubagentFocus()
    {
        // HelperReturnMode picks where to return, given the parent and the page the subagent was
        // opened from.
        if (mode is PadMode.SubagentFocus focus)
            ChangePadMode(PadLayoutPlanner.HelperReturnMode(focus.ParentUID, focus.Page, sessions));
    }

    public string? SubagentPressTarget(int key)
    {
        if (mode is not PadMode.Subagents sub || sessions.FirstOrDefault(s => s.Uid == sub.ParentUID) is not { } parent)
            return null;
        // Press targets come from subagentPressMap at the current time rather than straight from
        // the layout.
        return subagentPressMap.SubagentAtKey(key, sub.Page, parent, seams.Now())?.Uid;
    }

    public void TapSubagent(int key)
    {
        string? uid = SubagentPressTarget(key);
        if (uid != null)
            TapSubagent(uid, key);
    }

    public void TapSubagent(string uid, int key)
    {
        if (mode is not PadMode.Subagents sub)
            return;
        SessionSnapshot? parent = sessions.FirstOrDefault(s => s.Uid == sub.ParentUID);
        // The uid must still belong to one of the parent's subagents; otherwise the tap is
        // ignored.
        if (parent is null || !parent.Subagents.Any(helper => helper.Uid == uid))
            return;
        var focus = new PadMode.SubagentFocus(sub.ParentUID, uid, sub.Page);
        // The requested focus goes through the layout planner, and the mode it returns is applied,
        // which may differ from the one requested.
        ChangePadMode(PadLayoutPlanner.Plan(sessions, page, focus, "HID", null, null, null, null, null).Mode);
    }

    // ─────────────────────────────────── topics ──────────────────────────────────

    public void TapTopic(string? id)
    {
        // Topic taps only count while the picker is open; a null id closes it.
        if (!topicNavigation.PickerOpen)
            return;
        if (id != null)
        {
            // An id is accepted if its topic has items, is retained by navigation, or is the "all"
            // entry.
            if (!(topicCatalog.Topic(id)?.Total > 0) && !topicNavigation.RetainedIDs.Contains(id) && id != "all")
                return;
            TopicDefinition? definition = topicCatalog.Topic(id)?.Definition;
            // The definition at the picker's first slot wins for its own id; for the active topic
            // the presented definition is used when the catalog has none.
            TopicDefinition? first = topicNavigation.PickerDefinitionAt(0);
            if (first is not null && first.Id == id)
                definition = first;
            else if (definition == null && id == topicNavigation.ActiveTopicID)
                definition = topicPresentation?.Active.Definition;
            if (definition == null)
                return;
            topicNavigation.Select(definition, topicCatalog);
        }
        else
        {
            topicNavigation.ClosePicker();
        }
        // Navigation is published after either selecting or closing.
        PublishTopicNavigation(true);
    }

    /// <summary>
    /// Clears keypad and phone input state and cancels phone pad input, so no held or partial press
    /// carries over.
    /// </summary>
    private void ResetPadInputs()
    {
        keyInput.Reset();
        phoneKeyInput.Reset();
        activePhoneTicket = null;
        host.PhonePad.CancelInput();
    }

    private IReadOnlySet<AgentKind> AnswerAgents()
    {
        // The demo's agent set, when present, takes the place of the live one.
        return demoAnswerAgents ?? answerAgents;
    }

    public KeypadFrameLoop FrameLoop => loop;
}

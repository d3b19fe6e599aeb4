/*
 * Routes keypad input for the controller: the pane Allow, Deny and Send keys, grid taps and holds,
 * paging, focus stepping, and the press-and-hold approval flow. The public pane entry points take
 * the `gate` lock and delegate to their *Locked counterparts, and PaneFocusDecision maps a role
 * onto one of them. Mode changes pass through ChangePadMode, which resets pad inputs, bumps
 * navigationRevision, sets loopPoke and raises Changed on a worker thread. Approvals run
 * begin-then-commit: BeginAllowHold records the exact (uid, request) pair, and CommitAllow decides
 * only if that pair is still the focused session's pending request. While a demo scene is set,
 * these steps go to the scene player instead of an agent.
 */
using Veltaro.Device;
using Veltaro.PhonePad;
using Veltaro.Render;
using Veltaro.Render.Keypad;
using Veltaro.Sessions;
using SkiaSharp;

namespace Veltaro.Host;
public sealed partial class KeypadController : IKeyInputTarget, IKeyInputActions, IDisposable {
    /// <summary>
    /// Holds the gate for the whole decision, so allow logic reads and changes controller state
    /// atomically with the other key handlers; both optional arguments pass unchanged to
    /// PaneAllowLocked.
    /// </summary>
    public KeypadController.PaneKeyResult PaneFocusAllow(Func<bool>? developerModeProvider = null,
                                                        PanePresentedApproval? presentedApproval = null) {
        lock (gate) return PaneAllowLocked(developerModeProvider, presentedApproval);
    }
    /// <summary>
    /// Same locking pattern as allow, for the deny key.
    /// </summary>
    public KeypadController.PaneKeyResult PaneFocusDeny(PanePresentedApproval? presentedDenyApproval = null) {
        lock (gate) return PaneDenyLocked(presentedDenyApproval);
    }

    /// <summary>The displayed denial-reason Send key. Proof is captured from the separate presented question revision.</summary>
    public KeypadController.PaneKeyResult PaneFocusSend(string? presentedQuestionRequestId = null) {
        lock (gate) return PaneSendLocked(presentedQuestionRequestId);
    }
    /// <summary>Stable pane-role entrypoint for diagnostic physical-key routing.</summary>
    public bool PaneFocusDecision(PadFocusRole role, PanePresentedApproval? presentedApproval = null,
                                 PanePresentedApproval? presentedDenyApproval = null,
                                 string? presentedQuestionRequestId = null) {
        // Reports true only when the chosen handler returns Dispatched; every other PaneKeyResult
        // collapses to false, so callers cannot tell why a press was not dispatched.
        lock (gate) return PaneFocusDecisionLocked(role, presentedApproval, presentedDenyApproval,
                                                   presentedQuestionRequestId);
    }

    /// <summary>
    /// Expects the gate to be held already. The Allow branch passes null for the developer-mode
    /// provider, and any role other than Allow, Deny or Send yields false without touching state.
    /// </summary>
    bool PaneFocusDecisionLocked(PadFocusRole role, PanePresentedApproval? presentedApproval = null,
                                 PanePresentedApproval? presentedDenyApproval = null,
                                 string? presentedQuestionRequestId = null) {
        return role switch {
            PadFocusRole.Allow => PaneAllowLocked(null, presentedApproval)
                                  == KeypadController.PaneKeyResult.Dispatched,
            PadFocusRole.Deny => PaneDenyLocked(presentedDenyApproval)
                                 == KeypadController.PaneKeyResult.Dispatched,
            PadFocusRole.Send => PaneSendLocked(presentedQuestionRequestId)
                                 == KeypadController.PaneKeyResult.Dispatched,
            _ => false,
        };
    }

    public bool KeyActionsEnabled => settings.KeyActionsEnabled;

    /// <summary>
    /// Setting loopPoke makes the render loop run promptly after input; the host is then told about
    /// the input.
    /// </summary>
    public void NoteKeypadInput() { loopPoke = true; host.NoteKeypadInputFromController(); }

    // ------------------------------------------------------------------ taps

    /// <summary>The session on a grid key, without opening it — for the pad's own
    /// index debug overlay, which must name the same session the key would open.</summary>
    public SessionSnapshot? PressTarget(int key) =>
        topicPresentation is { } navigation
            ? topicPressMap.SessionAtKey(key, topicNavigation.Page, sessions, seams.Now(),
                                         navigation.Active.Placement)
        : pressMap.SessionAtKey(key, lastPlan?.Page ?? page, sessions, seams.Now(), null);

    public void TapSession(SessionSnapshot? session, int key) {
        // Taps are ignored entirely while a demo scene is set.
        if (demoSceneID is not null) return;
        var s = session;
        // A null session means the key is empty; OpenEmptyKeyUrl applies its own guards, and the
        // log names the planned page, or the controller's page when no plan exists yet.
        if (s is null) { OpenEmptyKeyUrl(key); log($"TAP key {key}: no session on page {lastPlan?.Page ?? page}"); return; }
        log($"TAP key {key}: {s.Uid} action {settings.PressAction}");
        // Codex sessions showing "Answer in Codex" while waiting on a question or permission open
        // regardless of PressAction.
        if (s.Agent == AgentKind.Codex && s.StatusDetail == "Answer in Codex"
            && (s.Activity == SessionActivity.WaitingQuestion || s.Activity == SessionActivity.WaitingPermission)) {
            Open(s);
            return;
        }
        // Any PressAction other than these two values does nothing beyond the log line above.
        switch (settings.PressAction) {
            case "openSession": Open(s); break;
            case "markRead":
                // External sessions also go through the host's external tap before
                // acknowledgement; its return value is not checked here, unlike in Open.
                if (s.Agent.IsExternal) host.TapExternalSession(s.Uid);
                host.AcknowledgeSession(s.Uid);
                break;
        }
    }

    /// <summary>Open the configured empty-key URL when the tap lands on a live empty key.</summary>
    void OpenEmptyKeyUrl(int key) {
        // Read once so the identify window, the debounce check and the recorded timestamp all use
        // the same instant.
        var now = seams.Now();
        // Only keys 0–7 qualify, and only when the last plan is a plain grid with no focus,
        // subagent or topic-picker view and that key's planned content is Empty;
        // ElementAtOrDefault yields null past the plan's keys, which fails the pattern.
        bool activeEmptyKey = key is >= 0 and < 8
            && lastPlan?.Layout.Mode is PadMode.Grid
            && !IsFocused && !IsSubagentsView && !IsSubagentFocused && !TopicPickerOpen
            && lastPlan.Layout.Keys.ElementAtOrDefault(key) is KeyContent.Empty;
        // Also suppressed during the identify window, while any display-away entry exists, within
        // 250 ms of the previous open (a second tap 100 ms later is ignored), or when the
        // configured URL fails validation.
        if (!activeEmptyKey || now < identifyUntil
            || displayAway.Count > 0
            || lastEmptyKeyOpenAt is { } opened && now - opened < TimeSpan.FromMilliseconds(250)
            || !EmptyKeyUrlValidator.TryValidate(settings.EmptyKeyUrl, out var url) || url is null) return;
        // Recorded before the open attempt, so a failed open still starts the 250 ms window.
        lastEmptyKeyOpenAt = now;
        if (!emptyKeyUrlOpener.Open(url)) log($"TAP key {key}: empty-key URL could not be opened");
    }

    void Open(SessionSnapshot s) {
        if (demoSceneID is not null) return;
        // Non-external sessions are opened only when their host is "local".
        if (!s.Agent.IsExternal && s.Host != "local") return;
        // Acknowledgement happens first, so a session stays acknowledged even if the external tap
        // below fails.
        host.AcknowledgeSession(s.Uid);
        if (s.Agent.IsExternal && !host.TapExternalSession(s.Uid)) return;
        // A seams.Open override replaces window focusing completely.
        if (seams.Open is { } o) { o(s); return; }

        if (windowFocus is null) return;
        // When Make returns null there is no exact window to try, and control goes straight to
        // OpenSession.
        var request = TerminalFocusRequest.Make(s, enabled: true);
        if (request is not null) {
            var outcome = windowFocus.FocusTerminal(request);
            // Any outcome other than Focused falls through to OpenSession, which activates the app
            // instead.
            if (outcome is TerminalFocusOutcome.Focused) { log($"TAP {s.Uid}: terminal window focused"); return; }
            log($"TAP {s.Uid}: exact window {outcome}; activating the app");
        }
        windowFocus.OpenSession(s);
    }

    // ------------------------------------------------------------------ hold-to-focus

    public SessionSnapshot? FocusHeaderTarget() => FocusedSession;

    public void HoldSession(SessionSnapshot? session, int key) {
        // Acts only when HoldAction is "focus" and a session is on the key.
        if (settings.HoldAction != "focus" || session is not { } s) return;
        log($"HOLD key {key}: focus {s.Uid}");
        // In a demo nothing is acknowledged with the host, but the pad still switches to focus.
        if (demoSceneID is null) host.AcknowledgeSession(s.Uid);
        ChangePadMode(new PadMode.FocusMode(s.Uid));
        // Runs after the mode change so the question view follows the newly focused session.
        SyncQuestionView(true);
        loopPoke = true;
    }

    public void ToggleOverlay() {
        // With topic grouping active, the hub hold opens the topic picker instead of the overlay.
        if (topicNavigation.Preferences.GroupBy != TopicGrouping.None) {
            ToggleTopicPicker(); return;
        }
        log("OVERLAY_TOGGLE hub hold");
        // The toggle callback runs on the thread pool, so the key handler does not wait for it.
        if (OverlayToggleRequested is { } toggle) Task.Run(toggle);
    }

    public void Identify() {
        log("IDENTIFY");
        // Written under the gate; for the next two seconds OpenEmptyKeyUrl ignores empty-key taps.
        lock (gate) identifyUntil = seams.Now() + TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// Nine notice keys labelled "key 1" to "key 9"; index 4, labelled "key 5", gets the attention
    /// tone and the rest are neutral.
    /// </summary>
    static PadLayout BuildIdentifyLayout() {
        var keys = new List<KeyContent>();
        for (var i = 0; i < 9; i++)
            keys.Add(new KeyContent.NoticeKey(new Notice("Veltaro", $"key {i + 1}",
                i == 4 ? NoticeTone.Attention : NoticeTone.Neutral)));
        return new PadLayout(keys, null);
    }

    // ------------------------------------------------------------------ mode: waiting overview ↔ focus

    public HubNavigationTarget? DisplayedHubTarget() {
        // Returns null when no hub is displayed; with topic presentation the global target is
        // returned as is.
        if (displayedHub is null) return null;
        if (topicPresentation is not null) return displayedHub.GlobalTarget;
        var waiting = displayedHub.WaitingTarget;
        // The displayed waiting session becomes a target stamped with the current
        // InputNavigationRevision; remote sessions carry their host, local ones null.
        return waiting is null ? null : new HubNavigationTarget(waiting.Uid, waiting.Name,
            waiting.Agent, waiting.IsRemote ? waiting.Host : null, "all",
            TopicCopy.Text("topics.all"), waiting.Page, waiting.PageCount, InputNavigationRevision);
    }

    HubNavigationTarget? CurrentHubTarget() {
        // Topic presentation's global target wins; otherwise the first waiting session is used,
        // with page = Slot / 8, so slot 19 gives page 2.
        if (topicPresentation?.GlobalTarget is { } global) return global;
        var first = FocusNavigator.FirstWaiting(sessions);
        return first is null ? null : new HubNavigationTarget(first.Uid, first.Title,
            first.Agent, first.Host == "local" ? null : first.Host, "all",
            TopicCopy.Text("topics.all"), first.Slot / 8,
            PadLayoutPlanner.PageCount(sessions), InputNavigationRevision);
    }

    /// <summary>Apply one waiting count through its own identity and page context.</summary>
    public void FocusWaitingTarget(HubNavigationTarget? target) {
        // A target stamped with an older revision is dropped, so a stale waiting count cannot
        // focus anything after the presentation changed.
        if (target is null || target.PresentationRevision != InputNavigationRevision) return;
        // The session must still exist and still be waiting when the target is applied.
        var first = sessions.FirstOrDefault(session => session.Uid == target.SessionUID
            && session.Activity.IsWaiting());
        if (first is null) return;
        if (topicPresentation is not null) {
            // In topic mode a failed jump aborts before any acknowledgement, page change or focus.
            if (!topicNavigation.JumpTo(target, sessions, topicCatalog)) return;
            PublishTopicNavigation(true);
        } else SetPage(first.Slot / 8);
        if (demoSceneID is null) host.AcknowledgeSession(first.Uid);
        ChangePadMode(new PadMode.FocusMode(first.Uid));
        loopPoke = true;
    }

    /// <summary>Focus the first waiting session through the current presented identity.</summary>
    public void FocusFirstWaiting() => FocusWaitingTarget(CurrentHubTarget());

    public bool IsFocused => mode is PadMode.FocusMode;

    void ChangePadMode(PadMode next) {
        // Equal modes return early, so re-entering the current mode neither resets inputs nor
        // bumps the revision.
        if (mode.Equals(next)) return;
        ResetPadInputs();
        mode = next;
        // During a demo with no pending focus command, demoNavigation tracks the mode.
        if (demoSceneID is not null && demoFocusCommand is null) demoNavigation = next;
        navigationRevision++; loopPoke = true; RaiseChanged();
    }

    /// <summary>Refresh display state owned by the host bridge — it lives outside the
    /// controller's lock, and the callback must run unlocked (it reads controller state back
    /// through LockedPresentationAudit/DisplaySessions, which take the same lock the key
    /// handlers hold while mutating).</summary>
    void RaiseChanged() => Task.Run(() => Changed?.Invoke());

    void SetPage(int value) {
        // Negative values clamp to 0; there is no upper bound here.
        page = Math.Max(0, value);
        navigationRevision++;
        loopPoke = true;
    }

    public void ExitFocus() {
        ResetPadInputs();
        // Clears allow and send hold state on top of ResetPadInputs before leaving focus.
        allowHoldRequest = null; allowHoldStart = null; approvalFeedback = null;
        sendHoldStart = null;
        ChangePadMode(new PadMode.Grid());
        // Only pickers carrying feedback are removed; ToList snapshots the keys first, because
        // removing from the dictionary while enumerating it would throw.
        foreach (var key in questionPickers.Where(kv => kv.Value.State.Feedback is not null).Select(kv => kv.Key).ToList())
            questionPickers.Remove(key);
        SetQuestionView(null);
    }

    public void FocusStep(int delta) {
        // Stepping applies only in focus mode.
        if (mode is not PadMode.FocusMode cur) return;
        // An in-progress allow or send hold is reset, so it cannot commit against the next
        // session.
        if (allowHoldRequest is not null || sendHoldState is not null) ResetPadInputs();
        // Step among THIS projection’s own chronological slots, or — in the full
        // top-level view — the sessions in the fleet’s own slot order.
        var localOrder = topicPresentation?.Active.Placement.Slots;
        var orderedSessions = localOrder is null
            ? sessions.OrderBy(s => s.Slot).ToList()
            : sessions.Where(s => localOrder.ContainsKey(s.Uid))
                .OrderBy(s => localOrder[s.Uid]).ToList();
        var nxt = FocusNavigator.StepInOrder(cur.Uid, delta, orderedSessions);
        if (nxt is null) { ExitFocus(); return; }    // wrap stepping off the ends → overview
        if (demoSceneID is null) host.AcknowledgeSession(nxt.Uid);
        // In topic mode the page comes from the projection's own slot, so own slot 9 gives topic
        // page 1.
        if (localOrder is not null && localOrder.TryGetValue(nxt.Uid, out var ownSlot)) {
            topicNavigation.SetPage(ownSlot / 8, topicCatalog);
            PublishTopicNavigation(true);
        } else SetPage(nxt.Slot / 8);    // keep the ring on the session's page
        ChangePadMode(new PadMode.FocusMode(nxt.Uid));
        SyncQuestionView(true);
        loopPoke = true;
        log($"FOCUS_STEP {delta}: {nxt.Uid}");
    }

    // ------------------------------------------------------------------ mode: grid pagination

    /// Page through the 8‑agents‑per‑page overview.
    public void Page(int delta) {
        // Subagent paging clamps at both ends: on page 0, delta −1 stays 0; if the parent session
        // has vanished nothing happens.
        if (mode is PadMode.Subagents sub) {
            var parent = sessions.FirstOrDefault(s => s.Uid == sub.ParentUID);
            if (parent is null) return;
            var subagentPages = PadLayoutPlanner.SubagentPageCount(parent);
            var next = Math.Min(Math.Max(0, sub.Page + delta), subagentPages - 1);
            if (next != sub.Page) ChangePadMode(new PadMode.Subagents(sub.ParentUID, next));
            return;
        }
        if (topicPresentation is not null) {
            // Topic paging publishes only when Step actually changed the navigation revision.
            var priorRevision = topicNavigation.Revision;
            topicNavigation.Step(delta, topicCatalog);
            if (topicNavigation.Revision != priorRevision) PublishTopicNavigation(true);
            return;
        }
        // The last plan's page count and page are preferred over values recomputed from sessions.
        int pages = lastPlan?.PageCount ?? PadLayoutPlanner.PageCount(sessions);
        int from = lastPlan?.Page ?? page;
        int next2 = PadLayoutPlanner.NextPage(from, delta, pages);
        // SetPage does not raise Changed, so it is raised here explicitly after a page change.
        if (next2 != page) {
            SetPage(next2);
            log($"PAGE {delta}: {next2 + 1}/{pages}");
            RaiseChanged();
        }
    }

    public void OpenSubagentsView() {
        // Requires a focused session with at least one subagent; the view opens on subagent page
        // 0.
        if (FocusedSession is not { Subagents.Count: > 0 } session) return;
        if (allowHoldRequest is not null || sendHoldState is not null) ResetPadInputs();
        log($"SUBAGENTS_VIEW {session.Uid}, {session.Subagents.Count} subagents");
        ChangePadMode(new PadMode.Subagents(session.Uid, 0));
    }

    // ------------------------------------------------------------------ page-button chord

    public void ReleaseKeypad() {
        // Only the log line runs under the gate; SetTakeover runs after the lock is released.
        lock (gate) log("page-button chord: releasing to Options+");
        SetTakeover(false, false);
    }

    // ------------------------------------------------------------------ keypad approve / deny press flow
    SessionSnapshot? FocusedSession {
        get {
            // Mode is read once into a local; null unless in focus mode, and null when the focused
            // uid is no longer among sessions.
            var m = mode; if (m is not PadMode.FocusMode f) return null;
            return sessions.FirstOrDefault(s => s.Uid == f.Uid);
        }
    }

    bool AppServerAuthority(PendingApprovalInfo request) => host.HasAppServerApprovalAuthority(request);

    /// <summary>
    /// The demo gate counts only while a scene is set and its uid matches the focused session.
    /// </summary>
    DemoPressGate? DemoWaitingGate => demoSceneID is not null
        && demoPlayer?.WaitingGate is { } gate && FocusedSession?.Uid == gate.Uid ? gate : null;
    bool DemoApprovalPending => DemoWaitingGate is { Gate: DemoPressGate.GateKind.Approval }
        && KeyActionsEnabled && FocusedSession is
        { HasApprovalRoute: true, PendingApproval: not null };

    void PublishDemoNow() {
        // The scene state is read outside the lock, then published under the gate only if the demo
        // is still set.
        DemoScenePlayer.State? state = demoSceneID is not null
            ? demoPlayer?.CurrentState()
            : null;
        if (state is null) return;
        lock (gate) if (demoSceneID is not null) DemoPublished(state);
    }

    void BeginDemoAllowHold() {
        if (!DemoApprovalPending) return;
        // A demo hold records only its start time; no allowHoldRequest is captured.
        allowHoldStart = RefTime.Of(seams.Now()); loopPoke = true;
    }

    void CommitDemoAllow() {
        // The finally clears allowHoldStart whether or not the scene accepted; the returns inside
        // try skip PublishDemoNow, so only an accepted allow publishes.
        try {
            var wait = DemoWaitingGate;
            if (wait is not { Gate: DemoPressGate.GateKind.Approval }
                || FocusedSession?.PendingApproval is null
                || demoPlayer?.CompleteAllow() is not true) return;
            log("demo press: allow (the scene plays its outcome; nothing reaches an agent)");
        } finally { allowHoldStart = null; }
        PublishDemoNow();
    }

    /// <summary>
    /// A demo deny publishes only when the scene accepted it.
    /// </summary>
    void CommitDemoDeny() {
        var wait = DemoWaitingGate;
        if (wait is not { Gate: DemoPressGate.GateKind.Approval }
            || FocusedSession?.PendingApproval is null
            || demoPlayer?.CompleteDeny() is not true) return;
        log("demo press: deny (the scene plays its outcome; nothing reaches an agent)");
        PublishDemoNow();
    }

    void CommitDemoSend() {
        var wait = DemoWaitingGate;
        if (wait is not { Gate: DemoPressGate.GateKind.Question }) return;
        // Deliberately NOT cancelled if PublishDemoNow's build pass drops the scene
        // (build failure) — then a 1.5s sendHoldDuration would commit a second time a
        // few seconds later. Leave the hold in place so the successfully built scene is
        // what applies, keeping this strictly single-apply.
        if (demoPlayer?.CompleteSend() is not true) return;
        sendHoldStart = null; // only on a successful apply
        log("demo press: send (the scene plays its answer; nothing reaches an agent)");
        PublishDemoNow();
    }

    /// allowWhileDisplayAway ⇒ an approval still counts while the display is away
    /// (what a phone takeover may act on); otherwise only while the display is present.
    bool ApprovalPendingFor(bool allowWhileDisplayAway) {
        // In a demo, only the demo gate decides.
        if (demoSceneID is not null) return DemoApprovalPending;
        // Any display-away entry blocks the approval unless the caller allows acting while away.
        if ((displayAway.Count <= 0 || allowWhileDisplayAway)
            && FocusedSession is { HasApprovalRoute: true } s
            && s.PendingApproval is { } request) {
            if (s.Agent == AgentKind.Codex) {
                // An App Server approval counts only with this host's authority for it.
                if (request.AppServerTarget is not null && !AppServerAuthority(request)) return false;
                // Codex approvals also need key actions enabled and keypad approval for the agent,
                // plus either an App Server target or a desktop target on "local" whose thread id
                // equals the session id.
                return KeyActionsEnabled && ApproveFromKeypad.Approves(s.Agent)
                    ? (request.AppServerTarget is not null
                        || (request.DesktopTarget?.HostID == "local"
                            && request.DesktopTarget?.ThreadID == s.Id))
                    : false;
            }
            // For other agents only ApproveFromKeypad.Approves is consulted; KeyActionsEnabled is
            // checked at keypad commit time in CommitAllow.
            return ApproveFromKeypad.Approves(s.Agent);
        }
        return false;
    }
    public bool ApprovalPending => ApprovalPendingFor(false);
    /// An approval the phone may act on: while the display is away, only with the
    /// takeover's away authority.
    bool PhoneApprovalPending => ApprovalPendingFor(ActivePhoneAwayAuthorized);
    /// <summary>
    /// Allow and Deny further require the request's CanAllow or CanDeny flag; the phone variants
    /// use the away-aware check.
    /// </summary>
    public bool AllowPending => ApprovalPending && FocusedSession?.PendingApproval?.CanAllow == true;
    public bool DenyPending => ApprovalPending && FocusedSession?.PendingApproval?.CanDeny == true;
    bool PhoneAllowPending => PhoneApprovalPending && FocusedSession?.PendingApproval?.CanAllow == true;
    bool PhoneDenyPending => PhoneApprovalPending && FocusedSession?.PendingApproval?.CanDeny == true;

    public void BeginAllowHold() => BeginAllowHold(false);

    void BeginAllowHold(bool phone) {
        if (demoSceneID is not null) { BeginDemoAllowHold(); return; }
        // The phone flag chooses which pending check gates the hold.
        if (!(phone ? PhoneAllowPending : AllowPending)
            || FocusedSession is not { HasApprovalRoute: true } s
            || s.PendingApproval is not { } request) return;
        // App Server requests start a hold only after this exact (uid, request) pair has been
        // presented through nativeDenyPresented.
        if (request.AppServerTarget is not null
            && !(nativeDenyPresented is { } presented && presented.Item1 == s.Uid && presented.Item2 == request)) {
            return;
        }
        // This pair is what CommitAllow compares against later.
        allowHoldRequest = (s.Uid, request);
        allowHoldStart = RefTime.Of(seams.Now());
        loopPoke = true;   // so the 1.5s fill resolves without waiting for a session frame
    }
    public void CancelAllowHold() {
        // A demo cancel clears only the start time, since demo holds capture no request.
        if (demoSceneID is not null) { allowHoldStart = null; return; }
        allowHoldRequest = null; allowHoldStart = null;
    }
    public void CommitAllow() => CommitAllow(false);

    void CommitAllow(bool phone) {
        if (demoSceneID is not null) { CommitDemoAllow(); return; }
        // Without a begun hold, commit does nothing.
        if (allowHoldRequest is not { } request) return;
        try {
            var current = FocusedSession;
            // The hold commits only while its exact pending request (identity, same
            // authority) is still branded/unchanged, away or local by channel.
            var matches = current is { } && current.Uid == request.Item1
                && current.PendingApproval?.RequestID == request.Item2.RequestID
                && current.PendingApproval == request.Item2
                && (phone ? PhoneInputAllowed && PhonePresentationMatches && PhoneApprovalPending
                          : link == KeypadLink.InControl && KeyActionsEnabled && AllowPending);
            // Phone commits require phone input allowed, a matching presentation and a
            // phone-pending approval; keypad commits require the InControl link, key actions and
            // AllowPending. A mismatch is logged and dropped, and finally still clears the hold.
            if (!matches) {
                log("KEYPAD_DECISION allow hold dropped (the pad no longer shows its request)");
                return;
            }
            // The presentation check is repeated at commit; a changed presentation drops the hold
            // silently, without a log line.
            if (request.Item2.AppServerTarget is not null
                && !(nativeDenyPresented is { } presented
                     && presented.Item1 == request.Item1 && presented.Item2 == request.Item2)) {
                return;
            }
            Decide(request.Item2, request.Item1, true);
        } finally { CancelAllowHold(); }
    }

    public void BeginDenyPress() {
        // Cleared first so every early return leaves no stale deny press behind.
        denyPressRequest = null;
        if (demoSceneID is not null) return;
        // A native deny requires the exact request to have been presented.
        if (FocusedSession is not { HasApprovalRoute: true } s
            || s.PendingApproval is not { } request) return;
        // Requests with a desktop or App Server target count as native.
        var native = request.DesktopTarget is not null || request.AppServerTarget is not null;
        if (!DenyPending) {
            if (native) log($"KEYPAD_DECISION native deny dropped session={s.Uid} reason=not pending");
            return;
        }
        // Native denies need the exact presented pair; non-native ones need only DenyPending.
        if (native && !(nativeDenyPresented is { } presented
                        && presented.Item1 == s.Uid && presented.Item2 == request)) {
            log($"KEYPAD_DECISION native deny dropped session={s.Uid} reason=no presented frame");
            return;
        }
        // The captured pair identifies the request that this deny press applies to.
        denyPressRequest = (s.Uid, request);
    }
    public void CancelDenyPress() => denyPressRequest = null;
}

using Veltaro.Device;
using Veltaro.PhonePad;
using Veltaro.Render.Keypad;
using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>
/// The state machine that keeps the keypad in step with the software. It reads the live session
/// list, decides what each key should show, and drives the device — and never the reverse.
/// </summary>
public sealed partial class KeypadController : IKeyInputTarget, IKeyInputActions, IDisposable
{
    private readonly object gate = new();
    private readonly HostService host;
    private readonly Seams seams;
    private readonly Action<string> log;

    private readonly HashSet<string> hardwareContacts = [];

    // In-control key handling. Each transport (the device and the phone pad) has its own input state.
    private readonly KeyInputHandler keyInput;
    private readonly KeyInputHandler phoneKeyInput;
    private readonly PhoneInputTarget phoneTarget;
    private readonly WindowFocus windowFocus;
    private readonly KeyPressMap pressMap = new();
    private readonly SubagentPressMap subagentPressMap = new();
    private TopicNavigationState topicNavigation = new();
    private readonly DecisionLane decisions;
    private readonly ProviderAppIcons providerIcons;
    private readonly IUrlOpener emptyKeyUrlOpener;
    private TopicCatalog topicCatalog = new();
    private TopicPresentation? topicPresentation;
    private KeyPressMap topicPressMap = new();
    private string? pressTopicID;              // the topic topicPressMap was built for
    private ulong lastPresentationRevision;
    private bool topicsStarted, topicStartPending;

    private volatile KeypadSettings settings = new();
    private volatile LoopTuning tuning = new() { TextSpeed = new KeypadSettings().TextSpeed };
    private IReadOnlySet<AgentKind> answerAgents = new HashSet<AgentKind>(AgentKind.BuiltIns);
    private readonly ILogiControlBusWake controlBusWake;
    private readonly ILogiOptionsCoexistence optionsCoexistence;
    private readonly RepeatedLogThrottle frameErrorThrottle;
    private readonly RepeatedLogThrottle logiCoexistErrorThrottle;
    private DateTimeOffset? lastEmptyKeyOpenAt;

    private IReadOnlyList<SessionSnapshot> sessions = [];
    private int page;
    private PadMode mode = new PadMode.Grid();
    private ulong navigationRevision;
    private PadPlan? lastPlan;
    private IReadOnlyList<SessionSnapshot>? lastPlanSessions;
    private HubSummary? displayedHub;

    // Demo plane. Non-null = demo mode: the player drives the rendered sessions, and the live
    // snapshot (real provider sessions) is held aside in realDemoSessions while this is on.
    private DemoScenePlayer? demoPlayer;
    private string? demoSceneID;
    private bool demoLoop = true;
    private DemoScenePlayer.State demoState;
    private string? demoTheme;
    private IReadOnlySet<AgentKind>? demoAnswerAgents;
    private IReadOnlyList<SessionSnapshot> realDemoSessions = [];
    private string? lastDemoCommand;
    private string? lastDemoFocusCommand;
    private string? demoFocusCommand;
    private PadMode? demoNavigation;
    private ApprovalKeyState? sceneApproval;
    private QuestionViewState? sceneQuestionView;
    private string? demoError;
    private Func<double, DemoLoopClock?>? demoClock;
    private HashSet<string> demoWaiting = [];

    // Hardware trigger state, held at the controller rather than in a session.
    private double? allowHoldStart;
    private (ApprovalFeedback Value, double Since)? approvalFeedback;

    private (string Uid, PendingApprovalInfo Approval)? allowHoldRequest;
    private (string Uid, PendingApprovalInfo Approval)? denyPressRequest;
    private (string Uid, PendingApprovalInfo Approval)? nativeDenyPresented;
    private (string Uid, PendingApprovalInfo Approval)? nativeDenyCandidate;

    // Structured questions: pickers and choice-send holds are controller input state, keyed by Uid.
    private readonly Dictionary<string, QuestionPicker> questionPickers = [];
    private readonly Dictionary<string, Guid> questionSends = [];
    private QuestionViewState? questionView;
    private QuestionViewState? sendHoldState;
    private DateTimeOffset? sendHoldArmedAt;
    private double? sendHoldStart;

    private (QuestionViewState Presented, DateTimeOffset At)? questionPresented;

    private bool wantsTakeover;
    private KeypadLink link;
    private DateTimeOffset? lastAutoTakeoverFailure;
    private DateTimeOffset? transportFailedUntil;
    private int transportRetries;
    private bool hadConnection;
    private bool releasedForSleep;
    private volatile bool releaseForSleepPending;
    private readonly HashSet<DisplayAway> displayAway = [];
    private KeysWhileAway keysWhileAway;
    private readonly PresenceMonitor presence = new(null, 30);
    private PadInputTicket? activePhoneTicket;
    private bool activePhoneAllowWhileDisplayAway;
    private bool phoneHostAvailable = true;
    private double? appliedBrightness;
    private bool accountAllowsUse = true;
    private bool licenseAllowsUse = true;
    private bool licenseReady = true;
    private bool wishManual;
    private bool restoreAfterLicenceLoss;
    private volatile bool releasePending;
    private bool explicitReleasePending;
    private bool logiProfileLocked;
    private bool staleLockChecked;
    private volatile bool renderStopped;
    private TaskCompletionSource resume = NewResume(true);
    private volatile bool driverParked;
    private volatile bool desktopPopoverVisible;
    private PaneDemand paneDemand = PaneDemand.None;
    private int previewClients;
    private DateTimeOffset? identifyUntil;
    private readonly KeypadRenderer renderer;
    private readonly KeypadFrameLoop loop;
    private volatile bool loopPoke;
    private volatile bool displayReverted;
    private DeviceSession? device;
    private DateTimeOffset nextConnectCheck = DateTimeOffset.MinValue;
    private DateTimeOffset nextPresenceCheck = DateTimeOffset.MinValue;
    private bool suspendedFrameDrawn;
    private IReadOnlySet<AgentKind> appliedAnswerAgents = new HashSet<AgentKind>();
    private byte[]? blankJpeg;
    private QuestionViewState? tickPresentation;
    private (string Uid, PendingApprovalInfo Approval)? tickNativeDeny;
    private PadLayout? tickLayout;
    private (QuestionViewState State, string[] Identity)? presentationProof;
    private ((string Uid, PendingApprovalInfo Approval) Deny, string[] Identity)? nativeDenyProof;
    private string[] committedIdentity = new string[9];
    private volatile bool presentationPending;
    private readonly FrameMailbox writer;
    private readonly Queue<long> committed = new();
    private const int PreviewRingCapacity = 128;
    private readonly long[] previewed = new long[PreviewRingCapacity];
    private long previewCount;
    private const int AckSampleCapacity = 64;
    private readonly double[] ackLatencies = new double[AckSampleCapacity];
    private long ackLatencyCount;
    private double? lastAckLatency;

    private static TaskCompletionSource NewResume(bool completed)
    {
        // Continuations run asynchronously so a parked frame driver awaiting this source never
        // resumes inline on the thread that holds the gate.
        var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (completed) source.SetResult();
        return source;
    }

    public void SetRenderStopped(bool stopped)
    {
        lock (gate)
        {
            // A repeat call with the same value returns early, so the log line below is written
            // only on a real change and the resume source is not replaced twice.
            if (renderStopped == stopped) return;
            renderStopped = stopped;
            // Stopping swaps in a fresh, uncompleted source; the driver awaits it and stays parked
            // until a later call with false completes it.
            if (stopped) resume = NewResume(false);
            else resume.TrySetResult();
        }
        // Logging happens after the lock is released, keeping the log callback out of the gate.
        log(stopped ? "RENDER_STOP on: the frame driver parks after the hand-back" : "RENDER_STOP off: the frame driver resumes");
    }

    public bool RenderStopped => renderStopped;
    public bool DriverParked => driverParked;

    /// <summary>
    /// Parking is allowed only once every pending release, including the sleep release, has
    /// finished and the device is no longer connected.
    /// </summary>
    private bool ParkReady => renderStopped && !releasePending && !releaseForSleepPending && device?.Connected != true;

    public event Action? OverlayToggleRequested;
    public event Action? Changed;
    public event Action? TakeoverRefused;

    public KeypadController(HostService host, Action<string> log, Seams? seams = null, WindowFocus? windowFocus = null)
    {
        this.host = host;
        this.log = log;
        this.seams = seams ?? new Seams();
        decisions = new DecisionLane(log);
        providerIcons = new ProviderAppIcons(this.seams.ProviderIconLoad, this.seams.ProviderPackages);
        emptyKeyUrlOpener = this.seams.EmptyKeyUrlOpener ?? new ShellUrlOpener();
        controlBusWake = this.seams.ControlBusWake ?? new LogiControlBusWake();
        optionsCoexistence = this.seams.OptionsCoexistence ?? new LogiOptionsProfileCoexistence();
        frameErrorThrottle = new("FRAME_ERROR", log, clock: this.seams.Now);
        logiCoexistErrorThrottle = new("LOGI_COEXIST", log, clock: this.seams.Now);
        // When a test seam supplies Open, no real window focus helper is built and this field
        // stays null, so code paths that use it must not run under that seam.
        this.windowFocus = windowFocus ?? (this.seams.Open is not null ? null! :
            new WindowFocus(new Win32ProcessTree(), new Win32WindowOps(),
                new ShellUrlOpener(), log));
        keyInput = new KeyInputHandler(this, this.seams.Now, After);
        phoneTarget = new PhoneInputTarget(this);
        phoneKeyInput = new KeyInputHandler(phoneTarget, this.seams.Now, After)
        {
            InputValidity = () => PhoneInputAllowed && (activePhoneTicket?.IsValid ?? false) && PhonePresentationMatches,
        };

        renderer = new KeypadRenderer();
        loop = new KeypadFrameLoop(
            renderer,
            sessions: () => LiveSessions(),
            plan: PlanFrame,
            submit: Submit,
            now: this.seams.Now());
        writer = new FrameMailbox(
            WriteKey,
            KeyCommitted,
            alive: () => device?.Connected ?? false,
            fps: () => settings.TargetFps);
        // Keys the mailbox declined must be rendered again even though their bytes did not change.
        loop.UnsentKeys = () => presentationPending ? null : writer.Unsent();
    }

    private IDisposable After(TimeSpan delay, Action callback)
    {
        // A test seam scheduler replaces the real timer entirely, so tests drive delayed input
        // callbacks without waiting on wall-clock time.
        if (seams.Schedule is { } schedule) return schedule(delay, () => callback());
        var cancel = new CancellationTokenSource();
        // The continuation runs on the default scheduler and checks cancellation itself, so a
        // disposed timer whose delay already elapsed can still fire; only a cancel before the
        // delay ends suppresses the callback.
        Task.Delay(delay, cancel.Token).ContinueWith(t => { if (!t.IsCanceled) callback(); }, TaskScheduler.Default);
        return new Cancel(cancel);
    }

    private void RunDecision(Action work)
    {
        if (seams.RunDecision is { } run)
        {
            run(work);
            return;
        }
        decisions.Run(work);
    }

    public KeypadLink Link { get { lock (gate) return link; } }

    public bool PopoverVisible
    {
        get { lock (gate) return desktopPopoverVisible || paneDemand.IsLive; }
        set => SetPopoverDemand(value, PaneDemandSnapshot);
    }

    public PaneDemand PaneDemandSnapshot { get { lock (gate) return paneDemand; } }

    /// <summary>The single axis's combined writer — command surfaces and the accessor both read
    /// through this.</summary>
    public void SetPopoverDemand(bool desktopVisible, PaneDemand demand)
    {
        var changed = false;
        lock (gate)
        {
            if (desktopPopoverVisible != desktopVisible || paneDemand != demand)
            {
                desktopPopoverVisible = desktopVisible;
                paneDemand = demand;
                // Only a change toward visible or toward live demand pokes the loop; hiding the
                // popover alone does not request an extra frame.
                if (desktopVisible || demand.Kind != PaneDemandKind.None) changed = true;
            }
        }
        if (changed) loopPoke = true;
    }

    /// <summary>Starts one preview client. Nested clients are counted.</summary>
    public void SetPreviewVisible(bool visible)
    {
        if (visible) Interlocked.Increment(ref previewClients);
        else if (Interlocked.Decrement(ref previewClients) < 0) Interlocked.Exchange(ref previewClients, 0);
    }

    public PadLayout LastLayout => loop.LastLayout;

    /// <summary>The keypad's 3x3 images of its current frame, for the popover preview.</summary>
    public event Action<IReadOnlyList<KeyImage>> PreviewFrame
    {
        add => loop.PreviewFrame += value;
        remove => loop.PreviewFrame -= value;
    }

    public bool WantsTakeover { get { lock (gate) return wantsTakeover; } }
    public bool KeypadPresent { get { lock (gate) return link is not KeypadLink.NotConnected; } }
    public bool DeviceEnumerated { get { lock (gate) return device?.Present == true; } }
    public bool KeypadDriven { get { lock (gate) return link == KeypadLink.InControl && wantsTakeover; } }
    public int CurrentPage { get { lock (gate) return lastPlan?.Page ?? page; } }
    public int PageCount { get { lock (gate) return lastPlan?.PageCount ?? 1; } }
    public PadMode Mode { get { lock (gate) return mode; } }
    public PadPlan? Plan { get { lock (gate) return lastPlan; } }
    public KeypadSettings Settings => settings;
    /// <summary>The keys the app can hear: the device's feed into the key input handler.</summary>
    public KeyInputHandler KeyInput => keyInput;

    /// <summary>The phone pad's twin of <see cref="KeyInput"/>: a handler of the same kind, aimed at
    /// the phone input target instead of the device.</summary>
    public KeyInputHandler PhoneKeyInput => phoneKeyInput;

    /// <summary>
    /// One UI tick: the settings as now, the session list as now.
    /// </summary>
    public void Update(KeypadSettings next, IReadOnlyList<SessionSnapshot> list)
    {
        lock (gate)
        {
            // True only on the transition from enabled to disabled, so phone input is reset once
            // and not on every tick while actions stay off.
            var interactionDisabled = settings.KeyActionsEnabled && !next.KeyActionsEnabled;
            var lockedChanged = settings.LockedMode != next.LockedMode;
            settings = next;
            // The first tick builds topic navigation from the incoming preferences and defers its
            // start to the next topic refresh; later ticks only reconfigure when the preferences
            // differ.
            if (!topicsStarted)
            {
                topicsStarted = true;
                topicNavigation = new TopicNavigationState(next.TopicPreferences);
                topicStartPending = true;
            }
            else if (!next.TopicPreferences.Equals(topicNavigation.Preferences))
                SetTopicPreferences(next.TopicPreferences);
            // Approve-capable agents: built-in and external ones that can answer from the keypad;
            // empty while key actions are off.
            answerAgents = next.KeyActionsEnabled
                ? AgentKind.BuiltIns
                    .Concat(host.ExternalAdapters.Select(a => a.Id))
                    .Where(ApproveFromKeypad.Approves)
                    .ToHashSet()
                : new HashSet<AgentKind>();
            tuning = MakeTuning();
            // Phone input is dropped as soon as key actions turn off so no in-flight phone press
            // can still act.
            if (interactionDisabled) { phoneKeyInput.Reset(); host.PhonePad.CancelInput(); }
            if (lockedChanged) ApplyDisplayPolicy("locked mode");
            // Brightness tracks the setting.
            if (link == KeypadLink.InControl) ApplyBrightness();

            // The demo plane takes the rendered list over while a scene is loaded; the live
            // provider sessions keep updating into realDemoSessions.
            SessionsChanged(list);
        }
    }

    /// <summary>Body of <see cref="Update"/> for the session list — split out so the demo plane can
    /// hold the true provider snapshot aside.</summary>
    private void SessionsChanged(IReadOnlyList<SessionSnapshot> list)
    {
        // While a demo scene is loaded the live list is stored aside and nothing else in this
        // method runs, so press maps and holds follow only the demo projection.
        if (demoSceneID is not null) { realDemoSessions = list; return; }
        sessions = list;
        var now = seams.Now();
        // An allow hold is cancelled once the focused session or its pending approval request
        // changes, so a hold can never approve a different request than the one it started on.
        if (allowHoldRequest is { } allowRequest && (FocusedSession?.Uid != allowRequest.Uid ||
            FocusedSession?.PendingApproval?.RequestID != allowRequest.Approval.RequestID)) ResetPadInputs();
        // The same rule for a choice-send hold: it is dropped when the focused session or its
        // pending question no longer matches the held one.
        if (sendHoldState is { } held && (FocusedSession?.Uid != held.Uid ||
            FocusedSession?.PendingQuestion is not { } current || !held.BelongsTo(current))) ResetPadInputs();
        pressMap.Update(list, now);
        subagentPressMap.Update(list, now);

        // Subagent focus remains only while the planner still yields it; otherwise leave it at once.
        if (mode is PadMode.SubagentFocus)
        {
            // The plan is recomputed just to see whether the planner still yields subagent focus;
            // if it returns a different mode the pad switches to that mode at once.
            var plan = PadLayoutPlanner.Plan(list, page, mode, "HID");
            if (!plan.Mode.Equals(mode)) ChangePadMode(plan.Mode);
        }

        SyncQuestionView();

        UpdateTopics();
    }

    /// <summary>Refresh topics at an already-existing interaction boundary.</summary>
    private void UpdateTopics(bool start = false)
    {
        topicCatalog = host.TopicCatalog();
        // A start requested on the first settings tick is run once here, before reconciling
        // against the fresh catalog.
        if (start || topicStartPending) { topicStartPending = false; topicNavigation.Start(topicCatalog); }
        var beforeRevision = topicNavigation.Revision;
        topicNavigation.Reconcile(topicCatalog);
        // Inputs are reset only when reconciling actually changed the navigation revision; a
        // refresh that moved nothing keeps in-progress holds.
        PublishTopicNavigation(beforeRevision != topicNavigation.Revision);
    }

    /// <summary>Install one topic navigation value into the pad/layout/input identities. Reset is
    /// a control-flow decision: a picker keyed by slots cannot commit against another topic.</summary>
    private void PublishTopicNavigation(bool reset = true)
    {
        // Every key identity changes here, so the input state both transports cache cannot survive
        // the boundary.
        if (reset) ResetPadInputs();
        host.ConfigureTopics(topicNavigation.Preferences, topicNavigation.RetainedIDs);
        var usePresentation = topicNavigation.Preferences.GroupBy != TopicGrouping.None;
        var presentation = usePresentation ? topicNavigation.Presentation(topicCatalog, sessions) : null;
        topicPresentation = presentation;
        if (presentation is not null)
        {
            // The topic press map is rebuilt from empty whenever the active topic differs, so
            // press history from one topic never carries into another.
            if (pressTopicID != presentation.Active.Definition.Id) { topicPressMap = new(); pressTopicID = presentation.Active.Definition.Id; }
            topicPressMap.Update(sessions, seams.Now(), presentation.Active.Placement);
        }
        loopPoke = true;
    }

    private void SetTopicPreferences(TopicPreferences value)
    {
        var groupingChanged = topicNavigation.Preferences.GroupBy != value.GroupBy;
        topicNavigation.Configure(value, topicCatalog);
        // Changing the grouping kind returns the pad to the grid and takes the page from the new
        // navigation, since old slot positions no longer apply.
        if (groupingChanged) { ChangePadMode(new PadMode.Grid()); page = topicNavigation.Page; }
        PublishTopicNavigation();
    }

    public void ToggleTopicPicker()
    {
        // The topic picker cannot be toggled while a session, the subagents view or a subagent is
        // focused.
        if (IsFocused || IsSubagentsView || IsSubagentFocused) return;
        if (topicNavigation.PickerOpen) topicNavigation.ClosePicker();
        else { topicNavigation.OpenPicker(topicCatalog); host.RebuildTopicCatalog(topicNavigation.RetainedIDs); }
        PublishTopicNavigation();
    }

    public bool TopicPickerOpen => topicNavigation.PickerOpen;
    public string? TopicPressTarget(int key) => topicNavigation.PickerDefinitionAt(key)?.Id;

    /// <summary>Topic rows: id, name, rgb, count.</summary>
    public IReadOnlyList<(string ID, string Name, byte R, byte G, byte B, int Count)> TopicRows()
    {
        lock (gate) return topicCatalog.Topics.Select(t => (t.Definition.Id, t.Definition.Name,
            t.Definition.Color.R, t.Definition.Color.G, t.Definition.Color.B, t.Total)).ToList();
    }

    public TopicPreferences TopicPreferencesState { get { lock (gate) return topicNavigation.Preferences; } }

    public IReadOnlySet<string> TopicRetainedIDs { get { lock (gate) return topicNavigation.RetainedIDs; } }

    // MARK: demo plane

    public bool DemoActive { get { lock (gate) return demoSceneID is not null; } }
    public string? DemoSceneID { get { lock (gate) return demoSceneID; } }
    public bool DemoLoop { get { lock (gate) return demoLoop; } }
    public DemoScenePlayer.State DemoState { get { lock (gate) return demoState; } }
    public string? DemoError { get { lock (gate) return demoError; } }
    public QuestionViewState? SceneQuestionView { get { lock (gate) return sceneQuestionView; } }
    public ApprovalKeyState? SceneApproval { get { lock (gate) return sceneApproval; } }

    /// <summary>The demo loop clock, set while a demo scene plays.</summary>
    public Func<double, DemoLoopClock?>? DemoClock { get { lock (gate) return demoClock; } }

    /// <summary>The rendered session list — the demo projection while a demo scene is loaded (otherwise the true).</summary>
    public IReadOnlyList<SessionSnapshot> PadSessions { get { lock (gate) return sessions; } }

    /// <summary>Names of the bundled demo scenes.</summary>
    public static IReadOnlyList<string> DemoSceneIDs => Scene.All.Select(s => s.Name).ToArray();

    public static string DefaultDemoSceneID => Scene.HeroMotion.Name;

    /// <summary>Enter (<paramref name="on"/> true, optional explicit scene/loop; default scene =&gt; remembered scene =&gt;
    /// "HeroMotion") or leave demo mode. Entering with <paramref name="demoAllowed"/> false is refused.</summary>
    public void SetDemoMode(bool on, string? sceneID = null, bool? loop = null, bool demoAllowed = true)
    {
        var changed = false;
        // The host is notified after the lock is released, and only when demo state actually
        // changed.
        lock (gate) changed = SetDemoModeCore(on, sceneID, loop, demoAllowed);
        if (changed) host.NoteDemoChanged();
    }

    private bool SetDemoModeCore(bool on, string? sceneID, bool? loop, bool demoAllowed)
    {
        if (on)
        {
            // No entry without the Developer-mode axis, and fail closed on an unknown name
            // rather than silently substituting the default.
            if (!demoAllowed)
            {
                demoError = "Demo sessions need Developer mode or demo access on a verified account.";
                log($"demo mode refused: {demoError}");
                return false;
            }
            // Scene choice order: the explicit id, then the scene already loaded, then the default
            // scene.
            var id = sceneID ?? demoSceneID ?? DefaultDemoSceneID;
            // An unknown name is refused with an error rather than falling back to the default,
            // and the current state is left as it was.
            if (Scene.Named(id) is not { } scene)
            {
                demoError = $"No demo scene named “{id}”.";
                log($"demo mode refused: {demoError}");
                return false;
            }
            StartDemo(scene, loop ?? demoLoop);
        }
        else if (demoSceneID is not null) { StopDemo(); }
        else return false;
        return true;
    }

    /// <summary>Switch the loaded demo scene in place: a full restart.</summary>
    public void SetDemoScene(string id)
    {
        var changed = false;
        // Switching scenes only applies while a demo is loaded; it never enters demo mode by
        // itself.
        lock (gate) { if (demoSceneID is not null) changed = SetDemoModeCore(true, id, null, demoAllowed: true); }
        if (changed) host.NoteDemoChanged();
    }

    /// <summary>Toggle demo looping. A change restarts a loaded scene from t=0.</summary>
    public void SetDemoLoop(bool loop)
    {
        var changed = false;
        lock (gate)
        {
            // The loop flag is remembered even with no scene loaded, so the next entry without an
            // explicit loop uses it.
            demoLoop = loop;
            if (demoSceneID is { } id) changed = SetDemoModeCore(true, id, loop, demoAllowed: true);
        }
        if (changed) host.NoteDemoChanged();
    }

    /// <summary>Leaves demo mode once it is no longer allowed.</summary>
    public void ReconcileDemoMode(bool demoAllowed)
    {
        var changed = false;
        lock (gate)
        {
            if (demoSceneID is not null && !demoAllowed) { StopDemo(); changed = true; }
        }
        if (changed) host.NoteDemoChanged();
    }

    private void StartDemo(Scene scene, bool loop)
    {
        var wasActive = demoSceneID is not null;
        demoPlayer?.Stop();
        // The live list is captured only on the first entry; restarting or switching scenes keeps
        // the list captured before demo mode began.
        if (!wasActive) realDemoSessions = sessions;
        demoNavigation = null;
        // No hold may straddle the projection switch.
        ResetPadInputs();
        // Hold timers, approval feedback and pickers are cleared together so no press started
        // under the previous projection completes under the new one.
        allowHoldRequest = null; allowHoldStart = null; approvalFeedback = null;
        sendHoldState = null; sendHoldArmedAt = null; sendHoldStart = null;
        sceneApproval = null; sceneQuestionView = null;
        questionPickers.Clear();
        var player = new DemoScenePlayer(scene, loop, seams.Now);
        // A state callback from a player that has since been replaced is ignored, so a stopped
        // scene cannot publish into the new one.
        player.OnState = state => { lock (gate) { if (demoPlayer == player) DemoPublished(state); } };
        demoPlayer = player;
        demoSceneID = scene.Name;
        demoLoop = loop;
        demoClock = clock => player.LoopClockAt(Dates.FromReference(clock));
        this.loop.DemoClock = demoClock;
        player.Start();
        log($"demo mode: scene {scene.Name}, loop {(loop ? "on" : "off")}");
    }
}

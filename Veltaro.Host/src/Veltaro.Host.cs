/*
 * Gathers agent session events from several feeds into one session store and drives a hardware
 * keypad, a desktop popover, a local pane endpoint and a phone pad from it. The feeds are the hook
 * pipe, polled sources, native app sources, remote hosts and the adapter API. Every feed updates
 * `sessions` under `sync`, bumps `revision` and raises `Changed`. The keypad controller plans
 * layouts and calls back into `PopoverPlanned` and `PublishPhoneFrame`, which turn each plan into
 * frames for whichever surfaces currently want them. Pane input comes back through
 * `HandlePaneInput` and is checked against the frame the pane last saw. `Run` sets everything up
 * in order, then runs the hook server, the core runtime and the `Display` host loop until one of
 * them stops, and tears everything down. `SetRenderStopped` can park the host loop and the sources
 * while hook requests keep being answered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;
using Microsoft.Win32;
using Veltaro;
using Veltaro.Device;
using Veltaro.Render;
using Veltaro.Render.Keypad;
using Veltaro.Sessions;
using SkiaSharp;
using Veltaro.PhonePad;
using Veltaro.PhonePad.Relay;
using Veltaro.PhonePad.Windows;

namespace Veltaro.Host;

/// <summary>Wires the keypad state machine, the hook pipe, the phone pad and the agent
/// sources into one host process. Both the hardware loop and the pane endpoint touch the
/// keypad, so both go through one <see cref="KeypadController"/>.</summary>
public sealed partial class HostService : IHostRuntime, IDisposable
{
    /// <summary>Side length of a key image, in pixels.</summary>
    public const int KeyPixels = 118;

    /// <summary>
    /// Session store shared by every feed; each read or write in this class happens inside `lock
    /// (sync)`.
    /// </summary>
    private readonly Sessions sessions = new();
    private readonly AgentSources sources = new();
    /// <summary>
    /// Time of the latest event per agent key, written by `Note`. Remote events use the form
    /// "agent@host", so local and remote activity of one agent are tracked apart.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> lastEvent = new();
    /// <summary>
    /// Guards the session store, `lastEvent`, device state, keypad problem and detail, `revision`,
    /// the popover scroll fields and `detectionSignature`.
    /// </summary>
    private readonly object sync = new();
    private readonly EnterprisePolicy policy;
    private readonly RemoteHostsController remoteHosts;
    /// <summary>
    /// Reads a named managed display value. It feeds `ManagedDisplay.Read`, `KeypadSettings.Read`,
    /// the Codex approval endpoint and the "showBackgroundSessions" switch.
    /// </summary>
    private readonly Func<string, object?> displayValue;
    // Managed-display inputs are read by the policy subscription thread and by the host loop,
    // so we snapshot them behind one volatile reference instead of taking the session lock.
    private volatile ManagedDisplayOptions managed = new();
    private readonly Func<Uri, bool> openUrl;
    private readonly PhonePadRuntime phonePad;
    /// <summary>
    /// Answers held approval requests from the hook pipe; its approval policy refuses while
    /// rendering is stopped.
    /// </summary>
    private readonly DecisionServer decisions;
    private readonly AdapterApiHost adapterApi;
    /// <summary>
    /// The native source fields are non-null only between `StartNativeSources` and
    /// `StopNativeSources`. `zcode` is started last, so a non-null `zcode` marks a completed start.
    /// </summary>
    private ZCodeSource? zcode;
    private AntigravitySource? antigravity;
    private KimiCodeSource? kimiCode;
    private CodexAppSource? codex;
    private CodexApprovalSource? codexApprovals;
    private CodexDesktopBusSource? codexDesktop;
    /// <summary>
    /// Last enabled flag and discovery path from `ConfigureAdapterApi`, replayed by
    /// `StartAdapterApi` when the listener starts later.
    /// </summary>
    private (bool Enabled, string Path)? adapterApiWanted;
    /// <summary>
    /// Joined detection states of all agents as of the last host loop pass; a new value bumps
    /// `revision` and raises `Changed`.
    /// </summary>
    private string detectionSignature = "";
    /// <summary>
    /// Incremented under `sync` on each change to shared host state.
    /// </summary>
    private long revision;
    /// <summary>
    /// User-facing keypad notice, cleared when the device connects or through `ClearKeypadProblem`.
    /// </summary>
    private string? keypadProblem;
    /// <summary>
    /// Raw text after "HID_ERROR " from the most recent device error line.
    /// </summary>
    private string? keypadDetail;
    /// <summary>
    /// One of "Disconnected", "Connected", "Released" or "Keypad in use by another Veltaro", set
    /// from device lines in `Emit` and from the keypad link in the `Changed` handler.
    /// </summary>
    private string deviceState = "Disconnected";
    private readonly KeypadController keypad;
    private readonly PhoneFrames phoneFrames = new PhoneFrames();
    private readonly PaneEndpointHost paneEndpoint = new();
    /// <summary>
    /// Guards the pane availability mirror fields below and serializes every `UpdateAvailability`
    /// push to the endpoint.
    /// </summary>
    private readonly object paneSyncGate = new();
    private readonly RepeatedLogThrottle phonePreviewErrorThrottle;
    /// <summary>
    /// Only `Ready` lets pane input through and lets pane demand count; any other state is reported
    /// to the pane as the reason for refusal.
    /// </summary>
    private volatile PadHostStateKind paneAvailability = PadHostStateKind.Starting;
    /// <summary>
    /// Last keypad and phone facts pushed to the pane, written only under `paneSyncGate`.
    /// </summary>
    private bool paneKeypadPresent;
    private bool paneKeypadDriven;
    private bool paneDeviceConnected;
    private bool panePhoneEnabled;
    private int panePhoneCount;
    private volatile int paneSubscriberCount;
    private volatile PaneFormFactor paneFormFactor;
    /// <summary>
    /// Guards `paneDemand` and the delivery bookkeeping fields below, so the planning callback and
    /// the frame delivery callback see them consistently.
    /// </summary>
    private readonly object paneDemandGate = new();
    private PaneDemand paneDemand = PaneDemand.None;
    /// <summary>
    /// State key of the last plan a pane frame was requested for. Under on-state-change demand, a
    /// plan with an equal key produces no new frame.
    /// </summary>
    private string? lastDeliveredPaneStateKey;
    /// <summary>
    /// Set when a subscriber asks for an immediate frame; consumed by the next plan.
    /// </summary>
    private bool paneImmediateRequested;
    /// <summary>
    /// Asks the next pane frame to be published with force set.
    /// </summary>
    private bool paneForceNextFrame;
    /// <summary>
    /// True from the moment a pane frame is requested until a frame for that same state key is
    /// delivered. While true, the next plan requests again even if the key is unchanged.
    /// </summary>
    private bool paneDeliveryPending;
    /// <summary>
    /// State key the pending request was made for; delivery clears the pending flags only when its
    /// key matches.
    /// </summary>
    private string? panePendingStateKey;
    /// <summary>
    /// Force flag carried with the pending request, so a retry after a dropped delivery keeps
    /// forcing.
    /// </summary>
    private bool paneForceDeliveryPending;
    private readonly string stateDirectory;
    /// <summary>
    /// False until `Run` has started everything. Check Setup reports the hook server as healthy
    /// while this is false.
    /// </summary>
    private volatile bool hostStarted;
    private volatile bool hookServerRunning;
    private volatile bool paneEndpointActive;
    private string? hookServerError;
    /// <summary>
    /// Makes `BackgroundSessionDetected` fire at most once for the life of this instance.
    /// </summary>
    private bool backgroundSessionSeen;
    // RENDER_STOP: drops the host's off-loop side effects but keeps answering hook requests.
    private volatile bool renderStopped;
    /// <summary>
    /// Guards the `renderStopped` transitions, `displayResume` and the `sourceOps` chain.
    /// </summary>
    private readonly object renderGate = new();
    /// <summary>
    /// Completed while rendering runs. `SetRenderStopped(true)` swaps in an uncompleted one for the
    /// host loop to park on. It is completed again after sources are reconciled on resume.
    /// </summary>
    private TaskCompletionSource displayResume = CompletedResume();
    // Source start/stop runs as one serialized chain so toggles wait for in-flight work.
    private Task sourceOps = Task.CompletedTask;
    /// <summary>
    /// True from `Run`'s source start until its teardown; reconcile steps do nothing while it is
    /// false.
    /// </summary>
    private volatile bool sourcesWanted;
    /// <summary>
    /// Pager palettes per agent, built with `OrbPalette.Make` and kept while the agent's palette
    /// spec stays equal by `SamePaletteSpec`.
    /// </summary>
    private readonly Dictionary<AgentKind, (AdapterPaletteSpec Spec, OrbPalette Palette)> pagerPalettes = new();
    /// <summary>
    /// Non-null while the desktop popover is visible; holds the tile sizes it asked for.
    /// </summary>
    private volatile IReadOnlyList<(int, int)>? popoverSizes;
    /// <summary>
    /// Ribbon composition flag passed with popover requests; null leaves the choice to the
    /// renderer.
    /// </summary>
    private bool? popoverRibbon;
    /// <summary>
    /// When true, the desktop popover shows the raw popover frame rather than the detail or focus
    /// rendering.
    /// </summary>
    private volatile bool popoverMirror;
    /// <summary>
    /// Desktop popover scroll offset, kept within 0 to `popoverScrollMax` under `sync`.
    /// </summary>
    private double popoverScroll;
    /// <summary>
    /// Largest scroll the last delivered desktop frame allowed, read from
    /// `phoneFrames.LastRequestScrollMax`.
    /// </summary>
    private double popoverScrollMax;
    /// <summary>
    /// Identity of the focused screen last seen; a change resets the scroll to the top.
    /// </summary>
    private string popoverScrollIdentity = "";
    private bool previewWired;
    /// <summary>
    /// While zero, preview ticks and incoming preview keys are ignored.
    /// </summary>
    private int previewShown;
    /// <summary>
    /// Nine slots of opaque ARGB pixels, `KeyPixels` squared each; a null slot has not been
    /// published yet.
    /// </summary>
    private readonly int[]?[] previewKeys = new int[9][];
    private readonly object previewGate = new();
    /// <summary>
    /// One-second timer driving `PhonePreviewTick` while the phone preview is on.
    /// </summary>
    private Timer? phonePreviewTimer;
    private PhonePadPreviewRenderer? phonePreview;
    /// <summary>
    /// 0 or 1, claimed with `Interlocked.CompareExchange`, so ticks never overlap and the renderer
    /// is not disposed during a tick.
    /// </summary>
    private int phonePreviewBusy;
    /// <summary>
    /// Count of phone preview frames delivered, read atomically through `PhonePreviewFrames`.
    /// </summary>
    private long phonePreviewFrames;
    /// <summary>
    /// Last seen phone "state wanted" flag, used to log changes and reset `phoneStatePublished`.
    /// </summary>
    private bool phoneStateWanted;
    /// <summary>
    /// 0 until the first state publish after a change of `phoneStateWanted`, then 1. Only that
    /// first publish is logged.
    /// </summary>
    private int phoneStatePublished;
    /// <summary>
    /// Last value written to the renderer's `OrbFramesWanted`, so the renderer is only touched on a
    /// change.
    /// </summary>
    private bool orbSharing;

    /// <summary>
    /// Builds an already-completed resume signal, so the host loop never parks before the first
    /// stop. Asynchronous continuations keep awaiters from running inline on the thread that
    /// completes it.
    /// </summary>
    private static TaskCompletionSource CompletedResume()
    {
        var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult();
        return source;
    }

    /// <summary>
    /// Every dependency is optional and falls back to a live default. The constructor wires event
    /// handlers between the pane endpoint, keypad controller, decision server, session tracker,
    /// policy and remote hosts. It does not start any I/O; `Run` does that.
    /// </summary>
    public HostService(
        EnterprisePolicy? policy = null,
        RemoteHostsController? remoteHosts = null,
        Func<string, object?>? displayValue = null,
        Func<Uri, bool>? openUrl = null,
        KeypadController.Seams? keypadSeams = null,
        string? stateDirectory = null,
        PhonePadRuntime? phonePad = null)
    {
        this.openUrl = openUrl ?? OpenWithShell;
        // The start action reads the Codex approval endpoint when it runs, not when the
        // constructor runs. By then `this.displayValue` has been assigned a few lines below.
        StartSources = () => StartNativeSources(codexApprovalOptions: CodexApprovalSource.Options.Live(this.displayValue("codexApprovalEndpoint") as string));
        this.stateDirectory = stateDirectory ?? HookProtocol.StateDirectory;
        this.policy = policy ?? new EnterprisePolicy();
        this.remoteHosts = remoteHosts ?? new RemoteHostsController();
        this.displayValue = displayValue ?? EnterprisePolicy.DisplayValue;
        // The default phone pad routes contact, ticketed input and away input into
        // `DeliverPhoneContact` and logs through `Emit`.
        this.phonePad = phonePad ?? new PhonePadRuntime(
            onContact: (control, down) => DeliverPhoneContact(control, down),
            log: Emit,
            onInput: (control, down, ticket) => DeliverPhoneContact(control, down, ticket),
            onInputAway: DeliverPhoneContact);
        // Fires when pane subscribers change. Count and form factor are plain volatile writes;
        // demand and bookkeeping change together under `paneDemandGate`.
        paneEndpoint.DemandModeChanged += (count, demand, factor, immediate) =>
        {
            paneSubscriberCount = count;
            paneFormFactor = factor;
            lock (paneDemandGate)
            {
                paneDemand = demand;
                // With no demand left, all delivery bookkeeping is cleared, so the next subscriber
                // starts with no remembered key and no pending retry.
                if (demand.Kind == PaneDemandKind.None)
                {
                    lastDeliveredPaneStateKey = null;
                    paneImmediateRequested = false;
                    paneForceNextFrame = false;
                    paneDeliveryPending = false;
                    panePendingStateKey = null;
                    paneForceDeliveryPending = false;
                }
                else if (immediate)
                {
                    paneImmediateRequested = true;
                    paneForceNextFrame = true;
                }
            }
            // Recomputes orb sharing and hands the new demand to the keypad after the demand gate
            // is released.
            UpdatePopoverDemand();
        };
        paneEndpoint.OnInput = HandlePaneInput;
        phonePreviewErrorThrottle = new RepeatedLogThrottle("PHONE_PREVIEW_ERROR", Emit);
        keypad = new KeypadController(this, line => Emit(line), keypadSeams);
        // Runs for each layout the keypad plans for the popover and pane. A visible, non-mirrored
        // desktop popover gets frames on every plan and the pane rides along when changed. A
        // mirrored popover gets the raw frame while the pane gets a separate detail request.
        // Without a desktop popover, frames are requested only when the pane state changed.
        keypad.PopoverPlanned = (layout, now, pager) =>
        {
            bool desktop = popoverSizes is not null;
            bool ready = paneAvailability == PadHostStateKind.Ready;
            PaneDemand effective;
            lock (paneDemandGate)
            {
                // Pane demand counts only while the pane is `Ready`; otherwise it is treated as
                // none.
                effective = ready ? paneDemand : PaneDemand.None;
            }
            bool wantsPane = effective.IsLive;
            bool wantsDesktop = effective.Kind == PaneDemandKind.OnStateChange;
            // Nothing on screen wants popover frames. Orb frames are still kept on if the phone
            // pad shows 2x4 hub tiles.
            if (!desktop && !wantsPane && !wantsDesktop)
            {
                UpdateOrbSharing(this.phonePad.FrameDemand.Keys.Any(l => l.Kind == PadTileKind.Rect2x4));
                return;
            }
            bool hubTiles = this.phonePad.FrameDemand.Keys.Any(l => l.Kind == PadTileKind.Rect2x4);
            // Orb frames are wanted for a non-mirrored desktop popover, a live pane or phone hub
            // tiles.
            UpdateOrbSharing((desktop && !popoverMirror) || wantsPane || hubTiles);
            double scroll;
            lock (sync)
            {
                // The scroll is read and reset under `sync`, since `AdjustPopoverScroll` and frame
                // delivery write it from other threads.
                var identity = PopoverScrollIdentity(layout);
                if (identity != popoverScrollIdentity)
                {
                    popoverScrollIdentity = identity;
                    popoverScroll = 0;     // a new screen reads from its top
                }
                scroll = popoverScroll;
            }
            var settledPlan = new PadPlan
            {
                Layout = layout,
                Page = keypad.CurrentPage,
                PageCount = keypad.PageCount,
                Topics = keypad.Plan?.Topics,
            };
            // Content map of the plan; it is also the first part of the frame id the pane
            // receives.
            var contentMap = PhoneMap.Of(layout, settledPlan.Topics);
            // Hub counts come from the demo sessions while a demo runs, else from the tracker;
            // sessions with `Empty` activity are left out.
            var hubSummary = new HubSummary((keypad.DemoActive ? keypad.PadSessions : TrackerSessions)
                .Where(s => s.Activity != SessionActivity.Empty).ToList(), keypad.CurrentPage, "HID");
            // A non-mirrored desktop popover dictates the form factor through its sizes; otherwise
            // the pane's requested form factor is used.
            PaneLayoutDescriptor descriptor = desktop && !popoverMirror
                ? InferDescriptorFromDesktop(popoverSizes!, popoverRibbon)
                : ResolvePaneDescriptor();
            // Compact text of everything the pane shows for this plan; see `BuildPaneStateKey`.
            string paneStateKey = BuildPaneStateKey(settledPlan, layout, descriptor, keypad.KeypadDriven);
            bool changed = false;
            bool forceChanged = false;
            if (wantsPane || wantsDesktop)
            {
                lock (paneDemandGate)
                {
                    var meaningful = !string.Equals(paneStateKey, lastDeliveredPaneStateKey, StringComparison.Ordinal);
                    // Live demand always delivers. On-state-change demand delivers when an
                    // immediate frame was asked for, the key differs from the last one, or the
                    // last request has not been delivered yet. Example: key unchanged and prior
                    // frame delivered, so nothing is sent.
                    changed = wantsPane || (wantsDesktop && (paneImmediateRequested || meaningful || paneDeliveryPending));
                    if (changed)
                    {
                        // A forced frame stays forced until its delivery lands, carrying over from
                        // an undelivered earlier request.
                        forceChanged = paneForceNextFrame || paneForceDeliveryPending;
                        lastDeliveredPaneStateKey = paneStateKey;
                        paneImmediateRequested = false;
                        paneForceNextFrame = false;
                        paneDeliveryPending = true;
                        panePendingStateKey = paneStateKey;
                        paneForceDeliveryPending = forceChanged;
                    }
                }
            }
            // No desktop popover and no pane change: nothing to render.
            if (!desktop && !changed) return;
            // Mirror mode sends the raw popover frame straight to the desktop. The pane, if
            // changed, gets its own detail or focus request that does not touch the desktop.
            if (desktop && popoverMirror)
            {
                phoneFrames.RequestPopover(layout, now, PadLook(), popoverSizes!, frame =>
                {
                    PopoverFrameReady?.Invoke(frame);
                }, null, popoverRibbon, true, null, scroll);
                if (changed)
                {
                    RequestDetailOrFocusForTargets(
                        settledPlan,
                        layout,
                        now,
                        contentMap,
                        hubSummary,
                        scroll,
                        descriptor.AllSizes(),
                        descriptor.FormFactor != "keypad",
                        descriptor,
                        false,
                        true,
                        null,
                        forceChanged,
                        paneStateKey);
                }
                return;
            }
            // One request serves the desktop popover, with the pager bar, and the pane too when
            // `changed`.
            if (desktop)
            {
                var dsz = popoverSizes;
                var dru = popoverRibbon;
                RequestDetailOrFocusForTargets(
                    settledPlan,
                    layout,
                    now,
                    contentMap,
                    hubSummary,
                    scroll,
                    dsz!,
                    dru,
                    descriptor,
                    true,
                    changed,
                    PagerFrame(pager),
                    forceChanged,
                    paneStateKey);
                return;
            }
            // Pane only, no desktop popover.
            if (changed)
            {
                RequestDetailOrFocusForTargets(
                    settledPlan,
                    layout,
                    now,
                    contentMap,
                    hubSummary,
                    scroll,
                    descriptor.AllSizes(),
                    descriptor.FormFactor != "keypad",
                    descriptor,
                    false,
                    true,
                    null,
                    forceChanged,
                    paneStateKey);
            }
        };
        // The shell may supply the refusal text; otherwise the built-in line is shown as the
        // keypad problem.
        keypad.TakeoverRefused += () =>
        {
            var line = TakeoverRefusedLine?.Invoke()
                ?? "The trial has ended. Enter a licence key to drive the keypad.";
            lock (sync)
            {
                keypadProblem = line;
                revision++;
            }
            Changed?.Invoke();
        };
        // Maps the keypad link onto `deviceState`: `NotConnected` gives "Disconnected", `Released`
        // gives "Released", and any other link keeps the current value. `Changed` is raised only
        // if something moved.
        keypad.Changed += () =>
        {
            var link = keypad.Link;
            var changed = false;
            lock (sync)
            {
                var state = link switch
                {
                    KeypadLink.NotConnected => "Disconnected",
                    KeypadLink.Released => "Released",
                    _ => deviceState,
                };
                if (state != deviceState)
                {
                    deviceState = state;
                    revision++;
                    changed = true;
                }
                // A retriable read fault opens the notice here, off the diagnostic
                // "HID_ERROR" text.
                if (link == KeypadLink.Failed
                    && keypadProblem is null
                    && deviceState != "Keypad in use by another Veltaro")
                {
                    keypadProblem = KeypadProblemCopy.FailedLinkProblem(keypadDetail);
                    revision++;
                    changed = true;
                }
            }
            if (changed) Changed?.Invoke();
            // Pane availability is refreshed on every keypad change, even when host state did not
            // move, because presence and driven flags come from the keypad.
            SyncKeypadPaneState();
        };
        this.phonePad.Changed += () => SyncPhonePaneState();
        // Held approvals are only offered for keypad approval while rendering runs and the tracker
        // approves that agent. Each approval lands in the tracker under `sync`.
        decisions = new DecisionServer(
            approvalPolicy: agent => !renderStopped && sessions.Tracker.Approves(agent),
            onApproval: e =>
            {
                lock (sync)
                {
                    sessions.Tracker.ApplyApproval(e);
                    revision++;
                }
                Changed?.Invoke();
            });
        adapterApi = new AdapterApiHost(sessions.Tracker.AdapterAPI, Emit);
        // Adapter API changes reach the store only while rendering runs; a stopped host drops
        // them.
        sessions.Tracker.ExternalChanged += () =>
        {
            if (renderStopped) return;   // stopped: the consumer sees nothing, including a click-reap
            lock (sync) { sessions.Tracker.ApplyExternal(); revision++; }
            Changed?.Invoke();
        };
        // When external adapters change, the keypad-approvable agents are rebuilt from built-ins
        // plus the new adapter ids, filtered by `ApproveFromKeypad.Approves`. Palettes refresh
        // even while stopped.
        sessions.Tracker.OnExternalAdaptersChange += list =>
        {
            if (!renderStopped)
            {
                sessions.Tracker.SetApproveFromKeypad(
                    AgentKind.BuiltIns.Concat(list.Select(a => a.Id)).Where(ApproveFromKeypad.Approves));
            }
            sessions.RefreshPalettes();
        };
        // Built-ins only until external adapters report in.
        lock (sync)
        {
            sessions.Tracker.AttachDecisionServer(decisions);
            sessions.Tracker.SetApproveFromKeypad(AgentKind.BuiltIns.Where(ApproveFromKeypad.Approves));
        }
        // Lets the phone away relay route approval decisions through the same server and tracker.
        this.phonePad.Away?.AttachDecisionServer(decisions, sessions.Tracker);
        keypad.DisplayAwayChanged += away => this.phonePad.SetDisplayAway(away);
        // On a policy change the managed options are re-read, remote hosts resynced and pane state
        // refreshed.
        this.policy.Changed += () =>
        {
            managed = ManagedDisplay.Read(this.displayValue);
            this.remoteHosts.Sync();
            SyncPhonePaneState();
        };
        // Initial read, so visibility rules hold before the first policy change or host loop pass.
        managed = ManagedDisplay.Read(this.displayValue);
        this.remoteHosts.Changed += () => Changed?.Invoke();
        // `hadSessions` is checked before the connection flag changes, so `Changed` fires only
        // when the host had sessions on show.
        this.remoteHosts.HostConnected = (host, connected) =>
        {
            bool hadSessions;
            lock (sync)
            {
                hadSessions = sessions.Snapshot().Any(s => s.Host == host);
                sessions.SetHostConnected(host, connected);
            }
            if (hadSessions) Changed?.Invoke();
        };
        // Remote hook events are ignored while stopped or for agents disabled by policy. Applied
        // events are logged, noted under "agent@host" and written to status.json like local hook
        // events.
        this.remoteHosts.Event += (host, hookEvent) =>
        {
            if (renderStopped) return;
            if (managed.DisabledAgents.Contains(hookEvent.Agent)) return;
            AgentSession? changed;
            lock (sync)
            {
                changed = sessions.ApplyRemote(hookEvent);
                if (changed is not null) revision++;
            }
            if (changed is not null)
            {
                Emit($"REMOTE_HOOK host={host} agent={hookEvent.Agent} event={hookEvent.Name} status={changed.Status}");
                Note(changed.Agent + "@" + host);
                Changed?.Invoke();
                ClaudeHooks.AtomicWrite(Path.Combine(this.stateDirectory, "status.json"), JsonSerializer.Serialize(new
                {
                    version = "1.4.2",
                    deviceState = DeviceState,
                    agents = Agents,
                }));
            }
        };
    }

    /// <summary>
    /// Form factor used when the pane asks for the default one; null falls back to `Keypad`.
    /// </summary>
    public Func<PaneFormFactor>? DefaultPaneFormFactor { get; set; }

    /// <summary>Set by the shell: opens Settings to the tab the endpoint named ("keypad",
    /// "phone" or "checkSetup"). Null = no window to open; the command is then acknowledged
    /// as not handled.</summary>
    public Action<string>? OpenSettingsRequested { get; set; }

    /// <summary>
    /// When set, Check Setup status comes from this provider instead of being evaluated here.
    /// </summary>
    public Func<CheckSetupStatus>? CheckSetupStatusProvider { get; set; }

    /// <summary>
    /// Passed to the keypad for pane key input that needs developer mode.
    /// </summary>
    public Func<bool>? DeveloperModeProvider { get; set; }

    public bool HookServerRunning => hookServerRunning;

    public string? HookServerError => hookServerError;
    public PaneEndpointHost PaneEndpoint => paneEndpoint;

    public event Action<string>? Log;
    public event Action? Changed;
    public Action? HostReady { get; set; }
    public event Action? BackgroundSessionDetected;

    /// <summary>The keypad's page index right now.</summary>
    public int GridPage => keypad.CurrentPage;

    public TopicPreferences TopicPreferences => keypad.TopicPreferencesState;

    /// <summary>Topic rows: id, name, colour and count.</summary>
    public IReadOnlyList<(string Id, string Name, byte R, byte G, byte B, int Count)> TopicRows() =>
        keypad.TopicRows();

    public IReadOnlySet<string> TopicRetainedIDs => keypad.TopicRetainedIDs;

    /// <summary>The keypad state machine: surfaces that drive the board present from here.</summary>
    public KeypadController Keypad => keypad;

    /// <summary>Session/provider frame source consumed by the Keypad pane.</summary>
    public PhoneFrames PhoneFrames => phoneFrames;
    public PhonePadRuntime PhonePad => phonePad;

    /// <summary>
    /// Visible sessions: the store filtered by the current managed options at the current time.
    /// </summary>
    public AgentSession[] Agents
    {
        get
        {
            // The same visibility decision the keypad uses (SessionVisibility.Keep).
            var options = managed;
            var now = DateTimeOffset.UtcNow;
            lock (sync) return sessions.Snapshot().Where(s => SessionVisibility.Keep(s, options, now)).ToArray();
        }
    }
    public string DeviceState { get { lock (sync) return deviceState; } }
    public string? KeypadProblem { get { lock (sync) return keypadProblem; } }
    /// <summary>Set by the shell: supplies the notice shown when the keypad takeover is
    /// refused. Null falls back to the built-in line.</summary>
    public Func<string>? TakeoverRefusedLine { get; set; }
    public bool KeypadDevicePresent => keypad.DeviceEnumerated;
    public string? KeypadDetail { get { lock (sync) return keypadDetail; } }

    /// <summary>
    /// Clears the keypad notice and notifies listeners.
    /// </summary>
    public void ClearKeypadProblem()
    {
        lock (sync) { keypadProblem = null; revision++; }
        Changed?.Invoke();
    }
    /// <summary>
    /// Null when no event from that agent key has arrived yet.
    /// </summary>
    public DateTimeOffset? LastEvent(string agent) { lock (sync) return lastEvent.TryGetValue(agent, out var t) ? t : null; }

    public IReadOnlyList<RemoteHostsController.RemoteHostRow> RemoteRows() => remoteHosts.Rows();
    public string? AddRemoteHost(string alias) => remoteHosts.Add(alias);
    public void RemoveRemoteHost(string alias) => remoteHosts.Remove(alias);
    public void ReconnectRemoteHost(string alias) => remoteHosts.Reconnect(alias);
    public string? RemoteMessage(string alias) => remoteHosts.Message(alias);

    /// <summary>
    /// Counts stored sessions whose host equals the alias, visible or not.
    /// </summary>
    public int RemoteSessionCount(string alias)
    {
        lock (sync) return sessions.Snapshot().Count(s => s.Host == alias);
    }

    public Task<string> InstallRemoteClaude(string alias) => remoteHosts.InstallClaude(alias);
    public Task<string> UninstallRemoteClaude(string alias) => remoteHosts.UninstallClaude(alias);
    public Task<string> InstallRemoteCodex(string alias) => remoteHosts.InstallCodex(alias);
    public Task<string> UninstallRemoteCodex(string alias) => remoteHosts.UninstallCodex(alias);
    public Task<string> InstallRemoteZCode(string alias) => remoteHosts.InstallZCode(alias);
    public Task<string> UninstallRemoteZCode(string alias) => remoteHosts.UninstallZCode(alias);

    public ManagedDisplayOptions DisplayOptions() => managed;

    /// <summary>
    /// Stops the pane endpoint, adapter API and native sources first, then the phone pad, remote
    /// hosts and policy. The preview timer is disposed under `previewGate`.
    /// </summary>
    public void Dispose()
    {
        paneEndpoint.Dispose();
        adapterApi.Stop();
        StopNativeSources();
        phonePad.Stopped();
        phonePad.Dispose();
        remoteHosts.Dispose();
        policy.Dispose();
        lock (previewGate)
        {
            phonePreviewTimer?.Dispose();
            phonePreviewTimer = null;
        }
    }

    /// <summary>
    /// Switching to the current value does nothing. Stopping gives the host loop a fresh resume
    /// signal to park on and releases every held decision. Resuming completes the old signal only
    /// after the queued source reconcile finishes, so the loop restarts after sources are back.
    /// </summary>
    public void SetRenderStopped(bool stopped)
    {
        TaskCompletionSource? resume = null;
        lock (renderGate)
        {
            if (renderStopped == stopped) return;
            renderStopped = stopped;
            if (stopped)
            {
                displayResume = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            else
            {
                resume = displayResume;
            }
        }
        keypad.SetRenderStopped(stopped);
        lock (sync)
        {
            // While stopped, no agent may be approved from the keypad. On resume, built-ins plus
            // external adapters are filtered again.
            sessions.Tracker.SetApproveFromKeypad(stopped
                ? Enumerable.Empty<AgentKind>()
                : AgentKind.BuiltIns.Concat(sessions.Tracker.ExternalAdapters.Select(a => a.Id)).Where(ApproveFromKeypad.Approves));
        }
        if (stopped) decisions.ReleaseAll();
        var reconciled = ReconcileSources();
        if (resume is not null)
        {
            // The continuation runs however the reconcile ends, so a resume always unparks the
            // host loop.
            reconciled.ContinueWith(_ => resume.TrySetResult(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
        Emit(stopped
            ? "RENDER_STOP on: host loop and sources stop, hooks answered at once"
            : "RENDER_STOP off: host loop and sources run");
        Changed?.Invoke();
    }

    public bool RenderStopped => renderStopped;

    /// <summary>
    /// Appends one step to the serialized source chain and returns the new tail. Each step reads
    /// `sourcesWanted` and `renderStopped` when it runs, not when queued, so a quick stop/start
    /// ends with the sources matching the final flags. A failure is logged and all native sources
    /// are stopped.
    /// </summary>
    private Task ReconcileSources()
    {
        lock (renderGate)
        {
            sourceOps = sourceOps.ContinueWith(async _ =>
            {
                try
                {
                    if (!sourcesWanted) return;
                    if (renderStopped)
                    {
                        if (AnyNativeSource)
                        {
                            await StopNativeSourcesAsync().ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        StartSources.Invoke();
                    }
                }
                catch (Exception e)
                {
                    Emit($"SOURCES_FAILED {e.GetType().Name}: {e.Message}");
                    try
                    {
                        await StopNativeSourcesAsync().ConfigureAwait(false);
                    }
                    catch (Exception stopFailure)
                    {
                        Emit($"SOURCES_FAILED stop {stopFailure.GetType().Name}: {stopFailure.Message}");
                    }
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
            return sourceOps;
        }
    }

    /// <summary>
    /// Action that starts the native sources; the constructor sets it to start them with live
    /// options.
    /// </summary>
    internal Action StartSources { get; set; }

    /// <summary>
    /// Marks sources as wanted and queues a reconcile without running the rest of `Run`.
    /// </summary>
    internal void WantSourcesForTest()
    {
        sourcesWanted = true;
        ReconcileSources();
    }

    internal Task SourceOpsForTest { get { lock (renderGate) return sourceOps; } }

    internal Task HostLoopResumeForTest { get { lock (renderGate) return displayResume.Task; } }

    /// <summary>
    /// True while any of Codex, Antigravity, Kimi Code or ZCode is attached.
    /// </summary>
    private bool AnyNativeSource => codex is not null || antigravity is not null || kimiCode is not null || zcode is not null;

    internal bool NativeSourcesRunningForTest => zcode is not null;

    internal bool AnyNativeSourceForTest => AnyNativeSource;

    /// <summary>
    /// Every line is logged with a UTC round-trip timestamp. Device lines also update state first.
    /// Connect lines set "Connected" and clear problem and detail, "DISCONNECTED" sets
    /// "Disconnected", "RELEASED" and "KEYPAD_BUSY" set their states, and a "HID_ERROR " line
    /// stores its detail.
    /// </summary>
    private void Emit(string message)
    {
        if (message is "CONNECTED" or "RECONNECTED" or "DISCONNECTED")
        {
            lock (sync)
            {
                deviceState = message == "DISCONNECTED" ? "Disconnected" : "Connected";
                if (message is "CONNECTED" or "RECONNECTED")
                {
                    keypadProblem = null;
                    keypadDetail = null;
                }
                revision++;
            }
            Changed?.Invoke();
            SyncKeypadPaneState();
        }
        else if (message == "RELEASED")
        {
            lock (sync)
            {
                deviceState = "Released";
                revision++;
            }
            Changed?.Invoke();
            SyncKeypadPaneState();
        }
        else if (message == "KEYPAD_BUSY")
        {
            lock (sync)
            {
                deviceState = "Keypad in use by another Veltaro";
                revision++;
            }
            Changed?.Invoke();
            SyncKeypadPaneState();
        }
        else if (message.StartsWith("HID_ERROR ", StringComparison.Ordinal)
            && !RepeatedLogThrottle.IsThrottleMetaLine(message, "HID_ERROR"))
        {
            // Example: "HID_ERROR read timeout" stores "read timeout".
            var detail = message["HID_ERROR ".Length..];
            lock (sync)
            {
                keypadDetail = detail;
                revision++;
            }
            // A notice is shown only for details `KeypadProblemCopy.Message` recognises; others
            // just update the detail.
            var problem = KeypadProblemCopy.Message(detail);
            if (problem is not null)
            {
                lock (sync)
                {
                    keypadProblem = problem;
                }
                Changed?.Invoke();
            }
        }
        Log?.Invoke($"{DateTimeOffset.UtcNow:O} {message}");
    }

    /// <summary>
    /// Timestamps the agent key for `LastEvent`.
    /// </summary>
    private void Note(string agent)
    {
        lock (sync) lastEvent[agent] = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Turns a raw key edge from the device into a keypad input event.
    /// </summary>
    public void HardwareContact(int key, bool down)
    {
        keypad.HandleHardwareInput(down
            ? new KeypadInputEvent.KeyDown(key)
            : new KeypadInputEvent.KeyUp(key));
    }

    /// <summary>
    /// Phone contacts go through the same keypad controller as the hardware, so both share one
    /// state machine.
    /// </summary>
    public void DeliverPhoneContact(int control, bool down, PadInputTicket? ticket = null, bool allowWhileDisplayAway = false)
    {
        keypad.HandlePhoneInput(control, down, ticket, allowWhileDisplayAway);
    }

    internal void NoteDemoChanged() => Changed?.Invoke();

    /// <summary>
    /// Records keypad input in the session store under `sync`.
    /// </summary>
    internal void NoteKeypadInputFromController()
    {
        lock (sync) sessions.NoteKeypadInput();
    }

    internal void AcknowledgeSession(string uid)
    {
        lock (sync) sessions.Tracker.AcknowledgeUid(uid);
    }

    internal bool TapExternalSession(string uid) => sessions.Tracker.TapExternalSession(uid);

    internal bool HasAppServerApprovalAuthority(PendingApprovalInfo request) =>
        sessions.Tracker.CodexNative.HasAppServerApprovalAuthority(request);

    internal QuestionRelease? QuestionRelease(string requestID)
    {
        lock (sync) return sessions.Tracker.QuestionReleaseOf(requestID);
    }

    internal AdapterPaletteSpec PaletteFor(AgentKind agent) => sessions.PaletteFor(agent);

    /// <summary>
    /// Compares palette specs by value. The record's own equality is used with `States` set to
    /// null, and `States` is compared entry by entry. Example: two specs with equal fields and the
    /// same state colours in separate dictionaries compare equal; one extra entry makes them
    /// differ.
    /// </summary>
    internal static bool SamePaletteSpec(AdapterPaletteSpec a, AdapterPaletteSpec b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (!(a with { States = null }).Equals(b with { States = null })) return false;
        if (a.States is null) return b.States is null;
        return b.States is not null
            && a.States.Count == b.States.Count
            && a.States.All(kv => b.States.TryGetValue(kv.Key, out var colour) && colour == kv.Value);
    }

    /// <summary>
    /// Builds the pager bar frame with one palette per distinct agent in its cells; empty cells are
    /// skipped. Cached palettes are reused while their spec still matches, so unchanged agents are
    /// not rebuilt each frame.
    /// </summary>
    private PagerBarFrame? PagerFrame(PagerBarModel? model)
    {
        if (model is null) return null;
        var palettes = new Dictionary<AgentKind, OrbPalette>();
        foreach (var cell in model.Pages.SelectMany(p => p.Cells))
        {
            if (cell is not { } present || palettes.ContainsKey(present.Agent)) continue;
            var spec = PaletteFor(present.Agent);
            lock (pagerPalettes)
            {
                if (!pagerPalettes.TryGetValue(present.Agent, out var cached) || !SamePaletteSpec(cached.Spec, spec))
                {
                    cached = (spec, OrbPalette.Make(spec));
                    pagerPalettes[present.Agent] = cached;
                }
                palettes[present.Agent] = cached.Palette;
            }
        }
        return new PagerBarFrame(model, palettes);
    }

    internal TopicCatalog TopicCatalog()
    {
        lock (sync) return sessions.Tracker.TopicCatalogValue;
    }

    internal void ConfigureTopics(TopicPreferences preferences, IReadOnlySet<string> retaining)
    {
        lock (sync) sessions.Tracker.ConfigureTopics(preferences, retaining);
    }

    internal void RebuildTopicCatalog(IReadOnlySet<string> retaining)
    {
        lock (sync) sessions.Tracker.RebuildTopicCatalog(retaining);
    }

    /// <summary>
    /// Collects everything a renderer needs for this look. Palettes are keyed by raw agent id for
    /// built-ins and every external adapter; brightness, text, glyph and icon settings come from
    /// the keypad's frame loop tuning and renderer appearance.
    /// </summary>
    public PadLook PadLook()
    {
        var tuning = keypad.FrameLoop.Tuning;
        var palettes = new Dictionary<string, AdapterPaletteSpec>();
        foreach (var agent in AgentKind.BuiltIns.Concat(ExternalAdapters.Select(a => a.Id)))
        {
            palettes[agent.RawValue] = sessions.PaletteFor(agent);
        }
        var appearance = keypad.Renderer.Appearance;
        var providerIcons = tuning.PopoverProviderIconPNGs?.ToDictionary(kv => kv.Key.RawValue, kv => kv.Value);
        return new PadLook(palettes, tuning.OrbBrightness, tuning.TextHidden, tuning.KeyGlyphs, appearance, tuning.ProviderAppIcons, providerIcons);
    }

    /// <summary>
    /// Renders one desktop popover tile with its label. All nulls and `false` come back while the
    /// keypad has no plan.
    /// </summary>
    public (byte[]?, string?, string?, bool) PopoverTile(int key, int width, int height)
    {
        var plan = keypad.Plan;
        if (plan is null) return (null, null, null, false);
        UpdateOrbSharing(popoverSizes is not null);
        var tile = phoneFrames.PopoverTile(plan.Layout, key, width, height, DateTimeOffset.UtcNow, PadLook(), OrbFramesOf(plan.Layout), popoverRibbon, true);
        var (title, state, known) = PopoverLabel(plan.Layout, key, HasValidEmptyKeyUrl(keypad.Settings.EmptyKeyUrl));
        return (tile, title, state, known);
    }

    internal static bool HasValidEmptyKeyUrl(string? raw) =>
        EmptyKeyUrlValidator.TryValidate(raw, out var uri) && uri is not null;

    /// <summary>
    /// A key past the end of the layout yields the default, which falls to the last arm: (null,
    /// null, false). Empty keys mention the link only when a valid empty-key URL is set.
    /// </summary>
    public static (string?, string?, bool) PopoverLabel(PadLayout layout, int key, bool hasEmptyKeyUrl = false)
    {
        return layout.Keys.ElementAtOrDefault(key) switch
        {
            KeyContent.Session session => (session.Snapshot.Title, E1Adapter.StateWord(session.Snapshot.Activity, StatusWording.Hub), true),
            KeyContent.Focus focus => (focus.Snapshot.Title, E1Adapter.StateWord(focus.Snapshot.Activity, StatusWording.Hub), true),
            KeyContent.Hub => (null, null, true),
            KeyContent.Empty => ("Empty", hasEmptyKeyUrl ? "Opens the link set for empty keys" : null, true),
            _ => (null, null, false),
        };
    }

    private static string PopoverScrollIdentity(PadLayout layout)
    {
        foreach (var content in layout.Keys)
        {
            if (content is KeyContent.Focus focus)
            {
                var s = focus.Snapshot;
                var request = s.PendingApproval?.RequestID ?? s.PendingQuestion?.RequestID ?? "";
                return $"{s.Uid}\u0001{request}\u0001{s.MessageID ?? ""}\u0001{s.MessageText?.Length ?? 0}\u0001{s.Activity}";
            }
        }
        return "";
    }

    /// <summary>
    /// Example: scroll 40, max 100, delta 80 gives 100; a negative max clamps to 0.
    /// </summary>
    public void AdjustPopoverScroll(double delta)
    {
        lock (sync)
        {
            popoverScroll = Math.Clamp(popoverScroll + delta, 0, Math.Max(0, popoverScrollMax));
        }
    }

    public double PopoverScroll { get { lock (sync) return popoverScroll; } }

    public event Action<PopoverFrame>? PopoverFrameReady;
    public event Action<PopoverFrame>? PreviewFrameReady;
    public event Action<PhonePreviewFrame>? PhonePreviewFrameReady;

    /// <summary>
    /// True once any of the nine preview slots holds pixels.
    /// </summary>
    public bool PreviewKeysPublished
    {
        get
        {
            lock (previewGate) return previewKeys.Any(k => k is not null);
        }
    }

    public long PhonePreviewFrames => Interlocked.Read(ref phonePreviewFrames);

    /// <summary>
    /// Turning on starts a tick now and then every second. Turning off disposes the timer, and the
    /// renderer only if no tick holds the busy flag at that moment.
    /// </summary>
    private void UpdatePhonePreview(bool on)
    {
        if (on && phonePreviewTimer is null)
        {
            phonePreviewTimer = new Timer(_ => PhonePreviewTick(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
            return;
        }
        if (!on && phonePreviewTimer is not null)
        {
            phonePreviewTimer.Dispose();
            phonePreviewTimer = null;
            if (Interlocked.CompareExchange(ref phonePreviewBusy, 1, 0) == 0)
            {
                phonePreview?.Dispose();
                phonePreview = null;
                Volatile.Write(ref phonePreviewBusy, 0);
            }
        }
    }

    /// <summary>
    /// A tick that finds the flag taken returns at once. Nothing renders while the preview is
    /// hidden or has no subscriber. A success clears the error throttle; failures are recorded
    /// through it rather than thrown on the timer thread.
    /// </summary>
    private void PhonePreviewTick()
    {
        if (Interlocked.CompareExchange(ref phonePreviewBusy, 1, 0) != 0) return;
        try
        {
            bool keysPublished;
            lock (previewGate)
            {
                if (previewShown == 0) return;
                keysPublished = previewKeys.Any(k => k is not null);
            }
            var ready = PhonePreviewFrameReady;
            if (ready is null) return;
            var plan = PhonePadPreviewRenderer.PreviewPlan(keypad.Plan, keysPublished, keypad.PadSessions);
            var frame = (phonePreview ??= new PhonePadPreviewRenderer()).RenderFrame(plan, PadLook(), DateTimeOffset.UtcNow);
            Interlocked.Increment(ref phonePreviewFrames);
            ready(frame);
            phonePreviewErrorThrottle.Clear();
        }
        catch (Exception e)
        {
            phonePreviewErrorThrottle.Record(e);
        }
        finally
        {
            Volatile.Write(ref phonePreviewBusy, 0);
        }
    }

    /// <summary>
    /// Merges a batch of keypad images into the nine preview slots. Indexes outside 0 to 8 and
    /// images that fail to decode are skipped. The snapshot is built under `previewGate` and handed
    /// out after the lock is released.
    /// </summary>
    private void OnPreviewKeys(IReadOnlyList<KeyImage> frame)
    {
        var ready = PreviewFrameReady;
        if (ready is null) return;
        PopoverFrame snapshot;
        lock (previewGate)
        {
            if (previewShown == 0) return;
            foreach (var image in frame)
            {
                if (image.Index is >= 0 and < 9 && KeyPixelsOf(image) is { } pixels)
                {
                    previewKeys[image.Index] = pixels;
                }
            }
            snapshot = PreviewFrameOf();
        }
        ready(snapshot);
    }

    /// <summary>
    /// Must run under `previewGate`. It lists only filled slots, each `KeyPixels` square, over the
    /// keypad's last layout or a blank one.
    /// </summary>
    private PopoverFrame PreviewFrameOf()
    {
        var keys = new List<(int, int, int, int[])>(9);
        for (int i = 0; i < 9; i++)
        {
            if (previewKeys[i] is { } pixels)
            {
                keys.Add((i, KeyPixels, KeyPixels, pixels));
            }
        }
        return new PopoverFrame(keypad.LastLayout ?? PadLayout.Blank, DateTimeOffset.UtcNow, keys, null);
    }

    /// <summary>
    /// Raw RGBX input must be exactly `KeyPixels` x `KeyPixels` x 4 bytes, else null. Each pixel
    /// becomes opaque ARGB and the fourth byte is dropped. Example: bytes 10, 20, 30, x give
    /// 0xFF0A141E. Without raw bytes the JPEG is decoded, and an empty JPEG gives null.
    /// </summary>
    private static int[]? KeyPixelsOf(KeyImage image)
    {
        var rgbx = image.Rgbx;
        if (rgbx is null)
        {
            return image.Jpeg.Length == 0 ? null : DecodeKey(image.Jpeg);
        }
        if (rgbx.Length != KeyPixels * KeyPixels * 4) return null;
        var pixels = new int[KeyPixels * KeyPixels];
        for (int i = 0, j = 0; i < pixels.Length; i++, j += 4)
        {
            pixels[i] = unchecked((int)0xFF000000) | rgbx[j] << 16 | rgbx[j + 1] << 8 | rgbx[j + 2];
        }
        return pixels;
    }

    /// <summary>
    /// Decodes to BGRA8888, whose bytes read as ARGB ints on a little-endian machine, then forces
    /// alpha opaque. A wrong size or a failed decode gives null.
    /// </summary>
    private static int[]? DecodeKey(byte[] jpeg)
    {
        using var bitmap = SKBitmap.Decode(jpeg);
        if (bitmap is null || bitmap.Width != KeyPixels || bitmap.Height != KeyPixels) return null;
        using var bgra = bitmap.Copy(SKColorType.Bgra8888);
        var pixels = new int[KeyPixels * KeyPixels];
        Marshal.Copy(bgra.GetPixels(), pixels, 0, pixels.Length);
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] |= unchecked((int)0xFF000000);
        }
        return pixels;
    }

    /// <summary>
    /// Null sizes hide the popover. The mirror is released whenever the popover is hidden or not
    /// mirrored, then demand is recomputed for the new visibility.
    /// </summary>
    public void SetPopoverVisible(IReadOnlyList<(int, int)>? sizes, bool? ribbonComposition = null, bool mirror = false)
    {
        popoverMirror = mirror;
        popoverSizes = sizes;
        popoverRibbon = ribbonComposition;
        UpdatePopoverDemand();
        if (sizes is null || !mirror)
        {
            phoneFrames.ReleasePopoverMirror();
        }
    }

    /// <summary>
    /// Without an explicit path, the standard discovery path is used, with a state directory
    /// override only when it differs, ignoring case, from the default. Availability is pushed
    /// before listening, so the first subscriber sees current status.
    /// </summary>
    public int StartPaneEndpoint(string? discoveryPath = null, int port = 0, string? suppliedToken = null)
    {
        string path = discoveryPath ?? PaneEndpointDiscovery.StandardPath(
            null,
            string.Equals(stateDirectory, HookProtocol.StateDirectory, StringComparison.OrdinalIgnoreCase) ? null : stateDirectory);
        paneEndpointActive = true;
        SyncPaneAvailability();
        var port2 = paneEndpoint.Start(path, port, suppliedToken);
        Emit($"PANE_ENDPOINT listening 127.0.0.1:{port2}");
        return port2;
    }

    /// <summary>Whole desktop pane availability: only ready exposes live input and frames.</summary>
    public void SetPaneAvailability(PadHostStateKind state)
    {
        paneAvailability = state;
        SyncPaneAvailability();
        UpdatePopoverDemand();
    }

    /// <summary>
    /// Reports "ok" before the endpoint is up when no provider is wired, which skips agent
    /// detection during startup.
    /// </summary>
    private string PaneCheckSetupWireValue()
    {
        if (!paneEndpointActive && CheckSetupStatusProvider is null)
        {
            return "ok";
        }
        return CurrentCheckSetupStatus().WireName();
    }

    /// <summary>
    /// Keypad facts are read outside the gate and written with the push inside it, so concurrent
    /// syncs never interleave half-updated fields.
    /// </summary>
    private void SyncKeypadPaneState()
    {
        bool present = keypad.KeypadPresent, driven = keypad.KeypadDriven;
        bool connected = !string.Equals(DeviceState, "Disconnected", StringComparison.Ordinal);
        string check = PaneCheckSetupWireValue();
        lock (paneSyncGate)
        {
            paneKeypadPresent = present; paneKeypadDriven = driven; paneDeviceConnected = connected;
            PushPaneAvailabilityLocked(check);
        }
    }
    /// <summary>
    /// Same pattern for the phone facts.
    /// </summary>
    private void SyncPhonePaneState()
    {
        bool enabled = phonePad.PhoneEnabled;
        int count = phonePad.UiState.Connected;
        string check = PaneCheckSetupWireValue();
        lock (paneSyncGate) {
            panePhoneEnabled = enabled;
            panePhoneCount = count;
            PushPaneAvailabilityLocked(check);
        }
    }
    /// <summary>
    /// Refreshes keypad and phone facts together and pushes once.
    /// </summary>
    private void SyncPaneAvailability()
    {
        bool present = keypad.KeypadPresent, driven = keypad.KeypadDriven;
        bool connected = !string.Equals(DeviceState, "Disconnected", StringComparison.Ordinal);
        bool enabled = phonePad.PhoneEnabled;
        int count = phonePad.UiState.Connected;
        string check = PaneCheckSetupWireValue();
        lock (paneSyncGate) {
            paneKeypadPresent = present;
            paneKeypadDriven = driven;
            paneDeviceConnected = connected;
            panePhoneEnabled = enabled;
            panePhoneCount = count;
            PushPaneAvailabilityLocked(check);
        }
    }
    /// <summary>Refresh the pane status readback now.</summary>
    public void RefreshPaneAvailability() => SyncPaneAvailability();

    /// <summary>The Check Setup status: the shell's provider when wired, else evaluated here
    /// from detected agents, the hook server, the keypad and the away relay.</summary>
    public CheckSetupStatus CurrentCheckSetupStatus()
    {
        var provider = CheckSetupStatusProvider;
        if (provider is not null) return provider();
        var disabled = new HashSet<string>(managed.DisabledAgents, StringComparer.Ordinal);
        var agents = new List<CheckSetupAgentFact>();
        foreach (var detection in AgentHooks.Detect())
        {
            if (!detection.Installed || detection.Id == "zcode") continue;
            var alias = detection.Id == "claude" ? "claude-code" : detection.Id;
            if (disabled.Contains(detection.Id) || disabled.Contains(alias)) continue;
            agents.Add(new CheckSetupAgentFact(
                detection.Id,
                detection.Name,
                InstalledHooks.Status(detection.Id),
                true,
                AgentReviewState.NeedsReviewMessage(detection.Id),
                null,
                false));
        }
        var away = phonePad.Away?.Snapshot();
        bool awayEnabled = away?.AwayEnabled ?? false;
        bool allowedHere = away?.AllowedOnThisPc ?? true;
        // Counts as entitled if the relay says so or a phone account email is known.
        bool entitled = away?.Entitled == true || phonePad.UiState.AccountEmail != null;
        IReadOnlyList<CheckSetupAwayRouteFact> routes = away?.Routes
            .Select(r => new CheckSetupAwayRouteFact(
                r.Id,
                r.PhoneId,
                PhoneApprovalPrompt.SanitizeLabel(r.Label, 40),
                r.Status == RelayRouteStatus.Active))
            .ToList() ?? new List<CheckSetupAwayRouteFact>();
        // Inactive gives false, active gives true, and any other state gives null for unknown.
        bool? entitlementActive = away?.EntitlementState switch
        {
            AwayEntitlementState.Inactive => false,
            AwayEntitlementState.Active => true,
            _ => null,
        };
        string? unavailableReason = away?.EntitlementUnavailableReason;
        RelayConnectionStatus? relayStatus = away?.RelayStatus;
        return CheckSetupEvaluator.IndicatorStatus(
            agents,
            disabled,
            !hostStarted || hookServerRunning,
            true,
            renderStopped,
            KeypadProblem,
            awayEnabled,
            entitled,
            routes,
            entitlementActive,
            relayStatus,
            allowedHere,
            unavailableReason);
    }

    /// <summary>
    /// Caller holds `paneSyncGate`. The keypad counts as seen if present or connected. "Seen but
    /// not driven" goes out separately so the pane can offer a takeover.
    /// </summary>
    private void PushPaneAvailabilityLocked(string checkSetupStatus)
    {
        bool keypadSeen = paneKeypadPresent || paneDeviceConnected;
        paneEndpoint.UpdateAvailability(
            paneAvailability,
            paneKeypadDriven,
            keypadSeen,
            panePhoneCount > 0,
            panePhoneCount,
            panePhoneEnabled,
            keypadSeen && !paneKeypadDriven,
            checkSetupStatus);
    }

    /// <summary>
    /// True only while the pane is ready and its demand is live.
    /// </summary>
    private bool IsPaneLiveReady()
    {
        if (paneAvailability != PadHostStateKind.Ready) return false;
        lock (paneDemandGate) return paneDemand.IsLive;
    }

    /// <summary>
    /// Recomputes orb sharing from the desktop popover, pane demand and phone hub tiles, then
    /// passes the visibility and effective demand to the keypad.
    /// </summary>
    private void UpdatePopoverDemand()
    {
        bool desktop = popoverSizes is not null;
        bool ready = paneAvailability == PadHostStateKind.Ready;
        PaneDemand demand;
        lock (paneDemandGate)
        {
            demand = ready ? paneDemand : PaneDemand.None;
        }
        bool hubTiles = phonePad.FrameDemand.Keys.Any(l => l.Kind == PadTileKind.Rect2x4);
        UpdateOrbSharing((desktop && !popoverMirror) || demand.IsLive || hubTiles);
        keypad.SetPopoverDemand(desktop, demand);
    }

    /// <summary>
    /// Builds a text key of everything a pane frame shows: form factor, page, driven flag, mode,
    /// topic picker state and a tagged entry per key. Equal keys mean the pane would draw the same
    /// thing. Example start: "keypad|0/2|1|" followed by the mode and "|K0=E" for an empty first
    /// key.
    /// </summary>
    internal static string BuildPaneStateKey(PadPlan plan, PadLayout layout, PaneLayoutDescriptor descriptor, bool driven)
    {
        var key = new StringBuilder(256);
        key.Append(descriptor.FormFactor).Append('|')
            .Append(plan.Page).Append('/').Append(plan.PageCount).Append('|')
            .Append(driven ? '1' : '0').Append('|')
            .Append(layout.Mode);
        if (plan.Topics is { } topics)
        {
            key.Append("|TP:").Append(topics.Active.Definition.Id)
                .Append(':').Append(topics.PickerOpen ? '1' : '0')
                .Append(':').Append(topics.PickerEpoch)
                .Append(':').Append(topics.PickerPage).Append('/').Append(topics.PickerPageCount)
                .Append(':').Append(topics.GlobalTarget?.SessionUID ?? "");
        }
        for (int i = 0; i < layout.Keys.Count; i++)
        {
            key.Append("|K").Append(i).Append('=');
            switch (layout.Keys[i])
            {
                case KeyContent.Empty:
                    key.Append('E');
                    break;
                case KeyContent.Session session:
                    key.Append("S:");
                    AppendSessionState(key, session.Snapshot);
                    break;
                case KeyContent.Focus focus:
                    key.Append("F:");
                    AppendSessionState(key, focus.Snapshot);
                    key.Append(':').Append(focus.Part);
                    break;
                case KeyContent.Topic topic:
                    key.Append("T:").Append(topic.Key.Topic.Definition.Id)
                        .Append(':').Append(topic.Key.Topic.Definition.Name)
                        .Append(':').Append(topic.Key.Selected ? '1' : '0')
                        .Append(':').Append(topic.Key.Epoch)
                        .Append(':').Append(topic.Key.Topic.Waiting)
                        .Append(':').Append(topic.Key.Topic.Working)
                        .Append(':').Append(topic.Key.Topic.Total);
                    break;
                case KeyContent.Hub hub:
                    key.Append("H:").Append(hub.Summary.Page).Append('/').Append(hub.Summary.PageCount)
                        .Append(':').Append(hub.Summary.WaitingTarget?.Uid ?? "")
                        .Append(':').Append(hub.Summary.GlobalTarget?.SessionUID ?? "")
                        .Append(':').Append(hub.Summary.ActiveTopicID ?? "")
                        .Append(':').Append(hub.Summary.ActiveTopicName ?? "")
                        .Append(':').Append(hub.Summary.FirstWaitingName ?? "");
                    // Hub counts are appended in key order, so dictionary order never changes the
                    // key.
                    foreach (var count in hub.Summary.Counts.OrderBy(kv => kv.Key))
                    {
                        key.Append(',').Append((int)count.Key).Append('=').Append(count.Value);
                    }
                    break;
                case KeyContent.NoticeKey notice:
                    key.Append("N:").Append(notice.Notice.Title)
                        .Append(':').Append(notice.Notice.Detail ?? "")
                        .Append(':').Append((int)notice.Notice.Tone);
                    break;
                // Other key kinds fall back to their `ToString` text.
                default:
                    key.Append(layout.Keys[i]);
                    break;
            }
        }
        return key.ToString();
    }

    /// <summary>
    /// Appends the session fields a key can show, separated by ';', then any pending approval
    /// ("A:") or question ("Q:") details.
    /// </summary>
    private static void AppendSessionState(StringBuilder sb, SessionSnapshot s)
    {
        sb.Append(s.Uid).Append(';')
            .Append(s.Title).Append(';')
            .Append((int)s.Activity).Append(';')
            .Append(s.ToolLabel ?? "").Append(';')
            .Append(s.MessageID ?? "").Append(';')
            .Append(s.MessageText ?? "").Append(';')
            .Append(s.StatusDetail ?? "").Append(';')
            .Append(s.SubagentCount).Append(';')
            .Append(s.Qualifier is { } qualifier ? ((int)qualifier).ToString() : "");
        if (s.PendingApproval is { } approval)
        {
            sb.Append(";A:").Append(approval.RequestID)
                .Append(':').Append(approval.ToolName)
                .Append(':').Append(approval.CommandSummary)
                .Append(':').Append(approval.RequestText ?? "");
        }
        if (s.PendingQuestion is { } question)
        {
            sb.Append(";Q:").Append(question.RequestID ?? "")
                .Append(':').Append(question.Digest ?? "")
                .Append(':').Append(question.RequestText ?? "")
                .Append(':').Append(question.Questions.Count);
        }
    }

    /// <summary>
    /// A non-default request wins; otherwise the shell's default applies, else `Keypad`.
    /// </summary>
    private PaneFormFactor ResolvePaneFormFactor(PaneFormFactor requested)
    {
        if (requested != default) return requested;
        return DefaultPaneFormFactor?.Invoke() ?? PaneFormFactor.Keypad;
    }

    private PaneLayoutDescriptor ResolvePaneDescriptor() =>
        PaneLayoutDescriptor.Create(ResolvePaneFormFactor(paneFormFactor), 2);

    /// <summary>
    /// Picks the form factor from the desktop popover's first tile width: 285 selects Landscape and
    /// 780 selects List. Otherwise an explicit ribbon selects Portrait, and anything else selects
    /// Keypad.
    /// </summary>
    private static PaneLayoutDescriptor InferDescriptorFromDesktop(IReadOnlyList<(int, int)> sizes, bool? ribbon)
    {
        if (sizes.Count > 0 && sizes[0].Item1 == 285) return PaneLayoutDescriptor.Create(PaneFormFactor.Landscape, 2);
        if (sizes.Count > 0 && sizes[0].Item1 == 780) return PaneLayoutDescriptor.Create(PaneFormFactor.List, 2);
        if (ribbon == true) return PaneLayoutDescriptor.Create(PaneFormFactor.Portrait, 2);
        return PaneLayoutDescriptor.Create(PaneFormFactor.Keypad, 2);
    }

    /// <summary>
    /// Keypad form factor uses the phone frame geometry. Other form factors place the focus frame
    /// below a block of rows: portrait 4 rows and 3 gaps, list 8 rows and 7 gaps, anything else 2
    /// rows and 1 gap. The frame starts one gap lower. Example: row 100, gap 10, portrait gives top
    /// 430 and frame y 440.
    /// </summary>
    private static PadFocusGeometry FocusGeometryFor(PaneLayoutDescriptor desc, IReadOnlyList<(int, int)> sizes, PadFocus focus)
    {
        if (desc.FormFactor == "keypad")
        {
            return Veltaro.Host.PhoneFrames.FocusGeometry(sizes, focus);
        }
        var (width, height) = desc.Pixels(8);
        var (canvasWidth, canvasHeight) = desc.FocusCanvasPixels;
        // The gap is scaled to backing pixels, rounding halves up: gap 6 at scale 1.5 gives 9.
        int gap = (int)Math.Round(desc.Gap * desc.BackingScale, MidpointRounding.AwayFromZero);
        int row = desc.Pixels(0).Item2;
        int top = desc.FormFactor == "portrait"
            ? 4 * row + 3 * gap
            : desc.FormFactor == "list" ? 8 * row + 7 * gap : 2 * row + gap;
        var frame = new PadFocusFrame(0, top + gap, width, height);
        return new PadFocusGeometry(focus, canvasWidth, canvasHeight, gap, 0, frame, 0, 0);
    }

    /// <summary>
    /// Requests one rendering and routes it to the desktop popover, the pane or both. Focus
    /// geometry is used when the plan has a focus, and either the desktop is not being served or
    /// the ribbon is explicitly off. Otherwise a grid popover with orb frames is requested.
    /// </summary>
    private void RequestDetailOrFocusForTargets(
        PadPlan plan,
        PadLayout layout,
        DateTimeOffset now,
        string contentMap,
        HubSummary hub,
        double scroll,
        IReadOnlyList<(int, int)> sizes,
        bool? ribbon,
        PaneLayoutDescriptor descriptor,
        bool deliverDesktop,
        bool deliverPane,
        PagerBarFrame? pager,
        bool forcePane = false,
        string? paneStateKey = null)
    {
        var focus = PadFocusFactory.Of(plan);
        bool ribbonless = ribbon == false && focus is not null;
        bool useFocus = focus is not null && (ribbonless || !deliverDesktop);
        var focusGeometry = useFocus ? FocusGeometryFor(descriptor, sizes, focus!) : null;

        // Binds the pane frame to the approval on key 8's allow part, only while it shows no
        // feedback yet. `HandlePaneInput` later checks taps against this binding.
        PanePresentedApproval? presentedApproval = null;
        if (focusGeometry is not null && plan.Layout.Keys.Count > 8
            && plan.Layout.Keys[8] is KeyContent.Focus { Part: FocusPart.ApproveAllow allow } allowKey
            && !allow.State.Feedback.HasValue
            && allowKey.Snapshot.PendingApproval is { } allowRequest)
        {
            presentedApproval = PanePresentedApproval.From(allowKey.Snapshot.Uid, allowRequest);
        }
        // Same binding for the deny part on key 6.
        PanePresentedApproval? presentedDenyApproval = null;
        if (focusGeometry is not null && plan.Layout.Keys.Count > 6
            && plan.Layout.Keys[6] is KeyContent.Focus { Part: FocusPart.ApproveDeny deny } denyKey
            && !deny.State.Feedback.HasValue
            && denyKey.Snapshot.PendingApproval is { } denyRequest)
        {
            presentedDenyApproval = PanePresentedApproval.From(denyKey.Snapshot.Uid, denyRequest);
        }
        // Binds a question send on key 8, only in send mode and with a non-empty request id.
        string? presentedQuestionRequestId = null;
        if (focusGeometry is not null && plan.Layout.Keys.Count > 8
            && plan.Layout.Keys[8] is KeyContent.Focus { Part: FocusPart.QuestionSend send } sendKey
            && send.State.Mode == QuestionSendMode.Send
            && sendKey.Snapshot.PendingQuestion is { RequestID: { Length: > 0 } questionId })
        {
            presentedQuestionRequestId = questionId;
        }

        // Runs when the renderer finishes. The desktop side first takes the renderer's new scroll
        // limit and re-clamps the scroll.
        Action<PopoverFrame> deliver = frame =>
        {
            if (deliverDesktop)
            {
                lock (sync)
                {
                    popoverScrollMax = phoneFrames.LastRequestScrollMax;
                    popoverScroll = Math.Clamp(popoverScroll, 0, popoverScrollMax);
                }
                PopoverFrameReady?.Invoke(frame);
            }
            if (deliverPane)
            {
                var rects = focusGeometry is null ? null : BuildPaneFocusRects(focusGeometry);
                paneEndpoint.PublishFrame(
                    contentMap + "#" + descriptor.FormFactor,
                    focusGeometry is not null ? "focus" : "grid",
                    plan.Page,
                    plan.PageCount,
                    keypad.KeypadDriven,
                    descriptor,
                    frame.Keys,
                    focusGeometry,
                    rects,
                    presentedApproval,
                    presentedDenyApproval,
                    presentedQuestionRequestId,
                    forcePane);
                // Clears the pending flags only if this frame's key is the pending one, so an
                // older frame cannot clear a newer request's retry.
                lock (paneDemandGate)
                {
                    if (paneDeliveryPending && string.Equals(panePendingStateKey, paneStateKey, StringComparison.Ordinal))
                    {
                        paneDeliveryPending = false;
                        panePendingStateKey = null;
                        paneForceDeliveryPending = false;
                    }
                }
            }
        };

        if (focusGeometry is not null)
        {
            // Focus rendering takes the first requested size as its canvas.
            phoneFrames.RequestPopoverFocus(plan, focusGeometry, now, PadLook(), hub, deliver, scroll, sizes[0], null, pager);
            return;
        }
        phoneFrames.RequestPopover(layout, now, PadLook(), sizes, deliver, OrbFramesOf(layout), ribbon, false, pager, scroll);
    }

    /// <summary>
    /// Converts touchable focus regions to rectangles in 0 to 1 coordinates of the geometry, with
    /// role, gesture and label for the pane. Example: x 50 in a width of 200 becomes 0.25. Width
    /// and height are floored at 1 to avoid dividing by zero.
    /// </summary>
    private static List<PaneFocusRect> BuildPaneFocusRects(PadFocusGeometry geometry)
    {
        double width = Math.Max(1, geometry.Width);
        double height = Math.Max(1, geometry.Height);
        var rects = new List<PaneFocusRect>(geometry.Regions.Count);
        foreach (var region in geometry.Regions)
        {
            if (region.Touch == PadFocusTouch.None) continue;
            string role = region.Role switch
            {
                PadFocusRole.Header => "header",
                PadFocusRole.Text => "text",
                PadFocusRole.Exit => "exit",
                PadFocusRole.Deny => "deny",
                PadFocusRole.Allow => "allow",
                PadFocusRole.Option => "option",
                PadFocusRole.Send => "send",
                _ => "option",
            };
            string gesture = region.Touch == PadFocusTouch.Hold ? "hold" : "tap";
            string label = region.Role switch
            {
                PadFocusRole.Header => "Open session",
                PadFocusRole.Exit => "Back",
                PadFocusRole.Deny => "Deny",
                PadFocusRole.Allow => "Allow",
                PadFocusRole.Option => "Option",
                PadFocusRole.Send => "Send",
                _ => "Action",
            };
            rects.Add(new PaneFocusRect(
                $"{role}-{region.Key}",
                region.Key,
                role,
                gesture,
                label,
                region.X / width,
                region.Y / height,
                region.Width / width,
                region.Height / height));
        }
        return rects;
    }

    /// <summary>
    /// Refuses input unless the pane is `Ready` and the command's epoch matches the frame binding.
    /// Key, allow, deny and send actions pass the bound approval or question to the keypad, which
    /// reports a stale binding as `StaleApproval`; that returns as a stale epoch. `Ok` carries
    /// whether anything was dispatched.
    /// </summary>
    public PaneInputResult HandlePaneInput(PaneInputCommand command)
    {
        if (paneAvailability != PadHostStateKind.Ready)
        {
            return PaneInputResult.Forbidden(paneAvailability.ToString());
        }
        var (epoch, approval, denyApproval, questionRequestId) = paneEndpoint.CurrentFrameBinding;
        if (command.Epoch != epoch)
        {
            return PaneInputResult.StaleEpoch(epoch);
        }
        switch (command.Kind)
        {
            case PaneInputKind.Key:
            {
                // Key indexes must be 0 to 8.
                if (command.Key is not int key || key < 0 || key >= 9)
                {
                    return PaneInputResult.BadRequest("invalid_key");
                }
                var result = keypad.PaneKeyInput(key, command.InputEvent == PaneInputEvent.LongPress, DeveloperModeProvider, approval, denyApproval, questionRequestId);
                if (result == KeypadController.PaneKeyResult.DeveloperModeRequired) return PaneInputResult.DeveloperModeRequired();
                if (result == KeypadController.PaneKeyResult.StaleApproval) return PaneInputResult.StaleEpoch(epoch);
                return PaneInputResult.Ok(command.Epoch, result == KeypadController.PaneKeyResult.Dispatched);
            }
            case PaneInputKind.PagePrev:
                keypad.PopoverPage(-1);
                return PaneInputResult.Ok(command.Epoch, true);
            case PaneInputKind.PageNext:
                keypad.PopoverPage(1);
                return PaneInputResult.Ok(command.Epoch, true);
            // Back closes the innermost open view first: subagent focus, subagent list, topic
            // picker, then focus. With nothing open it taps key 8.
            case PaneInputKind.Back:
                if (keypad.IsSubagentFocused) keypad.CloseSubagentFocus();
                else if (keypad.IsSubagentsView) keypad.CloseSubagentsView();
                else if (keypad.TopicPickerOpen) keypad.CloseTopicPicker();
                else if (keypad.IsFocused) keypad.ExitFocus();
                else keypad.TapPopover(8);
                return PaneInputResult.Ok(command.Epoch, true);
            case PaneInputKind.FocusTap:
            {
                if (command.NormalizedX is not double x || command.NormalizedY is not double y)
                {
                    return PaneInputResult.BadRequest("missing_coordinates");
                }
                // The geometry is rebuilt from the current plan with the same descriptor choice
                // planning used, so the tap lands on the regions the pane was drawn with.
                var plan = keypad.Plan;
                if (plan is null || PadFocusFactory.Of(plan) is not { } focus)
                {
                    return PaneInputResult.StaleEpoch(epoch);
                }
                var descriptor = popoverSizes is not null && !popoverMirror
                    ? InferDescriptorFromDesktop(popoverSizes, popoverRibbon)
                    : ResolvePaneDescriptor();
                var geometry = FocusGeometryFor(descriptor, descriptor.AllSizes(), focus);
                if (geometry is null)
                {
                    return PaneInputResult.StaleEpoch(epoch);
                }
                // Example: x 0.5 on a width of 400 tests pixel 200. The first touchable region
                // containing the point wins.
                double px = x * geometry.Width;
                double py = y * geometry.Height;
                var region = geometry.Regions.FirstOrDefault(r =>
                    r.Touch != PadFocusTouch.None
                    && px >= r.X && px <= r.X + r.Width
                    && py >= r.Y && py <= r.Y + r.Height);
                // Nothing touchable under the tap: acknowledged as not dispatched.
                if (region.Touch == PadFocusTouch.None)
                {
                    return PaneInputResult.Ok(command.Epoch, false);
                }
                if (region.Role == PadFocusRole.Allow)
                {
                    var allowed = keypad.PaneFocusAllow(DeveloperModeProvider, approval);
                    if (allowed == KeypadController.PaneKeyResult.DeveloperModeRequired) return PaneInputResult.DeveloperModeRequired();
                    if (allowed == KeypadController.PaneKeyResult.StaleApproval) return PaneInputResult.StaleEpoch(epoch);
                    return PaneInputResult.Ok(command.Epoch, allowed == KeypadController.PaneKeyResult.Dispatched);
                }
                if (region.Role == PadFocusRole.Deny)
                {
                    var denied = keypad.PaneFocusDeny(denyApproval);
                    if (denied == KeypadController.PaneKeyResult.StaleApproval) return PaneInputResult.StaleEpoch(epoch);
                    return PaneInputResult.Ok(command.Epoch, denied == KeypadController.PaneKeyResult.Dispatched);
                }
                if (region.Role == PadFocusRole.Send)
                {
                    var sent = keypad.PaneFocusSend(questionRequestId);
                    if (sent == KeypadController.PaneKeyResult.StaleApproval) return PaneInputResult.StaleEpoch(epoch);
                    return PaneInputResult.Ok(command.Epoch, sent == KeypadController.PaneKeyResult.Dispatched);
                }
                // Other hold regions act as a long press of their key; tap regions act as a
                // popover tap.
                if (region.Touch == PadFocusTouch.Hold)
                {
                    var held = keypad.PaneKeyInput(region.Key, true, DeveloperModeProvider, approval, denyApproval, questionRequestId);
                    if (held == KeypadController.PaneKeyResult.DeveloperModeRequired) return PaneInputResult.DeveloperModeRequired();
                    if (held == KeypadController.PaneKeyResult.StaleApproval) return PaneInputResult.StaleEpoch(epoch);
                    return PaneInputResult.Ok(command.Epoch, held == KeypadController.PaneKeyResult.Dispatched);
                }
                keypad.TapPopover(region.Key);
                return PaneInputResult.Ok(command.Epoch, true);
            }
            case PaneInputKind.OpenSettings:
            {
                // Only the three known Settings tabs are accepted. With no shell handler, the
                // command is acknowledged as not handled.
                if (command.SettingsTarget is not ("keypad" or "phone" or "checkSetup"))
                {
                    return PaneInputResult.BadRequest("invalid_target");
                }
                var open = OpenSettingsRequested;
                if (open is null)
                {
                    return PaneInputResult.Ok(command.Epoch, false);
                }
                open(command.SettingsTarget);
                return PaneInputResult.Ok(command.Epoch, true);
            }
            default:
                return PaneInputResult.BadRequest("invalid_kind");
        }
    }

    /// <summary>
    /// The preview switches its visibility through `SetPreviewVisible`.
    /// </summary>
    public SettingsPreview CreateSettingsPreview() => new SettingsPreview(SetPreviewVisible);

    /// <summary>
    /// Order matters here. Device state is reset, the state directory protected, and state files
    /// that are reparse points refused. `host.lock` is held exclusively for the whole run, so a
    /// second host fails to open it. Then core, phone pad, hook server and endpoint.json come up.
    /// `HostReady` fires once, followed by the adapter API, pane endpoint, sources and remote
    /// hosts. It never returns normally: whichever of hooks, display or core ends first ends the
    /// run.
    /// </summary>
    public async Task Run(CancellationToken token)
    {
        lock (sync)
        {
            deviceState = "Disconnected";
            revision++;
        }
        Changed?.Invoke();
        // JPEGs this process's keypad renderer encoded are trusted, so the device write path
        // skips decoding them again.
        KeyJpegOutput.Observer = TrustedKeyJpegs.Record;
        PrivatePipe.ProtectDirectory(stateDirectory);
        foreach (var name in new[] { "host.lock", "store.sqlite", "index.sqlite", "store.sqlite-wal", "store.sqlite-shm", "index.sqlite-wal", "index.sqlite-shm" })
        {
            var statePath = Path.Combine(stateDirectory, name);
            if (File.Exists(statePath) && (File.GetAttributes(statePath) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("State file is a reparse point");
            }
        }
        using var hostLock = new FileStream(Path.Combine(stateDirectory, "host.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        await using var core = new CoreRuntime();
        await core.Start(token);
        Emit("CORE_READY registrations.list 1.4.2");
        phonePad.Started();
        var endpoint = HookEndpoint.New();
        using var server = new HookPipeServer(endpoint, decisions, ApplyHookBody, ApplyHeldBody, Emit);
        ClaudeHooks.AtomicWrite(Path.Combine(stateDirectory, "endpoint.json"), JsonSerializer.Serialize(endpoint));
        // `HostReady` is cleared before it is invoked, so it fires at most once.
        var ready = HostReady;
        HostReady = null;
        ready?.Invoke();
        Emit("HOST_READY current-user pipe; mutual HMAC handshake");
        StartAdapterApi();
        StartPaneEndpoint();
        sourcesWanted = true;
        // Sources are started through the serialized chain, so a render stop issued meanwhile is
        // applied in order.
        await ReconcileSources();
        remoteHosts.Sync();
        foreach (var row in remoteHosts.Rows())
        {
            Emit($"REMOTE_HOST host={row.Alias} state={row.State}");
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        hostStarted = true;
        hookServerRunning = true;
        hookServerError = null;
        SyncPaneAvailability();
        var display = Display(linked.Token);
        var coreDone = core.Completion;
        var hooks = server.Run(linked.Token);
        try
        {
            // Any one of the three ending stops the host; cancellation by the caller is reported
            // as such, anything else as an `IOException` naming what stopped.
            var first = await Task.WhenAny(hooks, display, coreDone);
            if (first == hooks)
            {
                hookServerRunning = false;
                hookServerError = "Hook server stopped";
                SyncPaneAvailability();
            }
            linked.Cancel();
            if (token.IsCancellationRequested)
            {
                throw new OperationCanceledException(token);
            }
            throw new IOException(first == display
                ? "Display worker stopped"
                : first == hooks ? "Hook server stopped" : "Core runtime stopped");
        }
        finally
        {
            // Teardown: cancel, wait for the display loop and hook server with cancellation
            // swallowed, then stop endpoints. `sourcesWanted` is cleared before the source chain
            // is awaited, so queued steps become no-ops. A chain failure is only logged. Last come
            // sources, phone pad, remote hosts, policy and endpoint.json.
            hookServerRunning = false;
            hostStarted = false;
            linked.Cancel();
            try
            {
                try
                {
                    try { await display; }
                    catch (OperationCanceledException) { }
                }
                finally
                {
                    try { await hooks; }
                    catch (OperationCanceledException) { }
                }
            }
            finally
            {
                paneEndpoint.Stop();
                adapterApi.Stop();
                sourcesWanted = false;
                try
                {
                    await SourceOpsForTest;
                }
                catch (Exception e)
                {
                    Emit("SOURCES_FAILED " + e.GetType().Name);
                }
                await StopNativeSourcesAsync();
                phonePad.Stopped();
                remoteHosts.Dispose();
                policy.Dispose();
                File.Delete(Path.Combine(stateDirectory, "endpoint.json"));
                Emit("HOST_STOPPED");
            }
        }
    }

    /// <summary>
    /// Ignored while stopped. Bodies the store does not apply leave no trace. Applied ones mark the
    /// agent's hook as seen, log the event name and status, and publish.
    /// </summary>
    private void ApplyHookBody(string body)
    {
        if (renderStopped) return;
        AgentSession? session;
        lock (sync)
        {
            session = sessions.Apply(body);
            if (session is not null) revision++;
        }
        if (session is null) return;
        AgentReviewState.NoteHookArrived(session.Agent);
        using var document = JsonDocument.Parse(body);
        Emit("HOOK " + document.RootElement.GetProperty("hook_event_name").GetString() + " status=" + session.Status);
        Published(session);
    }

    /// <summary>
    /// Ignored while stopped. `revision` and `Changed` move even when no session results, so
    /// listeners rescan. Only a session gets logged and published.
    /// </summary>
    private void ApplyHeldBody(string agent, string payload)
    {
        if (renderStopped) return;
        AgentSession? session;
        lock (sync)
        {
            session = sessions.ApplyHeld(agent, payload);
            revision++;
        }
        Changed?.Invoke();
        if (session is null) return;
        Emit("HOOK PermissionRequest status=" + session.Status + " wait=1");
        Published(session);
    }

    /// <summary>
    /// Notes the agent, notifies listeners and rewrites status.json with the device state and
    /// visible sessions, through the atomic write helper.
    /// </summary>
    private void Published(AgentSession session)
    {
        Note(session.Agent);
        Changed?.Invoke();
        ClaudeHooks.AtomicWrite(Path.Combine(stateDirectory, "status.json"), JsonSerializer.Serialize(new
        {
            version = "1.4.2",
            deviceState = DeviceState,
            agents = Agents,
        }));
    }

    /// <summary>
    /// Finds a tracker session by uid, or null.
    /// </summary>
    public SessionSnapshot? Session(string sessionKey)
    {
        lock (sync) return sessions.Tracker.Sessions.FirstOrDefault(s => s.Uid == sessionKey);
    }

    public ApprovalDecisionOutcome Allow(string sessionKey, string? requestID = null, Func<bool>? presentationAcknowledged = null) =>
        Decide(sessionKey, true, requestID, presentationAcknowledged);

    public ApprovalDecisionOutcome Deny(string sessionKey, string? requestID = null, Func<bool>? presentationAcknowledged = null) =>
        Decide(sessionKey, false, requestID, presentationAcknowledged);

    /// <summary>
    /// Re-checks, under the lock, that the session is local, still awaiting this exact request,
    /// fresh, permitted for this choice and approvable from the keypad. Then it waits up to 10 s
    /// for the tracker's outcome. A timeout reports Expired.
    /// </summary>
    private ApprovalDecisionOutcome Decide(string sessionKey, bool allow, string? requestID, Func<bool>? presentationAcknowledged)
    {
        // A caller that cannot confirm the request is still on screen gets `Expired` without
        // touching the tracker.
        if (presentationAcknowledged is not null && !presentationAcknowledged())
        {
            return ApprovalDecisionOutcome.Expired;
        }
        string pendingRequestID;
        lock (sync)
        {
            var session = sessions.Tracker.Sessions.FirstOrDefault(s => s.Uid == sessionKey);
            if (session is null
                || session.Activity != SessionActivity.WaitingPermission
                || session.PendingApproval is not { } pending
                || !(session.HasApprovalRoute || session.Host == "local")
                || session.Host != "local"
                || !(ApproveFromKeypad.Approves(session.Agent) || NativeCodexDecision(pending.RequestID))
                || (requestID is not null && requestID != pending.RequestID)
                || !pending.IsFresh(DateTimeOffset.UtcNow)
                || !pending.Permits(allow))
            {
                return ApprovalDecisionOutcome.Expired;
            }
            pendingRequestID = pending.RequestID;
        }
        // The tracker reports through a callback; asynchronous continuations keep that callback
        // from resuming this caller on its thread.
        var decided = new TaskCompletionSource<ApprovalDecisionOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        sessions.Tracker.Decide(pendingRequestID, allow, outcome => decided.TrySetResult(outcome));
        // Blocks the calling thread for up to 10 s.
        var result = decided.Task.Wait(TimeSpan.FromSeconds(10)) ? decided.Task.Result : ApprovalDecisionOutcome.Expired;
        Emit($"KEYPAD_DECISION session={sessionKey} allow={(allow ? 1 : 0)} -> {result}");
        return result;
    }

    /// <summary>
    /// Checks under `sync` that the local session waits on this exact, fresh, answerable question
    /// from an agent allowed to answer from the keypad, and that the picks fit its questions. Then
    /// it waits up to 10 s for the outcome, reporting `Stale` on a timeout or a failed check. Kimi
    /// Code is allowed only for requests Kimi tracking recognises.
    /// </summary>
    public QuestionAnswerOutcome Answer(string sessionKey, IReadOnlyList<IReadOnlyList<int>> picks, string? requestID = null, Func<bool>? presentationAcknowledged = null)
    {
        if (presentationAcknowledged is not null && !presentationAcknowledged())
        {
            return QuestionAnswerOutcome.Stale;
        }
        string questionRequestID;
        string digest;
        lock (sync)
        {
            var session = sessions.Tracker.Sessions.FirstOrDefault(s => s.Uid == sessionKey);
            if (session is null
                || session.Activity != SessionActivity.WaitingQuestion
                || session.PendingQuestion is not { } question
                || question.RequestID is not { } id
                || question.Digest is not { } questionDigest
                || session.Host != "local"
                || !ApproveFromKeypad.Approves(session.Agent)
                || !(session.Agent == AgentKind.ClaudeCode
                    || session.Agent.IsExternal
                    || session.Agent == AgentKind.Antigravity
                    || (session.Agent == AgentKind.KimiCode && KimiCodeTracking.IsKimiRequest(id)))
                || !question.Answerable
                || !question.IsFresh(DateTimeOffset.UtcNow)
                || (requestID is not null && requestID != id)
                || !DecisionServer.PicksFit(picks, question.Questions))
            {
                return QuestionAnswerOutcome.Stale;
            }
            questionRequestID = id;
            digest = questionDigest;
        }
        var answered = new TaskCompletionSource<QuestionAnswerOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        sessions.Tracker.AnswerQuestion(questionRequestID, digest, picks, outcome => answered.TrySetResult(outcome));
        var result = answered.Task.Wait(TimeSpan.FromSeconds(10)) ? answered.Task.Result : QuestionAnswerOutcome.Stale;
        Emit($"KEYPAD_ANSWER session={sessionKey} questions={picks.Count} -> {result}");
        return result;
    }

    /// <summary>
    /// Port 0 lets the system pick one. Settings saved by an earlier `ConfigureAdapterApi` are
    /// replayed; a discovery error is logged rather than thrown so startup continues.
    /// </summary>
    public int StartAdapterApi()
    {
        int port = adapterApi.Start(0);
        if (adapterApiWanted is { } wanted)
        {
            try
            {
                adapterApi.SetEnabled(wanted.Enabled, wanted.Path);
            }
            catch (AdapterApiDiscoveryException e)
            {
                Emit("ADAPTER_API discovery: " + e.Message);
            }
        }
        Emit($"ADAPTER_API listening 127.0.0.1:{port}");
        return port;
    }

    /// <summary>
    /// True for a native Codex request id while native Codex approval is active.
    /// </summary>
    private bool NativeCodexDecision(string requestID) =>
        CodexNativeState.IsNativeRequestID(requestID) && sessions.Tracker.CodexNative.NativeApproval;

    /// <summary>
    /// Returns at once if already started. Codex app, approvals and desktop bus are attached to the
    /// tracker before starting, so their first output finds the tracker wired. Antigravity, Kimi
    /// Code and ZCode follow, each applying output under `sync` and raising `Changed`.
    /// </summary>
    public void StartNativeSources(
        ZCodeSource.Options? zcodeOptions = null,
        AntigravitySource.Options? antigravityOptions = null,
        CodexAppSource.Options? codexOptions = null,
        CodexApprovalSource.Options? codexApprovalOptions = null,
        CodexDesktopBusSource.Options? codexDesktopOptions = null,
        KimiCodeSource.Options? kimiCodeOptions = null)
    {
        if (zcode is not null) return;
        var app = new CodexAppSource(codexOptions ?? CodexAppSource.Options.Live, output =>
        {
            lock (sync)
            {
                sessions.Tracker.ApplyCodex(output);
                revision++;
            }
            Changed?.Invoke();
        });
        var approvals = new CodexApprovalSource(codexApprovalOptions ?? CodexApprovalSource.Options.Live(null), output =>
        {
            lock (sync)
            {
                sessions.Tracker.ApplyCodexApprovals(output);
                revision++;
            }
            Changed?.Invoke();
        });
        var desktop = new CodexDesktopBusSource(codexDesktopOptions ?? CodexDesktopBusSource.Options.Live, output =>
        {
            lock (sync)
            {
                sessions.Tracker.ApplyCodexDesktop(output);
                revision++;
            }
            Changed?.Invoke();
        });
        lock (sync)
        {
            sessions.Tracker.AttachCodex(app);
            sessions.Tracker.CodexNative.LocalApprovals = approvals;
            sessions.Tracker.CodexNative.Desktop = desktop;
        }
        codex = app;
        codexApprovals = approvals;
        codexDesktop = desktop;
        app.Start();
        approvals.Start();
        desktop.Start();
        Emit("SOURCE codex");

        AntigravitySource? agy = null;
        // The callback reads `agy.Latest`; the null guard covers a callback arriving before the
        // constructor's result is assigned.
        agy = new AntigravitySource(antigravityOptions ?? AntigravitySource.Options.Live, _ =>
        {
            if (agy is null) return;
            lock (sync)
            {
                sessions.Tracker.ApplyAntigravity(agy.Latest);
                revision++;
            }
            Changed?.Invoke();
        });
        antigravity = agy;
        lock (sync) sessions.Tracker.AttachAntigravity(agy);
        agy.Start();
        Emit("SOURCE antigravity store=" + agy.Settings.Root);

        KimiCodeSource? kimi = null;
        kimi = new KimiCodeSource(kimiCodeOptions ?? KimiCodeSource.Options.Live, _ =>
        {
            if (kimi is null) return;
            lock (sync)
            {
                sessions.Tracker.ApplyKimiCode(kimi.Latest);
                revision++;
            }
            Changed?.Invoke();
        });
        kimiCode = kimi;
        lock (sync) sessions.Tracker.AttachKimiCode(kimi);
        kimi.Start();
        Emit("SOURCE kimi-code store=" + kimi.Settings.Root);

        var z = new ZCodeSource(zcodeOptions ?? ZCodeSource.Options.Live, output =>
        {
            lock (sync)
            {
                sessions.Tracker.ApplyZCode(output);
                revision++;
            }
            Changed?.Invoke();
        });
        // ZCode hears acknowledgements from the tracker; `StopNativeSources` unhooks it.
        sessions.Tracker.ZCodeAcknowledged += z.Acknowledge;
        zcode = z;
        z.Start();
        Emit("SOURCE zcode store=" + z.Settings.Root);
    }

    /// <summary>
    /// Each field is cleared before its source stops, so `AnyNativeSource` turns false at once.
    /// Codex stops desktop bus first (blocking on it), then approvals and app, and is detached from
    /// the tracker under `sync`. Antigravity, Kimi Code and ZCode follow. Calling it again after a
    /// full stop does nothing.
    /// </summary>
    public void StopNativeSources()
    {
        var app = codex;
        var approvals = codexApprovals;
        var desktop = codexDesktop;
        codex = null;
        codexApprovals = null;
        codexDesktop = null;
        if (app is not null)
        {
            if (desktop is not null)
            {
                desktop.StopAsync().GetAwaiter().GetResult();
            }
            approvals?.Stop();
            app.Stop();
            lock (sync)
            {
                sessions.Tracker.CodexNative.LocalApprovals = null;
                sessions.Tracker.CodexNative.Desktop = null;
                sessions.Tracker.AttachCodex(null);
            }
        }
        var agy = antigravity;
        antigravity = null;
        if (agy is not null)
        {
            lock (sync) sessions.Tracker.AttachAntigravity(null);
            agy.Stop();
        }
        var kimi = kimiCode;
        kimiCode = null;
        if (kimi is not null)
        {
            lock (sync) sessions.Tracker.AttachKimiCode(null);
            kimi.Stop();
        }
        var z = zcode;
        zcode = null;
        if (z is null) return;
        sessions.Tracker.ZCodeAcknowledged -= z.Acknowledge;
        z.Stop();
    }

    /// <summary>
    /// Stops the Codex desktop bus asynchronously and clears it, so the synchronous stop that
    /// follows does not block on it.
    /// </summary>
    public async Task StopNativeSourcesAsync()
    {
        var desktop = codexDesktop;
        if (codex is not null && desktop is not null)
        {
            codexDesktop = null;
            await desktop.StopAsync().ConfigureAwait(false);
        }
        StopNativeSources();
    }

    /// <summary>
    /// Applies adapter policy and hues to the adapter API source and palette preferences to the
    /// store. It also remembers the enabled flag and path so a later `StartAdapterApi` reapplies
    /// them.
    /// </summary>
    public void ConfigureAdapterApi(
        bool enabled,
        IEnumerable<string> allowed,
        IEnumerable<string> denied,
        IReadOnlyDictionary<string, string>? approvedFingerprints = null,
        IReadOnlyDictionary<string, double>? hues = null,
        bool oneAlarmColour = false,
        string? discoveryPath = null,
        ColourKeysBy colourKeysBy = default,
        StateColours? stateColours = null)
    {
        // The discovery path defaults to the standard one for this process's environment.
        string path = discoveryPath ?? AdapterApiDiscovery.StandardPath(HookProtocol.ProcessEnvironment());
        var source = sessions.Tracker.AdapterAPI;
        source.SetPolicy(
            allowed.Select(a => new AgentKind(a)),
            denied.Select(a => new AgentKind(a)),
            approvedFingerprints?.ToDictionary(kv => new AgentKind(kv.Key), kv => kv.Value));
        var hueMap = hues ?? new Dictionary<string, double>();
        source.SetHues(hueMap.ToDictionary(kv => new AgentKind(kv.Key), kv => kv.Value));
        lock (sync)
        {
            sessions.SetPalettePreferences(hueMap, oneAlarmColour, colourKeysBy, stateColours);
            revision++;
        }
        adapterApiWanted = (enabled, path);
        adapterApi.SetEnabled(enabled, path);
        Changed?.Invoke();
    }

    public void RegenerateAdapterApiToken() => adapterApi.Regenerate();

    public AdapterApiStatus AdapterApiStatus => adapterApi.Status;

    public int? AdapterApiPort => adapterApi.Port;

    public IReadOnlyList<ExternalAdapterInfo> ExternalAdapters
    {
        get { lock (sync) return sessions.Tracker.ExternalAdapters; }
    }

    public IReadOnlyList<SessionSnapshot> TrackerSessions
    {
        get { lock (sync) return sessions.Tracker.Sessions; }
    }

    /// <summary>
    /// Only external or local sessions open. The session is acknowledged first. An external session
    /// must also accept the tap, and the URL is handed to `openUrl`. The log records only the URL
    /// scheme. Returns the URL when opened, else null.
    /// </summary>
    public Uri? OpenSession(string uid)
    {
        SessionSnapshot? session;
        lock (sync)
        {
            session = sessions.Tracker.Sessions.FirstOrDefault(x => x.Uid == uid);
        }
        if (session is null || !(session.Agent.IsExternal || session.Host == "local"))
        {
            return null;
        }
        lock (sync)
        {
            sessions.Tracker.AcknowledgeUid(session.Uid);
        }
        if (session.Agent.IsExternal && !sessions.Tracker.TapExternalSession(session.Uid))
        {
            return null;
        }
        var url = session.OpenURL;
        if (url is null) return null;
        bool opened = openUrl(url);
        Emit($"TAP {uid} -> {(opened ? "opened" : "open failed")} {url.Scheme}");
        return opened ? url : null;
    }

    /// <summary>
    /// Opens the URL with shell execution; a start failure returns false.
    /// </summary>
    private static bool OpenWithShell(Uri url)
    {
        // Local files and shares are never handed to the shell: it would run them.
        if (url.IsFile || url.IsUnc) return false;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(url.OriginalString) { UseShellExecute = true });
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    internal void ApplyHeldForTest(string agent, string payload) => ApplyHeldBody(agent, payload);

    internal void ApplyHookForTest(string body) => ApplyHookBody(body);

    internal DecisionServer Decisions => decisions;

    internal SessionTracker TrackerForTest => sessions.Tracker;

    internal Sessions SessionsForTest => sessions;

    internal void DeviceLineForTest(string line)
    {
        keypad.DeviceMessage(line);
        Emit(line);
    }

    /// <summary>
    /// Visible sessions under the given options at the given time.
    /// </summary>
    private IReadOnlyList<SessionSnapshot> VisibleSessions(ManagedDisplayOptions options, DateTimeOffset now)
    {
        lock (sync) return sessions.SnapshotWhere(a => SessionVisibility.Keep(a, options, now));
    }

    /// <summary>
    /// Writes the renderer flag only on a change.
    /// </summary>
    private void UpdateOrbSharing(bool tiles)
    {
        if (orbSharing == tiles) return;
        orbSharing = tiles;
        keypad.Renderer.OrbFramesWanted = tiles;
    }

    /// <summary>
    /// Orb frames for session keys among the first nine keys, taken from the keypad renderer's
    /// latest frames.
    /// </summary>
    private IReadOnlyDictionary<int, int[]> OrbFramesOf(PadLayout layout)
    {
        var frames = new Dictionary<int, int[]>();
        for (int i = 0; i < 9 && i < layout.Keys.Count; i++)
        {
            if (layout.Keys.ElementAtOrDefault(i) is KeyContent.Session && keypad.Renderer.OrbFrame(i) is { } frame)
            {
                frames[i] = frame;
            }
        }
        return frames;
    }

    /// <summary>
    /// Set as the keypad's frame-planned callback. When the phone's "state wanted" flag flips, it
    /// logs and resets first-publish tracking. It returns early with no tile demand and no state
    /// wanted. Otherwise it requests phone tiles and state through `phoneFrames`, with a hub
    /// summary only in focus and orb frames only for 2x4 hub tiles.
    /// </summary>
    public void PublishPhoneFrame(PadLayout layout, TopicPresentation? topics, DateTimeOffset now)
    {
        var demand = phonePad.FrameDemand;
        UpdateOrbSharing((popoverSizes is not null && !popoverMirror)
            || IsPaneLiveReady()
            || demand.Keys.Any(l => l.Kind == PadTileKind.Rect2x4));
        var status = phonePad.Host.Status;
        if (status.StateWanted != phoneStateWanted)
        {
            phoneStateWanted = status.StateWanted;
            Interlocked.Exchange(ref phoneStatePublished, 0);
            Emit($"PHONE_PAD state wanted={(status.StateWanted ? 1 : 0)} connected={status.Connected}");
        }
        Action<PadStateOutput>? publishState = status.StateWanted
            ? state =>
            {
                if (Interlocked.Exchange(ref phoneStatePublished, 1) == 0)
                {
                    Emit($"PHONE_PAD state first publish page={state.Page}/{state.PageCount} surfaces={string.Join("|", state.Surfaces.Select(surface => surface ?? "-"))} theme={state.Theme}");
                }
                phonePad.Host.PublishState(
                    PadStateJson.ToObject((Dictionary<string, object>)state.Model),
                    state.Surfaces,
                    state.Theme,
                    state.Page,
                    state.PageCount,
                    state.Map,
                    state.Focus);
            }
            : null;
        if (demand.Count == 0 && publishState is null) return;
        var plan = new PadPlan
        {
            Layout = layout,
            Page = keypad.CurrentPage,
            PageCount = keypad.PageCount,
            Topics = topics,
        };
        var padSessions = keypad.DemoActive ? keypad.PadSessions : TrackerSessions;
        HubSummary? hub = null;
        if (PadFocusFactory.Of(plan) is not null)
        {
            hub = new HubSummary(padSessions.Where(s => s.Activity != SessionActivity.Empty).ToList(), keypad.CurrentPage, "HID");
        }
        bool hubTiles = demand.Keys.Any(l => l.Kind == PadTileKind.Rect2x4);
        phoneFrames.Request(
            plan,
            now,
            PadLook(),
            demand,
            hub,
            (tileLayout, page, count, map, frames, time) =>
                phonePad.Host.Publish(page, count, map, frames, time, tileLayout, null),
            publishState,
            hubTiles ? OrbFramesOf(layout) : null,
            padSessions);
    }

    /// <summary>
    /// Opens the keypad device session and hooks system events, starts the keypad frame loop as a
    /// long-running worker, and runs the host loop every 250 ms. Each pass reads managed options,
    /// polls sources, ticks the store, detects background sessions and agent detection changes, and
    /// updates the keypad. The finally unhooks everything, stops the worker and shuts the keypad
    /// down.
    /// </summary>
    private async Task Display(CancellationToken token)
    {
        // VELTARO_KEYPAD_STANDIN points the host at the keypad stand-in where no HID keypad exists.
        var standIn = Veltaro.Stubs.KeypadStandIn.StandInKeypad.FromEnvironment();
        // Without an environment override, devices are found by HID usage page and usage. A named
        // mutex arbitrates the keypad between processes.
        await using var device = new DeviceSession(
            standIn?.Enumerate ?? (() => HidInterfaces.List()
                .Where(d => d.UsagePage == 0xFF43 && d.Usage == 0x1A10)
                .Select(d => d.Path)
                .ToArray()),
            standIn?.Open ?? Veltaro.Device.Keypad.Open,
            line =>
            {
                keypad.DeviceMessage(line);
                Emit(line);
            },
            () => { },
            new NamedMutexKeypadArbiter("Local\\Veltaro-Keypad"));
        keypad.Attach(device);
        device.KeyChanged += (key, down) => Emit($"KEY_{(down ? "DOWN" : "UP")} index={key}");
        device.PageChanged += (button, down) => Emit($"PAGE_{(down ? "DOWN" : "UP")} {button}");
        // Lock and unlock, and console or remote disconnect and connect, mark the display away or
        // back for the keypad.
        SessionSwitchEventHandler sessionSwitch = (_, e) =>
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    keypad.DisplayChanged(DisplayAway.Locked, true, "locked");
                    break;
                case SessionSwitchReason.SessionUnlock:
                    keypad.DisplayChanged(DisplayAway.Locked, false, "unlocked");
                    break;
                case SessionSwitchReason.ConsoleDisconnect:
                case SessionSwitchReason.RemoteDisconnect:
                    keypad.DisplayChanged(DisplayAway.SessionInactive, true, "session inactive");
                    break;
                case SessionSwitchReason.ConsoleConnect:
                case SessionSwitchReason.RemoteConnect:
                    keypad.DisplayChanged(DisplayAway.SessionInactive, false, "session active");
                    break;
            }
        };
        EventHandler<DeviceListChangedEventArgs> deviceListChanged = (_, _) => keypad.DeviceListChanged();
        PowerModeChangedEventHandler powerModeChanged = (_, e) =>
        {
            if (e.Mode == PowerModes.Suspend)
            {
                keypad.SystemSleep();
            }
            else if (e.Mode == PowerModes.Resume)
            {
                keypad.SystemWake();
            }
        };
        SystemEvents.SessionSwitch += sessionSwitch;
        HidInterfaces.Changed += deviceListChanged;
        using var power = new PowerNotifications();
        power.SettingChanged += (setting, data) => keypad.DisplayPowerSettingChanged(setting, data);
        power.Start();
        SystemEvents.PowerModeChanged += powerModeChanged;
        // Auto takeover on launch defaults to on when policy leaves it unset.
        keypad.SetTakeover(ManagedDisplay.Read(displayValue).AutoTakeOverOnLaunch ?? true, true);
        // From here on each keypad frame plan also feeds the phone pad.
        keypad.FramePlanned = PublishPhoneFrame;
        PadEngine.Diagnostic += Emit;
        using var frames = CancellationTokenSource.CreateLinkedTokenSource(token);
        var worker = Task.Factory.StartNew(
            () => keypad.RunAsync(frames.Token),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default).Unwrap();
        try
        {
            try
            {
                while (!token.IsCancellationRequested && !worker.IsCompleted)
                {
                    // While stopped the loop parks until resumed, the worker ends or the token is
                    // cancelled. It then re-checks the flag and loops.
                    if (renderStopped)
                    {
                        Task resume;
                        lock (renderGate)
                        {
                            resume = displayResume.Task;
                        }
                        Emit("RENDER_STOP host loop parked");
                        await Task.WhenAny(resume, worker).WaitAsync(token);
                        if (!renderStopped)
                        {
                            Emit("RENDER_STOP host loop running");
                        }
                        continue;
                    }
                    // Options are re-read every pass and also stored in `managed` for the other
                    // threads.
                    var options = managed = ManagedDisplay.Read(displayValue);
                    foreach (var body in sources.Poll())
                    {
                        AgentSession? session;
                        lock (sync)
                        {
                            session = sessions.Apply(body);
                            if (session is not null) revision++;
                        }
                        if (session is not null)
                        {
                            Emit($"SOURCE {session.Agent} status={session.Status}");
                            Note(session.Agent);
                            Changed?.Invoke();
                        }
                    }
                    lock (sync)
                    {
                        // Background sessions are shown only when the value is a non-zero integer.
                        sessions.Tracker.SetShowBackgroundSessions(displayValue("showBackgroundSessions") is int and not 0);
                        sessions.Tick();
                    }
                    var now = DateTimeOffset.UtcNow;
                    bool background;
                    lock (sync)
                    {
                        background = sessions.Tracker.AnyBackgroundSession();
                    }
                    if (background && !backgroundSessionSeen)
                    {
                        backgroundSessionSeen = true;
                        BackgroundSessionDetected?.Invoke();
                    }
                    bool detectionChanged = false;
                    lock (sync)
                    {
                        // Agent detection runs every pass; only a change in the joined states
                        // notifies listeners.
                        var signature = string.Join("|", AgentHooks.Detect().Select(d => d.State));
                        if (signature != detectionSignature)
                        {
                            detectionSignature = signature;
                            revision++;
                            detectionChanged = true;
                        }
                    }
                    if (detectionChanged)
                    {
                        Changed?.Invoke();
                    }
                    // Hands the keypad its settings and the sessions visible now; the worker plans
                    // frames from them.
                    keypad.Update(KeypadSettings.Read(displayValue, options), VisibleSessions(options, now));
                    await Task.Delay(TimeSpan.FromSeconds(0.25), token);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }
        finally
        {
            SystemEvents.SessionSwitch -= sessionSwitch;
            HidInterfaces.Changed -= deviceListChanged;
            SystemEvents.PowerModeChanged -= powerModeChanged;
            power.Dispose();
            // The worker is stopped and awaited before keypad shutdown, so shutdown does not race
            // the frame loop.
            frames.Cancel();
            try
            {
                await worker;
            }
            catch (OperationCanceledException)
            {
            }
            await keypad.ShutdownAsync();
            keypad.FramePlanned = null;
            PadEngine.Diagnostic -= Emit;
        }
        // Caller cancellation surfaces as cancellation. Otherwise the worker is awaited so its
        // failure, or its normal end, becomes this task's result.
        token.ThrowIfCancellationRequested();
        await worker;
    }
}

/*
 * Runs the desktop application: it wires one background host to the settings window, tray icon,
 * popover, global hotkeys, licensing, offers, sync, telemetry and updates. OnLaunched builds the
 * controllers in a fixed order and subscribes local closures to the Changed events of prefs,
 * policy, host, gate, account and the licence bootstrap, so drive gates, pad availability, offer
 * surfaces and hotkeys are recomputed after each change, mostly on the UI dispatcher. Licence and
 * offer state sit in fields that the local functions ApplyLicence, ApplyPadEntitlement and
 * RefreshUi read and write. The runtime runs on a thread-pool task until the shared stop token is
 * cancelled. Quit and QuitNow cancel that token, wait for the task, then tear down through
 * FinishQuit in the step order QuitOrder gives. Closing the window only hides it.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Win32;
using Veltaro.Host;
using Veltaro.Host.Licensing;
using Veltaro.PhonePad;
using Veltaro.Render;
using Veltaro.Sessions;

namespace Veltaro.App;

/// <summary>Desktop executable shell.</summary>
public sealed partial class Shell : Application
{
    /// <summary>
    /// Reported in the start log and given to the install claim client, beta gate, trial
    /// generation, update controller and feedback queue. It is also compared with the pending
    /// update version at launch.
    /// </summary>
    const string AppVersion = "1.4.2";

    readonly AppSettingsStore prefs = new();
    readonly LaunchAtLogin login = new(new RunKeyStartupStore("Veltaro"));
    readonly EnterprisePolicy policy = new();
    readonly HostService host;
    readonly IKeypadOwnership ownership;
    readonly RuntimeSupervisor runtime;
    /// <summary>
    /// Shared cancellation source for the install funnel, the runtime task and the activation gate.
    /// Quit and QuitNow cancel it, and that is how the runtime loop is told to end.
    /// </summary>
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Serialises log writes, since host and runtime events can call Line from other threads. The
    /// Log quit step takes the same lock, so no write can overlap disposal.
    /// </summary>
    readonly object logSync = new();
    readonly WindowsSettingsStore settings = new();
    /// <summary>
    /// Makes quitting idempotent: Quit, QuitNow and FinishQuit each return early when their Begin
    /// call on this guard refuses.
    /// </summary>
    readonly QuitGuard quitGuard = new();
    AppLog log;
    SettingsWindow settingsUi;
    BackgroundSessionsPrompt backgroundPrompt;
    PopoverWindow popover;
    TrayIcon tray;
    GlobalHotkeys hotkeyWindow;
    HotkeySet hotkeys;
    OnboardingWindow onboarding;
    /// <summary>
    /// The runtime task. It stays null in screenshot mode, and Quit and QuitNow then treat the
    /// runtime as already finished.
    /// </summary>
    Task running;

    readonly IOverlayRequests overlayRequests;
    /// <summary>
    /// Delegates assigned inside OnLaunched, so RouteUri, which sits outside it, can run the same
    /// account and licence checks as the launch code.
    /// </summary>
    Func<bool> urlAccountAllowsUse;
    Func<bool> urlLicenseAllowsUse;
    Action recheckLicence;
    Action recheckLicenceAfterResume;
    AccountController account;
    SettingsSyncController sync;
    InstallFunnel installFunnel;
    TelemetryController telemetry;
    UpdateController updates;
    BetaGateController gate;
    FeedbackQueue feedbackQueue;
    DispatcherTimer feedbackTimer;
    PowerModeChangedEventHandler syncOnResume;
    DispatcherTimer demoPoll;
    /// <summary>
    /// Set by the tray's end-session callback, so a second end-session notification is ignored.
    /// </summary>
    bool endingSession;

    // The licence verdict the drive gate and the offer surfaces read.
    LicenceVerdict licence;
    DispatcherQueue ui;
    /// <summary>
    /// Written from a thread-pool task when a trial start fails and read on the UI thread, hence
    /// the Volatile accesses.
    /// </summary>
    bool licenceLoadFailed;

    // Trial offers: banner above the tile, card while checkout drives.
    LicenseBootstrap licenceBootstrap;
    TimeZoneInfo zone;
    OfferBannerVisibility bannerVisibility;
    string offerLine;
    AppNotifier notifier;
    /// <summary>
    /// True while an offer request is in flight; RequestOffer returns early while it is set, so
    /// repeated clicks don't stack requests.
    /// </summary>
    bool offerBusy;
    OfferPanels.Actions offerActions;
    Veltaro.Host.Licensing.OfferClient offerClient;

    // Screenshot-only value: the trial days left the screenshot mode asks for.
    int shotDays;

    public Shell()
    {
        host = new HostService(policy, null, SettingsDisplay.Reader(EnterprisePolicy.DisplayValue, prefs.Resolved, null), null, null, null, null);
        ownership = new HostKeypadOwnership(host);
        overlayRequests = new HostOverlayRequests(host);
        runtime = new RuntimeSupervisor(host);
        Program.StartupLog("UI_RESOURCES_START");
        // Keep the last exception in the process-start log.
        UnhandledException += (_, e) =>
        {
            // Flattens the exception text onto one log line by replacing newlines with " | ", and
            // writes the HRESULT as eight hex digits with no prefix.
            Program.StartupLog(
                $"UI_UNHANDLED {e.Exception.GetType().Name} HRESULT={e.Exception.HResult:X8} {e.Message} | {e.Exception.ToString().Replace(Environment.NewLine, " | ")}");
            ExitRecorder.RecordCrash(e.Exception);
        };
        InitializeComponent();
        Program.StartupLog("UI_RESOURCES_READY");
    }

    /// <summary>
    /// Order matters here. The log must exist before any handler that calls Line fires, the licence
    /// closures need gate and licenceBootstrap, and RefreshUi needs ui. Popover and tray are built
    /// after the closures that touch them, which use ?. until then.
    /// </summary>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Program.StartupLog("UI_LAUNCHED");
        // The state directory is protected before the log file inside it is checked and opened.
        PrivatePipe.ProtectDirectory(HookProtocol.StateDirectory);
        var logPath = Path.Combine(HookProtocol.StateDirectory, "app.log");
        // Refuse to log through a redirected file: a symlink or junction in
        // front of app.log would let the rotations below reach anywhere the
        // process can write.
        if (File.Exists(logPath) &&
            (File.GetAttributes(logPath) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Log is a reparse point");
        // The size passed to AppLog.For is 20 * 1024 * 1024 = 20,971,520 bytes.
        log = AppLog.For(logPath, 20 * 1024 * 1024);
        // Host and runtime events may arrive off the UI thread, so they go through Line and its
        // lock rather than writing to log directly.
        host.Log += line => Line(line);
        runtime.Log += line => Line(line);
        log.WriteLine($"{DateTimeOffset.UtcNow:O} APP_START Veltaro version={AppVersion} AUMID={PackageIdentity.AppUserModelId ?? "com.veltaro.app"} PACKAGE_IDENTITY={PackageIdentity.FullName ?? "unpackaged"}");
        policy.Changed += () => Line($"{DateTimeOffset.UtcNow:O} POLICY RemoteHostsAllowed={policy.RemoteHostsAllowed}");
        log.WriteLine($"{DateTimeOffset.UtcNow:O} POLICY RemoteHostsAllowed={policy.RemoteHostsAllowed}");
        prefs.Changed += () => Line($"{DateTimeOffset.UtcNow:O} SETTINGS_CHANGED {prefs.FilePath}");
        // Restore a lock force quit left uncovered, now and on every settings change.
        SettingsMigrations.ForceRestoreOnQuit(prefs);
        prefs.Changed += () => SettingsMigrations.ForceRestoreOnQuit(prefs);

        // Funnel attribution: the install code is minted and claimed here.
        // Screenshot mode creates nothing and claims nothing.
        if (!SettingsScreenshot.Active)
        {
            // The funnel gets a code store in the state directory and a claim client keyed by
            // machine id and app version; its own log lines go through Line.
            var funnel = new InstallFunnel(
                new InstallCodeStore(HookProtocol.StateDirectory),
                new InstallClaimClient(MachineID.Resolve(), AppVersion),
                Line);
            // Started on the shared stop token so it ends at quit. Keeping it in installFunnel
            // lets RouteUri accept install codes; in screenshot mode the field stays null and
            // those become no-ops.
            funnel.Start(stop.Token);
            InstallFunnel.Attach(funnel);
            installFunnel = funnel;
        }

        // Reads adapter API settings from display values, where policy takes precedence over
        // prefs, and applies them to the host. A discovery failure is logged instead of thrown, so
        // a bad setting cannot break launch or the Changed handlers that rerun this.
        void ApplyAdapterTrust()
        {
            try
            {
                AdapterApiSettings.Apply(host, AdapterApiSettings.Read(EnterprisePolicy.DisplayValue, prefs.Resolved()));
            }
            catch (AdapterApiDiscoveryException error)
            {
                // Uses ?. and the lock directly because this also runs later from prefs and policy
                // Changed handlers.
                lock (logSync) log?.WriteLine(
                    $"{DateTimeOffset.UtcNow:O} ADAPTER_API {error.Message}");
            }
        }

        // Applied once now, then again after every prefs or policy change.
        ApplyAdapterTrust();
        prefs.Changed += ApplyAdapterTrust;
        policy.Changed += ApplyAdapterTrust;

        // First-use trust memory. Rewrite the one array from the fingerprints
        // the host is running instead of editing paths or capabilities.
        host.Changed += () =>
        {
            // Adopt receives each running external adapter as raw id, allowed flag and
            // registration fingerprint. A null result means there is nothing to store, and prefs
            // are left untouched.
            var retained = AdapterApiSettings.Adopt(
                prefs.Resolved(),
                host.ExternalAdapters
                    .Select(a => (a.Id.RawValue, a.Access == ExternalAdapterAccess.Allowed, a.RegistrationFingerprint)));
            if (retained is not null) prefs.Set(
                "allowedExternalFingerprints", retained);
        };

        // Links are opened by handing the URL to the shell; account log lines get a UTC timestamp
        // prefix.
        account = new AccountController(
            null, null, null, null,
            url => Process.Start(new ProcessStartInfo
            {
                FileName = url.ToString(), UseShellExecute = true,
            }),
            null, null, true,
            line => Line($"{DateTimeOffset.UtcNow:O} {line}"));

        // No trial banner is ever due here, and dismissal does nothing; both are handed to the
        // settings window as its banner hooks.
        TrialBanner? DueBanner() => null;

        void DismissTrialBanner()
        {
        }

        // Prefs sync goes through AppSettingsSync; the account is attached so sync can follow
        // sign-in.
        sync = new SettingsSyncController(settings, null, null, null, null, null, null, null,
            new AppSettingsSync(prefs),
            line => Line($"{DateTimeOffset.UtcNow:O} {line}")) { Account = account };
        host.PhonePad.AttachAccount(account);
        // Keeps Away policy in step with prefs. Hook reconciliation is attached only when the
        // phone pad actually has an Away runtime.
        var awayPolicySync = new AwayPolicySyncCoordinator(prefs, host.PhonePad.Away, null);
        prefs.Changed += awayPolicySync.OnPrefsChanged;
        var awayRuntime = host.PhonePad.Away;
        if (awayRuntime != null) awayRuntime.Changed += awayPolicySync.ReconcileHooks;

        // A verified role starts the sync listener and pulls once; no role
        // stops it.
        account.OnVerifiedRole += role =>
        {
            if (role != null)
            {
                // Fire and forget; StartSync awaits Start before Poll, so the first pull always
                // runs on a started listener.
                _ = StartSync();
            }
            else
            {
                sync.Stop();
            }
        };

        async Task StartSync()
        {
            await sync.Start();
            await sync.Poll();
        }

        // Developer access depends on the signed-in profile; a missing account counts as not
        // signed in.
        bool DeveloperAccess() => AccountDeveloperAccess.IsOn(account?.Profile, account?.IsSignedIn ?? false);

        // The gate lambda reads the gate field lazily because gate is assigned after this; until
        // then it reports false.
        telemetry = new TelemetryController(
            settings,
            TelemetryEnvironment.OfThisApp(),
            null, null, null, null,
            DeveloperAccess,
            () => gate != null && !gate.Verdict.AllowsUse,
            () => prefs.GetString("colourKeysBy"),
            "msi", null, null);

        // The beta licence gate.
        StatusFetchShare betaFetchShare = new(null, null, null);
        // The beta gate shares betaFetchShare with the update controller created further down, so
        // both fetchers draw from one share.
        gate = new BetaGateController(
            AppVersion,
            null,
            () => telemetry?.ReportHeaders(),
            null, null, null,
            TrialSwitch.Production(AppVersion),
            betaFetchShare);

        // Free beta is decided from the app version and whether the gate's trial switch is on.
        bool FreeBeta() => BetaStatus.FreeBeta(AppVersion, gate.TrialSwitch.IsOn);

        // Captured on the UI thread; RefreshUi, OnAwayChanged and the failed-trial path enqueue
        // onto it from other threads.
        ui = DispatcherQueue.GetForCurrentThread();
        // Screenshot mode gets an empty licence, so no real trial bootstrap starts.
        licenceBootstrap = SettingsScreenshot.Active
            ? SettingsScreenshot.EmptyLicence()
            : LicenseBootstrap.Start(gate);

        // A signed-in account's funded grant is a licence.
        var accountLicence = new AccountLicenceActivation(account, licenceBootstrap);

        // Both start cleared, so the first ApplyLicence sees no licence and no load failure.
        licence = null;
        licenceLoadFailed = false;
        // Recomputes the keypad drive gate from free beta, the gate verdict, the current licence
        // and whether Away is active. The second argument says whether use is allowed; the third
        // says whether the state is settled enough to decide, and only that one reads the
        // load-failure flag.
        void ApplyLicence()
        {
            host.Keypad.SetDriveGate(
                true,
                DriveGate.LicenseAllowsUse(FreeBeta(), gate.Verdict.AllowsUse, licence, host.PhonePad.Away?.IsAwayActive ?? false),
                DriveGate.LicenceReady(FreeBeta(), gate.Verdict.AllowsUse, licence, Volatile.Read(ref licenceLoadFailed), host.PhonePad.Away?.IsAwayActive ?? false));
        }

        // Phone-and-Away's own access, fed from the same sources.
        void ApplyPadEntitlement()
        {
            // When rendering is stopped and the pad would be Ready, the pane is told
            // LicenseRequired instead. For example, RenderStopped true and Ready give
            // LicenseRequired, while RenderStopped false and Ready give Ready; other pad states
            // pass through unchanged.
            PadHostStateKind PadAvailable() =>
                DriveGate.PadAvailability(FreeBeta(), gate.Verdict.AllowsUse, licence,
                    host.PhonePad.Away?.IsAwayActive ?? false);
            var pad = PadAvailable();
            host.PhonePad.SetAvailability(pad);
            host.SetPaneAvailability(
                host.RenderStopped && pad == PadHostStateKind.Ready ? PadHostStateKind.LicenseRequired : pad);
        }

        // Each function runs once now and again on gate changes; ApplyLicence also follows account
        // changes.
        gate.Changed += ApplyLicence;
        account.Changed += ApplyLicence;
        ApplyLicence();
        gate.Changed += ApplyPadEntitlement;
        ApplyPadEntitlement();

        // What the offer surfaces read.
        zone = TimeZoneInfo.Local;
        bannerVisibility = new OfferBannerVisibility();
        offerClient = new Veltaro.Host.Licensing.OfferClient();

        // Clicking a posted notification shows the popover through the UI queue.
        notifier = new AppNotifier(Line, () => ui.TryEnqueue(ShowPopover));

        offerLine = null;
        offerBusy = false;

        // Evaluates the offer phase from the licence and the trial dates. With no trial the dates
        // are null, and now falls back to the UTC clock.
        OfferEvaluation CurrentOffer()
        {
            var trial = licenceBootstrap.Trial;
            return OfferSchedule.Evaluate(licence, FreeBeta(), gate.Verdict.AllowsUse,
                trial?.TrialStartDate, trial?.TrialEnd, trial?.EffectiveNow ?? DateTimeOffset.UtcNow,
                zone, host.PhonePad.Away?.IsAwayActive ?? false, trial?.EffectiveTrialDays);
        }

        LicenseCard CurrentLicenceCard()
        {
            // The free-beta line applies only when the gate checker applies and free beta is on.
            bool freeBetaApplies = gate.Checker.Applies && FreeBeta();
            // Null when the gate allows use; otherwise the verdict's message, or an empty string
            // when it has none.
            string gateMessage = !gate.Verdict.AllowsUse ? gate.Verdict.Message ?? "" : null;
            bool licenceKnown = licence != null;
            // With no licence yet the card shows Expired, but licenceKnown is false, so Make is
            // told the state isn't known.
            LicenseState state = licence != null
                ? LicenceVerdictMap.ToCardState(licence)
                : new LicenseState.Expired();
            return LicenseCard.Make(freeBetaApplies, gateMessage, licenceKnown, state,
                licenceBootstrap.Trial?.Checking ?? false, 10);
        }

        // The one offer request: busy while it runs, then either the
        // checkout page or a line on the card.
        async Task RequestOffer()
        {
            // Single-flight: a call made while a request runs is dropped.
            if (offerBusy) return;
            var trial = licenceBootstrap.Trial;
            // There is nothing to request without a trial or outside a phase that runs offers.
            if (trial == null || !OfferViews.RunsOffer(CurrentOffer().Phase)) return;
            offerBusy = true;
            offerLine = null;
            // Redraws once with busy set and the old line cleared before the await.
            RefreshUi();
            OfferResult offerResult;
            try
            {
                // Any exception other than out-of-memory becomes a Failed result, so offerBusy is
                // reset below on every path that returns.
                offerResult = await offerClient.RequestAsync(trial.MachineID, trial.TrialStartDate, CancellationToken.None);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                offerResult = new OfferResult(OfferResultKind.Failed, null);
            }
            offerBusy = false;
            // The phase is read again after the await. If it has left Trial30 in the meantime, the
            // result is logged and dropped without a card line or a launch.
            var phase = CurrentOffer().Phase;
            if (phase is not OfferPhase.Trial30)
            {
                offerLine = null;
                Line($"{DateTimeOffset.UtcNow:O} OFFER request -> {offerResult.Kind}, dropped: the offer phase ended meanwhile");
                RefreshUi();
                return;
            }
            // Offline and Failed put a line on the card; every other kind, Open included, clears
            // it.
            offerLine = offerResult.Kind switch
            {
                OfferResultKind.Offline => "Connect to the internet to use this offer.",
                OfferResultKind.Failed => "Veltaro couldn't open the offer. Try again in a minute.",
                _ => null,
            };
            Line($"{DateTimeOffset.UtcNow:O} OFFER request -> {offerResult.Kind}");
            if (offerResult.Kind == OfferResultKind.Open && offerResult.Url != null)
            {
                // The checkout link is the returned URL's original string passed through
                // InstallFunnel.Buy.
                _ = Windows.System.Launcher.LaunchUriAsync(new Uri(InstallFunnel.Buy(offerResult.Url.OriginalString)));
            }
            else
            {
                // A non-open result shows the banner again and may open the panel, depending on
                // whether this process owns the foreground window and whether the popover is
                // already visible.
                bannerVisibility.Show();
                if (OfferFocus.OpensPanelOnFailure(VeltaroInForeground(), popover is { Visible: true }))
                    ShowPopover();
            }
            RefreshUi();
        }

        // The locked-licence re-read, run when the panel opens.
        void RecheckLicence()
        {
            // Only a licence that denies use is read again; a null licence, or one that allows
            // use, leaves things alone.
            if (licence is { AllowsUse: false }) licenceBootstrap.RecheckLocked();
        }
        recheckLicence = RecheckLicence;

        // The wording a surface quoting a takeover's refusal reads.
        host.TakeoverRefusedLine = () =>
            LicenceStateCopy.TakeoverRefused(licence);

        // The resume half of the re-read is gated on the state it would
        // change.
        void ResumeRecheck() => licenceBootstrap.RecheckLockedAfterResume(
            () => licence is { AllowsUse: false }, null);
        // Stored in a field so the power-mode handler can invoke it; the gate lambda is checked
        // when the resume re-read runs.
        recheckLicenceAfterResume = ResumeRecheck;

        offerActions = null;
        // Callable from any thread because all the work is enqueued. Each queued item reads the
        // current state when it runs, so several quick calls each redraw from the latest values.
        void RefreshUi()
        {
            ui.TryEnqueue(() =>
            {
                // One invocation: evaluate once, apply everywhere, then tell
                // every surface to redraw from what is now current.
                var offer = CurrentOffer();

                // expired holds the render-stopped state from before this pass. Comparing it with
                // the new one drives both the retake and the phase log line.
                bool expired = host.RenderStopped;
                host.SetRenderStopped(offer.RenderStopped);
                ApplyPadEntitlement();
                // RetakeOnResume decides from the old stopped state, the new one, and the takeover
                // setting resolved from policy and prefs.
                if (OfferViews.RetakeOnResume(expired, offer.RenderStopped,
                        SettingsDisplay.Takeover(EnterprisePolicy.DisplayValue, prefs.Resolved(), null)))
                {
                    // A cleared lockout takes the keys back when takeover is on.
                    ownership.SetTakeover(true);
                }
                if (expired != offer.RenderStopped)
                {
                    Line(
                        $"{DateTimeOffset.UtcNow:O} OFFER phase={offer.Phase} renderStopped={offer.RenderStopped}");
                }
                // Milestone notices are tracked as prefs keys: the first lambda tests whether a
                // key is set, the second sets it to true.
                var note = OfferViews.MilestoneNotice(offer, key => prefs.Get(key) != null,
                    key => prefs.Set(key, true), zone);
                if (note != null) notifier.Post(note);
                // Banner and card get the same line, busy flag and actions; popover and tray may
                // still be null on calls made before they are built.
                popover?.SetOfferBanner(OfferViews.Banner(offer, bannerVisibility, zone), offerLine, offerBusy, offerActions);
                popover?.SetOfferCard(OfferViews.Card(offer, CurrentLicenceCard(), false, zone), offerLine, offerBusy, offerActions);
                tray?.Refresh();
            });
        }

        // Assigned after RefreshUi is defined; any redraw queued earlier passes null actions to
        // the popover.
        offerActions = new OfferPanels.Actions(
            // Review a price: the one request.
            () => _ = RequestOffer(),
            () =>
            {
                // "No thanks": records the dismissal and keeps the free
                // foundation.
                bannerVisibility.Hide(CurrentOffer());
                // Clearing the line drops any stale failure text left from an earlier request.
                offerLine = null;
                RefreshUi();
            },
            () =>
            {
                popover?.Close();
                settingsUi?.Open("license");
            },
            action =>
            {
                // Card buttons map onto the same request, the licence pane of settings, online
                // re-checks, and external mail or pricing links.
                switch (action)
                {
                    case OfferCardAction.RequestOffer:
                        RequestOffer();
                        break;
                    case OfferCardAction.DownloadUpdate:
                        popover?.Close();
                        settingsUi?.RunLicenceUpdate();
                        break;
                    case OfferCardAction.CheckNow:
                        // Both checks run inside the licence bootstrap; its Changed event then
                        // drives the redraw.
                        licenceBootstrap.CheckOnlineNow();
                        break;
                    case OfferCardAction.ActivateAgain:
                        licenceBootstrap.ReactivateOnline();
                        break;
                    case OfferCardAction.EnterKey:
                    case OfferCardAction.ManageComputers:
                        popover?.Close();
                        settingsUi?.Open("license");
                        break;
                    case OfferCardAction.WriteToUs:
                        _ = Windows.System.Launcher.LaunchUriAsync(new Uri("mailto:hello@vendor.example"));
                        break;
                    case OfferCardAction.BuyLicence:
                        _ = Windows.System.Launcher.LaunchUriAsync(new Uri(
                            InstallFunnel.Buy("https://vendor.example/pricing?s=app-licence")));
                        break;
                }
            });

        // Away's shared state has several authors; hop to the UI thread per
        // notification and recompute whatever is current when the hop lands.
        var away = host.PhonePad.Away;
        // Last Away state seen. It is read and written only inside UI-queue items, so the
        // comparison in OnAwayChanged runs on one thread.
        bool prevAwayEntitled = host.PhonePad.Away?.IsAwayActive ?? false;
        void OnAwayChanged()
        {
            ui.TryEnqueue(() =>
            {
                bool entitled = host.PhonePad.Away?.IsAwayActive ?? false;
                // Only a change in Away activity recomputes gates and redraws; notifications that
                // leave it unchanged do nothing.
                if (entitled != prevAwayEntitled)
                {
                    prevAwayEntitled = entitled;
                    ApplyLicence();
                    ApplyPadEntitlement();
                    RefreshUi();
                }
            });
        }
        if (away != null) away.Changed += OnAwayChanged;

        licenceBootstrap.Changed += () =>
        {
            var trial = licenceBootstrap.Trial;
            // A null trial keeps the previous licence; otherwise the trial's state becomes the
            // licence that the gates and cards read.
            if (trial != null) licence = trial.State;
            ApplyLicence();
            ApplyPadEntitlement();
            settingsUi?.RefreshLicenceFromHost();
            RefreshUi();
        };

        // Start the trial once it is owed; a failed start is retried after
        // one licence tick.
        void MintTrialIfOwed()
        {
            // Nothing is minted under the free beta or once a trial exists.
            if (FreeBeta() || licenceBootstrap.Trial != null) return;
            _ = Task.Run(() =>
            {
                try
                {
                    // The generation tag is "v" followed by BetaStatus's trial generation for this
                    // app version. Seats are listed only outside screenshot mode.
                    licenceBootstrap.StartTrial("v" +
                        BetaStatus.TrialGeneration(AppVersion));
                    if (!SettingsScreenshot.Active) licenceBootstrap.ListTrialSeats();
                }
                catch (Exception error) when (error is IOException
                    or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
                {
                    // Only I/O, access and cryptographic failures are caught here; any other
                    // exception ends the background task without this handling.
                    Line($"{DateTimeOffset.UtcNow:O} TRIAL_START_FAILED {error.GetType().Name}");
                    // Marking the load as failed lets ApplyLicence report the licence as not
                    // ready, instead of leaving it waiting.
                    Volatile.Write(ref licenceLoadFailed, true);
                    ui.TryEnqueue(ApplyLicence);
                    // After one licence tick the retry re-enters on the UI queue, where the owed
                    // check runs again before any new attempt.
                    _ = Task.Delay(LicenseBootstrap.TickInterval).ContinueWith(
                        _ => ui.TryEnqueue(MintTrialIfOwed));
                }
            });
        }

        // Gate changes also redraw the offer surfaces. A trial switched on by the feed mints a
        // trial right away; the direct call covers launch.
        gate.Changed += RefreshUi;
        gate.TrialSwitchedOn += () =>
        {
            Line($"{DateTimeOffset.UtcNow:O} TRIAL switched on by the signed feed");
            MintTrialIfOwed();
        };
        MintTrialIfOwed();
        // Shares betaFetchShare and the telemetry headers with the gate. Automatic updates read
        // the UpdatePrefs key each time they are asked.
        updates = new UpdateController(
            AppVersion, null, null, null, null,
            () => telemetry?.ReportHeaders(),
            settings, null, null, null, null, null, () => prefs.GetBoolean(UpdatePrefs.Key),
            betaFetchShare) { HandoverCopy = new UpdateHandoverCopy("Veltaro", "Restart Windows to finish updating Veltaro.") };
        feedbackQueue = new FeedbackQueue(AppVersion);
        // Screenshot mode can ask for a fixed days-left value; the settings window then sees a
        // trial with that many days and never the free beta.
        if (SettingsScreenshot.TrialDaysLeft is int days) shotDays = days;
        settingsUi = SettingsWindow.Build(new SettingsDeps
        {
            Host = host, Prefs = prefs, Login = login, Policy = policy, Account = account,
            AccountLicence = accountLicence, Sync = sync, TelemetrySettings = settings,
            Telemetry = telemetry, Gate = gate,
            FeedbackQueue = feedbackQueue, Updates = updates, Licence = licenceBootstrap,
            FreeBeta = SettingsScreenshot.TrialDaysLeft.HasValue ? () => false : FreeBeta,
            LicenceVerdict = SettingsScreenshot.TrialDaysLeft.HasValue
                ? () => new LicenceVerdict.Trial(shotDays)
                : () => licence,
            TrialBanner = DueBanner,
            DismissTrialBanner = DismissTrialBanner,
            RequestOffer = entry =>
            {
                if (OfferFocus.OpensPanelAtClick(entry)) ShowPopover();
                _ = RequestOffer();
            },
        });
        // Both quit paths end in Quit; the handover path queues it onto the settings window's
        // dispatcher so it runs on the UI thread.
        settingsUi.SetQuit(async () => await Quit());
        settingsUi.SetHandoverQuit(() => settingsUi.Window.DispatcherQueue.TryEnqueue(async () =>
        {
            await Quit();
        }));
        var window = settingsUi.Window;

        // Account use at launch: it considers whether accounts are available, free beta, and
        // whether the account allows core use.
        Func<bool> shotAccount = () => OnboardingGate
            .AccountAllowsUse(false, account.Available, FreeBeta(), account.AllowsCoreUse);
        Func<bool> shotLicence = () => DriveGate.LicenseAllowsUse(FreeBeta(), gate.Verdict.AllowsUse, licence, host.PhonePad.Away?.IsAwayActive ?? false);
        // Published for RouteUri, which turns URL commands on the keypad only when both checks
        // pass.
        urlAccountAllowsUse = shotAccount;
        urlLicenseAllowsUse = shotLicence;

        // Once the host is ready, install and upgrade the agent hooks.
        host.HostReady = () => window.DispatcherQueue.TryEnqueue(() =>
        {
            settingsUi.AutoInstallClaudeHooks();
            settingsUi.UpgradeOutdatedHooks(shotAccount());
            onboarding?.RefreshAgents();
        });
        // The prompt shows its dialog over the settings window when the host reports a background
        // session.
        backgroundPrompt = new BackgroundSessionsPrompt(prefs, new BackgroundSessionsDialogPresenter(window));
        host.BackgroundSessionDetected += () => window.DispatcherQueue.TryEnqueue(() => backgroundPrompt?.Detected());

        // Hide rather than terminate so the single host owns the pipe, tray,
        // and device. Quit happens only through the tray menu's Quit.
        window.AppWindow.Closing += (_, e) =>
        {
            e.Cancel = true;
            window.AppWindow.Hide();
        };

        // Opening the window counts as the Settings surface.
        settingsUi.SetShownHook(() =>
        {
            telemetry?.CountUi("settings");
            PollSync();
        });
        host.Changed += () => telemetry?.Observe(host.Agents);
        // Each sample lists the ids of detected agent hooks whose state isn't "Not installed".
        if (!SettingsScreenshot.Active) telemetry.Start(() => new TelemetrySample(
            host.Agents, host.Keypad.KeypadPresent, host.Keypad.KeypadDriven,
            AgentHooks.Detect().Where(d => d.State != "Not installed")
                .Select(d => d.Id).ToArray(), 0));

        // SessionEnding is logoff or shutdown only, never X or Quit.
        try { SystemEvents.SessionEnding += (_, _) => ExitRecorder.MarkSystemEnding(); }
        // Headless hosts keep serving; the marker is best-effort polish.
        catch (Exception e) when (e is InvalidOperationException or PlatformNotSupportedException or ExternalException) { }

        // Failed beta fetches are counted as telemetry errors; the gate, updates and account start
        // only outside screenshot mode.
        gate.FetchFailed += () => telemetry.CountError("betaFetch");
        if (!SettingsScreenshot.Active) gate.Start();

        updates.OnUserCheckFinished += state =>
            window.DispatcherQueue.TryEnqueue(() => settingsUi.ShowUpdateCheckFeedback(
                UpdateCheckFeedback.Owed(state, true, AppVersion)));
        if (!SettingsScreenshot.Active) updates.StartAsync();

        if (!SettingsScreenshot.Active) account.Start();

        // Sync starts at launch when accounts are unavailable or a profile is already loaded;
        // otherwise it waits for OnVerifiedRole.
        if (!SettingsScreenshot.Active && (!account.Available || account.Profile != null)) sync.Start();

        // Wake: pull sync, wake Away, re-read a locked licence, then refresh
        // updates and the beta gate when a check is due.
        syncOnResume = (_, e) =>
        {
            // Only resume events act; suspend and other modes return at once.
            if (e.Mode != PowerModes.Resume) return;
            PollSync();
            host.PhonePad.Away?.HandleSystemDidWake();
            recheckLicenceAfterResume?.Invoke();

            var automatic = prefs.GetBoolean("veltaro.updates.automatic");

            // Returns early unless WakeShouldCheck finds a check due from the automatic flag and
            // the last update and gate fetch times.
            if (!BetaGateController.WakeShouldCheck(
                    automatic, updates?.LastCheckAt, gate?.LastFetchAt, DateTimeOffset.UtcNow)) return;
            _ = updates?.CheckOnWakeAsync(automatic);
            if (gate != null) _ = gate.FetchNowAsync();
        };
        SystemEvents.PowerModeChanged += syncOnResume;
        // Every 60 seconds queued feedback is retried, and the feedback card is then refreshed on
        // the UI queue, whatever the outcome.
        feedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        feedbackTimer.Tick += (_, _) => feedbackQueue.RetryAsync()
            .ContinueWith(_ => window.DispatcherQueue.TryEnqueue(() => settingsUi?.RefreshFeedbackCard()));
        if (!SettingsScreenshot.Active) feedbackTimer.Start();

        host.Log += line =>
        {
            // Skip the leading timestamp and count hook rejections and keypad
            // write errors, but not the throttle's own summary lines.
            var space = line.IndexOf(' ');
            // Drops the leading timestamp: "T HOOK_REJECTED x" becomes "HOOK_REJECTED x", and a
            // line with no space is used whole.
            var token = space < 0 ? line : line[(space + 1)..];
            if (token.StartsWith("HOOK_REJECTED", StringComparison.Ordinal) &&
                !RepeatedLogThrottle.IsThrottleMetaLine(token, "HOOK_REJECTED"))
            {
                telemetry.CountError("hookServer");
            }
            else if (token.StartsWith("HID_ERROR", StringComparison.Ordinal) &&
                     !RepeatedLogThrottle.IsThrottleMetaLine(token, "HID_ERROR"))
            {
                telemetry.CountError("keypadWrite");
            }
        };
        // The result of registering for restart is logged as an eight-digit hex HRESULT.
        Line($"{DateTimeOffset.UtcNow:O} RESTART_REGISTER hr=0x{RegisterApplicationRestart(null, 11):X8}");

        tray = new TrayIcon(window, TogglePopover, () =>
        {
            return settingsUi.TrayState(DeveloperAccess(), host.Keypad.DemoActive);
        }, () =>
        {
            PollSync();
            return settingsUi.TrayMenu(DeveloperAccess());
        }, closeApp =>
        {
            // Only the first end-session callback acts. closeApp picks the awaited Quit; otherwise
            // the bounded QuitNow runs.
            if (endingSession) return;
            endingSession = true;
            Line($"{DateTimeOffset.UtcNow:O} END_SESSION {(closeApp ? "quit" : "logoff quit_now")}");
            // Quit awaits the runtime on the UI thread; logoff and shutdown
            // use the bounded synchronous path.
            if (closeApp) window.DispatcherQueue.TryEnqueue(async () =>
            {
                await Quit();
            }); else QuitNow();
        });

        // Repaint the icon from the same state the menu draws from.
        ownership.Changed += () => window.DispatcherQueue.TryEnqueue(() => tray?.Refresh());
        // The layout is resolved afresh on each call from the layout display value, keypad
        // presence, the primary phone and saved orientations; an empty primary string counts as
        // none.
        popover = new PopoverWindow(new HostTileSource(host), new HostPadInput(host),
            () => new PopoverLayout(PopoverLayoutPreference.Resolve(
                SettingsDisplay.Value(EnterprisePolicy.DisplayValue, prefs.Resolved(), "popoverLayout") as string,
                host.Keypad.KeypadPresent,
                prefs.GetString("veltaro.app.popoverPrimaryPhone") is { Length: > 0 } primary ? primary : null,
                PopoverLayoutPreference.ParseOrientations(OrientationPairs(prefs.Get("veltaro.app.popoverPhoneOrientations")))), 2),
            () => PopoverTileStylePolicy.Resolve(
                SettingsDisplay.Value(EnterprisePolicy.DisplayValue, prefs.Resolved(), "popoverTileStyle") as string),
            () => settingsUi.TrayMenu(DeveloperAccess()), () => tray?.Placement(), Line,
            () => prefs.GetBoolean("hideOnClickElsewhere"),
            () => EmptyKeyUrlValidator.TryValidate(prefs.GetString("emptyKeyURL"), out var emptyKeyUrl) && emptyKeyUrl != null,
            () => new PadOffloadConditions(
                false,
                host.KeypadDevicePresent, host.PhonePad.UiState.Connected,
                prefs.GetBoolean("padOffloadDismissed")),
            () => prefs.Set("padOffloadDismissed", true),
            () => PagerKeypadStatus.KeypadConnected(ownership.Link, host.DeviceState),
            () => host.PhonePad.PhoneEnabled,
            () => PagerKeypadStatus.PhoneConnected(host.PhonePad.UiState.Connected),
            () =>
            {
                popover?.Close();
                settingsUi?.Open("keypad");
            },
            () =>
            {
                popover?.Close();
                settingsUi?.OpenPhonePad();
            },
            () => PagerKeypadStatus.KeypadReleased(ownership.Link, host.DeviceState),
            host.AdjustPopoverScroll,
            () => host.Keypad.Plan,
            () => PagerKeypadStatus.ToPagerTone(host.CurrentCheckSetupStatus()),
            () =>
            {
                popover?.Close();
                settingsUi?.Open("check-setup");
            });
        // Maps popover form factors one to one onto pane form factors; any other value becomes
        // Keypad.
        host.DefaultPaneFormFactor = () =>
        {
            var resolved = PopoverLayoutPreference.Resolve(
                SettingsDisplay.Value(EnterprisePolicy.DisplayValue, prefs.Resolved(), "popoverLayout") as string,
                host.Keypad.KeypadPresent,
                prefs.GetString("veltaro.app.popoverPrimaryPhone") is { Length: > 0 } primaryDevice ? primaryDevice : null,
                PopoverLayoutPreference.ParseOrientations(OrientationPairs(prefs.Get("veltaro.app.popoverPhoneOrientations"))));
            return resolved switch
            {
                PopoverFormFactor.Portrait => PaneFormFactor.Portrait,
                PopoverFormFactor.Landscape => PaneFormFactor.Landscape,
                PopoverFormFactor.List => PaneFormFactor.List,
                _ => PaneFormFactor.Keypad,
            };
        };
        host.CheckSetupStatusProvider = () => settingsUi.CheckSetupIndicatorStatus(shotAccount());

        // Each prefs change upgrades re-enabled hooks and refreshes pane availability on the UI
        // thread.
        prefs.Changed += () => window.DispatcherQueue.TryEnqueue(() =>
        {
            settingsUi.UpgradeReenabledHooks(shotAccount());
            host.RefreshPaneAvailability();
        });

        // The popover's Settings link and every hover tile: take the window
        // forward with the matching section selected. An unknown target lands
        // on Keypad.
        host.OpenSettingsRequested = target => settingsUi.Window.DispatcherQueue.TryEnqueue(() =>
        {
            popover?.Close();
            if (string.Equals(target, "phone", StringComparison.Ordinal))
            {
                settingsUi.OpenPhonePad();
            }
            else if (string.Equals(target, "checkSetup", StringComparison.Ordinal))
            {
                settingsUi.Open("check-setup");
            }
            else
            {
                settingsUi.Open("keypad");
            }
        });

        // The Agents settings window's own Overlay button.
        overlayRequests.ToggleOverlay += () => window.DispatcherQueue.TryEnqueue(ToggleOverlay);

        RefreshUi();
        // Hotkeys are registered against the settings window's handle: id 1 toggles keypad
        // ownership, id 2 shows the popover.
        hotkeyWindow = new GlobalHotkeys(WinRT.Interop.WindowNative.GetWindowHandle(window));
        hotkeys = new HotkeySet(hotkeyWindow, Line);
        hotkeyWindow.On(1, () =>
        {
            CountUi("hotkeyToggle");
            ownership.Toggle();
        });
        hotkeyWindow.On(2, () =>
        {
            CountUi("hotkeyMenu");
            ShowPopover();
        });

        // A hotkey stays on unless its display value is the integer 0; a missing or non-integer
        // value keeps it on.
        bool HotkeyEnabled(string name) =>
            !(SettingsDisplay.Value(EnterprisePolicy.DisplayValue, prefs.Resolved(), name) is int value && value == 0);
        void SyncHotkeys() => hotkeys.Sync(HotkeyEnabled("toggleHotKey"), HotkeyEnabled("menuHotKey"));

        prefs.Changed += () => window.DispatcherQueue.TryEnqueue(SyncHotkeys);
        policy.Changed += () => window.DispatcherQueue.TryEnqueue(SyncHotkeys);
        SyncHotkeys();
        settingsUi.SetShowWelcome(ShowOnboarding);

        // The restart handoff: settle what the last install left behind.
        var pending = prefs.GetString("veltaro.updates.pendingVersion");
        var installResult = updates.ReadInstallResult();
        var relaunch = UpdateRelaunchDecision.Evaluate(pending, AppVersion, installResult);
        Line($"{DateTimeOffset.UtcNow:O} UPDATE_RELAUNCH pending={(pending.Length > 0 ? pending : "-")} running={AppVersion} result={installResult?.ExitCode?.ToString() ?? installResult?.Kind.ToString() ?? "-"} decision={relaunch.Kind}");
        // Any decision except RestartRequired settles the handoff, clearing the pending version
        // and the stored install result; RestartRequired keeps both for a later launch.
        if (relaunch.Kind != UpdateRelaunchKind.RestartRequired)
        {
            prefs.Set("veltaro.updates.pendingVersion", null);
            updates.ClearInstallResult();
        }
        notifier.Post(NotificationRules.AtLaunch(false, pending, AppVersion));
        settingsUi.ShowUpdateRelaunch(relaunch);

        // What's New is told whether this launch follows an update, and reads the release from the
        // gate's checked document.
        var whatsNew = new WhatsNewLaunch(prefs, AppVersion, relaunch.Kind == UpdateRelaunchKind.Updated);
        void RefreshWhatsNew()
        {
            var decision = whatsNew.Decision(gate.Checker.Document);
            // Its close callback marks the release shown and runs again, which passes null once
            // Decision no longer returns Show.
            popover?.SetWhatsNew(
                decision.Kind == WhatsNewDecisionKind.Show ? decision.Release : null,
                () =>
                {
                    whatsNew.MarkShown();
                    RefreshWhatsNew();
                });
        }

        gate.Changed += () => window.DispatcherQueue.TryEnqueue(RefreshWhatsNew);
        RefreshWhatsNew();

        // Update transitions reach NotificationRules.
        var lastUpdate = updates.State.Kind;
        var readyVersion = updates.ReadyVersion ?? "";
        void OnUpdateStateChanged()
        {
            var state = updates.State;
            // Remembers the staged version while Ready, for later states that carry an empty
            // version.
            if (state.Kind == UpdateStateKind.Ready) readyVersion = state.Version;

            // Only the install that staged the archive can be ready.
            var version = state.Version.Length > 0 ? state.Version : readyVersion;
            var note = NotificationRules.ForUpdateTransition(false,
                lastUpdate.ToString(), state.Kind.ToString(), version);

            // A failed install clears the pending version first; if a note follows, the key is set
            // again below.
            if (UpdateInstallFailure.OwesNotice(lastUpdate, state.Kind))
            {
                // Clear the claim of the install that failed.
                prefs.Set("veltaro.updates.pendingVersion", null);
            }

            lastUpdate = state.Kind;
            if (note == null) return;

            // Claim before the post.
            prefs.Set("veltaro.updates.pendingVersion", version);
            notifier.Post(note);
        }
        updates.Changed += () => window.DispatcherQueue.TryEnqueue(OnUpdateStateChanged);

        settingsUi.SetTrayRefresh(() => tray?.Refresh());
        host.Changed += () =>
            window.DispatcherQueue.TryEnqueue(() => tray?.Refresh());

        // Demo automation: scene and focus come from the settings file and
        // apply only with developer or demo access.
        string DemoSetting(string key) =>
            prefs.Get(key) is JsonValue node && node.TryGetValue<string>(out var text) ? text : null;
        bool AllowsDemoAutomation() =>
            DeveloperAccess() || AccountDeveloperAccess.DemoAccess(account?.Profile, account?.IsSignedIn ?? false);
        // Demo scene and focus are read through delegates, so later prefs edits are seen; commands
        // apply only when AllowsDemoAutomation passes.
        host.Keypad.PrimeDemoAutomation(
            () => DemoSetting("veltaro.app.demoScene"),
            () => DemoSetting("veltaro.app.demoFocus"));
        void ReconcileDemo() => host.Keypad.ReconcileDemoMode(AllowsDemoAutomation());
        prefs.Changed += () => host.Keypad.ApplyDemoAutomationCommand(
            () => DemoSetting("veltaro.app.demoScene"),
            () => DemoSetting("veltaro.app.demoFocus"),
            AllowsDemoAutomation);

        // Twice a second prefs are reloaded when their file has changed, so edits made to the file
        // from outside can be picked up.
        demoPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
        demoPoll.Tick += (_, _) => prefs.ReloadIfChanged();
        demoPoll.Start();
        account.Changed += () => window.DispatcherQueue.TryEnqueue(ReconcileDemo);

        // A later activation of the app opens the settings window on the UI thread.
        Program.Gate?.WhenActivated(() => window.DispatcherQueue.TryEnqueue(() => settingsUi.Open(null)), stop.Token);

        tray.Refresh();

        if (!SettingsScreenshot.Active)
            running = Task.Run(async () =>
            {
                // A cancellation caused by the stop token counts as a normal end; any other
                // failure is shown in the settings window.
                try { await runtime.RunAsync(stop.Token); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
                catch (Exception error) { window.DispatcherQueue.TryEnqueue(() => settingsUi?.ShowRuntimeError($"Runtime error: {error.Message}")); }
            });

        // Onboarding counts as done only when the display value is the integer 1.
        var onboardingDone = SettingsDisplay.Value(EnterprisePolicy.DisplayValue, prefs.Resolved(), "onboardingDone") is int done && done == 1;
        bool accountAllowsUse = shotAccount();

        // Screenshot mode shows the requested welcome step or the settings
        // window and stops there.
        var screenshotWelcome = SettingsScreenshot.WelcomeStep;
        // A requested welcome step opens onboarding at that step for the screenshot; plain
        // screenshot mode shows settings. Both return before URL routing and the test exit.
        if (screenshotWelcome is int screenshotStep)
        {
            ShowOnboarding();
            onboarding!.ShowStep(screenshotStep);
            SettingsScreenshot.ShowWelcome(onboarding.HostWindow, onboarding.LayoutInfo);
            return;
        }
        else if (SettingsScreenshot.Active)
        {
            SettingsScreenshot.Show(settingsUi);
            return;
        }
        else
        {
            // Launch opens onboarding, the account pane or nothing; only after that are store
            // activations routed to RouteUri.
            var launchWindow = OnboardingGate.AtLaunch(false, accountAllowsUse, onboardingDone);
            if (launchWindow == LaunchWindow.Onboarding) ShowOnboarding();
            else if (launchWindow == LaunchWindow.AccountSettings) settingsUi.Open("account");

            Program.StoreActivations.SetReady(uri => RouteUri(uri));
        }

        // Scripted exit for the testing scripts; one knob, default absent.
        if (int.TryParse(Environment.GetEnvironmentVariable("VELTARO_TEST_EXIT_SECONDS"),
                out var seconds) && seconds is > 0 and <= 600)
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(seconds));
                window.DispatcherQueue.TryEnqueue(async () => { await Quit(); });
            });

    }

    /// <summary>
    /// Runs on the settings window's dispatcher, maps each URL command onto a shell action, and
    /// logs what the router returned.
    /// </summary>
    void RouteUri(Uri uri)
    {
        settingsUi.Window.DispatcherQueue.TryEnqueue(() =>
        {
            var routed = UrlCommandRouter.Dispatch(uri, new UrlCommandActions
            {
                On = () =>
                {
                    // Turning on goes through UrlTakeoverFeedback, which weighs onboarding,
                    // account, licence and keypad state before taking over, showing onboarding or
                    // opening the popover.
                    var onboardingDone = SettingsDisplay.Value(EnterprisePolicy.DisplayValue,
                        prefs.Resolved(), "onboardingDone") is int done && done == 1;
                    var account = urlAccountAllowsUse?.Invoke() ?? false;
                    var license = urlLicenseAllowsUse?.Invoke() ?? false;
                    var present = host.Keypad.KeypadPresent;
                    var driven = host.Keypad.KeypadDriven;
                    UrlTakeoverFeedback.Execute(
                        onboardingDone, account, license, present, driven,
                        () => ownership.SetTakeover(true),
                        ShowOnboarding,
                        ShowPopover);
                },
                Off = () => ownership.SetTakeover(false),
                Toggle = ownership.Toggle,
                Settings = () => settingsUi.Open(null),
                SettingsCheckSetup = () => settingsUi.Open("check-setup"),
                SettingsKeypad = () => settingsUi.Open("keypad"),
                SettingsPhone = settingsUi.OpenPhonePad,
                Menu = ShowPopover,
                Overlay = ToggleOverlay,
                Update = StoreLinkLauncher.OpenProductPage,
                Snapshot = settingsUi.SaveKeypadSnapshot,
                SnapshotAllowed = () => AccountDeveloperAccess.IsOn(account?.Profile, account?.IsSignedIn ?? false),
                Install = code => installFunnel?.Accept(code),
            });
            Line($"{DateTimeOffset.UtcNow:O} URL_COMMAND routed={routed}");
        });
    }

    /// <summary>
    /// A node that isn't a JsonObject gives null; a member whose value isn't a JsonValue gets a
    /// null string.
    /// </summary>
    static IEnumerable<KeyValuePair<string, string>> OrientationPairs(JsonNode node) =>
        (node as JsonObject)?.Select(kv =>
            new KeyValuePair<string, string>(kv.Key, (kv.Value as JsonValue)?.GetValue<string>()));

    void Line(string line)
    {
        // ?. makes this a no-op once the Log quit step has cleared the field.
        lock (logSync) log?.WriteLine(line);
    }

    // Same-process check of the foreground window.
    [DllImport("user32.dll")]static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]static extern int RegisterApplicationRestart(string commandLine, int flags);
    /// <summary>
    /// Compares the process owning the foreground window with this one; no foreground window gives
    /// false.
    /// </summary>
    static bool VeltaroInForeground()
    {
        var window = GetForegroundWindow();
        if (window == IntPtr.Zero) return false;
        GetWindowThreadProcessId(window, out var processId);
        return (int)processId == Environment.ProcessId;
    }

    void CountUi(string counter) => telemetry?.CountUi(counter);

    // Poll on the way in and re-read a locked licence.
    void ShowPopover()
    {
        // Pulls sync and re-reads a locked licence before the panel shows.
        CountUi("popover");
        PollSync();
        recheckLicence?.Invoke();
        popover?.ShowPopover();
    }

    // Count, poll, and re-read only when the toggle opens the panel.
    void TogglePopover()
    {
        // A toggle that would close the panel skips the count, poll and re-read.
        if (popover is { TogglePopoverWouldOpen: true })
        {
            CountUi("popover");
            PollSync();
            recheckLicence?.Invoke();
        }
        popover?.TogglePopover();
    }
    void PollSync() => sync?.Poll();

    void ToggleOverlay()
    {
        // Count only a genuine open, before the action.
        if (popover is { Visible: false }) CountUi("popover");
        popover?.ToggleOverlay();
    }

    /// <summary>
    /// Builds the window once and reuses it; Closed clears the field so the next call builds a
    /// fresh one.
    /// </summary>
    void ShowOnboarding()
    {
        popover?.Close();
        CountUi("onboarding");
        if (onboarding == null)
        {
            var w = settingsUi;
            onboarding = new OnboardingWindow(new OnboardingDeps
            {
                KeypadConnected = () => host.Keypad.KeypadPresent,
                Agents = w.OnboardingAgents,
                SetEnabled = w.SetOnboardingAgentEnabled,
                Install = w.InstallIntegration,
                Remove = w.RemoveIntegration,
                Finish = takeOver =>
                {
                    // Finishing records onboarding done and takes the keypad over only when asked.
                    prefs.Set("veltaro.app.onboardingDone", true);
                    if (takeOver) ownership.SetTakeover(true);
                },
                OpenPanel = ShowPopover,
                OpenPhonePairing = w.OpenPhonePad,
                SubscribeChanges = refresh =>
                {
                    // Refresh callbacks are added to host and prefs events; nothing here removes
                    // them.
                    host.Changed += refresh;
                    prefs.Changed += refresh;
                },
            });
            onboarding.Closed += () => onboarding = null;
        }

        onboarding.Show();
    }

    async Task Quit()
    {
        // Cancels the stop token, waits for the whole runtime task, then finishes; a second call
        // returns at once.
        if (!quitGuard.BeginQuit()) return;
        stop.Cancel();
        if (running != null) await running;
        FinishQuit();
    }

    // Non-blocking quit for session ending: wait a bounded time for the
    // runtime, then finish.
    void QuitNow()
    {
        // Waits at most 4 seconds. false is logged when the runtime hasn't finished; an
        // AggregateException from a faulted task is swallowed, and hostStopped then stays true.
        if (!quitGuard.BeginQuitNow()) return;
        stop.Cancel();
        bool hostStopped = true;
        try { hostStopped = running?.Wait(TimeSpan.FromSeconds(4)) ?? true; }
        catch (AggregateException) { }
        Line($"{DateTimeOffset.UtcNow:O} END_SESSION host_stopped={hostStopped}");
        FinishQuit(sessionEnding: true);
    }

    // Run the quit steps in the order QuitOrder gives.
    void FinishQuit(bool sessionEnding = false)
    {
        // Runs once even when Quit and QuitNow both reach it. Session ending gets its own step
        // order, which is logged.
        if (!quitGuard.BeginFinish()) return;
        var order = QuitOrder.Of(enterprise: false, sessionEnding: sessionEnding);
        if (sessionEnding)
            Line($"{DateTimeOffset.UtcNow:O} END_SESSION steps={string.Join(",", order)}");
        foreach (var step in order) RunQuitStep(step);
    }

    /// <summary>
    /// Three steps have no work here: EnterpriseUi, EnterpriseTick and PowerUpdates.
    /// </summary>
    void RunQuitStep(QuitStep step)
    {
        switch (step)
        {
            case QuitStep.Policy: policy.Dispose(); break;
            case QuitStep.EnterpriseUi: break;
            case QuitStep.EnterpriseTick: break;
            case QuitStep.DemoPoll: demoPoll?.Stop(); break;
            case QuitStep.Telemetry: telemetry?.Shutdown(sendQuitReport: true); break;
            case QuitStep.TelemetryNoReport: telemetry?.Shutdown(sendQuitReport: false); break;
            case QuitStep.Feedback:
                feedbackTimer?.Stop();
                feedbackQueue?.Dispose();
                break;
            case QuitStep.Updates: updates?.Dispose(); break;
            case QuitStep.Gate: gate?.Dispose(); break;
            case QuitStep.SyncResume:
                // Detaches the resume handler so a power event during teardown can't touch
                // disposed controllers.
                if (syncOnResume != null) SystemEvents.PowerModeChanged -= syncOnResume;
                break;
            case QuitStep.Sync: sync?.Dispose(); break;
            case QuitStep.Account:
                account?.Dispose();
                break;
            case QuitStep.Settings: settings.Dispose(); break;
            case QuitStep.Hotkeys:
                hotkeys?.Clear();
                hotkeyWindow?.Dispose();
                break;
            case QuitStep.Popover: popover?.Dispose(); break;
            case QuitStep.Prefs: prefs.Dispose(); break;
            case QuitStep.Tray: tray?.Dispose(); break;
            case QuitStep.PowerUpdates: break;
            case QuitStep.Log:
                // Nulled under the lock, so later Line calls do nothing instead of writing to a
                // disposed log.
                lock (logSync) { log?.Dispose(); log = null; }
                break;
            case QuitStep.Exit:
                Exit();
                break;
        }
    }
}

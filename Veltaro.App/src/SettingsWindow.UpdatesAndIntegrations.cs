/*
 * Handles the settings window's tray, update and agent-integration work. It saves keypad snapshots
 * to disk and sends update checks and installs through one lazily built install flow, whose
 * dialogs come back here for the user's answer. It builds the onboarding agent rows and installs,
 * removes and upgrades agent hooks, keeping a remembered set of enabled agents so that re-enabled
 * agents get upgraded. It also computes the tray icon state, provides small path-drawing and
 * key-cap helpers, and writes topic preferences when their pickers change.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Veltaro.Host;
using Veltaro.Sessions;
using Windows.Foundation;
using Windows.System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Veltaro.App;

/// <summary>
/// The app's settings window: the first-run onboarding walkthrough and the
/// preferences, built from native WinUI controls.
/// </summary>
internal sealed partial class SettingsWindow
{
    /// <summary>
    /// Fixes both the display order of the onboarding rows and the order in which hook upgrades are
    /// attempted and re-enablement is checked.
    /// </summary>
    private static readonly string[] AgentOrder = ["claude", "codex", "zcode", "antigravity", "kimi-code"];

    /// <summary>Maps a tray menu item kind to its concrete action. Null when the
    /// kind carries no action.</summary>
    private Action? SelectFor(
        TrayMenuKind kind,
        HostKeypadOwnership ownership,
        string? rawProblem,
        Queue<Action> hintActions,
        Queue<Action> noticeActions,
        WhatsNewRelease? releaseOffer) => TrayMenuWiring.ActionFor(kind) switch
        {
            TrayMenuAction.SignIn => () => Open("account"),
            TrayMenuAction.OwnerToggle => ownership.Toggle,
            TrayMenuAction.DismissProblem => () => { dismissedProblem = rawProblem; deps.Host.ClearKeypadProblem(); },
            TrayMenuAction.InstallHint => hintActions.Dequeue(),
            TrayMenuAction.AgentNotice => noticeActions.Dequeue(),
            TrayMenuAction.Feedback => () => Open("general"),
            TrayMenuAction.SaveSnapshot => SaveKeypadSnapshot,
            TrayMenuAction.Settings => () => Open(null),
            TrayMenuAction.Quit => quit,
            TrayMenuAction.QuitAndRemoveHooks => QuitAndRemoveHooks,
            TrayMenuAction.InstallUpdate => () => InstallUpdate(UpdateInstallEntry.TrayMenu),
            TrayMenuAction.ShowUpdateWhatsNew when releaseOffer is { } offer =>
                () => ShowUpdateReadyAlert(offer.Version, offer.Message),
            TrayMenuAction.CheckNow => CheckForUpdates,
            TrayMenuAction.UpdateNotice => () => deps.Updates.OpenDownloadPage(),
            TrayMenuAction.DownloadUpdate => () => deps.Updates.OpenDownloadPage(),
            TrayMenuAction.Buy when trayTrialOffer && kind == TrayMenuKind.Buy &&
                deps.RequestOffer is { } offer => () => offer.Invoke(OfferEntry.TrayMenu),
            TrayMenuAction.Buy => () => Windows.System.Launcher.LaunchUriAsync(new Uri(
                InstallFunnel.Buy(kind == TrayMenuKind.TrialBanner
                    ? "https://vendor.example/pricing?s=app-trial"
                    : trayBuyUrl!))),
            TrayMenuAction.DismissTrialBanner => deps.DismissTrialBanner,
            var action => null,
        };

    /// <summary>Writes the keypad's current key images into a Pictures folder together with a
    /// manifest, then shows the folder in Explorer.</summary>
    internal void SaveKeypadSnapshot()
    {
        // Any exception from capturing, writing or launching Explorer is swallowed, so a failed
        // snapshot shows no message and may leave a partly written folder behind.
        try
        {
            var jpegs = Veltaro.Device.KeypadSnapshotImages.Capture();
            // Snapshots live under the user's Pictures folder, in one shared parent folder with
            // one subfolder per snapshot.
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Veltaro Snapshots");
            Directory.CreateDirectory(root);
            var dir = Path.Combine(root, KeypadSnapshotModel.FolderStamp(DateTimeOffset.Now));
            // When the time-stamped folder already exists, suffixes 1 to 99 are tried in turn,
            // re-reading the clock each time. After suffix 99 the last name is used even if it
            // exists, and its files are overwritten.
            for (var suffix = 1; Directory.Exists(dir) && suffix < 100; suffix++)
            {
                dir = Path.Combine(root, KeypadSnapshotModel.FolderStamp(DateTimeOffset.Now, suffix));
            }

            Directory.CreateDirectory(dir);
            var keys = new Dictionary<string, string>();
            // Exactly nine key slots are read, indexes 0 through 8, so the capture result must
            // hold at least nine entries. Null entries are keys with no image and are left out of
            // both the folder and the manifest.
            for (var index = 0; index < 9; index++)
            {
                var jpeg = jpegs[index];
                if (jpeg == null) continue;
                var file = KeypadSnapshotModel.KeyJpeg(index);
                File.WriteAllBytes(Path.Combine(dir, file), jpeg);
                // The key is the index as a string. It is parsed back to a number when the
                // manifest entries are built below.
                keys[index.ToString()] = file;
            }

            // The manifest records the time with its UTC offset, the takeover state and whether
            // any image was written. For example, if only keys 0 and 4 had images, it lists two
            // entries and images is true.
            var manifest = new JsonObject
            {
                ["time"] = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz"),
                ["app"] = new JsonObject { ["version"] = "1.4.2" },
                ["takeover"] = TakeoverOpen(),
                ["images"] = keys.Count > 0,
                ["keys"] = new JsonArray(keys.Select(kv => (JsonNode?)new JsonObject
                {
                    ["index"] = int.Parse(kv.Key), ["file"] = kv.Value
                }).ToArray()),
            };
            File.WriteAllText(
                Path.Combine(dir, "snapshot.json"),
                manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // The /select switch makes Explorer open the parent folder with the new snapshot
            // folder highlighted. The path is quoted so that spaces in the profile path survive.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + dir + "\""));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Stores the callback used by the tray's Quit item. It is not called here.
    /// </summary>
    public void SetQuit(Action action) => quit = action;

    /// <summary>
    /// Stores the callback that the install flow calls when the running app must hand over to the
    /// updater.
    /// </summary>
    public void SetHandoverQuit(Action action) => handoverQuit = action;

    /// <summary>
    /// Builds the install flow once and caches it. Each later call returns the same instance, which
    /// keeps the progress window and the event subscriptions below from being created twice.
    /// </summary>
    private UpdateInstallFlow InstallFlow()
    {
        if (installFlow is { } existing)
        {
            return existing;
        }

        progressWindow = new UpdateProgressWindow(ElementTheme.Default);
        // The flow gets, in order: the update service, the progress window, a check for agent
        // sessions waiting on the user, a hook that opens the deferred-install prompt, the
        // handover quit, and a way to marshal work onto the window's UI thread.
        installFlow = new UpdateInstallFlow(
            deps.Updates,
            progressWindow,
            () => UpdateInstallGate.PendingInteraction(deps.Host.TrackerSessions),
            entry => _ = ShowDeferredInstall(entry),
            () => handoverQuit?.Invoke(),
            action => window.DispatcherQueue.TryEnqueue(() => action()));
        // The progress window's buttons call back into the same flow that drives it.
        progressWindow.Actions = installFlow;
        // Progress events and state changes from the update service reach the flow only through
        // these two subscriptions.
        deps.Updates.Progress += installFlow.OnProgress;
        deps.Updates.Changed += () => installFlow.OnStateChanged(deps.Updates.State);
        return installFlow;
    }

    private void OpenStore() => StoreLinkLauncher.OpenProductPage();

    /// <summary>Starts (or re-opens the progress of) an update install after a user request.</summary>
    private void InstallUpdate(UpdateInstallEntry entry)
    {
        // Every user-started install goes through the cached flow, tagged with where the request
        // came from.
        InstallFlow().Install(entry, false);
    }

    /// <summary>Asks before installing while an agent session needs input.</summary>
    private async Task ShowDeferredInstall(UpdateInstallEntry entry)
    {
        // The alert content is built from the current tracker sessions. The install then proceeds
        // only when the primary button is chosen, and any other result, including dismissal,
        // declines it.
        var alert = UpdateInstallGate.Deferred(deps.Host.TrackerSessions);
        var proceed = await ShowUpdateAlert(alert) == ContentDialogResult.Primary;
        // Hands the answer back to the flow together with the original entry, so that the flow can
        // resume or drop that request.
        InstallFlow().ResolveDeferred(entry, proceed);
    }

    /// <summary>Starts one manual update check.</summary>
    private void CheckForUpdates() => InstallFlow().CheckNow();

    /// <summary>Shows the relaunch step for a prepared update.</summary>
    public void ShowUpdateRelaunch(UpdateRelaunchDecision decision) => InstallFlow().ShowRelaunch(decision);

    /// <summary>
    /// A Ready result gets a release message built from the gate's update-available state. Every
    /// other kind falls through to the generic alert with no release message.
    /// </summary>
    public Task ShowUpdateCheckFeedback(UpdateCheckFeedback feedback)
    {
        if (feedback.Kind == UpdateCheckFeedbackKind.Ready)
        {
            var release = UpdateFeedbackCopy.ReadyReleaseMessage(deps.Gate.UpdateAvailable, feedback.Version);
            return ShowUpdateReadyAlert(feedback.Version, release);
        }

        return ShowUpdateCheckAlert(feedback, null);
    }

    /// <summary>
    /// Wraps a known version in a Ready feedback with an empty third field. The tray's what's-new
    /// item and the Ready check path both reach the same dialog this way.
    /// </summary>
    public Task ShowUpdateReadyAlert(string version, string releaseMessage) => ShowUpdateCheckAlert(
        new UpdateCheckFeedback(UpdateCheckFeedbackKind.Ready, version, string.Empty),
        releaseMessage);

    private async Task ShowUpdateCheckAlert(UpdateCheckFeedback feedback, string? releaseMessage)
    {
        // None means there is nothing to tell the user, so no dialog is shown.
        if (feedback.Kind == UpdateCheckFeedbackKind.None)
        {
            return;
        }

        // A failed check is not shown again while the install flow is already displaying a
        // failure.
        if (feedback.Kind == UpdateCheckFeedbackKind.Failed && InstallFlow().ShowsFailure)
        {
            return;
        }

        var alert = UpdateAlert.For(feedback, releaseMessage);
        // Some feedback has no matching alert, and then nothing is shown.
        if (alert is null)
        {
            return;
        }

        var result = await ShowUpdateAlert(alert);
        // Accepting a Ready dialog starts the install, tagged as coming from that dialog.
        if (feedback.Kind == UpdateCheckFeedbackKind.Ready && result == ContentDialogResult.Primary)
        {
            InstallUpdate(UpdateInstallEntry.ReadyDialog);
        }

        // Keeping the current version needs all three conditions: the alert has a keep button, the
        // kind is Ready, and the secondary button was chosen.
        if (alert.KeepButton is not null && feedback.Kind == UpdateCheckFeedbackKind.Ready &&
            result == ContentDialogResult.Secondary)
        {
            deps.Updates.KeepCurrentVersion();
        }

        // On a Failed alert, the primary button runs a fresh manual check, which can lead back
        // into this method.
        if (feedback.Kind == UpdateCheckFeedbackKind.Failed && result == ContentDialogResult.Primary)
        {
            CheckForUpdates();
        }
    }

    /// <summary>
    /// Stores the callback that shows the welcome walkthrough.
    /// </summary>
    public void SetShowWelcome(Action action) => showWelcome = action;

    /// <summary>The onboarding rows, one per known agent in display order, with its
    /// detection, detail line and hook state.</summary>
    public IReadOnlyList<OnboardingAgentRow> OnboardingAgents()
    {
        // Detections are keyed by agent id, so a duplicate id in the detection results would throw
        // here. An agent missing from the results shows as not found, with no path.
        var detections = AgentHooks.Detect().ToDictionary(d => d.Id);
        return AgentOrder.Select(id =>
        {
            detections.TryGetValue(id, out var detection);
            // The executable path is searched only for agents detected as installed.
            var path = detection is { Installed: true } ? ToolPath(id) : null;
            var name = AgentHooks.Name(id);
            // Every row starts as not busy. Only the Claude row carries a problem text, which is
            // the last auto-install or removal message.
            return new OnboardingAgentRow(
                Id: id,
                Name: name,
                Found: detection?.Installed ?? false,
                Detail: OnboardingAgentRow.DetailLine(id, name, path, ""),
                Installed: HooksInstalled(id),
                Busy: false,
                Enabled: AgentEnabled(id),
                Problem: id == "claude" ? claudeConversionDetail : null);
        }).ToList();
    }

    /// <summary>Records an agent row's switch.</summary>
    public void SetOnboardingAgentEnabled(string id, bool enabled) => SetAgentEnabled(id, enabled);

    /// <summary>Installs the hooks into an agent's configuration.</summary>
    public string InstallIntegration(string id)
    {
        // Clears the stale Claude message before a fresh install, so an old outcome does not stay
        // on the row.
        if (id == "claude")
        {
            claudeConversionDetail = null;
        }

        // Claude is edited through its own configuration directory, and the other agents through
        // their per-agent config path. Both use the same helper path, and the edit's result string
        // is returned to the caller.
        return id == "claude"
            ? ClaudeHooks.Edit(ClaudeHooks.ConfigDirectory, ClaudeHooks.HelperPath, true)
            : AgentHooks.Edit(id, AgentHooks.ConfigPath(id), ClaudeHooks.HelperPath, true);
    }

    public void UpgradeOutdatedHooks(bool accountAllowsUse)
    {
        // Marks hooks as ready so that later re-enablement checks are allowed to trigger upgrades.
        hookHostReady = true;
        // Snapshots which agents are enabled now. UpgradeReenabledHooks compares against this set
        // to spot agents that were switched back on.
        foreach (var id in AgentOrder)
        {
            if (AgentEnabled(id)) lastKnownEnabledAgents.Add(id);
            else lastKnownEnabledAgents.Remove(id);
        }
        var results = hookUpgradeCoordinator.UpgradeOutdated(
            AgentOrder,
            VeltaroVariant.UpgradesAgentConfigsAtLaunch,
            accountAllowsUse);
        // Every upgrade and every failure is written to the startup log. Results that neither
        // upgraded nor failed are not logged.
        foreach (var result in results)
        {
            if (result.Upgraded)
            {
                Program.StartupLog("HOOK_UPGRADED agent=" + result.AgentId);
            }
            else if (result.Error != null)
            {
                Program.StartupLog("HOOK_UPGRADE_FAILED agent=" + result.AgentId + " " + result.Error);
            }
        }

        // The agent rows, setup check and pane availability are refreshed only when at least one
        // hook actually changed.
        if (results.Any(r => r.Upgraded))
        {
            RefreshAgents();
            RefreshCheckSetup();
            deps.Host.RefreshPaneAvailability();
        }
    }

    /// <summary>
    /// Disabled agents are forgotten and their tried flag is reset. An enabled agent missing from
    /// the remembered set is added, has its tried flag reset, and marks that a rerun is needed. For
    /// example, Codex switched off and on again across two calls is removed on the first call and
    /// re-added on the second, which triggers an upgrade.
    /// </summary>
    public void UpgradeReenabledHooks(bool accountAllowsUse)
    {
        var enabledWasSeen = false;
        foreach (var id in AgentOrder)
        {
            var installed = AgentEnabled(id);
            var seen = lastKnownEnabledAgents.Contains(id);
            if (!installed)
            {
                hookUpgradeCoordinator.ResetTried(id);
                lastKnownEnabledAgents.Remove(id);
                continue;
            }

            if (!seen)
            {
                hookUpgradeCoordinator.ResetTried(id);
                lastKnownEnabledAgents.Add(id);
                enabledWasSeen = true;
            }
        }

        // The upgrade runs only after UpgradeOutdatedHooks has run once and only when some agent
        // was newly enabled. Otherwise the new entries are just remembered.
        if (hookHostReady && enabledWasSeen)
        {
            UpgradeOutdatedHooks(accountAllowsUse);
        }
    }

    /// <summary>Installs the Claude Code hooks automatically once, when the conditions allow.</summary>
    public void AutoInstallClaudeHooks()
    {
        // First throws if detection returns no Claude entry. The detection is taken once, so the
        // running check reads the state from this same snapshot.
        var detection = AgentHooks.Detect().First(d => d.Id == "claude");
        // The coordinator is given callbacks to install, to mark the one-time attempt in
        // preferences, to test whether Claude is running, and to store the outcome text as
        // Claude's row message.
        var coordinator = new ClaudeAutoInstallCoordinator(
            () => InstallIntegration("claude"),
            () => deps.Prefs.Set("claudeAutoInstallAttempted", true),
            () => detection.State == "Running",
            outcome => claudeConversionDetail = ClaudeAutoInstallCoordinator.Detail(outcome));
        coordinator.HostReady(new ClaudeAutoInstallConditions(
            false,
            deps.Prefs.GetBoolean("veltaro.app.onboardingDone"),
            deps.Prefs.GetBoolean("claudeAutoInstallAttempted"),
            AgentEnabled("claude"),
            detection.Installed,
            HooksInstalled("claude"),
            true));
    }

    public string RemoveIntegration(string id)
    {
        // For Claude, the removal edit runs inside the removal helper, and the lambda reports
        // success unless the edit throws. For any other id nothing is edited and the fixed message
        // is returned.
        var result = id == "claude"
            ? OnboardingHookRemoval.Remove(() =>
            {
                ClaudeHooks.Edit(ClaudeHooks.ConfigDirectory, ClaudeHooks.HelperPath, false);
                return true;
            })
            : "Veltaro couldn't remove its hooks from Claude Code. Try again.";
        // Only Claude's outcome is kept, so that its onboarding row can show it as the problem
        // line.
        if (id == "claude")
        {
            claudeConversionDetail = result;
        }

        return result;
    }

    /// <summary>
    /// Finds an agent's executable on PATH, then in its per-user install folder;
    /// null when it is in neither.
    /// </summary>
    private static string? ToolPath(string id)
    {
        // Candidate file names for each agent, tried in this order within each PATH folder. zcode
        // has none, so it is found only through its install folder.
        string[] executables = id switch
        {
            "claude" => ["claude.exe"],
            "codex" => ["codex.cmd", "codex.exe"],
            "antigravity" => ["agy.exe"],
            "kimi-code" => ["kimi.exe", "kimi.cmd"],
            _ => [],
        };
        // Empty PATH entries are dropped and each entry is trimmed. The first folder, in PATH
        // order, that holds a candidate wins.
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var executable in executables)
            {
                // A PATH entry holding characters that are invalid in a path throws
                // ArgumentException. That entry is skipped and the search goes on.
                try
                {
                    var candidate = Path.Combine(directory.Trim(), executable);
                    if (File.Exists(candidate))
                    {
                        return ShortenHomePath(candidate);
                    }
                }
                catch (ArgumentException)
                {
                }
            }
        }

        // This fallback is tried only when PATH gave no match. It checks a single known per-user
        // location and returns null when that file does not exist.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string? vendor = id switch
        {
            "zcode" => Path.Combine(local, "Programs", "ZCode", "ZCode.exe"),
            "antigravity" => Path.Combine(local, "Programs", "antigravity", "Antigravity.exe"),
            "kimi-code" => AgentHooks.KimiCodeAppPath,
            _ => null,
        };
        return vendor is { } agentPath && File.Exists(agentPath) ? ShortenHomePath(agentPath) : null;
    }

    /// <summary>
    /// The tray icon's state: the glyph mode, the waiting-count title and the tooltip. In
    /// demo mode the waiting count comes from the keypad's sessions instead of the live agents.
    /// </summary>
    public TrayIconState TrayState(bool developerActive, bool demoActive = false)
    {
        // The demo count uses the keypad sessions' activity, while the live count uses agent
        // status strings. Either way, permission and question waits both count.
        var waitingCount = demoActive
            ? deps.Host.Keypad.PadSessions.Count(s => s.Activity is SessionActivity.WaitingPermission or SessionActivity.WaitingQuestion)
            : deps.Host.Agents.Count(
                s => s.Status is "Permission" or "Question");
        var connected = deps.Host.DeviceState == "Connected";
        // The glyph mode depends on the waiting count, the waiting-dot preference and whether the
        // device reports Connected.
        var mode = TrayGlyph.Mode(
            waitingCount,
            deps.Prefs.GetBoolean("veltaro.app.menuBarWaitingDot"),
            connected);
        var title = TrayGlyph.DisplayTitle(
            waitingCount,
            deps.Prefs.GetBoolean("veltaro.app.menuBarWaitingCount"),
            developerActive,
            false);
        // The tooltip is built with a fixed 0 for its third argument and the host's current
        // display options.
        var tip = StatusText.Tip("Veltaro", deps.Host.DeviceState, 0, deps.Host.DisplayOptions());
        return new TrayIconState(mode, title, tip);
    }

    /// <summary>A closed, filled figure through the given points.</summary>
    internal static PathFigure Figure(IEnumerable<(double X, double Y)> points)
    {
        // Materialised once so the first point can be indexed. An empty sequence throws here.
        var list = points.ToList();
        // The figure starts at the first point. Each later point adds a straight segment, and
        // IsClosed joins the last point back to the start.
        var figure = new PathFigure
        {
            StartPoint = new Point(list[0].X, list[0].Y), IsClosed = true, IsFilled = true
        };
        foreach (var (x, y) in list.Skip(1))
        {
            figure.Segments.Add(new LineSegment { Point = new Point(x, y) });
        }

        return figure;
    }

    /// <summary>The four corners of a rectangle, clockwise from the top-left.</summary>
    internal static IEnumerable<(double X, double Y)> RectanglePoints(double left, double top, double right, double bottom) =>
        [(left, top), (right, top), (right, bottom), (left, bottom)];

    /// <summary>The 24 points of a twelve-spike star centred in a 16px box.</summary>
    internal static IEnumerable<(double X, double Y)> StarPoints(double outer, double inner) =>
        Enumerable.Range(0, 24)
            .Select(i => (Angle: 2 * Math.PI * i / 24 - Math.PI / 2, Radius: i % 2 == 0 ? outer : inner))
            .Select(p => (8 + p.Radius * Math.Cos(p.Angle), 8 + p.Radius * Math.Sin(p.Angle)));

    /// <summary>A shortcut's keys as key caps, followed by the word for its switch.</summary>
    internal static FrameworkElement KeyCaps(string keys, ToggleSwitch @with)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center
        };
        var caps = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 3, VerticalAlignment = VerticalAlignment.Center
        };
        // Splits the shortcut on plus signs. For example, "Ctrl+Shift+K" yields three caps reading
        // Ctrl, Shift and K.
        var parts = keys.Split('+');
        foreach (var part in parts)
        {
            caps.Children.Add(new Border
            {
                Child = new TextBlock
                {
                    Text = part,
                    FontFamily = SettingsChrome.Flex,
                    FontSize = 11,
                    FontWeight = FontWeights.Medium,
                    Foreground = SettingsChrome.Text,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                MinWidth = 24,
                MinHeight = 20,
                Padding = new Thickness(3, 0, 3, 0),
                CornerRadius = new CornerRadius(4),
                Background = SettingsChrome.Well,
                BorderBrush = SettingsChrome.HairlineStrong,
                BorderThickness = new Thickness(0.5),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        // Screen readers get the keys joined by spaces, such as "Ctrl Shift K", rather than the
        // individual cap borders.
        AutomationProperties.SetName(caps, string.Join(" ", parts));
        row.Children.Add(caps);
        // The word for the toggle's state follows the caps in the same horizontal row.
        row.Children.Add(WithWord(@with));
        return row;
    }

    private void OnMailFeedback(object sender, RoutedEventArgs e)
    {
        // Reuses the payload already submitted when there is one, so that the email matches what
        // was sent. Otherwise a fresh payload is built. Nothing opens when no payload or no mailto
        // link results.
        var payload = submittedFeedback ?? BuildFeedbackPayload();
        if (payload?.MailtoUri() is { } uri)
        {
            // Shell execution hands the mailto link to the system's default mail handler.
            Process.Start(new ProcessStartInfo { FileName = uri.ToString(), UseShellExecute = true });
        }
    }

    private void RefreshFeedbackIfUnsent()
    {
        // Once feedback has been submitted, its content is left unchanged.
        if (submittedFeedback is null) RefreshFeedback();
    }

    private void OnGroupByChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes fired while the pickers are being refilled, or when the selection is cleared to
        // -1, are ignored. The picker's Tag holds the value strings, in the same order as its
        // items.
        if (refreshingTopics || groupByPicker.SelectedIndex < 0) return;
        var current = TopicPreferencesRead();
        var values = (string[])groupByPicker.Tag;
        // Changing the grouping keeps the topic order but resets the starting topic to "all", with
        // no starting definition.
        TopicPreferencesWrite(new TopicPreferences(
            GroupByOf(values[groupByPicker.SelectedIndex]),
            current.Order,
            "all"));
    }

    private void OnStartingTopicChanged(object sender, SelectionChangedEventArgs e)
    {
        if (refreshingTopics || startPicker.SelectedIndex < 0) return;
        var current = TopicPreferencesRead();
        var selected = ((string[])startPicker.Tag)[startPicker.SelectedIndex];
        TopicDefinition? definition = null;
        // Any topic other than "all" needs a stored definition, built from the matching host topic
        // row under the current grouping. The row's third to fifth fields become its colour.
        if (selected != "all")
        {
            var row = deps.Host.TopicRows().FirstOrDefault(r => r.Item1 == selected);
            definition = new TopicDefinition {
                Id = row.Item1, Grouping = current.GroupBy, Selector = row.Item1, Name = row.Item2,
                Color = new VeltaroColor(row.Item3, row.Item4, row.Item5)
            };
        }
        // Saves the new starting topic while keeping the grouping and the order.
        current = new TopicPreferences(current.GroupBy, current.Order, selected) { StartingDefinition = definition };
        TopicPreferencesWrite(current);
    }

    private void OnOrderChanged(object sender, SelectionChangedEventArgs e)
    {
        if (refreshingTopics || orderPicker.SelectedIndex < 0) return;
        var current = TopicPreferencesRead();
        var values = (string[])orderPicker.Tag;
        // Every value other than "waitingFirst" maps to the fixed order.
        var order = values[orderPicker.SelectedIndex] == "waitingFirst"
            ? TopicOrderPolicy.WaitingFirst
            : TopicOrderPolicy.Fixed;
        // Saves the new order while carrying over the starting topic and its definition.
        current = new TopicPreferences(current.GroupBy, order, current.StartingTopicID) { StartingDefinition = current.StartingDefinition };
        TopicPreferencesWrite(current);
    }

    /// <summary>
    /// Passes the raw selected index to the recency handler, including -1 when the selection is
    /// cleared.
    /// </summary>
    private void OnRecencyChanged(object sender, SelectionChangedEventArgs e) => recency.Selected(recencyPicker.SelectedIndex);
}

/*
 * Builds the Updates, Startup, Tray, Shortcuts, Privacy, developer Mode and Feedback sections of
 * the settings window as stacks of cards. It keeps their controls in fields of the partial class
 * so the matching Refresh methods can later rewrite them from host and preference state. Each
 * refresh returns early when its controls are still null, so it can run before its section has
 * been built. Whenever code sets a control's value, a flag (switchingLaunch, refreshingHide,
 * demoRefreshing and others) is raised first, so the control's Toggled or SelectionChanged handler
 * ignores that write and doesn't send it back to the host or preferences. Change events from the
 * update service, the gate and telemetry feed into OnHost or RefreshTelemetry.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Veltaro.Host;
using Windows.System;

namespace Veltaro.App;

internal sealed partial class SettingsWindow
{
    /// <summary>
    /// Creates the update controls and stores them in the fields that RefreshUpdates reads. The
    /// release text, More, Install and Open download page all start collapsed, and only
    /// RefreshUpdates shows them, depending on the current state.
    /// </summary>
    private StackPanel UpdatesSection()
    {
        var automatic = PlainSwitch("Automatic updates");
        // Toggling and the switch's own state are left to AutomaticUpdatesSwitch. The handler is
        // attached before Refresh runs, so the switch starts from the helper's state rather than
        // the default off.
        var automaticSwitch = new AutomaticUpdatesSwitch(this, automatic);
        automatic.Toggled += automaticSwitch.OnToggled;
        automaticSwitch.Refresh();
        updateStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // The release text is cut to three lines with an ellipsis; the More button opens the full
        // text through ShowUpdateRelease.
        updateReleaseMessage = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 12,
            Visibility = Visibility.Collapsed,
        };
        updateReleaseMore = SettingsChrome.Button("More…", SettingsChrome.ButtonSize.Small);
        updateReleaseMore.HorizontalAlignment = HorizontalAlignment.Left;
        updateReleaseMore.Visibility = Visibility.Collapsed;
        updateReleaseMore.Click += (_, _) => ShowUpdateRelease();
        checkNow = SettingsChrome.Button("Check now", SettingsChrome.ButtonSize.Large, primary: false);
        installUpdate = SettingsChrome.Button("Install and relaunch", SettingsChrome.ButtonSize.Large, primary: true);
        installUpdate.Visibility = Visibility.Collapsed;
        checkNow.Click += (_, _) => CheckForUpdates();
        installUpdate.Click += (_, _) => InstallUpdate(UpdateInstallEntry.SettingsButton);
        // Both the update service and the gate report changes through OnHost, so a new status or
        // an advertised version reaches this section.
        deps.Updates.Changed += OnHost;
        var updateButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        updateButtons.Children.Add(checkNow);
        updateButtons.Children.Add(installUpdate);

        var section = new StackPanel { Spacing = 10 };
        section.Children.Add(Section("Updates"));
        deps.Gate.Changed += OnHost;
        openDownload = SettingsChrome.Button(
            "Open download page", SettingsChrome.ButtonSize.Large, primary: false);
        openDownload.Visibility = Visibility.Collapsed;
        openDownload.Click += (_, _) =>
            deps.Updates.OpenDownloadPage();
        updateButtons.Children.Add(openDownload);
        section.Children.Add(Card(
            Row(
                "Check for updates automatically",
                "Veltaro checks for updates automatically and installs one only when you click Install.",
                automatic),
            updateStatus,
            updateReleaseMessage,
            updateReleaseMore,
            updateButtons));
        return section;
    }

    /// <summary>
    /// The status line is the state's message as is.
    /// </summary>
    private string UpdateLine(UpdateState state) => state.Message;

    /// <summary>
    /// Does nothing until UpdatesSection has created updateStatus or while there is no update
    /// service.
    /// </summary>
    private void RefreshUpdates()
    {
        if (updateStatus is not { } status || deps.Updates is not { } updates) { return; }
        UpdateState state = updates.State;
        status.Text = UpdateLine(state);
        // Prefers the service's ReadyVersion and falls back to the version the gate advertises.
        // For example, with ReadyVersion null and the gate advertising a version, that version is
        // used. With neither, readyMessage stays null.
        string? readyVersion = updates.ReadyVersion ?? deps.Gate.UpdateAvailable?.Version;
        string? readyMessage = readyVersion is null
            ? null
            : UpdateFeedbackCopy.ReadyReleaseMessage(deps.Gate.UpdateAvailable, readyVersion);
        // UpdateOffer decides from both versions and the message whether there is a release to
        // offer at all. The result is kept in updateReleaseOffer for the More button.
        WhatsNewRelease? release = UpdateFeedbackCopy.UpdateOffer(
            updates.ReadyVersion, deps.Gate.UpdateAvailable?.Version, readyMessage);
        updateReleaseOffer = release;
        if (updateReleaseMessage is { } summary && updateReleaseMore is { } more)
        {
            // With no offer, the summary is only hidden; its old text stays but is never seen.
            // More shows only when the offer asks for it through ShowsMore.
            summary.Visibility = release is null ? Visibility.Collapsed : Visibility.Visible;
            if (release is not null) { summary.Text = release.Message; }
            more.Visibility = release is { ShowsMore: true } ? Visibility.Visible : Visibility.Collapsed;
        }
        // Check now can't be clicked while the state reports work in progress.
        checkNow.IsEnabled = !state.Working;
        // Install and Open download page each show only for their own state kind (Ready or
        // NoWindows), so the two are never visible together.
        installUpdate.Visibility = state.Kind == UpdateStateKind.Ready
            ? Visibility.Visible : Visibility.Collapsed;
        openDownload.Visibility = state.Kind == UpdateStateKind.NoWindows
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the startup switches. Launch at login writes the per-user startup entry, and Take
    /// over writes the AutoTakeOverOnLaunch preference.
    /// </summary>
    private StackPanel StartupSection()
    {
        var launch = launchSwitch = PlainSwitch("Launch at login");
        var launchExplanation = this.launchExplanation = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = gray,
            Visibility = Visibility.Collapsed,
        };
        // This local is captured by the handler and is true only while code sets IsOn, so those
        // writes skip the policy check and UserStartup.Set.
        bool switchingLaunch = false;
        launch.Toggled += (_, _) =>
        {
            if (switchingLaunch) { return; }
            // When policy names an owner for launch at login, the user's flip is undone by reading
            // back UserStartup.Enabled, and a dialog names the owner. ShowAsync isn't awaited, so
            // the handler returns at once.
            if (EnterprisePolicy.LaunchAtLoginOwner() is { } owner)
            {
                switchingLaunch = true;
                launch.IsOn = UserStartup.Enabled;
                switchingLaunch = false;
                _ = new ContentDialog
                {
                    Title = "Launch at login is set by your organization",
                    Content = $"Group Policy has the startup owner set to {owner}. " +
                        EnterprisePolicy.LaunchAtLoginOwnerCaption,
                    CloseButtonText = "OK",
                    XamlRoot = window.Content.XamlRoot,
                }.ShowAsync();
                return;
            }
            // Writes the startup setting, records that the user made the change, then lets
            // RefreshStartup update the explanation line.
            UserStartup.Set(launch.IsOn);
            deps.Host.Startup.Record(launch.IsOn, StartupActor.User);
            RefreshStartup();
        };
        // The first value is set under the guard, so building the section never writes startup or
        // records a change.
        switchingLaunch = true;
        launch.IsOn = UserStartup.Enabled;
        switchingLaunch = false;
        var takeOver = PlainSwitch("Take over at launch");
        bool switchingTakeOver = false;
        takeOver.Toggled += (_, _) =>
        {
            if (switchingTakeOver) { return; }
            // The preference write happens inside the scope from BeginProgrammaticChange, which is
            // disposed when the handler returns.
            using var guard = deps.Host.Startup.BeginProgrammaticChange();
            deps.Prefs.Set(
                AppSettingsKeys.AutoTakeOverOnLaunch,
                JsonValue.Create(takeOver.IsOn));
            // Set has already rewritten the settings file.
        };
        switchingTakeOver = true;
        takeOver.IsOn = deps.Prefs.GetBoolean(AppSettingsKeys.AutoTakeOverOnLaunch);
        switchingTakeOver = false;
        var section = new StackPanel { Spacing = 10 };
        section.Children.Add(Section("Startup"));
        section.Children.Add(Card(
            Row("Launch Veltaro at login", null, launch),
            launchExplanation,
            Row("Take over the keypad when Veltaro starts",
                "Off: Veltaro starts released and leaves the keypad alone until you switch.",
                takeOver)));
        return section;
    }

    /// <summary>
    /// Segment indices 0, 1 and 2 stand for Off, Dot and Dot and count, and the picker model turns
    /// an index into the preference. The hide switch writes hideOnClickElsewhere directly.
    /// RefreshTrayWaiting runs at the end to load both from preferences.
    /// </summary>
    private StackPanel TrayWaitingSection()
    {
        waitingSegments = new SettingsChrome.Segmented(["Off", "Dot", "Dot and count"]);
        waiting = PrefsPickerModel.TrayWaiting(deps.Prefs);
        waitingSegments.Selected += i => waiting.Selected(i);
        hideSwitch = PlainSwitch("Hide Veltaro when you click elsewhere");
        hideSwitch.Toggled += (_, _) =>
        {
            // refreshingHide is a field rather than a local because RefreshTrayWaiting raises it
            // while setting IsOn.
            if (refreshingHide) { return; }
            deps.Prefs.Set("hideOnClickElsewhere", JsonValue.Create(hideSwitch.IsOn));
        };
        var section = new StackPanel { Spacing = 10 };
        section.Children.Add(Section("Tray and Veltaro menu"));
        section.Children.Add(Card(
            Row("Waiting in the tray",
                "Dot shows a terracotta dot on the tray icon. Dot and count adds the number of waiting sessions next to it.",
                waitingSegments.View),
            Row("Hide Veltaro when you click elsewhere",
                "Off: Veltaro stays open until you click its tray icon again.",
                hideSwitch)));
        RefreshTrayWaiting();
        return section;
    }

    private void RefreshTrayWaiting()
    {
        if (waitingSegments is { } seg && waiting is { } model)
        {
            // The model reads the preference and passes the index to seg.Select, which moves the
            // segment.
            model.Refresh(seg.Select);
        }
        if (hideSwitch is { } sw)
        {
            refreshingHide = true;
            sw.IsOn = deps.Prefs.GetBoolean("hideOnClickElsewhere");
            refreshingHide = false;
        }
    }

    /// <summary>
    /// The switch handlers live in OnHotKeyToggled and OnMenuHotKeyToggled. RefreshHotKeyToggles
    /// sets their first state after the handlers are attached. Each row shows the formatted key
    /// combination next to its switch.
    /// </summary>
    private StackPanel ShortcutsSection()
    {
        var toggle = hotKeyToggle = PlainSwitch("Toggle shortcut");
        var menu = menuHotKeyToggle = PlainSwitch("Menu shortcut");
        bool switching = false;
        toggle.Toggled += OnHotKeyToggled;
        menu.Toggled += OnMenuHotKeyToggled;
        RefreshHotKeyToggles();
        var section = new StackPanel { Spacing = 10 };
        section.Children.Add(Section("Shortcuts"));
        section.Children.Add(Card(
            Row("Take over or release the keypad", null,
                KeyCaps(HotkeyModel.Format(HotkeyModel.Toggle), toggle)),
            Row("Open the Veltaro menu", null,
                KeyCaps(HotkeyModel.Format(HotkeyModel.Menu), menu))));
        return section;
    }

    private StackPanel PrivacySection()
    {
        telemetrySwitch = PlainSwitch("Send usage summary");
        bool switching = false;
        telemetrySwitch.Toggled += (_, _) =>
        {
            // Ignores the toggle when there is no telemetry service.
            if (switching || deps.Telemetry is null) { return; }
            // When the current UsageSummarySettings refuses the new value, RefreshTelemetry
            // rebuilds it from telemetry and puts the switch back, and nothing is written.
            if (usageSummary is { } s && !s.TrySet(telemetrySwitch.IsOn))
            {
                RefreshTelemetry();
                return;
            }
            // The stored key is a disabled flag, so it holds the inverse of the switch: On writes
            // false.
            deps.TelemetrySettings.Set("veltaro.app.telemetryDisabled", !telemetrySwitch.IsOn);
        };
        // The refresh is queued on the window's dispatcher, so the controls are touched on the UI
        // thread whichever thread raises Changed.
        deps.Telemetry.Changed += () => window.DispatcherQueue.TryEnqueue(RefreshTelemetry);
        var section = new StackPanel { Spacing = 10 };
        section.Children.Add(Section("Privacy"));
        telemetryCaption = new TextBlock { TextWrapping = TextWrapping.Wrap };
        section.Children.Add(Card(
            Row("Send usage summary", null, telemetrySwitch),
            telemetryCaption));
        return section;
    }

    /// <summary>
    /// The preference counts as managed when any key that PreferenceIsManaged asks about has a
    /// policy display value.
    /// </summary>
    private static bool TelemetryPreferenceIsManaged() =>
        UsageSummarySettings.PreferenceIsManaged(
            key => EnterprisePolicy.DisplayValue(key) is not null);

    /// <summary>
    /// Builds a fresh UsageSummarySettings on each call. The switch follows its Enabled value, is
    /// greyed out when the preference is managed, and the caption takes its text.
    /// </summary>
    private void RefreshTelemetry()
    {
        if (telemetrySwitch is not { } sw || deps.Telemetry is not { } telemetry) { return; }
        usageSummary = new UsageSummarySettings(telemetry.Disabled, TelemetryPreferenceIsManaged());
        sw.IsOn = usageSummary.Enabled;
        sw.IsEnabled = !usageSummary.IsManaged;
        if (telemetryCaption is { } caption) { caption.Text = usageSummary.Caption; }
    }

    /// <summary>
    /// Builds the Mode section. The developer-mode card is added only when ShowsDeveloperSections
    /// allows it. The demo card and the scene card are always added, and RefreshDemoRows decides
    /// whether they show.
    /// </summary>
    private StackPanel DeveloperModeSection()
    {
        advancedLine = Mono("On");
        advancedLine.Foreground = SettingsChrome.Text2;
        var developerModeCard = Card(Row("Developer mode",
            "On while an account with developer access is signed in on this computer.",
            advancedLine));
        demoSwitch = PlainSwitch("Demo sessions");
        demoSwitch.Toggled += (_, _) =>
        {
            if (demoRefreshing) { return; }
            // RefreshDemoRows runs after SetDemoMode and reads DemoSceneID back, so the switch
            // ends up showing whether a scene actually started.
            deps.Host.Keypad.SetDemoMode(demoSwitch.IsOn, null, null, DemoAllowed);
            RefreshDemoRows();
        };
        // Each scene id is both label and value. The handler below expects the ids as a string
        // array in the picker's Tag and indexes it by SelectedIndex. An index of -1, meaning
        // nothing is selected, is ignored.
        demoSceneBox = Picker(
            200,
            KeypadController.DemoSceneIDs.Select(id => (id, id)).ToArray());
        demoSceneBox.SelectionChanged += (_, _) =>
        {
            if (demoRefreshing || demoSceneBox.Tag is not string[] ids || demoSceneBox.SelectedIndex < 0)
            {
                return;
            }
            deps.Host.Keypad.SetDemoScene(ids[demoSceneBox.SelectedIndex]);
        };
        demoLoopSwitch = PlainSwitch("Loop");
        demoLoopSwitch.Toggled += (_, _) =>
        {
            if (demoRefreshing) { return; }
            deps.Host.Keypad.SetDemoLoop(demoLoopSwitch.IsOn);
        };
        demoSceneRow = Row("Scene",
            "The sample sessions the pad plays (docs/site/MEDIA-SCENES.md).", demoSceneBox);
        demoLoopRow = Row("Loop",
            "Replay the scene from its start when it ends. Off: it holds the last frame.",
            demoLoopSwitch);
        demoCard = Card(Row("Demo sessions (for screenshots)",
            "Replaces the keypad, the Veltaro menu and the phone with a marketing scene's " +
            "sample sessions so the same shots can be re-captured whenever the UI changes. " +
            "Real sessions keep running and return when it is off; nothing pressed here reaches " +
            "an agent. The tray looks the same as with real sessions. Off after every restart.",
            demoSwitch));
        demoScenesCard = Card(demoSceneRow, demoLoopRow);
        advancedSection = new StackPanel { Spacing = 10 };
        advancedSection.Children.Add(Section("Mode"));
        if (DeveloperTabModel.ShowsDeveloperSections(OwnerDeveloperMode))
        {
            advancedSection.Children.Add(developerModeCard);
        }
        advancedSection.Children.Add(demoCard);
        advancedSection.Children.Add(demoScenesCard);
        return advancedSection;
    }

    /// <summary>
    /// Does nothing until DeveloperModeSection has built advancedSection.
    /// </summary>
    private void RefreshAdvanced()
    {
        if (advancedSection is null) { return; }
        RefreshDemoRows();
        RefreshDeveloperDiagnostics();
    }

    /// <summary>
    /// Demo mode counts as on exactly when the keypad reports a scene id.
    /// </summary>
    private void RefreshDemoRows()
    {
        if (demoSwitch is not { } sw || demoCard is not { } card) { return; }
        string? scene = deps.Host.Keypad.DemoSceneID;
        demoRefreshing = true;
        sw.IsOn = scene is not null;
        if (demoLoopSwitch is { } loop) { loop.IsOn = deps.Host.Keypad.DemoLoop; }
        demoRefreshing = false;
        // The demo card shows only when DemoAllowed is true. The scene card also needs a scene
        // that is playing.
        bool playing = DemoAllowed && scene is not null;
        card.Visibility = DemoAllowed ? Visibility.Visible : Visibility.Collapsed;
        demoScenesCard.Visibility = playing ? Visibility.Visible : Visibility.Collapsed;
        // The picker moves only when the scene differs from the last one shown. If
        // demoSceneIDShown is already this scene, repeated refreshes leave the picker alone.
        if (playing && demoSceneBox is { } picker && demoSceneIDShown != scene)
        {
            demoSceneIDShown = scene;
            demoRefreshing = true;
            picker.SelectedIndex = PickIndex(picker, scene);
            demoRefreshing = false;
        }
    }

    private StackPanel FeedbackSection()
    {
        TextBlock intro = Body("Report a bug, suggest an improvement, or tell us what is frustrating.");
        TextBlock privacyNote = Note("Leave secrets, prompts, paths and private task text out of your message.");
        // Kinds are listed in enum order and index 0 is the default, the same index that New
        // message and ReportAdapterIssue reset to.
        kindBox = new ComboBox { SelectedIndex = 0 };
        foreach (FeedbackKind kind in Enum.GetValues<FeedbackKind>())
        {
            kindBox.Items.Add(kind.Label());
        }
        TextBlock messageLabel = Body("Message");
        messageBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 110 };
        emailBox = new TextBox { PlaceholderText = "Email for a reply (optional)" };
        diagnosticsToggle = new CheckBox { Content = "Include diagnostics" };
        TextBlock diagnosticsNote = Note(
            "Diagnostics include versions, keypad connection, built-in agents, theme and four switches. " +
            "No session titles, prompts, paths or task text.");
        previewText = new TextBlock
        {
            IsTextSelectionEnabled = true,
            FontFamily = new FontFamily("Consolas"),
            TextWrapping = TextWrapping.Wrap,
        };
        var preview = new Border
        {
            Height = 140,
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(6),
            Background = SettingsChrome.Well,
            BorderBrush = SettingsChrome.Hairline,
            BorderThickness = new Thickness(1),
            Child = new ScrollViewer
            {
                Content = previewText,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
        };
        feedbackStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        // The status line shows itself whenever its text is non-empty and hides when it is
        // cleared, so other code only has to set Text.
        feedbackStatus.RegisterPropertyChangedCallback(TextBlock.TextProperty, (sender, _) =>
        {
            var text = (TextBlock)sender;
            text.Visibility = text.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        });
        sendFeedback = SettingsChrome.Button("Send feedback", SettingsChrome.ButtonSize.Large, primary: false);
        emailFeedback = SettingsChrome.Button("Email hello@product.example", SettingsChrome.ButtonSize.Large, primary: false);
        newMessage = SettingsChrome.Button("New message", SettingsChrome.ButtonSize.Large, primary: false);
        newMessage.Visibility = Visibility.Collapsed;
        pendingMenu = new DropDownButton
        {
            Visibility = Visibility.Collapsed,
            Flyout = new MenuFlyout(),
        };
        TextBlock retentionNote = Note(
            "The pseudonymous machine hash is used for abuse limits. Email and diagnostics are optional. " +
            "Feedback is kept for 365 days and deleted on the next hourly cleanup run.");
        var privacyLink = new HyperlinkButton
        {
            Content = "Privacy notice",
            NavigateUri = new Uri("https://product.example/privacy.html"),
        };
        sendFeedback.Click += async (_, _) => await AppendFeedbackAsync();
        emailFeedback.Click += OnEmailFeedbackClick;
        // Starts a new draft: a new draftId, all inputs cleared, submittedFeedback forgotten and
        // the status emptied, then a refresh of the form.
        newMessage.Click += (_, _) =>
        {
            draftId = Guid.NewGuid();
            kindBox.SelectedIndex = 0;
            messageBox.Text = "";
            emailBox.Text = "";
            diagnosticsToggle.IsChecked = false;
            submittedFeedback = null;
            feedbackStatus.Text = "";
            RefreshFeedback();
        };
        // Any edit to message, email, diagnostics or kind runs RefreshFeedback again.
        messageBox.TextChanged += (_, _) => RefreshFeedback();
        emailBox.TextChanged += (_, _) => RefreshFeedback();
        diagnosticsToggle.Click += (_, _) => RefreshFeedback();
        kindBox.SelectionChanged += (_, _) => RefreshFeedback();

        var section = new StackPanel { Spacing = 10 };
        section.Children.Add(Section("Send Feedback"));
        var feedbackButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        feedbackButtons.Children.Add(sendFeedback);
        feedbackButtons.Children.Add(emailFeedback);
        feedbackButtons.Children.Add(newMessage);
        TextBlock previewLabel = Body("Preview: exactly what is sent");
        previewLabel.FontWeight = FontWeights.SemiBold;
        section.Children.Add(Card(
            intro,
            privacyNote,
            Body("Kind"),
            kindBox,
            messageLabel,
            messageBox,
            emailBox,
            diagnosticsToggle,
            diagnosticsNote,
            previewLabel,
            preview,
            retentionNote,
            feedbackStatus,
            feedbackButtons,
            pendingMenu,
            privacyLink));
        RefreshFeedback();
        return section;
    }

    /// <summary>
    /// Opens the general page with the first kind chosen. The message is prefilled from the adapter
    /// details only while nothing has been submitted, and the message box is then scrolled into
    /// view and focused if the feedback section has been built.
    /// </summary>
    private void ReportAdapterIssue(
        string name, string? version, string? status, string? lastHookError)
    {
        Select("general");
        kindBox.SelectedIndex = 0;
        if (messageBox is not null && submittedFeedback is null)
        {
            messageBox.Text = AdapterIssueReport.Message(
                name, version, status, lastHookError);
        }
        if (messageBox is not null)
        {
            messageBox.StartBringIntoView();
            messageBox.Focus(FocusState.Programmatic);
        }
    }
}

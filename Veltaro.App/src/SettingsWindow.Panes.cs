/*
 * Builds the settings window's pages. Shared helpers make styled switches, an On/Off word beside a
 * switch, and a scrolling page with its heading, and PageContent maps a sidebar tag to the builder
 * for that page. The Check Setup page gathers facts from the host, the account, the phone pad and
 * agent hook detection, has CheckSetupEvaluator turn them into checks, and draws a summary card
 * plus one card per check. The summary dot, title, count label, rows panel and "check again"
 * button are window fields, so RefreshCheckSetup can redraw them in place whenever a check is
 * re-run or a Reinstall fix is clicked.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Veltaro.Host;
using Veltaro.Sessions;
using Windows.System;

namespace Veltaro.App;

internal sealed partial class SettingsWindow
{
    /// <summary>
    /// The box's Tag must hold the string[] of its choices. Array.IndexOf gives -1 for a value not
    /// in the list, and Math.Max turns that into 0, so an unknown value selects the first choice:
    /// with Tag {"a","b"}, "b" gives 1 and "z" gives 0.
    /// </summary>
    private static int PickIndex(ComboBox box, string value)
        => Math.Max(0, Array.IndexOf((string[])box.Tag, value));

    /// <summary>A switch without its own on/off text, named for automation by its header,
    /// sage when on with a dark knob.</summary>
    private ToggleSwitch PlainSwitch(string header)
    {
        // The empty On/Off content hides the switch's own text, and MinWidth is cleared so that a
        // larger minimum width cannot override the fixed width of 44.
        var toggle = new ToggleSwitch
        {
            OnContent = "",
            OffContent = "",
            MinWidth = 0,
            Width = 44,
        };
        // With no visible text of its own, the header is the only name that screen readers get for
        // this switch.
        AutomationProperties.SetName(toggle, header);
        // The same sage fill and stroke on every on state, with a dark knob.
        foreach (var key in new[]
        {
            "ToggleSwitchFillOn", "ToggleSwitchFillOnPointerOver", "ToggleSwitchFillOnPressed",
        })
        {
            // Keys placed in this control's own Resources override the theme lookup for this one
            // switch only; other switches keep the theme colours.
            toggle.Resources[key] = SettingsChrome.Accent;
        }
        foreach (var key in new[]
        {
            "ToggleSwitchStrokeOn", "ToggleSwitchStrokeOnPointerOver", "ToggleSwitchStrokeOnPressed",
        })
        {
            toggle.Resources[key] = SettingsChrome.Accent;
        }
        foreach (var key in new[]
        {
            "ToggleSwitchKnobFillOn", "ToggleSwitchKnobFillOnPointerOver", "ToggleSwitchKnobFillOnPressed",
        })
        {
            // A new brush is made for each key, so the three knob states get separate brushes that
            // share one dark colour.
            toggle.Resources[key] = new SolidColorBrush(Colour.Argb(255, 0x1A, 0x14, 0x0E));
        }
        return toggle;
    }

    /// <summary>A row's switch, with its word right beside it: "On"/"Off" in muted text,
    /// updated as the switch flips, so there is no separate correcting label.</summary>
    private static FrameworkElement WithWord(ToggleSwitch toggle)
    {
        var word = new TextBlock
        {
            FontFamily = SettingsChrome.Flex,
            FontSize = 14,
            Foreground = SettingsChrome.Text2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Refresh reads IsOn each time it runs. Calling it once here shows the starting state, and
        // the Toggled handler keeps the word in step after that. The word is added before the
        // switch, so it sits to the switch's left.
        void Refresh() => word.Text = toggle.IsOn ? "On" : "Off";
        toggle.Toggled += delegate { Refresh(); };
        Refresh();
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        panel.Children.Add(word);
        panel.Children.Add(toggle);
        return panel;
    }

    /// <summary>A page with its own scroll, heading above content it does not disturb.
    /// Flex 28, with the subtitle as one quieter line under it.</summary>
    private static FrameworkElement Page(string tag, FrameworkElement content)
    {
        // A subtitle is looked up only when the tag has a title. Its -4 top margin pulls it up
        // against the stack's spacing of 8, leaving a net gap of 4.
        var stack = new StackPanel { Margin = new Thickness(48, 36, 48, 48), Spacing = 8 };
        if (SettingsSidebar.Title(tag) is { } title)
        {
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = SettingsChrome.Flex,
                FontSize = 28,
                FontWeight = FontWeights.SemiBold,
                Foreground = SettingsChrome.Text,
            });
            if (SettingsSidebar.Subtitle(tag) is { } subtitle)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontFamily = SettingsChrome.Flex,
                    FontSize = 14,
                    Foreground = SettingsChrome.Text2,
                    Margin = new Thickness(0, -4, 0, 0),
                });
            }
        }
        stack.Children.Add(content);
        // The heading sits inside the scrolled stack, so it scrolls with the content. The vertical
        // bar appears only when the stack overflows.
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = stack,
            Background = SettingsChrome.Bg,
        };
    }

    /// <summary>
    /// Each call builds a new element tree for the page, so nothing is shared with any page built
    /// earlier.
    /// </summary>
    private FrameworkElement PageContent(string tag)
    {
        // A tag that maps to no page of this edition is rejected.
        var page = SettingsTabs.PageFor(tag);
        return page switch
        {
            SettingsPage.General => GeneralTab(),
            SettingsPage.CheckSetup => CheckSetupTab(),
            SettingsPage.Keypad => KeypadTab(),
            SettingsPage.Appearance => AppearanceTab(),
            SettingsPage.Agents => AgentsTab(),
            SettingsPage.Remote => RemoteTab(),
            SettingsPage.Account => AccountTab(),
            SettingsPage.License => LicenseTab(),
            SettingsPage.Developer => DeveloperTab(),
            SettingsPage.About => AboutTab(),
            _ => throw new ArgumentOutOfRangeException(nameof(tag), page, "not a page of this edition"),
        };
    }

    /// <summary>
    /// Enterprise is fixed to false here, so only the account's availability changes the result.
    /// The property is re-evaluated on every read.
    /// </summary>
    private bool PhonePadVisible => SettingsVisibility.PhonePadSectionVisible(
        enterprise: false,
        accountAvailable: deps.Account.Available);

    /// <summary>
    /// Sections are added in the order they appear on screen. If no showWelcome callback is set,
    /// the welcome button does nothing.
    /// </summary>
    private FrameworkElement GeneralTab()
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(StartupSection());
        stack.Children.Add(TrayWaitingSection());

        stack.Children.Add(ShortcutsSection());

        stack.Children.Add(new SettingsFileControlsSection(this).Build());

        var openWelcome = SettingsChrome.Button("Show welcome again…", SettingsChrome.ButtonSize.Large);
        openWelcome.Margin = new Thickness(0, 12, 0, 0);
        openWelcome.Click += (_, _) => showWelcome?.Invoke();
        stack.Children.Add(openWelcome);

        stack.Children.Add(FeedbackSection());
        return stack;
    }

    private FrameworkElement CheckSetupTab()
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(Note("What to fix when something is off. Check again after a fix."));

        // The checkSetupChecking flag makes a click ignored while a check is still running. The
        // finally block clears the flag and re-enables the button even if a refresh throws.
        checkSetupAgainButton.Click += (_, _) =>
        {
            if (checkSetupChecking)
            {
                return;
            }
            checkSetupChecking = true;
            checkSetupAgainButton.IsEnabled = false;
            try
            {
                RefreshCheckSetup();
                // The panes' availability is refreshed along with the checks.
                deps.Host.RefreshPaneAvailability();
            }
            finally
            {
                checkSetupChecking = false;
                checkSetupAgainButton.IsEnabled = true;
            }
        };

        // The summary and the button share their own row so the button never rides up next
        // to the two-line summary.
        var summaryRow = new Grid { ColumnSpacing = 12 };
        // The dot and the button take their own width, and the star column between them gives the
        // summary text all the space that is left.
        summaryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        summaryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        summaryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var summaryText = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        summaryText.Children.Add(checkSetupSummaryTitle);
        summaryText.Children.Add(checkSetupSummarySub);
        // These controls are window fields rather than new elements, so RefreshCheckSetup changes
        // their fill and text without rebuilding the card.
        Grid.SetColumn(checkSetupSummaryDot, 0);
        Grid.SetColumn(summaryText, 1);
        Grid.SetColumn(checkSetupAgainButton, 2);
        summaryRow.Children.Add(checkSetupSummaryDot);
        summaryRow.Children.Add(summaryText);
        summaryRow.Children.Add(checkSetupAgainButton);
        var summaryCard = CardPanel();
        summaryCard.Children.Add(summaryRow);
        stack.Children.Add(summaryCard);

        // The "Checks" heading sits on the left, and the count label fills the rest of the row.
        var listTitle = new Grid();
        listTitle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        listTitle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var checksHeading = SettingsChrome.Heading("Checks");
        Grid.SetColumn(checksHeading, 0);
        Grid.SetColumn(checkSetupCountLabel, 1);
        listTitle.Children.Add(checksHeading);
        listTitle.Children.Add(checkSetupCountLabel);
        stack.Children.Add(listTitle);
        stack.Children.Add(checkSetupRows);
        stack.Children.Add(Note("Checks run on this computer."));
        // This first refresh runs when the page is built, so the page opens with current results
        // before any click.
        RefreshCheckSetup();
        return stack;
    }

    /// <summary>
    /// Leaves out agents that are not installed, have the id "zcode", or are turned off in
    /// settings; every agent that remains is reported with its hook status and review message.
    /// Phone labels are cleaned and cut to 40 characters and listed twice: once for all paired
    /// phones and once for only the connected ones.
    /// </summary>
    internal Veltaro.Host.CheckSetupFacts BuildCheckSetupFacts()
    {
        var agents = new List<Veltaro.Host.CheckSetupAgentFact>();
        foreach (var detection in Veltaro.Host.AgentHooks.Detect())
        {
            if (!detection.Installed || detection.Id == "zcode" || !AgentEnabled(detection.Id))
            {
                continue;
            }

            agents.Add(new Veltaro.Host.CheckSetupAgentFact(
                detection.Id,
                detection.Name,
                HookStatus(detection.Id),
                true,
                Veltaro.Host.AgentReviewState.NeedsReviewMessage(detection.Id)));
        }

        var phonePad = deps.Host.PhonePad.UiState;
        var phones = phonePad.Phones.Select(p => Veltaro.PhonePad.PhoneApprovalPrompt.SanitizeLabel(p.Label, 40)).ToList();
        var connectedPhones = phonePad.Phones
            .Where(p => p.Connected)
            .Select(p => Veltaro.PhonePad.PhoneApprovalPrompt.SanitizeLabel(p.Label, 40))
            .ToList();
        var preferenceEnabled = phonePad.Preference;
        var signedIn = deps.Account.IsSignedIn;
        // When there is no away snapshot, away-enabled is false, allowed-on-this-PC falls back to
        // the stored preference, routes become an empty list, and the relay status and unavailable
        // reason stay null.
        var away = deps.Host.PhonePad.Away?.Snapshot();
        var awayEnabled = away?.AwayEnabled ?? false;
        var awayAllowedOnThisPc = away?.AllowedOnThisPc ?? AwaySettingsModel.GetAllowedOnThisPc(deps.Prefs);
        // A route is reported as active only when its relay status is Active.
        var awayRoutes = away?.Routes.Select(r => new Veltaro.Host.CheckSetupAwayRouteFact(
            r.Id,
            r.PhoneId,
            Veltaro.PhonePad.PhoneApprovalPrompt.SanitizeLabel(r.Label, 40),
            r.Status == Veltaro.PhonePad.Relay.RelayRouteStatus.Active)).ToList()
            ?? new List<Veltaro.Host.CheckSetupAwayRouteFact>();

        // The keypad name is a fixed string when a keypad is present and null otherwise.
        // Entitlement becomes true for Active and false for Inactive; any other state, or a
        // missing snapshot, gives null.
        return new Veltaro.Host.CheckSetupFacts(
            Agents: agents,
            PhonesEnabled: preferenceEnabled,
            PairedPhones: phones,
            ConnectedPhones: connectedPhones,
            SignedIn: signedIn,
            AwayEnabled: awayEnabled,
            AwayAllowedOnThisPc: awayAllowedOnThisPc,
            AwayRoutes: awayRoutes,
            KeypadName: deps.Host.Keypad.KeypadPresent ? "MX Creative Keypad" : null,
            KeypadProblem: deps.Host.KeypadProblem,
            ServiceRunning: deps.Host.HookServerRunning,
            ServiceError: deps.Host.HookServerError,
            RelayConnectionStatus: away?.RelayStatus,
            AwayEntitled: (away?.EntitlementState) switch
            {
                Veltaro.Host.AwayEntitlementState.Active => true,
                Veltaro.Host.AwayEntitlementState.Inactive => false,
                _ => null
            },
            AwayEntitlementUnavailableReason: away?.EntitlementUnavailableReason);
    }

    /// <summary>
    /// Builds fresh facts on each call. Disabled agents come from AgentOrder and are matched by
    /// exact (ordinal) id. Use counts as blocked when the account does not allow it or when the
    /// host reports RenderStopped, so a stopped render blocks use even when the account allows it.
    /// </summary>
    internal Veltaro.Host.CheckSetupStatus CheckSetupIndicatorStatus(bool accountAllowsUse)
    {
        var facts = BuildCheckSetupFacts();
        var disabled = new HashSet<string>(
            AgentOrder.Where(id => !AgentEnabled(id)),
            StringComparer.Ordinal);
        var blockedByAccount = !accountAllowsUse || deps.Host.RenderStopped;
        return Veltaro.Host.CheckSetupEvaluator.IndicatorStatus(
            facts.Agents,
            disabled,
            facts.ServiceRunning,
            accountAllowsUse,
            blockedByAccount,
            facts.KeypadProblem,
            facts.AwayEnabled,
            facts.SignedIn,
            facts.AwayRouteList,
            facts.AwayEntitled,
            facts.RelayConnectionStatus,
            facts.AwayAllowedOnThisPc,
            facts.AwayEntitlementUnavailableReason);
    }

    /// <summary>
    /// Ok maps to green and Warning to the accent colour; every other status falls through to
    /// terra. CheckSetupWord follows the same three-way split, so the two must change together.
    /// </summary>
    private static SolidColorBrush CheckSetupBrush(Veltaro.Host.CheckSetupStatus status) => status switch
    {
        Veltaro.Host.CheckSetupStatus.Ok => SettingsChrome.Green,
        Veltaro.Host.CheckSetupStatus.Warning => SettingsChrome.Accent,
        _ => SettingsChrome.Terra,
    };

    private static string CheckSetupWord(Veltaro.Host.CheckSetupStatus status) => status switch
    {
        Veltaro.Host.CheckSetupStatus.Ok => "OK",
        Veltaro.Host.CheckSetupStatus.Warning => "Needs a look",
        _ => "Problem",
    };

    /// <summary>
    /// The overall status sets the summary dot, and every check that is not Ok adds to the count.
    /// For example, five checks with two warnings and one problem show "3 to look at". The summary
    /// subtitle is not changed here.
    /// </summary>
    private void RefreshCheckSetup()
    {
        var checks = Veltaro.Host.CheckSetupEvaluator.Checks(BuildCheckSetupFacts());
        var overall = Veltaro.Host.CheckSetupEvaluator.Overall(checks);
        checkSetupSummaryDot.Fill = CheckSetupBrush(overall);
        checkSetupSummaryTitle.Text = Veltaro.Host.CheckSetupEvaluator.Summary(checks);
        var notOk = checks.Count(c => c.Status != Veltaro.Host.CheckSetupStatus.Ok);
        checkSetupCountLabel.Text = $"{notOk} to look at";

        // The rows are cleared and rebuilt on every call, so old cards and their Reinstall
        // handlers are dropped along with their buttons.
        checkSetupRows.Children.Clear();
        foreach (var check in checks)
        {
            var card = CardPanel();
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var brush = CheckSetupBrush(check.Status);
            var dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = brush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(SettingsChrome.Title(check.Title, 15));
            text.Children.Add(Note(check.Message));
            var fixPanel = new StackPanel
            {
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            fixPanel.Children.Add(new TextBlock
            {
                Text = CheckSetupWord(check.Status),
                FontFamily = SettingsChrome.Code,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = brush,
                HorizontalAlignment = HorizontalAlignment.Right,
            });
            // Only a ReinstallHooks fix gets a button. The pattern binds fix so the click handler
            // can use its AgentId later.
            if (check.Fix is { Kind: Veltaro.Host.CheckSetupFixKind.ReinstallHooks } fix)
            {
                var reinstall = SettingsChrome.Button("Reinstall", SettingsChrome.ButtonSize.Large);
                reinstall.Click += (_, _) =>
                {
                    // The hooks are installed first, then the agents list and these rows are
                    // rebuilt (which replaces this button), and last the host re-checks pane
                    // availability using the new state.
                    InstallIntegration(fix.AgentId);
                    RefreshAgents();
                    RefreshCheckSetup();
                    deps.Host.RefreshPaneAvailability();
                };
                fixPanel.Children.Add(reinstall);
            }
            Grid.SetColumn(dot, 0);
            Grid.SetColumn(text, 1);
            Grid.SetColumn(fixPanel, 2);
            grid.Children.Add(dot);
            grid.Children.Add(text);
            grid.Children.Add(fixPanel);
            card.Children.Add(grid);
            checkSetupRows.Children.Add(card);
        }
    }
}

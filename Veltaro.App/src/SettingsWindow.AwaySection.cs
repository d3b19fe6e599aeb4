/*
 * Builds the Veltaro Away card in the settings window. It stacks five views into one panel:
 * signed-out, subscribe, unverified, active banner and entitled controls. It stores the controls
 * in window fields so RefreshAway can fill them in later. Each control handler follows the same
 * order: write the preference through AwaySettingsModel into deps.Prefs, push it to the live
 * deps.Host.PhonePad.Away runtime with SyncRuntime, then call RefreshAway. Every preference
 * handler first checks the shared refreshingAway flag and returns while it is set, so changes made
 * during a refresh are never written back as user choices.
 */
using System;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Veltaro.App;

internal sealed partial class SettingsWindow
{
    /// <summary>
    /// Creates every view up front and assigns each one to a field instead of building only the one
    /// that applies. The fields must exist before the closing RefreshAway call reads them.
    /// </summary>
    private FrameworkElement AwaySection()
    {
        var panel = CardPanel();
        panel.Children.Add(SettingsChrome.Title("Veltaro Away", 18));
        panel.Children.Add(Note("Connect paired phones to this PC over external networks (cellular or remote Wi-Fi)."));

        // Signed-out view
        awaySignedOutPanel = new StackPanel { Spacing = 8 };
        awaySignedOutPanel.Children.Add(Note("Sign in to your Veltaro account to use Veltaro Away."));
        awaySignInButton = SettingsChrome.Button("Sign in on veltaro.com", SettingsChrome.ButtonSize.Large, false, false);
        // Passes the machine name and a fixed version string to the account sign-in call. The
        // handler does not wait for any result.
        awaySignInButton.Click += (_, _) => deps.Account.SignIn(Environment.MachineName, "1.4.2");
        awaySignedOutPanel.Children.Add(awaySignInButton);
        panel.Children.Add(awaySignedOutPanel);

        // Subscribe view (signed in, not entitled)
        awaySubscribePanel = new StackPanel { Spacing = 8 };
        awaySubscribePanel.Children.Add(Note("Subscribe to Veltaro Away to connect paired phones over cellular or remote Wi-Fi when you are away from your desk."));
        awaySubscribeButton = SettingsChrome.Button("Subscribe to Veltaro Away", SettingsChrome.ButtonSize.Large, true, false);
        // The button disables itself and changes its label before the checkout call, so a second
        // click cannot start a second checkout while one is in progress.
        awaySubscribeButton.Click += async (_, _) =>
        {
            if (awaySubscribeButton is null) return;
            awaySubscribeButton.IsEnabled = false;
            awaySubscribeButton.Content = "Opening checkout…";
            // Sets awayRefreshOnFocus before checkout opens, whichever path the checkout result
            // takes below.
            awayRefreshOnFocus = true;
            try
            {
                // The checkout call returns either a URL to open or a flag saying the purchase
                // already finished without leaving the app.
                var (url, inlineCompleted) = await deps.Account.CreateAwayCheckoutUrlAsync();
                // When checkout finished inline, the entitlement is re-read at once with force:
                // true. If the Away runtime is null, that refresh is skipped.
                if (inlineCompleted)
                {
                    var away = deps.Host.PhonePad.Away;
                    if (away is not null) await away.RefreshEntitlementAndReconcileAsync(force: true);
                }
                else
                {
                    // Fall back to the entitlement page when the API didn't provide a URL.
                    _ = Windows.System.Launcher.LaunchUriAsync(url ?? new Uri("https://veltaro.com/account#away-section"));
                }
            }
            finally
            {
                // Runs in finally so the label and enabled state come back even if the checkout
                // call throws. The restore is queued on the window's DispatcherQueue because code
                // after an await may not be on the UI thread.
                window.DispatcherQueue.TryEnqueue(() =>
                {
                    awaySubscribeButton.Content = "Subscribe to Veltaro Away";
                    awaySubscribeButton.IsEnabled = true;
                });
            }
        };
        awaySubscribePanel.Children.Add(awaySubscribeButton);
        panel.Children.Add(awaySubscribePanel);

        // Unverified view
        awayUnverifiedPanel = new StackPanel { Spacing = 8 };
        awayUnverifiedText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = red };
        awayUnverifiedPanel.Children.Add(awayUnverifiedText);
        awayCheckStatusButton = SettingsChrome.Button("Check status", SettingsChrome.ButtonSize.Large, true, false);
        // Same disable-then-restore pattern as the subscribe button. The forced entitlement
        // refresh runs first, and RefreshAway runs after it completes, so the view shows the
        // updated state.
        awayCheckStatusButton.Click += async (_, _) =>
        {
            if (awayCheckStatusButton is null) return;
            awayCheckStatusButton.IsEnabled = false;
            try
            {
                var away = deps.Host.PhonePad.Away;
                if (away is not null) await away.RefreshEntitlementAndReconcileAsync(force: true);
            }
            finally
            {
                window.DispatcherQueue.TryEnqueue(() =>
                {
                    awayCheckStatusButton.IsEnabled = true;
                    RefreshAway();
                });
            }
        };
        awayUnverifiedPanel.Children.Add(awayCheckStatusButton);
        panel.Children.Add(awayUnverifiedPanel);

        // Active banner
        awayActiveBanner = new StackPanel { Spacing = 4 };
        // Three columns: auto for the dot, star for the text so it takes the remaining width, and
        // auto for the link, which pushes the link to the right edge.
        var bannerGrid = new Grid { ColumnSpacing = 12 };
        bannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var greenDot = new Ellipse { Width = 8, Height = 8, Fill = SettingsChrome.Green, VerticalAlignment = VerticalAlignment.Center };
        var activeText = SettingsChrome.Title("Veltaro Away is active", 14);
        activeText.Foreground = SettingsChrome.Green;
        activeText.VerticalAlignment = VerticalAlignment.Center;
        var manageBtn = new HyperlinkButton
        {
            Content = "Manage subscription",
            NavigateUri = new Uri("https://veltaro.com/account#away-section"),
            FontFamily = SettingsChrome.Flex,
            FontSize = 13,
            Foreground = SettingsChrome.AccentText,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(greenDot, 0);
        Grid.SetColumn(activeText, 1);
        Grid.SetColumn(manageBtn, 2);
        bannerGrid.Children.Add(greenDot);
        bannerGrid.Children.Add(activeText);
        bannerGrid.Children.Add(manageBtn);
        awayActiveBanner.Children.Add(bannerGrid);
        awayActiveBanner.Children.Add(Note("Any paired phone connects automatically over cellular or local Wi-Fi."));
        awayActiveBanner.Children.Add(Note("This PC stays awake only while a request is waiting for your phone."));
        panel.Children.Add(awayActiveBanner);

        // Entitled panel (controls)
        awayEntitledPanel = new StackPanel { Spacing = 10 };
        awayStatusLine = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = gray };
        awayErrorLine = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = red };
        awayAuditLine = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = gray };
        awayEntitledPanel.Children.Add(awayStatusLine);
        awayEntitledPanel.Children.Add(awayErrorLine);
        awayEntitledPanel.Children.Add(awayAuditLine);

        // Allowed toggle
        awayAllowedSwitch = PlainSwitch("Allow Veltaro Away on this PC");
        awayAllowedSwitch.Toggled += (_, _) =>
        {
            // A refresh that sets IsOn fires Toggled too. This early return keeps that change from
            // being saved as a new preference.
            if (refreshingAway) return;
            AwaySettingsModel.SetAllowedOnThisPc(deps.Prefs, awayAllowedSwitch.IsOn);
            AwaySettingsModel.SyncRuntime(deps.Prefs, deps.Host.PhonePad.Away);
            RefreshAway();
        };
        awayEntitledPanel.Children.Add(Row("Allow Veltaro Away on this PC", "Turn off on a desk PC that shouldn't accept remote commands or connect to the relay.", awayAllowedSwitch));

        // Hold ceiling picker
        awayCeilingPicker = Picker(200, AwayHoldCeilingChoice.Presets.Select(p => (p.Label, p.Seconds.ToString())).ToArray());
        awayCeilingPicker.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected. Returning on that keeps the Tag lookup
            // below from indexing out of range.
            if (refreshingAway || awayCeilingPicker.SelectedIndex < 0) return;
            // Reads the seconds string from the picker's Tag as a string array at SelectedIndex,
            // so Tag must follow the same order as the presets. For example, "300" parses to 300
            // and is saved. If parsing fails, nothing is saved or synced.
            if (int.TryParse(((string[])awayCeilingPicker.Tag)[awayCeilingPicker.SelectedIndex], out var seconds))
            {
                AwaySettingsModel.SetHoldCeilingSeconds(deps.Prefs, seconds);
                AwaySettingsModel.SyncRuntime(deps.Prefs, deps.Host.PhonePad.Away);
                RefreshAway();
            }
        };
        awayEntitledPanel.Children.Add(Row("Hold permissions for", "Permissions can be held for up to 10 minutes while you are away.", awayCeilingPicker));

        // Agent checkboxes
        awayEntitledPanel.Children.Add(SettingsChrome.Caption("Agents"));
        awayClaudeCheck = new CheckBox { Content = "Claude Code" };
        awayZCodeCheck = new CheckBox { Content = "ZCode" };
        awayCodexCheck = new CheckBox { Content = "Codex" };
        // Each checkbox maps both Checked and Unchecked to UpdateAwayAgent with a fixed agent id,
        // so either direction is saved.
        awayClaudeCheck.Checked += (_, _) => UpdateAwayAgent("claude-code", true);
        awayClaudeCheck.Unchecked += (_, _) => UpdateAwayAgent("claude-code", false);
        awayZCodeCheck.Checked += (_, _) => UpdateAwayAgent("zcode", true);
        awayZCodeCheck.Unchecked += (_, _) => UpdateAwayAgent("zcode", false);
        awayCodexCheck.Checked += (_, _) => UpdateAwayAgent("codex", true);
        awayCodexCheck.Unchecked += (_, _) => UpdateAwayAgent("codex", false);
        var agentsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        agentsRow.Children.Add(awayClaudeCheck);
        agentsRow.Children.Add(awayZCodeCheck);
        agentsRow.Children.Add(awayCodexCheck);
        awayEntitledPanel.Children.Add(agentsRow);
        awayEntitledPanel.Children.Add(Note("OpenAI Codex uses native daemon and desktop channels (0 s hook hold); private --no-daemon CLI sessions stay on this PC."));
        awayEntitledPanel.Children.Add(Note("Updating Veltaro Away agent settings updates installed agent hooks; running agents pick up the change on their next hook or restart."));

        // Allowed phones (routes)
        awayEntitledPanel.Children.Add(SettingsChrome.Caption("Allowed phones"));
        // These three list panels are created empty here. Their rows are added outside this
        // method.
        awayRoutesList = new StackPanel { Spacing = 4 };
        awayEntitledPanel.Children.Add(awayRoutesList);

        // Paired phones
        awayEntitledPanel.Children.Add(SettingsChrome.Caption("Paired phones"));
        awayPairedList = new StackPanel { Spacing = 4 };
        awayEntitledPanel.Children.Add(awayPairedList);

        // Session grants
        awayEntitledPanel.Children.Add(SettingsChrome.Caption("Session grants"));
        awayGrantsList = new StackPanel { Spacing = 4 };
        awayEntitledPanel.Children.Add(awayGrantsList);

        panel.Children.Add(awayEntitledPanel);

        // Called last, once every field above is assigned, to fill the card's initial state before
        // it is returned.
        RefreshAway();
        return panel;
    }

    /// <summary>
    /// Shared by all three agent checkboxes. It follows the same save, sync and refresh order as
    /// the other controls and skips during a refresh, when RefreshAway setting IsChecked would
    /// otherwise fire Checked or Unchecked.
    /// </summary>
    private void UpdateAwayAgent(string agentId, bool on)
    {
        if (refreshingAway) return;
        AwaySettingsModel.SetAgentEnabled(deps.Prefs, agentId, on);
        AwaySettingsModel.SyncRuntime(deps.Prefs, deps.Host.PhonePad.Away);
        RefreshAway();
    }
}

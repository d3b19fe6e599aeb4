/*
 * Handles the settings window's events and builds its small pieces of UI. Focus changes can
 * trigger an entitlement refresh. Theme and navigation changes repaint the window. Refreshes are
 * posted to the window's dispatcher queue. The two nested switch classes keep toggles in step with
 * stored preferences or login state, using a flag so that setting a toggle in code is not written
 * back. The update alert and the migration notice share the alertUp flag, so only one of these
 * dialogs is open at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Veltaro.App;

internal sealed partial class SettingsWindow
{
    void OnWindowActivated(object sender, WindowActivatedEventArgs e)
    {
        // Deactivation only arms awayRefreshOnFocus. The next activation passes that pending flag
        // and the sign-in state to AwaySettingsModel, which decides whether to refresh.
        if (e.WindowActivationState == WindowActivationState.Deactivated)
        {
            awayRefreshOnFocus = true;
            return;
        }
        if (AwaySettingsModel.ShouldRefreshEntitlementOnFocus(true, awayRefreshOnFocus, deps.Account.IsSignedIn))
        {
            // The flag is cleared before the fire-and-forget refresh starts, so a later activation
            // does not request it again. If Away is null, nothing is started.
            awayRefreshOnFocus = false;
            _ = deps.Host.PhonePad.Away?.RefreshEntitlementAndReconcileAsync(true);
        }
    }

    /// <summary>
    /// Reads the current state from the panel's visibility instead of tracking it separately.
    /// </summary>
    void RememberPhonesShowAll(StackPanel more) => phonesShowAll = more.Visibility == Visibility.Visible;

    void OnRootThemeChanged(Grid root)
    {
        // The chrome is switched to the root's actual theme first, so the title bar is painted
        // after the theme has been applied.
        SettingsChrome.Apply(root.ActualTheme);
        SettingsChrome.PaintTitleBar(window.AppWindow.TitleBar);
    }

    void OnNavigationSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs e)
    {
        // Falls back to "general" when the selected item is not a NavigationViewItem or its Tag is
        // not a string.
        Show((e.SelectedItem as NavigationViewItem)?.Tag as string ?? "general");
        PaintSelection();
    }

    /// <summary>
    /// The result of TryEnqueue is ignored, so if enqueueing fails the refresh is silently skipped.
    /// </summary>
    void QueueRefreshAll() => window.DispatcherQueue.TryEnqueue(RefreshAll);

    /// <summary>
    /// The tray refresh runs after RefreshAll in the same dispatched callback, and only if
    /// refreshTray is set.
    /// </summary>
    void QueueRefreshAllAndTray() => window.DispatcherQueue.TryEnqueue(() =>
    {
        RefreshAll();
        refreshTray?.Invoke();
    });

    void QueueSyncTabsAndAccount() => window.DispatcherQueue.TryEnqueue(() =>
    {
        SyncTabs();
        RefreshAccount();
    });

    /// <summary>
    /// Without a brush, the note keeps whatever foreground Note gave it.
    /// </summary>
    static TextBlock InsetNote(Thickness inset, string text, Brush? brush = null)
    {
        var note = Note(text);
        if (brush != null) note.Foreground = brush;
        note.Margin = inset;
        return note;
    }

    /// <summary>
    /// Every button made here is recorded in betaButtons. Clicks start PerformBeta with the action
    /// and discard the returned task.
    /// </summary>
    Button BetaButton(string label, Func<Task> action)
    {
        var button = new Button { Content = label };
        button.Click += (_, _) => _ = PerformBeta(action);
        betaButtons.Add(button);
        return button;
    }

    static StackPanel ButtonRow(Thickness inset, params UIElement[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = inset };
        foreach (var button in buttons) row.Children.Add(button);
        return row;
    }

    void OnDeactivateClicked(object sender, RoutedEventArgs e) => _ = ConfirmBetaDeactivate();

    Func<Task> DeactivateSeatAction(string id) => () => deps.Licence.DeactivateSeat(id);

    /// <summary>
    /// Builds a predicate that matches a row when the first tuple element equals hintId.
    /// </summary>
    static Func<(string, string, string, bool, bool), bool> MatchesHint(string hintId) => row => row.Item1 == hintId;

    void OpenAgentHint(string hintId) => Open("agents", hintId, false);

    void OpenAgentNotice(AgentNoticeModel notice) => Open("agents", notice.Id, false);

    static void DescribeToggle(TextBlock word, ToggleSwitch toggle) => word.Text = toggle.IsOn ? "On" : "Off";

    void OnWhatsNewClicked(object sender, RoutedEventArgs e)
    {
        // The field is copied to a local so the null check and the dialog call see the same
        // release.
        var release = updateReleaseOffer;
        if (release != null) PopoverWindow.ShowWhatsNewDialog(window.Content.XamlRoot, release);
    }

    void OnCheckForUpdatesClicked(object sender, RoutedEventArgs e) => CheckForUpdates();

    void OnInstallUpdateClicked(object sender, RoutedEventArgs e) => InstallUpdate(UpdateInstallEntry.SettingsButton);

    void QueueRefreshUpdates() => window.DispatcherQueue.TryEnqueue(RefreshUpdates);

    void OnOpenDownloadPageClicked(object sender, RoutedEventArgs e) => deps.Updates.OpenDownloadPage();

    /// <summary>
    /// Binds the automatic-updates preference to a toggle. Refresh sets switchingAutomatic while it
    /// assigns IsOn, because Toggled also fires on programmatic changes. Without the flag,
    /// refreshing would write the same value straight back to preferences.
    /// </summary>
    sealed class AutomaticUpdatesSwitch
    {
        readonly SettingsWindow owner;
        readonly ToggleSwitch automatic;
        bool switchingAutomatic;

        public AutomaticUpdatesSwitch(SettingsWindow owner, ToggleSwitch automatic)
        {
            this.owner = owner;
            this.automatic = automatic;
        }

        public void Refresh()
        {
            switchingAutomatic = true;
            automatic.IsOn = owner.deps.Prefs.GetBoolean("veltaro.updates.automatic");
            switchingAutomatic = false;
        }

        public void OnToggled(object sender, RoutedEventArgs e)
        {
            if (!switchingAutomatic)
                owner.deps.Prefs.Set("veltaro.updates.automatic", JsonValue.Create(automatic.IsOn));
        }
    }

    /// <summary>
    /// Binds two toggles: launch-at-login, backed by the Login service, and take-over-on-launch,
    /// backed by preferences. Each toggle has its own guard flag so refreshes are not echoed back
    /// as user changes.
    /// </summary>
    sealed class LoginSwitches
    {
        readonly SettingsWindow owner;
        readonly ToggleSwitch launch;
        readonly TextBlock launchExplanation;
        readonly ToggleSwitch takeOver;
        bool switchingLaunch, switchingTakeOver;

        public LoginSwitches(SettingsWindow owner, ToggleSwitch launch, TextBlock launchExplanation, ToggleSwitch takeOver)
        {
            this.owner = owner;
            this.launch = launch;
            this.launchExplanation = launchExplanation;
            this.takeOver = takeOver;
        }

        public async Task RefreshLaunch()
        {
            // The state is awaited before the guard is raised. This way the flag covers only the
            // synchronous assignments that can fire OnLaunchToggled.
            var state = await owner.deps.Login.GetStateAsync();
            switchingLaunch = true;
            launch.IsOn = state.Enabled;
            launch.IsEnabled = state.CanToggle;
            launchExplanation.Text = state.Explanation ?? "";
            // A null explanation empties the text and collapses it. Any non-null text, even empty,
            // keeps it visible.
            launchExplanation.Visibility = state.Explanation == null ? Visibility.Collapsed : Visibility.Visible;
            switchingLaunch = false;
        }

        public async void OnLaunchToggled(object sender, RoutedEventArgs e)
        {
            if (switchingLaunch) return;
            // The process path is wrapped in quotes so a path containing spaces stays a single
            // command. The following refresh re-reads the state, so the switch shows what actually
            // took effect, for example flipping back if enabling did not apply.
            await owner.deps.Login.SetAsync(launch.IsOn, "\"" + Environment.ProcessPath + "\"");
            await RefreshLaunch();
        }

        public void RefreshTakeOver()
        {
            switchingTakeOver = true;
            takeOver.IsOn = owner.deps.Prefs.GetBoolean("autoTakeOverOnLaunch");
            switchingTakeOver = false;
        }

        public void OnTakeOverToggled(object sender, RoutedEventArgs e)
        {
            if (!switchingTakeOver)
                owner.deps.Prefs.Set("autoTakeOverOnLaunch", JsonValue.Create(takeOver.IsOn));
        }
    }

    /// <summary>
    /// Decodes PNG bytes through a read-only memory stream. Any failure is swallowed and leaves the
    /// image's previous source in place.
    /// </summary>
    static async Task LoadPngAsync(Image image, byte[] png)
    {
        try
        {
            var bitmap = new BitmapImage();
            using var memory = new MemoryStream(png, false);
            using var stream = memory.AsRandomAccessStream();
            await bitmap.SetSourceAsync(stream);
            image.Source = bitmap;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Most actions call the host directly. Only removeClaude asks for confirmation first. Unknown
    /// actions do nothing. RefreshRemote runs after every action, including a cancelled removal.
    /// </summary>
    async void RunRemoteHostAction(string alias, string action)
    {
        switch (action)
        {
            case "installClaude":
                deps.Host.InstallRemoteClaude(alias);
                break;
            case "installCodex":
                deps.Host.InstallRemoteCodex(alias);
                break;
            case "removeCodex":
                deps.Host.UninstallRemoteCodex(alias);
                break;
            case "installZCode":
                deps.Host.InstallRemoteZCode(alias);
                break;
            case "removeZCode":
                deps.Host.UninstallRemoteZCode(alias);
                break;
            case "reconnect":
                deps.Host.ReconnectRemoteHost(alias);
                break;
            case "removeHost":
                deps.Host.RemoveRemoteHost(alias);
                break;
            case "removeClaude":
                var dialog = new ContentDialog
                {
                    Title = RemoteHostsCopy.RemoveClaudeConfirmTitle(alias),
                    Content = "This uninstalls Veltaro's Claude Code plugin on the remote host.",
                    PrimaryButtonText = "Remove Claude Code Plugin",
                    CloseButtonText = "Cancel",
                    XamlRoot = window.Content.XamlRoot,
                };
                if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                    deps.Host.UninstallRemoteClaude(alias);
                break;
        }
        RefreshRemote();
    }

    async Task<ContentDialogResult> ShowUpdateAlert(UpdateAlert alert)
    {
        // A second call while a dialog is open returns None without showing anything, since WinUI
        // allows only one ContentDialog open at a time.
        if (alertUp) return ContentDialogResult.None;
        alertUp = true;
        try
        {
            var dialog = new ContentDialog
            {
                XamlRoot = window.Content.XamlRoot,
                Title = alert.Title,
                Content = alert.Message,
                PrimaryButtonText = alert.PrimaryButton,
            };
            // Button mapping, where an empty label hides a button. With KeepButton set, Secondary
            // shows Keep and Close shows SecondaryButton. With no KeepButton and SecondaryIsClose,
            // only Close shows SecondaryButton. Otherwise, Secondary shows SecondaryButton and
            // Close is hidden.
            dialog.SecondaryButtonText = alert.KeepButton ?? (alert.SecondaryIsClose ? "" : alert.SecondaryButton ?? "");
            dialog.CloseButtonText = alert.KeepButton == null && !alert.SecondaryIsClose ? "" : alert.SecondaryButton ?? "";
            dialog.DefaultButton = alert.PrimaryDefault ? ContentDialogButton.Primary : ContentDialogButton.None;
            return await dialog.ShowAsync();
        }
        finally
        {
            // Cleared in finally so an exception from ShowAsync does not block later alerts.
            alertUp = false;
        }
    }

    async void ShowMigrationNotice(IReadOnlyList<string> labels, Action onDismissed, Action onFailed)
    {
        // If another alert is open or there is no content root, the notice is not shown and
        // onFailed reports that.
        var root = alertUp ? null : window.Content?.XamlRoot;
        if (root == null)
        {
            onFailed();
            return;
        }
        alertUp = true;
        try
        {
            try
            {
                var dialog = new ContentDialog
                {
                    XamlRoot = root,
                    Title = "Phone confirmation enabled",
                    Content = PhonePadCopy.MigrationNoticeBody(labels),
                    CloseButtonText = "OK",
                    DefaultButton = ContentDialogButton.Close,
                };
                await dialog.ShowAsync();
                // onDismissed runs only after the user closes the dialog. Any exception while
                // showing it goes to onFailed instead.
                onDismissed();
            }
            catch
            {
                onFailed();
            }
        }
        finally
        {
            alertUp = false;
        }
    }
}

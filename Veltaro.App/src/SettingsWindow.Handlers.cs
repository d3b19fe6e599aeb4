/*
 * Event handlers and per-section state for the settings window. Most handlers either write a
 * preference through deps.Prefs or pass the choice to a model or runtime, then redraw the affected
 * section. The hotKeySwitching and padSwitching flags are checked by the toggle handlers, so
 * toggles set while they are up are not written back. Callbacks that may arrive off the UI thread
 * are queued onto the window's DispatcherQueue. AgentColourCard holds one agent's hue controls:
 * Preview and PreviewDraft only redraw the card, while Commit and Reset save into the shared
 * "agentHues" object and rebuild the agents area.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Veltaro.Host;
using Veltaro.Host.Licensing;
using Veltaro.PhonePad;
using Veltaro.PhonePad.Relay;
using Veltaro.Sessions;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;
using Swatch = (Microsoft.UI.Xaml.Shapes.Rectangle Fill, Microsoft.UI.Xaml.Controls.TextBlock Hex, Microsoft.UI.Xaml.Controls.TextBlock Title, Microsoft.UI.Xaml.Controls.TextBlock Note, Veltaro.Sessions.SessionActivity Activity, Microsoft.UI.Xaml.Controls.StackPanel Cell);

namespace Veltaro.App;

internal sealed partial class SettingsWindow
{
    // The empty-key URL control's model and its controls.
    private EmptyKeySettingsModel emptyKey = null!;

    private TextBox emptyKeyBox = null!;

    private TextBlock emptyKeyError = null!;

    private Button emptyKeyClear = null!;

    // The global hotkey switches and the guard that keeps a refresh from saving.
    private bool hotKeySwitching;

    private ToggleSwitch hotKeyToggle = null!;

    private ToggleSwitch menuHotKeyToggle = null!;

    // The keypad device art on the Agents hero and the scale it is drawn at.
    private float keypadArtUnit;

    private Image keypadArtImage = null!;

    // The remote host entry and its Add button.
    private TextBox remoteHostBox = null!;

    private Button addRemoteHost = null!;

    // The phone pad runtime and the guard that keeps a refresh from saving.
    private PhonePadRuntime phonePad = null!;

    private bool padSwitching;

    // Pastes the clipboard text, trimmed, into the beta key box.
    private async void PasteBetaKey()
    {
        var content = Clipboard.GetContent();
        // Only text content is taken; if the clipboard holds no text, the beta key box keeps its
        // current value.
        if (!content.Contains(StandardDataFormats.Text))
            return;
        betaKey.Text = (await content.GetTextAsync()).Trim();
    }

    // Asks before removing the synced settings from every computer.
    private async void ConfirmRemoveSync()
    {
        // WinUI desktop dialogs need a XamlRoot to know which window to show in, so it is taken
        // from this window's content.
        var dialog = new ContentDialog
        {
            Title = "Remove synced settings from every computer?",
            PrimaryButtonText = "Remove synced settings",
            CloseButtonText = "Cancel",
            XamlRoot = window.Content.XamlRoot
        };
        // Only the primary button removes anything; Cancel or any other dismissal leaves the
        // synced settings in place.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await deps.Sync.Remove();
    }

    /// <summary>
    /// Uses the same sanitizer and argument as AwayRouteFact, so phone and route labels are cleaned
    /// alike.
    /// </summary>
    private static string PhoneLabel(PhonePadPhoneRow phone) =>
        PhoneApprovalPrompt.SanitizeLabel(phone.Label, 40);

    /// <summary>
    /// The fact's flag is true only for an Active route; every other status gives false.
    /// </summary>
    private static CheckSetupAwayRouteFact AwayRouteFact(EnrolledRelayRoute route) =>
        new(route.Id, route.PhoneId, PhoneApprovalPrompt.SanitizeLabel(route.Label, 40),
            route.Status == RelayRouteStatus.Active);

    /// <summary>
    /// Pairs the title with the option's decimal text, so option 5 gives (RecencyTitle(5), "5").
    /// </summary>
    private static (string, string) RecencyOption(int option) => (RecencyTitle(option), option.ToString());

    /// <summary>
    /// When InstallFunnel.Shared is null, a null code is passed to PricingUrlFor; the launch task
    /// is discarded.
    /// </summary>
    private static void OnPricingClick(object sender, RoutedEventArgs e) =>
        _ = Launcher.LaunchUriAsync(LicenseBootstrap.PricingUrlFor(InstallFunnel.Shared?.Code));

    /// <summary>
    /// Keeps the first, second and fifth items of the agent tuple, drops the third and fourth, and
    /// adds a review message built from the first item.
    /// </summary>
    private static (string, string, bool, string) ReviewRow((string, string, string, bool, bool) agent) =>
        (agent.Item1, agent.Item2, agent.Item5, AgentReviewState.NeedsReviewMessage(agent.Item1));

    // Shows the saved hotkey choices without saving them back.
    private void RefreshHotKeyToggles()
    {
        // Setting IsOn raises Toggled, so the flag must be up first; without it each refresh would
        // save the same values back.
        hotKeySwitching = true;
        hotKeyToggle.IsOn = deps.Prefs.GetBoolean("veltaro.app.toggleHotKey");
        menuHotKeyToggle.IsOn = deps.Prefs.GetBoolean("veltaro.app.menuHotKey");
        hotKeySwitching = false;
    }

    private void OnHotKeyToggled(object sender, RoutedEventArgs e)
    {
        if (!hotKeySwitching)
            deps.Prefs.Set("veltaro.app.toggleHotKey", JsonValue.Create(hotKeyToggle.IsOn));
    }

    private void OnMenuHotKeyToggled(object sender, RoutedEventArgs e)
    {
        if (!hotKeySwitching)
            deps.Prefs.Set("veltaro.app.menuHotKey", JsonValue.Create(menuHotKeyToggle.IsOn));
    }

    // Draws the keypad device art at twice the display scale for the current theme.
    private void RenderKeypadArt()
    {
        // Renders at twice the display unit, returning raw pixel bytes and the pixel size.
        var (rgba, width, height) = KeypadDeviceArt.Render(keypadArtUnit * 2f, SettingsChrome.Theme == ElementTheme.Dark);
        var bitmap = new WriteableBitmap(width, height);
        using (var stream = bitmap.PixelBuffer.AsStream())
        {
            // The bytes are copied into the bitmap's buffer in order, so the rendered array must
            // fill width × height × 4 bytes.
            stream.Write(rgba, 0, rgba.Length);
        }
        // Invalidate is needed for the changed buffer to be redrawn.
        bitmap.Invalidate();
        keypadArtImage.Source = bitmap;
        // Shown at half its pixel size, so a 240-pixel-wide render appears 120 units wide and
        // stays sharp at double density.
        keypadArtImage.Width = width / 2d;
        keypadArtImage.Height = height / 2d;
    }

    /// <summary>
    /// Lets callers from any thread redraw the art on the UI thread; the enqueue result is ignored.
    /// </summary>
    private void QueueKeypadArt() => window.DispatcherQueue.TryEnqueue(RenderKeypadArt);

    /// <summary>
    /// Requests the opposite of the hero button's current meaning: when it shows release, false is
    /// passed.
    /// </summary>
    private void OnTakeoverClick(object sender, RoutedEventArgs e) =>
        new HostKeypadOwnership(deps.Host).SetTakeover(!heroTakeoverIsRelease);

    private void OnIdentifyClick(object sender, RoutedEventArgs e) => deps.Host.Keypad.Identify();

    private void OnHeroWindowClosed(object sender, WindowEventArgs e)
    {
        // Unsubscribing stops frames from reaching a closed window, and the preview is switched
        // off.
        deps.Host.PreviewFrameReady -= OnHeroFrame;
        preview.Window(false);
    }

    private void OnPressSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        press.Selected(pressPicker.SelectedIndex);

    private void SaveEmptyKeyUrl(string value) =>
        deps.Prefs.Set("emptyKeyURL", JsonValue.Create(value));

    // Enables Clear when the model allows it and shows its error, if any.
    private void RefreshEmptyKeySetting()
    {
        emptyKeyClear.IsEnabled = emptyKey.CanClear;
        emptyKeyError.Text = emptyKey.ErrorMessage ?? "";
        emptyKeyError.Visibility = emptyKey.ErrorMessage == null ? Visibility.Collapsed : Visibility.Visible;
    }

    // Hands an edited URL to the model.
    private void OnEmptyKeyUrlChanged(object sender, TextChangedEventArgs e)
    {
        // Setting the box to Draft in OnEmptyKeyClear raises TextChanged too; this check stops
        // that echo from editing the model a second time.
        if (emptyKey.Draft == emptyKeyBox.Text)
            return;
        emptyKey.Edit(emptyKeyBox.Text);
        RefreshEmptyKeySetting();
    }

    // Clears the saved URL and shows the model's draft in the box.
    private void OnEmptyKeyClear(object sender, RoutedEventArgs e)
    {
        emptyKey.Clear();
        emptyKeyBox.Text = emptyKey.Draft;
        RefreshEmptyKeySetting();
    }

    // Passes the locked-state selection to its model.
    private void OnLockedSelectionChanged(int index) => locked.Selected(index);

    // Saves the answer to an adapter's API access request.
    private void AnswerAdapterApi(ExternalAdapterInfo info, bool allowed)
    {
        // Answer works out the preference changes from the resolved settings, adapter id, choice
        // and registration fingerprint; each is saved before the agents area is rebuilt.
        foreach (var change in AdapterApiSettings.Answer(deps.Prefs.Resolved(), info.Id.RawValue, allowed, info.RegistrationFingerprint))
            deps.Prefs.Set(change.Key, change.Value);
        RefreshAgents();
    }

    /// <summary>
    /// Whitespace-only input counts as empty and keeps Add disabled.
    /// </summary>
    private void OnRemoteHostChanged(object sender, TextChangedEventArgs e) =>
        addRemoteHost.IsEnabled = remoteHostBox.Text.Trim().Length > 0;

    private void AddRemoteHost()
    {
        // Checked again because Enter reaches here whether or not Add is enabled.
        if (remoteHostBox.Text.Trim().Length == 0)
            return;
        // Null means success: the message clears and the box empties. Otherwise the error is shown
        // and the text stays for correction.
        var error = deps.Host.AddRemoteHost(remoteHostBox.Text);
        remoteMessage.Text = error ?? "";
        if (error == null)
            remoteHostBox.Text = "";
    }

    private void OnAddRemoteHostClick(object sender, RoutedEventArgs e) => AddRemoteHost();

    private void OnRemoteHostKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Every other key is left to the text box.
        if (e.Key == VirtualKey.Enter)
            AddRemoteHost();
    }

    private void OnPadApprovalDeny(object sender, RoutedEventArgs e)
    {
        // The decision applies to the identity stored as padApprovalIdentity, and the refresh then
        // redraws the area.
        phonePad.DecideApproval(padApprovalIdentity, false);
        RefreshPhonePad();
    }

    private void OnPadApprovalAccept(object sender, RoutedEventArgs e)
    {
        phonePad.DecideApproval(padApprovalIdentity, true);
        RefreshPhonePad();
    }

    /// <summary>
    /// Each tick redraws the area, then focuses Deny once it is enabled; the null checks cover a
    /// missing button.
    /// </summary>
    private void OnPadApprovalArmTick(Microsoft.UI.Dispatching.DispatcherQueueTimer timer, object args)
    {
        RefreshPhonePad();
        if (padApprovalDeny?.IsEnabled ?? false)
            padApprovalDeny?.Focus(FocusState.Programmatic);
    }

    private void OnPadToggled(object sender, RoutedEventArgs e)
    {
        // While padSwitching is set, a toggle caused by a refresh is not sent as a new preference.
        if (!padSwitching)
            phonePad.SetPreference(padSwitch.IsOn);
    }

    /// <summary>
    /// Passes the machine name and a fixed version string.
    /// </summary>
    private void OnAccountSignIn(object sender, RoutedEventArgs e) =>
        deps.Account.SignIn(Environment.MachineName, "1.4.2");

    private void OnPadRetry(object sender, RoutedEventArgs e) => phonePad.Retry();

    /// <summary>
    /// Safe to call from any thread; the phone pad and away sections are rebuilt together on the UI
    /// thread.
    /// </summary>
    private void QueuePhonePadRefresh() => window.DispatcherQueue.TryEnqueue(RefreshPhonePadAndAway);

    private void RefreshPhonePadAndAway()
    {
        RefreshPhonePad();
        RefreshAway();
    }

    /// <summary>
    /// Only queues ShowPadApproval, which reads approval state from the runtime during its refresh.
    /// </summary>
    private void OnPadApprovalRequested(PhonePadPendingApproval approval) =>
        window.DispatcherQueue.TryEnqueue(ShowPadApproval);

    // Opens the Phone Pad area on a pending approval and focuses Deny.
    private void ShowPadApproval()
    {
        RefreshPhonePad();
        OpenPhonePad();
        if (padApprovalDeny?.IsEnabled ?? false)
            padApprovalDeny?.Focus(FocusState.Programmatic);
    }

    private void OnPhonePadWindowClosed(object sender, WindowEventArgs e)
    {
        // Detaching stops approval prompts for a closed window; the timer may be null, hence the
        // null check.
        phonePad.ApprovalRequested -= OnPadApprovalRequested;
        padApprovalArmTimer?.Stop();
    }

    private void AcknowledgePadApprovalNotice() => phonePad.AcknowledgeApprovalNotice();

    // The preview runs only while the window is shown and not minimized.
    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        var target = preview;
        // A visible maximized or non-overlapped window runs the preview; a minimized or hidden one
        // turns it off.
        target.Window(sender.IsVisible
            && (sender.Presenter is not OverlappedPresenter presenter || presenter.State != OverlappedPresenterState.Minimized));
    }

    // One agent's colour card: its hue, swatches and reset.
    private sealed class AgentColourCard
    {
        public SettingsWindow Owner = null!;
        public string PreferenceId = null!;
        public AgentColourCardModel ColourModel;
        public AgentDescriptor Descriptor;
        public TextBlock Trailing = null!;
        public TextBlock Caption = null!;
        public Button Reset = null!;
        public List<Swatch> Swatches = null!;
        public TextBox HueBox = null!;
        /// <summary>
        /// The agent's palette defaults, used as the base for draft previews and swatch tooltips.
        /// </summary>
        public AdapterPaletteSpec Defaults;
        /// <summary>
        /// Compared with a committed hue to decide whether it counts as the default.
        /// </summary>
        public double DefaultHue;

        public void SaveHue(double? hue)
        {
            // If "agentHues" is missing or not a JSON object, a new empty object is used.
            // WithHue's result replaces the stored object, and a null hue comes from Reset or a
            // default commit.
            var hues = Owner.deps.Prefs.Get("agentHues") as JsonObject ?? new JsonObject();
            Owner.deps.Prefs.Set("agentHues", HueRingModel.WithHue(hues, PreferenceId, hue));
            Owner.RefreshAgents();
        }

        public void OnResetClick(object sender, RoutedEventArgs e) => SaveHue(null);

        public void Update(double? draftHue)
        {
            ColourModel = AgentDetailModel.ColourCard(Descriptor, draftHue);
            Trailing.Text = ColourModel.SectionTrailing;
            Caption.Text = ColourModel.Caption ?? "";
            Caption.Visibility = ColourModel.Caption == null ? Visibility.Collapsed : Visibility.Visible;
            Reset.Content = ColourModel.ResetTitle;
            // Reset is enabled only while a draft hue is present.
            Reset.IsEnabled = draftHue.HasValue;
            // Only Error swatches get a title and note from the model; the others keep theirs.
            foreach (var swatch in Swatches.Where(s => s.Activity == SessionActivity.Error))
            {
                swatch.Title.Text = ColourModel.ErrorSwatchTitle;
                swatch.Note.Text = ColourModel.ErrorSwatchNote ?? "";
            }
        }

        public void Preview(AdapterPaletteSpec spec, double? draftHue)
        {
            var palette = OrbPalette.Make(spec);
            // The hue box shows the spec's resolved base hue in degrees, not the raw BaseHue
            // value.
            HueBox.Text = AgentDetailModel.HueDegrees(HueRingModel.ResolvedBaseHue(spec.BaseHue));
            foreach (var swatch in Swatches)
            {
                // An activity with no accent colour falls back to 0, drawn as black #000000.
                var rgb = palette.Accent.GetValueOrDefault(swatch.Activity, 0u);
                // Unpacks 0xRRGGBB; each byte cast keeps the low eight bits, so 0x3A7FC2 gives R
                // 0x3A, G 0x7F, B 0xC2 at full alpha.
                swatch.Fill.Fill = new SolidColorBrush(Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
                // x6 pads to six lowercase hex digits, so 0xFF shows as #0000ff.
                swatch.Hex.Text = $"#{rgb:x6}";
                ToolTipService.SetToolTip(swatch.Cell, AgentDetailModel.SwatchTooltip(Defaults, swatch.Activity, spec));
            }
            Update(draftHue);
        }

        /// <summary>
        /// Previews a copy of Defaults with the draft as BaseHue and States cleared; nothing is
        /// saved.
        /// </summary>
        public void PreviewDraft(double draft) =>
            Preview(Defaults with { BaseHue = draft, States = null }, draft);

        /// <summary>
        /// A hue that IsDefaultCommit treats as the default is stored as null, the same as pressing
        /// Reset.
        /// </summary>
        public void Commit(double hue) =>
            SaveHue(HueRingModel.IsDefaultCommit(hue, DefaultHue) ? null : hue);
    }
}

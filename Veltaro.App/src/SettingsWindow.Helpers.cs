using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Veltaro.Host;
using Veltaro.PhonePad;
using Veltaro.Sessions;

namespace Veltaro.App;

/// <summary>The settings window's small shared pieces: action rows and buttons, the glyph point
/// lists, the phone pad card and the refreshes the pages call.</summary>
internal sealed partial class SettingsWindow
{
    // The Launch at login switch and its explanation, kept so RefreshStartup can re-read them.
    private ToggleSwitch? launchSwitch;
    private TextBlock? launchExplanation;

    // The approval migration dialog's inks: headings and body in the text colour, asides dimmer.
    private static Brush InkHead => SettingsChrome.Text;
    private static Brush InkBody => SettingsChrome.Text;
    private static Brush Ink3 => SettingsChrome.Text2;

    /// <summary>Buttons side by side, right-aligned.</summary>
    private static StackPanel ActionRow(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(14, 6, 14, 10) };
        foreach (var button in buttons) row.Children.Add(button);
        return row;
    }

    private static Button Button(string text, Action click, bool primary = false)
    {
        var button = SettingsChrome.Button(text, SettingsChrome.ButtonSize.Small, primary);
        button.Click += (_, _) => click();
        return button;
    }

    private static Button Button(string text, Func<Task> click, bool primary = false)
    {
        var button = SettingsChrome.Button(text, SettingsChrome.ButtonSize.Small, primary);
        button.Click += async (_, _) => await click();
        return button;
    }

    private static TextBlock Note(string text, Brush foreground)
    {
        var note = Note(text);
        note.Foreground = foreground;
        return note;
    }

    /// <summary>The outline of a rectangle from (x0, y0) to (x1, y1) on the 16-point glyph grid.</summary>
    private static IEnumerable<(double, double)> Box(double x0, double y0, double x1, double y1) =>
        [(x0, y0), (x1, y0), (x1, y1), (x0, y1)];

    /// <summary>An ellipse about the glyph centre (8, 8) with the given radii, as 32 points.</summary>
    private static IEnumerable<(double, double)> Circle(double rx, double ry) =>
        Enumerable.Range(0, 32).Select(i => 2 * Math.PI * i / 32)
            .Select(a => (8 + rx * Math.Cos(a), 8 + ry * Math.Sin(a)));

    private static void ApplyFlexFont(ContentDialog dialog) => dialog.FontFamily = SettingsChrome.Flex;

    /// <summary>Asks for the keypad as the user's own request; false when the licence refused it,
    /// which clears the wish.</summary>
    private bool TakeOverKeypad()
    {
        deps.Host.Keypad.SetTakeover(true);
        return deps.Host.Keypad.WantsTakeover;
    }

    /// <summary>Whether Veltaro drives the keypad now, for the snapshot manifest.</summary>
    private bool TakeoverOpen() => deps.Host.Keypad.KeypadDriven;

    private static bool IsAdapterSession(AgentSession session, ExternalAdapterInfo info) => session.Agent == info.Id.RawValue;

    private void OnHost() => QueueRefreshUpdates();

    private void ShowUpdateRelease()
    {
        if (updateReleaseOffer is { } release) PopoverWindow.ShowWhatsNewDialog(window.Content.XamlRoot, release);
    }

    /// <summary>The prefs-backed controls re-read after an outside write.</summary>
    private void RefreshItems()
    {
        RefreshTrayWaiting();
        RefreshIdle();
        RefreshPress();
        RefreshLocked();
        RefreshTopics();
        RefreshAppearance();
        if (hotKeyToggle is not null) RefreshHotKeyToggles();
    }

    /// <summary>The Launch at login switch and the line that says why it does not take effect.</summary>
    private async void RefreshStartup()
    {
        if (launchSwitch is null || launchExplanation is null) return;
        var state = await deps.Login.GetStateAsync();
        launchSwitch.IsEnabled = state.CanToggle;
        launchExplanation.Text = state.Explanation ?? "";
        launchExplanation.Visibility = state.Explanation is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnEmailFeedbackClick(object sender, RoutedEventArgs e)
    {
        var payload = submittedFeedback ?? BuildFeedbackPayload();
        if (payload is null) return;
        await Windows.System.Launcher.LaunchUriAsync(new Uri(
            "mailto:hello@feedback.example?subject=Veltaro%20feedback&body=" + Uri.EscapeDataString(payload.Body())));
    }

    /// <summary>The phone pad card on the Keypad page: the switch, status and notices, the phones
    /// and the approval of a phone that asks to pair. RefreshPhonePad fills it.</summary>
    private StackPanel PhonePadSection()
    {
        // The runtime, its approval requests, the arm timer and the migration notice are joined
        // once per window; the tab may be rebuilt.
        if (phonePad is null)
        {
            phonePad = deps.Host.PhonePad;
            phonePad.ApprovalRequested += OnPadApprovalRequested;
            window.Closed += OnPhonePadWindowClosed;
            padApprovalArmTimer = window.DispatcherQueue.CreateTimer();
            padApprovalArmTimer.IsRepeating = false;
            padApprovalArmTimer.Tick += OnPadApprovalArmTick;
            padMigrationNotice = new PhoneMigrationNoticeCoordinator(PresentApprovalMigrationNotice, AcknowledgePadApprovalNotice);
        }
        var section = CardPanel();
        section.Children.Add(SettingsChrome.Title("Phone pad", 15));
        padChipDot = new Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
        padChipText = new TextBlock { FontSize = 12, FontFamily = SettingsChrome.Flex, VerticalAlignment = VerticalAlignment.Center };
        padChip = new Border
        {
            Padding = new Thickness(8, 2, 8, 2), CornerRadius = new CornerRadius(9), Background = SettingsChrome.Well,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { padChipDot, padChipText } },
        };
        padCaption = Note("");
        section.Children.Add(padCaption);
        padSwitch = PlainSwitch("Phone pad");
        padSwitch.Toggled += OnPadToggled;
        section.Children.Add(Row("Use a phone as a pad", null, padSwitch));
        padStatus = Note("");
        padError = Note("", SettingsChrome.Terra);
        padExpiredLine = Note("");
        padNotice = Note("");
        padUnreadableNotice = Note("");
        padLimitNotice = Note("");
        foreach (var line in new[] { padStatus, padError, padExpiredLine, padNotice, padUnreadableNotice, padLimitNotice })
            section.Children.Add(line);
        padRetryButton = SettingsChrome.Button("Try again", SettingsChrome.ButtonSize.Small);
        padRetryButton.Click += OnPadRetry;
        padSignInButton = SettingsChrome.Button("Sign in", SettingsChrome.ButtonSize.Small);
        padSignInButton.Click += (_, _) => Open("account", null, false);
        section.Children.Add(ActionRow(padSignInButton, padRetryButton));

        padApprovalTitle = Body("");
        padApprovalBody = Note("");
        padApprovalMeta = Note("");
        padApprovalDeny = SettingsChrome.Button("Deny", SettingsChrome.ButtonSize.Small);
        padApprovalDeny.Click += OnPadApprovalDeny;
        padApprovalAllow = SettingsChrome.Button("Allow", SettingsChrome.ButtonSize.Small, primary: true);
        padApprovalAllow.Click += OnPadApprovalAccept;
        padApprovalPanel = new StackPanel
        {
            Spacing = 6, Visibility = Visibility.Collapsed,
            Children = { padApprovalTitle, padApprovalBody, padApprovalMeta, ActionRow(padApprovalDeny, padApprovalAllow) },
        };
        section.Children.Add(padApprovalPanel);

        padPhonesHeader = Body("Phones");
        padEmpty = Note("No phones paired yet.");
        padList = new StackPanel { Spacing = 4 };
        section.Children.Add(padPhonesHeader);
        section.Children.Add(padEmpty);
        section.Children.Add(padList);
        return section;
    }

    /// <summary>One phone: its label and platform, and the status line PhonePadCopy wrote.</summary>
    private FrameworkElement PhoneRow(PhonePadPhoneRow phone, string status)
    {
        var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 6, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = Body(PhoneLabel(phone));
        var detail = Note(status);
        Grid.SetColumn(detail, 1);
        row.Children.Add(name);
        row.Children.Add(detail);
        return row;
    }
}

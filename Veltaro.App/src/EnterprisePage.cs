using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Veltaro.Host.Licensing.Enterprise;

namespace Veltaro.App;

/// <summary>Project Enterprise's licence display and controls. The single
/// page is both the managed display (never an entry field) and, when the organisation left
/// the key to the user, a manual activation entry.</summary>
internal sealed class EnterpriseLicencePage
{
    private readonly EnterpriseLicence licence;
    private readonly TextBox keyField;
    private StackPanel? keyEntry;
    private StackPanel? keyOpen;
    private StackPanel? keyFoldContent;
    private StackPanel? keyFold;
    private bool? activatePrimary;
    private Panel? keyHost;
    private readonly TextBlock org = new()
    {
        FontFamily = SettingsChrome.Code, FontSize = 13,
        Foreground = SettingsChrome.Text2, TextWrapping = TextWrapping.Wrap,
    };
    private readonly TextBlock seats = new()
    {
        FontFamily = SettingsChrome.Flex, FontSize = 14,
        Foreground = SettingsChrome.Text2, TextWrapping = TextWrapping.Wrap,
    };
    private readonly TextBlock device = new()
    {
        FontFamily = SettingsChrome.Flex, FontSize = 13,
        Foreground = SettingsChrome.Text2, TextWrapping = TextWrapping.Wrap,
    };
    private readonly TextBlock state = new()
    {
        FontFamily = SettingsChrome.Flex, FontSize = 14,
        Foreground = SettingsChrome.Text, TextWrapping = TextWrapping.Wrap,
    };
    private readonly TextBlock messageLine = new()
    {
        FontFamily = SettingsChrome.Flex, FontSize = 13,
        Foreground = SettingsChrome.Text2, TextWrapping = TextWrapping.Wrap,
    };
    private readonly EnterpriseLicenceMessage message = new();
    private readonly TextBlock keySource = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button activate =
        SettingsChrome.Button(EnterpriseLicenceCopy.ActivateButton, SettingsChrome.ButtonSize.Large);
    private readonly Button validate =
        SettingsChrome.Button(EnterpriseLicenceCopy.ValidateNowButton, SettingsChrome.ButtonSize.Large);
    private readonly Button deactivate =
        SettingsChrome.Button(EnterpriseLicenceCopy.DeactivateButton, SettingsChrome.ButtonSize.Large, destructive: true);

    public EnterpriseLicencePage(EnterpriseLicence licence)
    {
        this.licence = licence;
        this.keyField = new TextBox
        {
            PlaceholderText = EnterpriseLicenceCopy.KeyFieldPlaceholder,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // The click handlers discard the returned task; RunAsync swallows failures of the licence
        // calls, so they do not surface as unobserved exceptions.
        this.activate.Click += (_, _) => _ = ActivateTypedAsync();
        this.validate.Click += (_, _) => _ = ValidateNowAsync();
        this.deactivate.Click += (_, _) => _ = DeactivateAsync();
    }

    /// <summary>The page: the organisation's details, then either the controls the
    /// organisation gave the user or the manual key entry.</summary>
    public FrameworkElement Build()
    {
        var title = SettingsChrome.Title(EnterpriseLicenceCopy.Title, 22);
        title.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        var details = new StackPanel
        {
            Spacing = 8,
            Padding = new Thickness(28),
            CornerRadius = new CornerRadius(14),
            Background = SettingsChrome.Surface,
            BorderBrush = SettingsChrome.HairlineStrong,
            BorderThickness = new Thickness(1),
        };
        details.Children.Add(title);
        foreach (var line in new[] { org, seats, device, state, messageLine })
            details.Children.Add(line);

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 10, 0, 0),
        };
        status.Children.Add(validate);
        status.Children.Add(deactivate);
        details.Children.Add(status);

        keySource.FontFamily = SettingsChrome.Flex;
        keySource.FontSize = 13;
        keySource.Foreground = SettingsChrome.Text2;

        // Every keystroke re-evaluates the activate button's enabled state through Refresh.
        keyField.TextChanged += (_, _) => Refresh();
        var keyLabel = SettingsChrome.Caption("Licence key");
        keyLabel.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        var inputRow = new StackPanel { Spacing = 6 };
        inputRow.Children.Add(keyLabel);
        inputRow.Children.Add(keyField);
        activate.HorizontalAlignment = HorizontalAlignment.Left;
        keyEntry = new StackPanel
        {
            Spacing = 14,
            Padding = new Thickness(20, 16, 20, 16),
            CornerRadius = new CornerRadius(8),
            Background = SettingsChrome.Surface,
            BorderBrush = SettingsChrome.Hairline,
            BorderThickness = new Thickness(1),
        };
        keyEntry.Children.Add(inputRow);
        keyEntry.Children.Add(activate);

        keyOpen = new StackPanel();
        keyFoldContent = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        keyFold = SettingsChrome.Disclosure("Use a different licence key", keyFoldContent);

        var page = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(0, 12, 0, 0),
        };
        page.Children.Add(details);
        page.Children.Add(keySource);
        page.Children.Add(keyOpen);
        page.Children.Add(keyFold);
        // The first Refresh fills the lines and places the key entry before the page is returned,
        // so it never appears in its unconfigured state.
        Refresh();
        return page;
    }

    private static bool IsLicensed(EnterpriseStatus status) => status.Kind switch
    {
        EnterpriseStatusKind.Active => true,
        EnterpriseStatusKind.OfflineGrace => true,
        _ => false,
    };

    /// <summary>Reflect the current licence display and decide between the managed display
    /// and the manual entry (an organisation's account licence is the display; a key
    /// the user supplied themselves is an entry field they reopen).</summary>
    public void Refresh()
    {
        var status = licence.Status;

        // An empty organisation name is treated as absent, so the line collapses rather than
        // showing a label with no name.
        org.Text = licence.Org is { Length: > 0 } o ? EnterpriseLicenceCopy.OrgLine(o) : "";
        seats.Text = licence.Seats is { } s ? EnterpriseLicenceCopy.SeatsLine(s.Item1, s.Item2) : "";
        // Both times must be present for the device line; if either is null the line is empty and
        // collapses.
        device.Text = licence.DeviceTimes is ({ } when, { } lastSeen)
            ? EnterpriseLicenceCopy.DeviceLine(Date(when), DateTime(lastSeen))
            : "";
        state.Text = EnterpriseLicenceLines.StateLine(status);
        messageLine.Text = message.Text ?? "";
        // The state line is left out here, so it always shows; the other lines collapse when their
        // text is empty so no blank rows take up spacing.
        foreach (var line in new[] { org, seats, device, messageLine })
            line.Visibility = line.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        var managed = licence.KeySource == "policy";
        var licensed = IsLicensed(status);

        keySource.Text = managed ? EnterpriseLicenceLines.ManagedLine(status) : "";
        keySource.Visibility = managed ? Visibility.Visible : Visibility.Collapsed;

        var hasKey = keyField.Text.Trim().Length > 0;
        // Activation needs both an unmanaged source and non-blank text; a key of only spaces
        // leaves the button disabled.
        activate.IsEnabled = !managed && hasKey;
        // Restyling only when the licensed state flips avoids reapplying the button style on every
        // keystroke, since each TextChanged calls Refresh. The nullable bool starts null, so the
        // first Refresh always styles: primary when unlicensed, secondary once a key is active.
        if (this.activatePrimary != !licensed)
        {
            this.activatePrimary = !licensed;
            SettingsChrome.StyleButton(activate, SettingsChrome.ButtonSize.Large, primary: !licensed);
        }
        // keyEntry is null until Build has run, so a Refresh before then updates the text lines
        // and buttons but leaves the key hosts alone.
        if (keyEntry is not null)
        {
            // The user's own key stays an entry field they reopen: collapsed behind the
            // "Use a different key" fold while a key is active, the entry's home when none is.
            var host = licensed ? keyFoldContent! : keyOpen!;
            // The entry panel can have only one parent, so it is moved between the fold and the
            // open host only when the target changes; adding it to a second panel without removing
            // it first would throw.
            if (!ReferenceEquals(keyHost, host))
            {
                keyHost?.Children.Remove(keyEntry);
                host.Children.Add(keyEntry);
                keyHost = host;
            }
            // A managed key hides both hosts, so the user never sees an entry field for a key the
            // organisation supplied; unmanaged shows the open entry when unlicensed and the fold
            // when licensed, never both.
            keyOpen!.Visibility = managed || licensed ? Visibility.Collapsed : Visibility.Visible;
            keyFold!.Visibility = !managed && licensed ? Visibility.Visible : Visibility.Collapsed;
        }

        // Validation is offered whenever any key source is recorded, managed or not, so an empty
        // source disables it.
        validate.IsEnabled = licence.KeySource.Length > 0;
        // Removing the key is offered only while the status is LicensedFresh or LicensedBridged.
        deactivate.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Unix seconds are converted to local time and formatted for the current culture; Date shows
    /// only the day, while DateTime also shows the time.
    /// </summary>
    private static string Date(long unixSeconds) =>
        SettingsDates.Abbreviated(DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime(),
            System.Globalization.CultureInfo.CurrentCulture, time: false);

    private static string DateTime(long unixSeconds) =>
        SettingsDates.Abbreviated(DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime(),
            System.Globalization.CultureInfo.CurrentCulture, time: true);

    private async Task ActivateTypedAsync()
    {
        var key = this.keyField.Text;
        // When Activate refuses the typed key, the message and the display are left as they were
        // and no network call is made.
        if (!licence.Activate(key))
            return;
        // The old message is cleared and the page refreshed before the await, so stale text does
        // not sit beside the new attempt while it runs.
        message.Clear();
        Refresh();
        await RunAsync(() => licence.ActivateNowAsync());
    }

    private async Task ValidateNowAsync()
    {
        message.Clear();
        Refresh();
        await RunAsync(() => licence.ActivateNowAsync());
    }

    private async Task DeactivateAsync()
    {
        var choice = EnterpriseLicenceLines.DeactivateDialog;
        // Close is the default button, so pressing Enter dismisses the dialog rather than removing
        // the licence; XamlRoot must be set for the dialog to show in WinUI 3.
        var dialog = new ContentDialog
        {
            Title = choice.Title,
            Content = new TextBlock { Text = choice.Body, TextWrapping = TextWrapping.WrapWholeWords },
            PrimaryButtonText = choice.Confirm,
            CloseButtonText = choice.Cancel,
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = deactivate.XamlRoot,
        };
        var result = await dialog.ShowAsync();
        // Anything but the primary button, including closing the dialog, leaves the licence
        // untouched.
        if (result != ContentDialogResult.Primary)
            return;
        await message.DeactivateAsync(licence);
        Refresh();
    }

    /// <summary>
    /// Every exception from the call is swallowed; the page then shows whatever status the licence
    /// holds afterwards.
    /// </summary>
    private static async Task RunAsync(Func<Task> call)
    {
        try { await call(); }
        catch (Exception) { }
    }
}
/// <summary>Copy for Enterprise background-update actions and decisions.</summary>
public static class EnterpriseUpdateCopy
{
    public const string Update = "Update";
    public const string Keep = "Keep on This Version";
    public const string ManagedOff =
        "Update checks are turned off by your organisation. " +
        "Ask your IT administrator for newer versions.";
    public const string NeedsActiveLicence =
        "Updates need an active licence on this computer. Activate it in Settings, Licence, " +
        "or ask your IT administrator.";

    public static string Available(string version) => $"Veltaro Enterprise {version} is available.";
    public static string UpdateTo(string version) => $"Update to {version}…";

    public static string Kept(string version) =>
        $"You're staying on this version. Veltaro will tell you when a version newer than " +
        $"{version} is out, and Check for Updates still offers {version}.";
}
/// <summary>The Enterprise "Policy allows" column. A row reads as permitted
/// with the organisation's reason beneath it, or as opted out the way the Requirement
/// column shows an absent minimum, or opted in, "Required by policy".</summary>
public static class EnterprisePolicyCopy
{
    /// <summary>The persistent diagnostic an invalid enforced artefact produces.</summary>
    public const string InvalidPolicyDiagnostic = "Invalid enforced Enterprise developer policy";

    /// <summary>One "Policy allows" row's value: the opted-in sentence or the plain opt-out.
    /// Permitted is the default, so an absent policy reads like this too.</summary>
    public static string PolicyRow(bool permitted) =>
        permitted ? "Permitted by policy" : "Not permitted";

    /// <summary>The three rows plus the diagnostic text the renderer shows above them: the
    /// invalid-policy sentence when the settings were refused, nothing otherwise. The
    /// renderer prints this beside the table.</summary>
    public static (string RemoteHosts, string Approvals, string Snapshots, string? Diagnostic)
        Rows(bool remoteHostsAllowed, bool approvalsAllowed, bool snapshotsAllowed,
             string? diagnostic) =>
        (PolicyRow(remoteHostsAllowed),
         PolicyRow(approvalsAllowed),
         PolicyRow(snapshotsAllowed),
         string.IsNullOrEmpty(diagnostic) ? null : diagnostic);
}
/// <summary>
/// The sessions list's accepted-work counters: what runs, what waits, what the user still
/// owes an answer for, and what the build is still reading.
/// </summary>
public sealed record AcceptedWorkProjection(
    int? Running = null,
    int? Queued = null,
    int? Deliveries = null,
    int? Indexing = null)
{
    /// <summary>Whether every counter is zero, so no strip is drawn at all (an idle
    /// shell is the "nothing running" render with no counters).</summary>
    public bool IsEmpty =>
        (this.Running ?? 0) <= 0 && (this.Queued ?? 0) <= 0 &&
        (this.Deliveries ?? 0) <= 0 && (this.Indexing ?? 0) <= 0;
}

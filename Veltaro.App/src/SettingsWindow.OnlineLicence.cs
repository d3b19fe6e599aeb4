/*
 * Drives the licence page of the settings window: it turns licence service state into control
 * text, visibility and enabled flags, rebuilds the seat rows, and sends card and button clicks to
 * online licence operations. Each button operation runs through PerformOnline. That method marks
 * onlineLicence busy and refreshes, awaits the operation, then clears the busy flag and refreshes
 * again, so controls tied to CanClick stay disabled meanwhile. RefreshOnlineLicence feeds
 * onlineLicence from the trial licence, and BetaCardNow feeds it from the current licence, so the
 * Status and Seats held in that shared object are whichever source was fed last. Both refresh
 * methods return early until their controls exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Veltaro.Host;
using Veltaro.Host.Licensing;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Control = Microsoft.UI.Xaml.Controls.Control;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using Point = Windows.Foundation.Point;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using Thickness = Microsoft.UI.Xaml.Thickness;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using Visibility = Microsoft.UI.Xaml.Visibility;
using Window = Microsoft.UI.Xaml.Window;

namespace Veltaro.App;

/// <summary>
/// Settings, as a WinUI window.
/// </summary>
internal sealed partial class SettingsWindow
{
    private void OnCardPrimary()
    {
        // A listed Invalid cause is handled and returns here; an Invalid card whose cause matches
        // no case falls through to the checks below.
        if (currentCard.Kind == LicenseCardKind.Invalid)
        {
            switch (currentCard.Cause)
            {
                case LicenceCause.NotConfirmed:
                    deps.Licence.CheckOnlineNow();
                    return;
                case LicenceCause.RefundedOrRevoked:
                    FocusLicenceKey();
                    return;
                case LicenceCause.Removed:
                    deps.Licence.ReactivateOnline();
                    return;
                case LicenceCause.SeatLimit:
                    deps.Licence.CheckOnlineNow();
                    return;
                case LicenceCause.KeyUnknown:
                    FocusLicenceKey();
                    return;
                case LicenceCause.SwapLimit:
                    // The launch task is discarded, so a failure to open the mail client is not
                    // observed here.
                    _ = Windows.System.Launcher.LaunchUriAsync(new System.Uri("mailto:hello@vendor.example"));
                    return;
            }
        }

        if (CardRunsOffer)
        {
            deps.RequestOffer(OfferEntry.Settings);
            return;
        }
        // There is no return after the update, so an UpdateRequired card that also sells a licence
        // opens the pricing page as well.
        if (currentCard.Kind == LicenseCardKind.UpdateRequired)
            InstallUpdate(UpdateInstallEntry.LicenseCard);

        // Trial cards and other cards get different source tags on the pricing link, and the link
        // passes through InstallFunnel.Buy before launch.
        if (currentCard.SellsLicense)
            _ = Windows.System.Launcher.LaunchUriAsync(new System.Uri(InstallFunnel.Buy(
                currentCard.Kind == LicenseCardKind.Trial
                    ? "https://vendor.example/pricing?s=app-trial"
                    : "https://vendor.example/pricing?s=app-licence")));
    }

    /// <summary>
    /// Opens the download page.
    /// </summary>
    public void RunLicenceUpdate() => deps.Updates.OpenDownloadPage();

    /// <summary>
    /// Refreshes from any thread.
    /// </summary>
    public void RefreshLicenceFromHost()
        => window.DispatcherQueue.TryEnqueue(RefreshLicence);

    private void OnCardDanger()
    {
        // Fire-and-forget: the confirmation task is discarded and its exceptions are not observed
        // here.
        _ = ConfirmBetaDeactivate();
    }

    private void FeedOnlineLicence()
    {
        // With no trial licence, seats feed as empty, the label is blank and the seat cap falls
        // back to 3.
        var licensed = deps.Licence.Trial;
        onlineLicence.Feed(licensed?.ActivationStatus, licensed?.Seats ?? Array.Empty<ActivationSeat>());
        onlineLicence.Label = licensed?.Label ?? "";
        onlineLicence.SeatCap = licensed != null ? licensed.SeatCap : 3;
    }

    /// <summary>
    /// Refreshes the Licence page: key, status, seats and check. A no-op until the page
    /// has been built.
    /// </summary>
    private void RefreshOnlineLicence(OnlineLicenceTabLayout layout = null)
    {
        // These controls only exist once the page is built; before that, the refresh does nothing.
        if (onlineStatus == null || onlineKeyEntry == null || cardCheckNow == null) return;
        // Callers may pass a fresh layout; otherwise the stored licenceLayout is used, and it may
        // itself be null, which hides the pane-gated controls.
        layout ??= licenceLayout;
        FeedOnlineLicence();
        // Days left only count on a trial card; every other kind passes 0.
        var daysLeft = currentCard.Kind == LicenseCardKind.Trial ? currentCard.DaysLeft : 0;
        // A date is formatted only when the status carries one: the first-activation date for
        // Licensed, and the removal date for Removed when that value is non-null.
        var activated = onlineLicence.Status is OnlineActivationStatus.Licensed(var first) ? FormatOnlineDate(first) : "";
        var removedOn = onlineLicence.Status is OnlineActivationStatus.Removed(var removed) && removed is { }
            ? FormatOnlineDate(removed!.Value) : "";
        onlineStatus.Text = onlineLicence.StatusText(daysLeft, activated, removedOn);
        onlineMessage.Text = onlineLicence.ActivationMessage ?? "";
        onlineMessage.Visibility = onlineMessage.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The account notice needs both a signed-in account and a pending notice; otherwise the
        // text is empty.
        var licenceNotice = deps.Account.IsSignedIn && deps.AccountLicence.Notice is { } signedInNotice
            ? LicenseBetaCopy.AccountNoticeText(signedInNotice)
            : "";
        onlineAccountNotice.Text = licenceNotice;
        // Shown only when the layout reserves exactly one notice slot in a visible online pane and
        // there is text to show.
        onlineAccountNotice.Visibility = layout is { ShowsOnlinePane: true, AccountNoticeCount: 1 }
                                       && licenceNotice.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        onlineAccountActivate.Visibility = layout is { ShowsOnlinePane: true, AccountActionCount: 1 }
            ? Visibility.Visible : Visibility.Collapsed;
        onlineAccountActivate.IsEnabled = onlineLicence.CanClick;
        onlineSeatsHeading.Text = onlineLicence.SeatsHeadingText;
        // Activate depends on the typed claim text as well as the busy state, so it is recomputed
        // on every refresh.
        onlineActivate.IsEnabled = onlineLicence.CanActivate(onlineClaim.Text);
        onlineCheckNow.IsEnabled = onlineLicence.CanClick;
        onlineActivateAgain.IsEnabled = onlineLicence.CanClick;
        onlineDeactivateThis.IsEnabled = onlineLicence.CanClick;
        // The invalid cause is passed only for an Invalid card; other kinds pass null.
        var controls = OnlineLicenceControls.For(
            currentCard.Kind == LicenseCardKind.Invalid ? currentCard.Cause : null,
            onlineLicence.ShowsActivateAgain,
            onlineLicence.Seats.Count);
        var section = OnlineLicenceSectionModel.Make(onlineLicence.Status, currentCard.Kind, controls, onlineLicence.Seats, onlineStatus.Text);
        onlineStatus.Visibility = section.Status != null ? Visibility.Visible : Visibility.Collapsed;
        onlineActivateAgain.Visibility = section.ShowsActivateAgain ? Visibility.Visible : Visibility.Collapsed;
        onlineSeatsHeading.Visibility = onlineSeatsCard.Visibility = section.ShowsSeats ? Visibility.Visible : Visibility.Collapsed;
        onlineDeactivateThis.Visibility = section.ShowsDeactivateThisComputer ? Visibility.Visible : Visibility.Collapsed;
        // Check now needs both the online pane and a section that asks for it.
        var checkVisible = layout is { ShowsOnlinePane: true } && section.CardChecksNow;
        cardCheckNow.Visibility = checkVisible ? Visibility.Visible : Visibility.Collapsed;
        cardCheckNow.Content = LicenceChecking() ? "Checking…" : "Check now";
        cardCheckNow.IsEnabled = onlineLicence.CanClick && !LicenceChecking();
        // The key field lives in the fold on a licensed computer, open otherwise;
        // reparented between the two so the text state survives.
        var keyHost = section.Licensed ? onlineKeyFoldContent : onlineKeyOpen;
        // A XAML element can have only one parent, so it leaves the old host before joining the
        // new one; the old host is null on the first refresh.
        if (!ReferenceEquals(onlineKeyHost, keyHost))
        {
            onlineKeyHost?.Children.Remove(onlineKeyEntry);
            keyHost.Children.Add(onlineKeyEntry);
            onlineKeyHost = keyHost;
        }
        onlineKeyFold.Visibility = section.Licensed ? Visibility.Visible : Visibility.Collapsed;
        onlineKeyOpen.Visibility = section.Licensed ? Visibility.Collapsed : Visibility.Visible;
        // The seat rows are rebuilt on every page refresh, so their Deactivate buttons pick up the
        // current CanClick.
        RefreshOnlineSeats();
    }

    private void RefreshOnlineSeats()
    {
        var panel = onlineSeats;
        if (panel == null) return;
        // Rows are thrown away and recreated, so no earlier row or click handler survives a
        // refresh.
        panel.Children.Clear();
        var first = true;
        foreach (var seat in onlineLicence.Seats)
        {
            // The hairline goes between rows only, never above the first one.
            if (!first) panel.Children.Add(new Border { Height = 1, Background = SettingsChrome.Hairline });
            first = false;
            var title = SettingsChrome.Title(onlineLicence.SeatTitle(seat), 15);
            title.FontWeight = FontWeights.SemiBold;
            var detail = Note(OnlineLicenseCopy.LastSeen(FormatOnlineDate(seat.LastSeenUnix)));
            var lines = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
            lines.Children.Add(title);
            lines.Children.Add(detail);
            var deactivate = SettingsChrome.Button("Deactivate", SettingsChrome.ButtonSize.Large, primary: false);
            deactivate.IsEnabled = onlineLicence.CanClick;
            // The lambda captures this iteration's seat, so each button deactivates its own row.
            deactivate.Click += (_, _) => OnOnlineDeactivateSeat(seat);
            var row = new Grid
            {
                ColumnSpacing = 12,
                Padding = new Thickness(20, 12, 20, 12),
            };
            // Column 0 stretches to take the remaining width, and column 1 sizes to the button.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(lines, 0);
            Grid.SetColumn(deactivate, 1);
            deactivate.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(lines);
            row.Children.Add(deactivate);
            panel.Children.Add(row);
        }
    }

    /// <summary>
    /// The value is Unix seconds converted to local time and shown as a date only; for example, 0
    /// is midnight UTC on 1 January 1970, which shows as 31 December 1969 in time zones west of
    /// UTC.
    /// </summary>
    private static string FormatOnlineDate(long unix)
        => SettingsDates.Abbreviated(
            DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime(),
            System.Globalization.CultureInfo.CurrentCulture,
            time: false);

    private void OnOnlineActivate()
    {
        var input = onlineClaim.Text.Trim();
        // Blank input, or a press while an operation is running, is ignored, so a repeated Enter
        // or click cannot start a second activation.
        if (input.Length == 0 || onlineLicence.Working) return;
        _ = PerformOnline(async () =>
        {
            var licensed = deps.Licence.Trial;
            // The device name typed by the user is copied onto the trial licence's label before
            // the key is sent.
            if (licensed != null) licensed.Label = onlineDevice.Text;
            await deps.Licence.ActivateOnline(input);
        }, activating: true);
    }

    private void OnOnlineActivateFromAccount()
    {
        if (onlineLicence.Working) return;
        _ = PerformOnline(deps.AccountLicence.ActivateFromAccount);
    }

    private void OnOnlineCheckNow()
    {
        if (onlineLicence.Working) return;
        _ = PerformOnline(deps.Licence.CheckOnlineNow);
    }

    private void OnOnlineActivateAgain()
    {
        if (onlineLicence.Working) return;
        _ = PerformOnline(deps.Licence.ReactivateOnline);
    }

    private void OnOnlineDeactivateThisComputer()
    {
        if (onlineLicence.Working) return;
        _ = PerformOnline(async () =>
        {
            var ok = await deps.Licence.DeactivateOnline();
            // The deactivation result goes to onlineLicence so the page can report it; the finally
            // block in PerformOnline then refreshes.
            onlineLicence.ReportDeactivateResult(ok);
        });
    }

    private void OnOnlineDeactivateSeat(OnlineSeat seat)
    {
        if (onlineLicence.Working) return;
        // The row for this computer takes the same path as the dedicated button, so both behave
        // identically.
        if (seat.ThisComputer)
        {
            OnOnlineDeactivateThisComputer();
            return;
        }
        _ = PerformOnline(async () => { await deps.Licence.DeactivateOnlineSeat(seat.Id); });
    }

    private async System.Threading.Tasks.Task PerformOnline(Func<System.Threading.Tasks.Task> operation, bool activating = false)
    {
        // Automatic account activation is cancelled first so it cannot run alongside the user's
        // operation.
        deps.AccountLicence.CancelAutomatic();
        if (activating) onlineLicence.BeginActivate(); else onlineLicence.BeginWork();
        // This first refresh shows the busy state before the await yields.
        RefreshLicence();
        // The finally block clears the busy flag even if the operation throws; the exception still
        // reaches the caller's task, which callers here discard.
        try { await operation(); }
        finally
        {
            if (activating) onlineLicence.EndActivate(); else onlineLicence.EndWork();
            RefreshLicence();
        }
    }

    /// <summary>
    /// Builds the beta Licence section; its card is filled in by RefreshBetaLicence.
    /// </summary>
    private FrameworkElement BetaLicenceSection()
    {
        // The controls are created once and kept in fields; RefreshBetaLicence moves them into
        // whichever card part needs them.
        betaKey = new TextBox { PlaceholderText = "Paste your licence key", Width = 320, FontFamily = SettingsChrome.Code, Padding = new(10, 6, 70, 6) };
        betaPaste = new Button { Content = "Paste", FontSize = 12, Padding = new(8, 2, 8, 3), MinHeight = 0, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 4, 0) };
        betaPaste.Click += async (_, _) =>
        {
            // Key text is replaced only when the clipboard holds text; focus and refresh happen
            // either way.
            var p = Clipboard.GetContent();
            if (p.Contains(StandardDataFormats.Text))
                betaKey.Text = (await p.GetTextAsync()).Trim();
            betaKey.Focus(FocusState.Programmatic);
            RefreshBetaLicenceButtons();
            RefreshBetaLicence();
        };
        betaKey.TextChanged += (_, _) => RefreshBetaLicenceButtons();
        // Enter in the key box activates, just like the Activate button.
        betaKey.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) ActivateBetaLicence(); };
        betaActivate = new Button { Content = "Activate" };
        betaActivate.Click += (_, _) => ActivateBetaLicence();
        betaLicenceCard = Card();
        betaLicenceCard.Spacing = 0;
        betaLicenceCard.Padding = new(0);
        betaLicenceSection = new StackPanel { Spacing = 10 };
        betaLicenceSection.Children.Add(Section("Licence"));
        betaLicenceSection.Children.Add(betaLicenceCard);
        return betaLicenceSection;
    }

    private BetaLicenceCard BetaCardNow()
    {
        var licence = deps.Licence.Current;
        // This overwrites what FeedOnlineLicence put into onlineLicence, using the current licence
        // instead of the trial one.
        onlineLicence.Feed(licence?.Status, licence?.Seats ?? Array.Empty<ActivationSeat>());
        return BetaLicenceCard.Make(onlineLicence.Status, licence?.InstalledLicence, onlineLicence.Seats.Count, DateTimeOffset.Now);
    }

    private void RefreshBetaLicence(OnlineLicenceTabLayout layout = null)
    {
        var panel = betaLicenceCard;
        if (panel == null) return;
        layout ??= licenceLayout;
        // With no layout at all, the section shows only when the gate's checker applies and the
        // free beta is on.
        var show = layout?.ShowsBetaSection ?? (deps.Gate.Checker.Applies && deps.FreeBeta());
        betaLicenceSection.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        var card = BetaCardNow();
        // Seats are copied to an array so they can be compared with the previous render by
        // sequence.
        var seats = onlineLicence.Seats is { } all ? System.Linq.Enumerable.ToArray(all) : Array.Empty<OnlineSeat>();
        var note = deps.Licence.Note is { } n ? LicenseBetaCopy.NoteText(n) : null;
        // If the card, the seats and the note (stored in the tuple element named DeviceName) are
        // unchanged, the card is not rebuilt and only the buttons refresh, so the typed key and
        // focus survive.
        if (betaShown is { } shown && shown.Card == card && shown.Seats.SequenceEqual(seats) && shown.DeviceName == note)
        {
            RefreshBetaLicenceButtons();
            return;
        }
        betaShown = (card, seats, note);
        panel.Children.Clear();
        betaButtons.Clear();
        // The reused key, Paste and Activate controls are detached from their old parents so
        // BetaPart can place them again without a double-parent error.
        if (betaKey.Parent is Panel p) p.Children.Remove(betaKey);
        if (betaPaste.Parent is Panel q) q.Children.Remove(betaPaste);
        if (betaActivate.Parent is Panel r) r.Children.Remove(betaActivate);
        var licenceNotice = deps.Account.IsSignedIn ? deps.AccountLicence.Notice : null;
        var first = true;
        foreach (var part in card.Layout(
                     hasSeats: seats.Length > 0,
                     hasNote: note is not null,
                     accountAction: deps.Account.IsSignedIn && deps.AccountLicence.CanActivate,
                     accountNotice: licenceNotice is { } notice ? LicenseBetaCopy.AccountNoticeText(notice) : null))
        {
            // A faint inset divider goes between parts only, never before the first.
            if (!first)
            {
                panel.Children.Add(new Border { Height = 1, Margin = new(14, 0, 0, 0), Background =
                    new SolidColorBrush(Microsoft.UI.Colors.Gray), Opacity = 0.35 });
            }
            first = false;
            panel.Children.Add(BetaPart(part, card, seats, note));
        }
        RefreshBetaLicenceButtons();
    }
}

/*
 * Builds the Settings licence tab and keeps it in step with the licence, account, gate and
 * telemetry services. LicenseTab creates every control once, stores them in fields and subscribes
 * to each service's Changed event. RefreshLicence then rebuilds the card model and restyles those
 * same controls in place on every change. The trial figures, the offer check and the handlers for
 * the card's buttons all read the currentCard value that RefreshLicence last built. RefreshLicence
 * does nothing until LicenseTab has run.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Veltaro.Host;
using Veltaro.Host.Licensing;
using Veltaro.Render;

namespace Veltaro.App;

internal sealed partial class SettingsWindow
{
    // ---- License ----------------------------------------------------

    private FrameworkElement LicenseTab()
    {
        // Each card control goes into a field because RefreshLicence rewrites the text, style and
        // visibility of these same instances rather than making new ones.
        cardTitle = new TextBlock
        {
            FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, FontFamily = SettingsChrome.Flex,
        };
        cardTag = Mono(""); cardTag.Foreground = gold;
        cardProgress = new ProgressBar
        {
            Minimum = 0, Maximum = 1,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Foreground = SettingsChrome.Accent, Background = SettingsChrome.HairlineStrong,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // LineHeight equal to FontSize with BlockLineHeight stops the large day count from taking
        // extra vertical space above the "days left" label.
        cardDays = new TextBlock
        {
            FontFamily = SettingsChrome.Flex, FontSize = 88,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = SettingsChrome.AccentText,
            LineHeight = 88, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        };
        cardDaysLabel = new TextBlock
        {
            Text = "days left", FontFamily = SettingsChrome.Flex, FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = SettingsChrome.Text2,
        };
        cardDayLine = new TextBlock
        {
            FontFamily = SettingsChrome.Code, FontSize = 12,
            Foreground = SettingsChrome.Text2,
        };
        cardBody = new TextBlock { TextWrapping = TextWrapping.Wrap };
        cardCaption = Note("");

        // The primary and danger buttons start with empty captions, and RefreshLicence sets their
        // text from the current card.
        cardPrimary = SettingsChrome.Button("",
            SettingsChrome.ButtonSize.Large, primary: true);
        cardPrimary.Click += (_, _) => OnCardPrimary();
        cardDanger = SettingsChrome.Button("",
            SettingsChrome.ButtonSize.Large, primary: false, destructive: true);
        cardDanger.Click += (_, _) => OnCardDanger();
        cardSecondary = SettingsChrome.Button("Website",
            SettingsChrome.ButtonSize.Large);
        cardSecondary.Click += (_, _) => OnCardSecondary();
        // This button and onlineCheckNow share the same handler, so the card and the online pane
        // both run the same check.
        cardCheckNow = SettingsChrome.Button("Check now",
            SettingsChrome.ButtonSize.Large);
        cardCheckNow.Click += (_, _) => OnOnlineCheckNow();

        cardLastChecked = Note("");
        cardButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
        };
        cardButtons.Children.Add(cardPrimary);
        cardButtons.Children.Add(cardDanger);
        cardButtons.Children.Add(cardSecondary);
        cardButtons.Children.Add(cardCheckNow);

        activateSection = new StackPanel { Spacing = 10 };
        betaNotice = new TextBlock { TextWrapping = TextWrapping.Wrap };

        // Called before the online controls are built, ahead of the line below that reads
        // onlineLicence.InitialDeviceName.
        FeedOnlineLicence();

        onlineStatus = Body("");
        onlineMessage = Note("");
        onlineAccountNotice = Note("");
        var onlineStatusStack = new StackPanel { Spacing = 6 };
        onlineStatusStack.Children.Add(onlineStatus);
        onlineStatusStack.Children.Add(onlineMessage);
        onlineStatusStack.Children.Add(onlineAccountNotice);

        onlineClaim = new TextBox
        {
            PlaceholderText = "Claim code or VELTARO-… licence key",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        onlineDevice = new TextBox
        {
            PlaceholderText = "Name of this computer",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        onlineDevice.Text = onlineLicence.InitialDeviceName;
        // Every edit to the claim field refreshes the online pane and passes a null layout rather
        // than the stored licenceLayout.
        onlineClaim.TextChanged += (_, _) => RefreshOnlineLicence(null);
        onlineActivate = SettingsChrome.Button("Activate",
            SettingsChrome.ButtonSize.Large);
        onlineActivate.Click += (_, _) => OnOnlineActivate();
        onlineAccountActivate = SettingsChrome.Button(
            "Activate from account", SettingsChrome.ButtonSize.Large);
        onlineAccountActivate.Click += (_, _) => OnOnlineActivateFromAccount();
        onlineCheckNow = SettingsChrome.Button("Check now",
            SettingsChrome.ButtonSize.Large);
        onlineCheckNow.Click += (_, _) => OnOnlineCheckNow();
        // Hidden at creation, and nothing in LicenseTab shows it again.
        onlineCheckNow.Visibility = Visibility.Collapsed;
        onlineActivateAgain = SettingsChrome.Button("Activate again",
            SettingsChrome.ButtonSize.Large);
        onlineActivateAgain.Click += (_, _) => OnOnlineActivateAgain();
        onlineSeatsHeading = Section("");
        onlineSeats = new StackPanel { Spacing = 0 };
        // The seat rows sit flush inside their card, with zero padding and spacing.
        onlineSeatsCard = CardPanel();
        onlineSeatsCard.Padding = new Thickness(0);
        onlineSeatsCard.Spacing = 0;
        onlineSeatsCard.Children.Add(onlineSeats);
        onlineDeactivateThis = SettingsChrome.Button(
            "Deactivate this computer", SettingsChrome.ButtonSize.Large,
            destructive: true);
        onlineDeactivateThis.HorizontalAlignment = HorizontalAlignment.Left;
        onlineDeactivateThis.Click += (_, _) => OnOnlineDeactivateThisComputer();

        var onlineActivateButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
        };
        onlineActivateButtons.Children.Add(onlineActivate);
        onlineActivateButtons.Children.Add(onlineAccountActivate);
        onlineActivateButtons.Children.Add(onlineCheckNow);
        onlineActivateButtons.Children.Add(onlineActivateAgain);

        onlineKeyEntry = CardPanel();
        onlineKeyEntry.Spacing = 14;
        onlineKeyEntry.Padding = new Thickness(20, 16, 20, 16);
        onlineKeyEntry.Children.Add(LabelledField("Licence key", onlineClaim));
        onlineKeyEntry.Children.Add(LabelledField("Name of this computer", onlineDevice));
        onlineKeyEntry.Children.Add(onlineActivateButtons);

        // onlineKeyOpen and the collapsed disclosure both sit in the pane; keyFoldContent is kept
        // in a field as well, so the key-entry card can be placed in either one.
        onlineKeyOpen = new StackPanel();
        var keyFoldContent = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        onlineKeyFoldContent = keyFoldContent;
        onlineKeyFold = SettingsChrome.Disclosure("Use a different licence key",
            keyFoldContent, expanded: false);

        onlinePane = new StackPanel { Spacing = 14 };
        onlinePane.Children.Add(onlineStatusStack);
        onlinePane.Children.Add(onlineSeatsHeading);
        onlinePane.Children.Add(onlineSeatsCard);
        onlinePane.Children.Add(onlineDeactivateThis);
        onlinePane.Children.Add(onlineKeyOpen);
        onlinePane.Children.Add(onlineKeyFold);

        // The day counter goes in column 0 by default, with an Auto width. textCol goes in the
        // star column, so the text wraps in whatever width the counter leaves.
        var counter = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Spacing = 0, Margin = new Thickness(0, 0, 32, 0) };
        counter.Children.Add(cardDays);
        counter.Children.Add(cardDaysLabel);
        cardCounter = counter;

        var textCol = new StackPanel { Spacing = 6 };
        textCol.Children.Add(cardTitle);
        textCol.Children.Add(cardTag);
        textCol.Children.Add(cardBody);
        textCol.Children.Add(cardLastChecked);
        textCol.Children.Add(cardCaption);
        textCol.Children.Add(cardProgress);
        textCol.Children.Add(cardDayLine);

        var topRow = new Grid();
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        topRow.ColumnDefinitions.Add(new ColumnDefinition
        { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(textCol, 1);
        topRow.Children.Add(counter);
        topRow.Children.Add(textCol);

        cardButtons.Margin = new Thickness(0, 14, 0, 0);
        var card = CardPanel();
        card.Padding = new Thickness(28, 24, 28, 24);
        card.Children.Add(topRow);
        card.Children.Add(cardButtons);

        // The order here sets the order on screen: card, offline activation, online pane, beta
        // section, then the update notice.
        var pane = new StackPanel { Spacing = 10, Margin = new Thickness(0, 12, 0, 0) };
        pane.Children.Add(card);
        pane.Children.Add(activateSection);
        pane.Children.Add(onlinePane);
        pane.Children.Add(BetaLicenceSection());
        pane.Children.Add(betaNotice);

        // The services raise Changed from their own context, so TryEnqueue moves each refresh onto
        // the window's UI thread before any control is touched.
        deps.Licence.Changed += () => window.DispatcherQueue
            .TryEnqueue(() => RefreshLicence());
        deps.AccountLicence.Changed += () => window.DispatcherQueue.TryEnqueue(() =>
        {
            // Clears betaShown before the refresh that follows an account licence change.
            betaShown = null;
            RefreshLicence();
        });
        deps.Gate.Changed += () => window.DispatcherQueue
            .TryEnqueue(() => RefreshLicence());
        // Telemetry changes refresh both the telemetry controls and the licence card.
        deps.Telemetry.Changed += () => window.DispatcherQueue.TryEnqueue(() =>
        {
            RefreshTelemetry();
            RefreshLicence();
        });
        return pane;
    }

    /// <summary>
    /// Stacks a semibold caption above the given control, six pixels apart.
    /// </summary>
    private static StackPanel LabelledField(string label, FrameworkElement control)
    {
        var panel = new StackPanel { Spacing = 6 };
        var caption = SettingsChrome.Caption(label);
        caption.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        panel.Children.Add(caption);
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>
    /// Builds the online-pane layout from the service flags and currentCard, so it must run after
    /// currentCard is updated. The account notice text is made only when the user is signed in and
    /// the account licence has a notice; otherwise it is null.
    /// </summary>
    private OnlineLicenceTabLayout LicenceLayout()
    {
        var accountNotice = deps.Account.IsSignedIn
            && deps.AccountLicence.Notice is { } notice
            ? LicenseBetaCopy.AccountNoticeText(notice)
            : null;
        return OnlineLicenceTabLayout.Make(
            betaApplies: deps.Gate.Checker.Applies && deps.FreeBeta(),
            trialExists: deps.Licence.Trial != null,
            cardSellsLicence: LicenseCardCopy.ShowsActivateSection(currentCard),
            signedIn: deps.Account.IsSignedIn,
            canActivate: deps.AccountLicence.CanActivate,
            accountNotice: accountNotice);
    }

    // ---- Card rendering (one source of truth) ----------------------

    private void RefreshLicence()
    {
        // cardTitle is null until LicenseTab has run, so service events that fire earlier are
        // ignored.
        if (cardTitle is null) return;
        var beta = deps.Gate.Verdict;
        var freeBeta = deps.Gate.Checker.Applies && deps.FreeBeta();
        var verdict = deps.LicenceVerdict();
        // With no verdict yet, licenseReady is false and an Expired state stands in for the
        // licence. The beta gate's message is passed only when the gate does not allow use.
        currentCard = LicenseCard.Make(
            betaApplies: freeBeta,
            updateMessage: beta.AllowsUse ? null : beta.Message,
            licenseReady: verdict != null,
            license: verdict != null
                ? LicenceVerdictMap.ToCardState(verdict)
                : new LicenseState.Expired(),
            checking: LicenceChecking(),
            totalTrialDays: CurrentTrialTotalDays);
        // Must come after currentCard is assigned, because LicenceLayout reads currentCard through
        // ShowsActivateSection.
        licenceLayout = LicenceLayout();
        onlinePane.Visibility = licenceLayout.ShowsOnlinePane
            ? Visibility.Visible : Visibility.Collapsed;

        var look = LicenseCardCopy.For(currentCard);
        cardTitle.Text = look.Title;
        // The title is terracotta for UpdateRequired, Expired or Invalid, green for Licensed, and
        // otherwise cleared back to its default foreground. Clearing it stops an earlier colour
        // from carrying over.
        if (currentCard.Kind is LicenseCardKind.UpdateRequired
            or LicenseCardKind.Expired or LicenseCardKind.Invalid)
            cardTitle.Foreground = terracotta;
        else if (currentCard.Kind == LicenseCardKind.Licensed)
            cardTitle.Foreground = SettingsChrome.Green;
        else
            cardTitle.ClearValue(Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty);

        // A null or empty tag leaves the tag empty and collapsed.
        cardTag.Text = look.Tag ?? "";
        cardTag.Visibility = look.Tag is { Length: > 0 }
            ? Visibility.Visible : Visibility.Collapsed;

        // Trial specifics: days as the hero, mono status line under the
        // number.
        bool isTrial = currentCard.Kind == LicenseCardKind.Trial;
        // For example, a TrialProgress of 0.5 with 10 total days gives a bar value of 1.0 − 0.5 +
        // 0.1 = 0.6 on the 0 to 1 scale. Outside a trial the value is 0 and the bar is hidden.
        int totalDays = currentCard.EffectiveTrialDays;
        cardProgress.Value = isTrial
            ? (1.0 - currentCard.TrialProgress) + (1.0 / totalDays)
            : 0;
        cardProgress.Visibility = isTrial ? Visibility.Visible : Visibility.Collapsed;
        cardCounter.Visibility = isTrial ? Visibility.Visible : Visibility.Collapsed;
        // The count is formatted with the invariant culture. It is written for every card kind,
        // but the counter is visible only during a trial.
        cardDays.Text = currentCard.DaysLeft.ToString(CultureInfo.InvariantCulture);
        cardDayLine.Text = isTrial
            ? TrialCardModel.DayLine(currentCard.DaysLeft, totalDays) : "";
        cardDayLine.Visibility = isTrial ? Visibility.Visible : Visibility.Collapsed;
        // In a trial the day counter takes the tag's place, so a tag set above is hidden again.
        if (isTrial) cardTag.Visibility = Visibility.Collapsed;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(cardProgress,
            TrialCopy.CardProgressLabel(currentCard.DaysLeft));

        cardBody.Text = look.Body ?? "";
        cardBody.Visibility = cardBody.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        // Licensed details read as a small mono fingerprint list.
        if (currentCard.Kind == LicenseCardKind.Licensed)
        {
            // Licensed details switch the body to the code font. Every other kind clears these
            // three properties so that styling does not stay on the shared TextBlock.
            cardBody.FontFamily = SettingsChrome.Code;
            cardBody.FontSize = 13;
            cardBody.Foreground = SettingsChrome.Text2;
        }
        else
        {
            cardBody.ClearValue(Microsoft.UI.Xaml.Controls.TextBlock.FontFamilyProperty);
            cardBody.ClearValue(Microsoft.UI.Xaml.Controls.TextBlock.FontSizeProperty);
            cardBody.ClearValue(Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty);
        }

        cardCaption.Text = look.Caption ?? "";
        cardCaption.Visibility = cardCaption.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;

        cardPrimary.Content = LicenseCardCopy.SettingsPrimaryButton(currentCard);
        cardPrimary.Visibility = look.PrimaryButton != null
            ? Visibility.Visible : Visibility.Collapsed;
        // The button is disabled only when the card is Invalid, the cause is NotConfirmed and a
        // check is running. Any one of those false keeps it enabled.
        cardPrimary.IsEnabled = currentCard.Kind != LicenseCardKind.Invalid
            || currentCard.Cause != LicenceCause.NotConfirmed
            || !currentCard.Checking;
        // The card's own secondary label is used only for Invalid cards; every other kind shows
        // "Website".
        cardSecondary.Content =
            currentCard.Kind == LicenseCardKind.Invalid &&
            look.SecondaryButton is { } s ? s : "Website";
        cardDanger.Content = look.DangerButton;
        // The danger button is hidden whenever the online pane is showing, even if the card
        // defines one.
        cardDanger.Visibility = look.DangerButton != null && !licenceLayout.ShowsOnlinePane
            ? Visibility.Visible : Visibility.Collapsed;
        // Trial cards always show the secondary button, whether or not the look defines one.
        cardSecondary.Visibility = look.SecondaryButton != null
                || currentCard.Kind == LicenseCardKind.Trial
            ? Visibility.Visible : Visibility.Collapsed;

        RefreshActivateSection(licenceLayout.ShowsOfflineActivate);
        RefreshOnlineLicence(licenceLayout);

        // Shown only when the online pane is visible, the card is Licensed and the online status
        // is Licensed, which supplies the date.
        cardLastChecked.Text = licenceLayout.ShowsOnlinePane
                && currentCard.Kind == LicenseCardKind.Licensed
                && onlineLicence.Status is OnlineActivationStatus.Licensed(var last)
            ? "Last checked " + FormatOnlineDate(last)
            : "";
        cardLastChecked.Visibility = cardLastChecked.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;

        // The notice shows the gate's update text and collapses when there is none.
        betaNotice.Text = deps.Gate.UpdateAvailable?.Text ?? "";
        betaNotice.Visibility = betaNotice.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        RefreshBetaLicence(licenceLayout);
    }

    private void RefreshActivateSection(bool show)
    {
        // Clears and rebuilds the section on every refresh, so the key field and result line are
        // new each time it is shown.
        if (activateSection is null) return;
        activateSection.Children.Clear();
        if (!show) { activateSection.Visibility = Visibility.Collapsed; return; }
        activateSection.Visibility = Visibility.Visible;
        activateSection.Children.Add(Section("Activate"));
        var keyField = new TextBox { PlaceholderText = "VELTARO-…", Width = 240 };
        var activate = SettingsChrome.Button("Activate",
            SettingsChrome.ButtonSize.Large);
        var result = Mono("");
        activate.Click += (_, _) =>
        {
            // A blank or whitespace-only key leaves the result line as it was.
            if (keyField.Text.Trim().Length == 0) return;
            result.Text = "";
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
        };
        row.Children.Add(keyField); row.Children.Add(activate);
        activateSection.Children.Add(Row("Licence key", "Sent with your receipt.", row));
        activateSection.Children.Add(result);
    }

    // The full hero day count, from the activated licence where known.
    private int CurrentTrialTotalDays =>
        deps.Licence.Trial?.EffectiveTrialDays ?? 10;
    private int CurrentOfferMilestone1DaysLeft =>
        Veltaro.Host.Licensing.OfferSchedule.Milestone1ForTrialDays(CurrentTrialTotalDays);

    /// <summary>
    /// True only when an offer callback exists and the card is either Expired, or a trial with days
    /// left at or below the first milestone. For example, if Milestone1ForTrialDays returns 3, a
    /// trial with 3 days left qualifies and one with 4 does not.
    /// </summary>
    private bool CardRunsOffer =>
        deps.RequestOffer != null
        && (currentCard.Kind == LicenseCardKind.Expired
            || (currentCard.Kind == LicenseCardKind.Trial
                && currentCard.DaysLeft <= CurrentOfferMilestone1DaysLeft));

    /// <summary>
    /// Reports false when there is no trial.
    /// </summary>
    private bool LicenceChecking() =>
        deps.Licence.Trial?.Checking ?? false;

    // The card's secondary action, chosen by what it says is wrong. The
    // Website link is only right where there is no wrong thing to fix.
    private void OnCardSecondary()
    {
        if (currentCard.Kind == LicenseCardKind.Invalid)
        {
            // Each Invalid cause has its own action: Removed focuses a key field, SwapLimit runs
            // an online check, KeyUnknown opens an email link, and RefundedOrRevoked opens the
            // pricing page through InstallFunnel.Buy. Any other cause, like any non-Invalid card,
            // falls through to the website.
            switch (currentCard.Cause)
            {
                case LicenceCause.Removed:
                    FocusLicenceKey();
                    return;
                case LicenceCause.SwapLimit:
                    deps.Licence.CheckOnlineNow();
                    return;
                case LicenceCause.KeyUnknown:
                    // The launch task is discarded, so the handler returns without waiting for the
                    // link to open.
                    _ = Windows.System.Launcher.LaunchUriAsync(
                        new Uri("mailto:hello@vendor.example"));
                    return;
                case LicenceCause.RefundedOrRevoked:
                    _ = Windows.System.Launcher.LaunchUriAsync(
                        new Uri(InstallFunnel.Buy("https://vendor.example/pricing?s=app-licence")));
                    return;
                default:
                    break;
            }
        }
        _ = Windows.System.Launcher.LaunchUriAsync(new Uri(
            "https://vendor.example"));
    }

    // Any cause that needs a key puts the cursor in the key field.
    private void FocusLicenceKey()
    {
        var claim = onlineClaim;
        // The online claim box is used only when it is both visible and loaded; otherwise focus
        // goes to betaKey, and nothing happens if that is null too.
        if (claim is { Visibility: Visibility.Visible, IsLoaded: true })
        {
            claim.Focus(FocusState.Programmatic);
            return;
        }
        var key = betaKey;
        key?.Focus(FocusState.Programmatic);
    }
}

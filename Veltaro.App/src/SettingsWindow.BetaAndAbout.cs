/*
 * Builds the licence-beta card pieces, the About tab with its help and acknowledgements views, and
 * the tray menu model for the settings window. BetaPart turns one licence-card part into a
 * control. Its licence actions run through PerformBeta, which holds the shared betaWorking flag
 * and refreshes the card before and after each call, so RefreshBetaLicenceButtons can disable
 * controls while an operation runs. ConfirmBetaDeactivate sends account-linked installs to a
 * separate account window, and asks everyone else for one or two confirmations. TrayMenu gathers
 * keypad, agent, update and licence state into a TrayMenuState, lets TrayMenuBuilder produce rows,
 * and pairs each non-separator row with an action from SelectFor, fed by queues of hint and agent
 * taps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Veltaro.Host;
using Veltaro.Sessions;
using Windows.Graphics;

namespace Veltaro.App;

internal sealed partial class SettingsWindow
{
    /// <summary>
    /// Returns the control for one licence-card part. Error casts state to BetaLicenceCard.Entry
    /// and Summary casts it to BetaLicenceCard.Licensed, so those parts throw InvalidCastException
    /// for any other card type. Seats enumerates seats, which must then be non-null. Any unlisted
    /// part yields an empty Border.
    /// </summary>
    private FrameworkElement BetaPart(BetaLicencePart part, BetaLicenceCard state, OnlineSeat[] seats, string note)
    {
        // Shared horizontal and vertical padding, applied to the key row and the licensed summary.
        Thickness inset = new(14, 10, 14, 10);
        switch (part)
        {
            // A null intro, progress or note string is shown as an empty note rather than failing.
            case BetaLicencePart.Intro: return Note(state.IntroText ?? "");
            case BetaLicencePart.Progress: return Note(state.ProgressText ?? "");
            case BetaLicencePart.Note: return Note(note ?? "");
            case BetaLicencePart.AccountNotice:
                // The notice is formatted only when the account licence has a non-null notice;
                // otherwise the note is empty.
                return Note(deps.AccountLicence.Notice is { } accountNotice
                    ? LicenseBetaCopy.AccountNoticeText(accountNotice) : "");
            case BetaLicencePart.AccountAction:
                return ActionRow(Button("Activate from account",
                    () => deps.AccountLicence.ActivateFromAccount()));
            case BetaLicencePart.Error:
                // Error text is drawn in the terracotta brush to set it apart from ordinary notes.
                return Note(((BetaLicenceCard.Entry)state).Error ?? "", terracotta);
            case BetaLicencePart.KeyRow:
            {
                Grid field = new();
                // betaKey is one control reused on every rebuild, and a XAML element can have only
                // one parent, so it is detached from its previous panel before being added here.
                if (betaKey.Parent is Panel keyParent) keyParent.Children.Remove(betaKey);
                // The grid has no row or column definitions, so the key box and the paste button
                // share its single cell, and the paste button is drawn over the box.
                field.Children.Add(betaKey);
                field.Children.Add(betaPaste);
                StackPanel stack = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
                stack.Children.Add(field);
                stack.Children.Add(betaActivate);
                Grid row = Row("Licence key", null, stack);
                row.Margin = inset;
                return row;
            }
            case BetaLicencePart.Buy:
            {
                Button buy = new Button { Content = "Buy a Licence" };
                // The accent style is applied only if the application resources contain a Style
                // under that key; otherwise the button keeps its default look.
                if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out object style)
                    && style is Style accent)
                    buy.Style = accent;
                // The pricing address comes from the shared install funnel's code, and null is
                // passed when no funnel exists. The launch task is not awaited.
                buy.Click += (_, _) => Windows.System.Launcher.LaunchUriAsync(Veltaro.Host.Licensing.LicenseBootstrap.PricingUrlFor(InstallFunnel.Shared?.Code));
                return ActionRow(buy);
            }
            case BetaLicencePart.ActivateAgain:
                return ActionRow(Button("Reactivate this computer", () => deps.Licence.Reactivate()));
            case BetaLicencePart.Summary:
            {
                // Status is shown as body text, seats as a note, and a renewal line only when
                // Renewal is non-null, in terracotta.
                BetaLicenceCard.Licensed licensed = (BetaLicenceCard.Licensed)state;
                StackPanel summary = new() { Spacing = 4, Margin = inset };
                summary.Children.Add(Body(licensed.Status));
                summary.Children.Add(Note(licensed.Seats));
                if (licensed.Renewal is { } renewal)
                {
                    TextBlock renewalText = Note(renewal);
                    renewalText.Foreground = terracotta;
                    summary.Children.Add(renewalText);
                }
                return summary;
            }
            case BetaLicencePart.Seats:
            {
                StackPanel seatBox = new() { Spacing = 0, Padding = new Thickness(0, 10, 0, 4) };
                TextBlock seatHeading = Note("Computers using this licence");
                seatHeading.Margin = new Thickness(14, 0, 14, 0);
                seatBox.Children.Add(seatHeading);
                // One row per seat: labels stretch in the star column and the button sits in the
                // auto column. The current computer gets a suffix on its label and no Deactivate
                // button.
                foreach (OnlineSeat seat in seats)
                {
                    StackPanel labels = new() { Spacing = 2 };
                    labels.Children.Add(Body(seat.Label + (seat.ThisComputer ? " (this computer)" : "")));
                    labels.Children.Add(Note(LicenseBetaCopy.LastSeen(LicenseBetaCopy.FormatDateTime(seat.LastSeenUnix))));
                    Grid seatRow = new();
                    seatRow.Margin = new Thickness(14, 6, 14, 6);
                    seatRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    seatRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    Grid.SetColumn(labels, 0);
                    seatRow.Children.Add(labels);
                    if (!seat.ThisComputer)
                    {
                        // Removing another computer passes its seat id and false, and runs through
                        // PerformBeta so the card shows the working state during the call. Each
                        // lambda captures its own seat, because a foreach variable is fresh per
                        // iteration.
                        Button remove = Button("Deactivate", () => PerformBeta(
                            () => deps.Licence.ForgetSoftwareReceipt(seat.Id, false)));
                        remove.VerticalAlignment = VerticalAlignment.Center;
                        Grid.SetColumn(remove, 1);
                        seatRow.Children.Add(remove);
                    }
                    seatBox.Children.Add(seatRow);
                }
                return seatBox;
            }
            case BetaLicencePart.Actions:
            {
                // Only this button goes into betaButtons, so RefreshBetaLicenceButtons disables it
                // while betaWorking is set.
                Button deactivate = new() { Content = "Deactivate this computer", Foreground = red };
                deactivate.Click += OnDeactivateClicked;
                betaButtons.Add(deactivate);
                return ActionRow(Button("Check now", () => deps.Licence.CheckNow()), deactivate);
            }
            // Unknown parts produce an empty Border, keeping the caller's layout intact.
            default: return new Border();
        }
    }

    /// <summary>
    /// Recomputes the enabled state of the activate button and every button in betaButtons. It
    /// returns early if betaActivate has not been created yet. Activate needs a key that is
    /// non-empty after trimming and no running operation, so "  " leaves it disabled.
    /// </summary>
    private void RefreshBetaLicenceButtons()
    {
        if (betaActivate == null) return;
        betaActivate.IsEnabled = betaKey.Text.Trim().Length > 0 && !betaWorking;
        foreach (Button button in betaButtons) button.IsEnabled = !betaWorking;
    }

    /// <summary>
    /// Starts activation of the trimmed key. It does nothing for an empty key or while another beta
    /// operation runs, and the returned task is discarded.
    /// </summary>
    private void ActivateBetaLicence()
    {
        string key = betaKey.Text.Trim();
        if (key.Length == 0 || betaWorking) return;
        _ = PerformBeta(async () =>
        {
            await deps.Licence.ActivateDeliberate(key, null);
            // The typed key is cleared only when the card rebuilt after activation no longer
            // offers key entry, so a key that failed to activate stays in the box.
            if (!BetaCardNow().OffersEntry) betaKey.Text = "";
        });
    }

    /// <summary>
    /// Confirms and performs deactivation of this computer, unless an operation is already running.
    /// Account-linked installs get a small window that hands removal to the account flow instead.
    /// </summary>
    private async Task ConfirmBetaDeactivate()
    {
        if (betaWorking) return;
        if (deps.Licence.HasCustomerAccount)
        {
            Window account = new() { Title = VeltaroAppBranding.Name };
            account.AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Veltaro.ico"));
            account.AppWindow.Resize(new SizeInt32(460, 215));
            // done blocks further Continue clicks once the window is cancelled, closed or handed
            // off. The Continue handler checks it, together with betaWorking, before starting
            // removal.
            bool done = false;
            Button cancel;
            Button confirm = Button("Continue to account",
                async () =>
                {
                    if (done || betaWorking) return;
                    // A null Url means removal could not start. The failure is reported through
                    // the licence service, falling back to a fixed message when none is given, and
                    // the window stays open so the user can try again.
                    LicenceRemovalStart start = await deps.AccountLicence.BeginAccountRemoval();
                    if (start.Url == null)
                    {
                        deps.Licence.ShowBetaLicenceFailure(start.Message ?? "Could not continue to account removal.");
                        return;
                    }
                    // done is set before the re-authentication window opens and this window
                    // closes, so a second click cannot start another removal.
                    done = true;
                    deps.AccountLicence.OpenReauthenticationWindow("Activate from account", start.Url);
                    account.Close();
                },
                primary: true);
            cancel = Button("Cancel", () => { done = true; account.Close(); });
            Grid footer = new() { ColumnSpacing = 8 };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(cancel, 1); Grid.SetColumn(confirm, 2);
            footer.Children.Add(cancel); footer.Children.Add(confirm);
            StackPanel body = new() { Spacing = 14, Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Center };
            body.Children.Add(Body("Veltaro is connected to your account, so its computer list controls what is removed."));
            body.Children.Add(Note("To remove an individual computer rather than this computer, choose Manage computers instead."));
            body.Children.Add(footer);
            account.Content = body;
            // Closing from the title bar also sets done, matching Cancel.
            account.Closed += (_, _) => { done = true; };
            account.Activate();
            // The account path returns here, so the tier-based dialogs and ForgetSoftwareReceipt
            // below are never reached for account-linked installs.
            return;
        }
        // The title depends on the tier: trial, paid, or any other tier worded as a sign-out.
        string title = deps.Licence.CurrentTier switch
        {
            Veltaro.Host.Licensing.Tier.Trial => "Restart the trial on this computer?",
            Veltaro.Host.Licensing.Tier.Paid => "Deactivate your licence?",
            _ => "Sign out of your licence?",
        };
        string message = deps.Licence.CurrentTier == Veltaro.Host.Licensing.Tier.Trial
            ? "This computer will recognise the trial only for its current lifetime."
            : "This computer will stop recognising that licence. Other activated computers are not affected.";
        if (!await TwoChoiceDialog.ShowAsync(Window, title, message, "Safety confirmation", "Continue", true))
            return;
        // Trial installs need one confirmation. Every other tier needs a second, final
        // confirmation before the receipt is forgotten.
        if (deps.Licence.CurrentTier != Veltaro.Host.Licensing.Tier.Trial
            && !await TwoChoiceDialog.ShowAsync(Window, "Are you certain?",
                "Veltaro will sign out now and there is no automatic undo.", "Last safety confirmation", "Deactivate", true))
            return;
        await PerformBeta(() => deps.Licence.ForgetSoftwareReceipt());
    }

    /// <summary>
    /// Wraps a licence operation. Automatic account activation is cancelled first, then betaWorking
    /// is set and the card refreshed so buttons disable. The finally block clears the flag and
    /// refreshes again even if the operation throws, and the exception still reaches the caller.
    /// </summary>
    private async Task PerformBeta(Func<Task> operation)
    {
        deps.AccountLicence.CancelAutomatic();
        betaWorking = true;
        RefreshBetaLicence(null);
        try { await operation(); }
        finally
        {
            betaWorking = false;
            RefreshBetaLicence(null);
        }
    }

    /// <summary>
    /// Stacks, top to bottom: a card with the app mark, name, version and two link buttons; the
    /// updates section; help; the third-party notices text; an Acknowledgements button; and the
    /// usage data disclosure.
    /// </summary>
    private FrameworkElement AboutTab()
    {
        // Credits fill the leftover width; the two info links pin to the right. Each link carries
        // its own text, not a shared NavigateUri, so the destination is set explicitly.
        FrameworkElement icon = AppMark(72);
        TextBlock title = Body("Veltaro"); title.FontSize = 28; title.FontWeight = FontWeights.SemiBold;
        TextBlock edition = Mono("Version " + VersionTag.Current);
        edition.Foreground = SettingsChrome.Text2;
        StackPanel text = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(title); text.Children.Add(edition);

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        Button website = SettingsChrome.Button("Website", SettingsChrome.ButtonSize.Large);
        website.Click += (_, _) => Windows.System.Launcher.LaunchUriAsync(new Uri("https://product.example"));
        Button releaseNotes = SettingsChrome.Button("Release notes", SettingsChrome.ButtonSize.Large);
        releaseNotes.Click += (_, _) => Windows.System.Launcher.LaunchUriAsync(new Uri("https://product.example/changelog"));
        actions.Children.Add(website); actions.Children.Add(releaseNotes);

        // Three columns: the mark in column 0 by default at its natural width, the name and
        // version filling the remaining width, and the buttons at their natural width on the
        // right.
        Grid header = new() { ColumnSpacing = 20 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(text, 1); Grid.SetColumn(actions, 2);
        header.Children.Add(icon); header.Children.Add(text); header.Children.Add(actions);

        // Fixed trademark and licence notice text, shown as a note below the help section.
        const string notices = "Veltaro is not affiliated with Logitech, Anthropic or OpenAI. "
            + "Logitech, MX and Options+ are trademarks of Logitech. "
            + "Claude and Claude Code are trademarks of Anthropic. "
            + "Codex is a trademark of OpenAI. "
            + "Uses libjpeg-turbo (IJG / BSD-3-Clause / zlib licences) and the Google Sans Flex and Google Sans Code typefaces (SIL Open Font License 1.1).";

        StackPanel stack = new() { Spacing = 8 };
        StackPanel heroCard = CardPanel();
        heroCard.Padding = new Thickness(24, 22, 24, 22);
        heroCard.Children.Add(header);
        stack.Children.Add(heroCard);
        stack.Children.Add(UpdatesSection());
        stack.Children.Add(HelpSection());
        TextBlock noticeText = Note(notices); noticeText.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(noticeText);
        Button acknowledgements = SettingsChrome.Button("Acknowledgements", SettingsChrome.ButtonSize.Small);
        acknowledgements.HorizontalAlignment = HorizontalAlignment.Left;
        acknowledgements.Click += (_, _) => ShowAcknowledgements();
        stack.Children.Add(acknowledgements);
        StackPanel privacy = PrivacySection();
        privacy.Margin = new Thickness(0, 8, 0, 0);
        // The privacy section is wrapped in a disclosure titled "Usage data" and spaced apart from
        // the notices above it.
        StackPanel usageData = SettingsChrome.Disclosure("Usage data", privacy, false);
        usageData.Margin = new Thickness(0, 18, 0, 0);
        stack.Children.Add(usageData);
        return stack;
    }

    /// <summary>
    /// Help card with two rows: one opens the feedback form as a bug report, the other saves a
    /// keypad snapshot.
    /// </summary>
    private StackPanel HelpSection()
    {
        StackPanel panel = new() { Spacing = 10 };
        panel.Children.Add(Section("Help"));
        Button report = SettingsChrome.Button("Report a bug…", SettingsChrome.ButtonSize.Large);
        // The diagnostics toggle is checked after Open has run, and only if the toggle exists, so
        // the report opens with diagnostics included.
        report.Click += (_, _) => { Open("general", null, true); if (diagnosticsToggle != null) diagnosticsToggle.IsChecked = true; };
        Button snapshot = SettingsChrome.Button("Save keypad snapshot", SettingsChrome.ButtonSize.Large);
        snapshot.Click += (_, _) => SaveKeypadSnapshot();
        panel.Children.Add(Card(
            Row("Report a bug", "Opens the feedback form as a bug report, with diagnostics included.", report),
            Row("Keypad snapshot", "Saves what the keypad shows now in a folder and opens it in File Explorer.", snapshot)));
        return panel;
    }

    /// <summary>
    /// Opens a new scrollable window on each call, listing every (name, notice) pair loaded from
    /// the application's base directory. Each name is shown in body text above its notice in
    /// 11-point monospace.
    /// </summary>
    private void ShowAcknowledgements()
    {
        IReadOnlyList<(string, string)> notices = AcknowledgementsModel.Notices(AppContext.BaseDirectory);
        Window window = new() { Title = "Acknowledgements" };
        window.AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Veltaro.ico"));
        window.AppWindow.Resize(new SizeInt32(640, 720));
        StackPanel content = new() { Spacing = 18, Margin = new Thickness(20) };
        foreach ((string name, string notice) in notices)
        {
            content.Children.Add(Body(name));
            TextBlock text = Mono(notice); text.FontSize = 11;
            content.Children.Add(text);
        }
        window.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        window.Activate();
    }

    /// <summary>
    /// Produces the tray menu as a list of TrayMenuSeparator and TrayMenuItem objects. All state is
    /// read fresh on each call, except dismissedProblem, trayBuyUrl and trayTrialOffer, which are
    /// shared with the rest of the class.
    /// </summary>
    public List<object> TrayMenu(bool developerActive)
    {
        HostKeypadOwnership tray = new(deps.Host);
        string problem = deps.Host.KeypadProblem;
        // When the keypad problem clears, the dismissal is forgotten so that the same problem
        // shows again if it comes back. Example: "X" dismissed means shown is null; the problem
        // clears and dismissedProblem resets; "X" returns and shown is "X".
        if (problem == null) dismissedProblem = null;
        string shown = problem != null && problem != dismissedProblem ? problem : null;
        Queue<Action> hintTaps = new();
        List<string> hints = new();
        // Each detected agent is paired with whether its hooks are installed and whether it is
        // enabled, for the hint and review checks below.
        List<(string Id, string Name, string State, bool Hooks, bool Enabled)> agents = AgentHooks.Detect()
            .Select(d => (d.Id, d.Name, d.State, HooksInstalled(d.Id), AgentEnabled(d.Id))).ToList();
        // Hint names and their tap actions are added in the same order, so the queue lines up with
        // the hint rows. First throws if a hint id matches no detected agent.
        foreach ((string hintId, _) in PopoverText.InstallHints(agents))
        {
            hints.Add(agents.First(a => a.Id == hintId).Name);
            hintTaps.Enqueue(() => Open("agents", hintId, false));
        }
        Queue<Action> agentTaps = new();
        List<TrayMenuNotice> notices = new();
        // Each needs-review notice gets a tray notice and, in the same order, a tap that opens
        // that agent's settings page.
        foreach (AgentNoticeModel notice in AgentNoticeModel.FromNeedsReview(agents.Select(a =>
            (a.Id, a.Name, a.Enabled, AgentReviewState.NeedsReviewMessage(a.Id)))))
        {
            notices.Add(new(notice.DisplayName, notice.Message));
            agentTaps.Enqueue(() => Open("agents", notice.Id, false));
        }
        // Sign-in is required when the onboarding gate says the account state does not allow use.
        // The free-beta flag and the account's availability and core-use permission are passed in.
        bool signInRequired = !OnboardingGate.AccountAllowsUse(
            false, deps.Account.Available, deps.FreeBeta(), deps.Account.AllowsCoreUse);
        UpdateState update = deps.Updates.State;
        // An empty update message falls back to the installed-version line, e.g. "Veltaro 1.2
        // installed".
        string status = update.Message.Length > 0 ? update.Message : "Veltaro " + VersionTag.Current + " installed";
        // The release offer gets a version only when an update is ready to install; otherwise both
        // releaseVersion and the ready message are null.
        bool ready = update.Kind == UpdateStateKind.Ready;
        string progressTitle = UpdateFeedbackCopy.ProgressTitle(update.Kind);
        string updateNotice = deps.Gate.UpdateAvailable?.Text;
        string releaseVersion = ready ? update.Version : null;
        string readyReleaseMessage = releaseVersion == null ? null :
            UpdateFeedbackCopy.ReadyReleaseMessage(deps.Gate.UpdateAvailable, releaseVersion);
        WhatsNewRelease updateOffer = UpdateFeedbackCopy.UpdateOffer(releaseVersion, null, readyReleaseMessage);
        // Use counts as update-blocked only when the gate refuses use for an update reason (below
        // the minimum version, or the server requires one); other block reasons leave this false.
        bool updateRequired = !deps.Gate.Verdict.AllowsUse &&
            deps.Gate.Verdict.BlockReason is BetaBlockReason.MinVersion or BetaBlockReason.Server;
        // In free beta no licence verdict is read, so the trial days stay null, trialEnded stays
        // false and no licence problem is shown.
        Veltaro.Host.Licensing.LicenceVerdict licence = deps.FreeBeta() ? null : deps.LicenceVerdict();
        int? trialDaysLeft = licence is Veltaro.Host.Licensing.LicenceVerdict.Trial trial ? trial.DaysLeft : null;
        bool trialEnded = licence is Veltaro.Host.Licensing.LicenceVerdict.Expired;
        // A licence card is built only for an Invalid verdict. Its row text and buy text become
        // the tray's licence problem lines, and both stay null for every other verdict.
        LicenseCard trayLicence = licence is Veltaro.Host.Licensing.LicenceVerdict.Invalid
            ? LicenseCard.Make(false, null, true, LicenceVerdictMap.ToCardState(licence), LicenceChecking(), CurrentTrialTotalDays) : null;
        string licenceProblem = trayLicence is { } problemCard
            ? LicenceRows.Row(problemCard) : null;
        string licenceProblemBuy = trayLicence is { } buyCard
            ? LicenceRows.Buy(buyCard.Cause) : null;
        // The buy address differs for trial and non-trial verdicts. Because && binds tighter than
        // ||, the offer below is (days left <= milestone) || ended; with a milestone of 3, for
        // example, 2 days left shows it and 10 does not.
        trayBuyUrl = licence is Veltaro.Host.Licensing.LicenceVerdict.Trial
            ? "https://product.example/pricing?s=app-trial" : "https://product.example/pricing?s=app-licence";
        // Keep the offer showing once the trial has expired.
        trayTrialOffer = trialDaysLeft is { } trayDaysLeft
            && trayDaysLeft <= CurrentOfferMilestone1DaysLeft
            || trialEnded;
        // The trial banner line is present only when a banner exists.
        string trialBanner = deps.TrialBanner() is { } banner ? TrialBanners.TrayText(banner) : null;
        // Enterprise and Store are fixed to false and HasSnapshot to true for this build of the
        // menu.
        TrayMenuState state = new()
        {
            SignInRequired = signInRequired,
            KeypadStatus = PopoverText.KeypadStatus(tray.Link, deps.Host.Keypad.CommittedFps),
            ConnectCable = PopoverText.ConnectCableCaption(tray.Link),
            OwnerAction = PopoverText.OwnerActionTitle(tray.Link),
            DeveloperMode = developerActive,
            Problem = shown,
            AgentNotices = notices,
            InstallHints = hints,
            UpdateStatus = status,
            UpdateReady = ready,
            UpdateReleaseOffer = updateOffer,
            UpdateProgressTitle = progressTitle,
            UpdateCheckTitle = "Check for Updates…",
            UpdateInstallTitle = "Install Update and Relaunch",
            UpdateNotice = updateNotice,
            UpdateRequired = updateRequired,
            TrialDaysLeft = trialDaysLeft,
            TrialOffer = trayTrialOffer,
            TrialEnded = trialEnded,
            LicenceProblem = licenceProblem,
            LicenceProblemBuy = licenceProblemBuy,
            TrialBanner = trialBanner,
            Enterprise = false,
            Store = false,
            HasSnapshot = true,
        };
        // Separator rows map to TrayMenuSeparator. Every other row gets its tap from SelectFor,
        // which receives the raw problem rather than the filtered one, plus the hint and agent
        // queues in display order.
        List<object> items = new();
        foreach (TrayMenuRow row in TrayMenuBuilder.Build(state))
            if (row.Kind == TrayMenuKind.Separator) items.Add(new TrayMenuSeparator());
            else
            {
                Action tap = SelectFor(row.Kind, tray, problem, hintTaps, agentTaps, updateOffer);
                items.Add(new TrayMenuItem(row.Label, tap));
            }
        return items;
    }
}

/*
 * Builds and refreshes the settings window's phone-pad, away-relay and account sections by reading
 * host and account snapshots and rewriting controls created elsewhere in this partial class.
 * RefreshAway picks one of four panels from the sign-in gate and entitlement, and in the active
 * mode rebuilds the route, paired-phone and grant lists with revoke buttons that call the away
 * service. RefreshPhonePad derives an effective on state from the gate, the user preference and
 * away activity, then drives the status chip, approval panel and phone list. AccountCard must run
 * before RefreshAccount, because it creates the fields that RefreshAccount later shows or hides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Veltaro.Host;
using Veltaro.PhonePad;
using Veltaro.PhonePad.Relay;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;
using static Veltaro.App.SettingsChrome;

namespace Veltaro.App;

internal sealed partial class SettingsWindow
{
    /// <summary>
    /// Redraws the away section from a fresh snapshot of the away service, and does nothing until
    /// every panel and list it writes to exists and the host exposes an away service.
    /// </summary>
    private void RefreshAway()
    {
        if (awayActiveBanner == null || awaySignedOutPanel == null || awaySubscribePanel == null ||
            awayUnverifiedPanel == null || awayEntitledPanel == null || awayRoutesList == null ||
            awayPairedList == null || awayGrantsList == null) return;
        var away = deps.Host.PhonePad.Away;
        if (away == null) return;

        // The flag stays raised for the whole redraw and is lowered in the finally block, so it is
        // cleared even on the early return for non-active modes or on an exception.
        refreshingAway = true;
        try
        {
            var pad = deps.Host.PhonePad.UiState;
            var awaySnap = away.Snapshot();
            // Entitlement counts as unverified when the state is Unavailable or when any non-blank
            // unavailable reason is present, even if the state itself says otherwise.
            bool entitlementUnverified = awaySnap.EntitlementState is Veltaro.Host.AwayEntitlementState.Unavailable
                                         || !string.IsNullOrWhiteSpace(awaySnap.EntitlementUnavailableReason);
            var mode = AwaySettingsModel.ResolveMode(pad.GateMet, awaySnap.Entitled, entitlementUnverified);
            // Exactly one panel is made visible for each resolved mode; the active mode shows both
            // the banner and the entitled panel.
            awaySignedOutPanel.Visibility = mode == AwaySettingsModel.AwaySettingsMode.SignedOut ? Visibility.Visible : Visibility.Collapsed;
            awaySubscribePanel.Visibility = mode == AwaySettingsModel.AwaySettingsMode.Unsubscribed ? Visibility.Visible : Visibility.Collapsed;
            awayUnverifiedPanel.Visibility = mode == AwaySettingsModel.AwaySettingsMode.Unverified ? Visibility.Visible : Visibility.Collapsed;
            awayActiveBanner.Visibility = mode == AwaySettingsModel.AwaySettingsMode.Active ? Visibility.Visible : Visibility.Collapsed;
            awayEntitledPanel.Visibility = mode == AwaySettingsModel.AwaySettingsMode.Active ? Visibility.Visible : Visibility.Collapsed;
            if (mode == AwaySettingsModel.AwaySettingsMode.Unverified && awayUnverifiedText != null)
                awayUnverifiedText.Text = AwayRelayCopy.UnavailableMessage(awaySnap.EntitlementUnavailableReason);
            // Everything below fills only the active-mode controls, so in any other mode they keep
            // whatever they showed last.
            if (mode != AwaySettingsModel.AwaySettingsMode.Active) return;

            var activeSnap = awaySnap;
            bool hasRoutes = activeSnap.Routes.Count > 0;

            int ceiling = AwaySettingsModel.GetHoldCeilingSeconds(deps.Prefs);
            // A stored ceiling that is not one of the picker's presets is snapped to the nearest
            // preset, and the picker item is found by the preset's string form.
            int preset = AwayHoldCeilingChoice.NearestPreset(ceiling);
            awayCeilingPicker.SelectedIndex = PickIndex(awayCeilingPicker, preset.ToString());

            // Each checkbox reflects whether its agent ID is in the enabled set read from
            // preferences.
            var agents = AwaySettingsModel.GetEnabledAgents(deps.Prefs);
            awayClaudeCheck.IsChecked = agents.Contains("claude-code");
            awayZCodeCheck.IsChecked = agents.Contains("zcode");
            awayCodexCheck.IsChecked = agents.Contains("codex");

            awayAllowedSwitch.IsOn = activeSnap.AllowedOnThisPc;
            awayStatusLine.Text = AwayRelayCopy.RelayStatusLine(activeSnap.RelayStatus, activeSnap.AllowedOnThisPc);
            awayErrorLine.Text = activeSnap.LastError ?? "";
            // Error and audit lines collapse when their text is empty, which includes a null value
            // from the snapshot.
            awayErrorLine.Visibility = awayErrorLine.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            awayAuditLine.Text = activeSnap.LastAuditLine ?? "";
            awayAuditLine.Visibility = awayAuditLine.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            awayRoutesList.Children.Clear();
            foreach (var route in activeSnap.Routes)
            {
                var row = new Grid { Padding = new Thickness(0, 4, 0, 4), ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var info = new StackPanel { Spacing = 2 };
                // Labels are passed through the shared sanitiser with a limit of 40 before
                // display.
                info.Children.Add(new TextBlock { Text = Veltaro.PhonePad.PhoneApprovalPrompt.SanitizeLabel(route.Label, 40), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
                info.Children.Add(Note(AwayRelayCopy.RouteDetail(route)));
                var revoke = SettingsChrome.Button("Revoke", SettingsChrome.ButtonSize.Small, false, true);
                // The route ID is copied into a new array before capture, so the click handler
                // revokes with the value from this redraw rather than reading the route object
                // later.
                var routeIdCopy = route.RouteId.ToArray();
                revoke.Click += (_, _) => away.RevokeRouteAsync(routeIdCopy);
                Grid.SetColumn(revoke, 1);
                row.Children.Add(info);
                row.Children.Add(revoke);
                awayRoutesList.Children.Add(row);
            }

            awayPairedList.Children.Clear();
            // Phones that already have a relay route are left out of the paired list, compared by
            // exact ordinal ID. For example, routes for phone A and paired phones A and B list
            // only B here.
            var enrolledPhoneIds = activeSnap.Routes.Select(r => r.PhoneId).ToHashSet(StringComparer.Ordinal);
            var unpairedPhones = pad.Phones.Where(p => !enrolledPhoneIds.Contains(p.Id)).ToList();
            // The empty note appears only when there are no routes either; if every paired phone
            // already has a route, the list is left blank because those phones appear under
            // routes.
            if (unpairedPhones.Count == 0 && !hasRoutes)
            {
                awayPairedList.Children.Add(Note("No paired phones on this account yet. Pair a phone in the Veltaro mobile app."));
            }
            else
            {
                foreach (var phone in unpairedPhones)
                {
                    var row = new StackPanel { Spacing = 2, Padding = new Thickness(0, 4, 0, 4) };
                    row.Children.Add(new TextBlock { Text = Veltaro.PhonePad.PhoneApprovalPrompt.SanitizeLabel(phone.Label, 40) });
                    string phoneStatus;
                    // A connected phone missing from the relay-capable set gets the update prompt,
                    // and this check wins over any enrolment phase for that phone.
                    if (phone.Connected && !activeSnap.RelayCapablePhoneIDs.Contains(phone.Id))
                        phoneStatus = "Update the phone app";
                    else
                    {
                        var phase = activeSnap.EnrolmentPhase;
                        // The enrolment phase names only one phone, so at most one row shows a
                        // waiting or finishing message and every other row falls back to its
                        // connection state.
                        if (phase is RelayEnrolmentCoordinator.EnrolmentPhase.AwaitingPhoneReply reply &&
                            reply.Offer.PhoneId == phone.Id)
                            phoneStatus = "Waiting for phone…";
                        else if (phase is RelayEnrolmentCoordinator.EnrolmentPhase.EnrollingWithRelay enrolling &&
                                 enrolling.PhoneId == phone.Id)
                            phoneStatus = "Finishing setup…";
                        else
                            phoneStatus = phone.Connected ? "Connected" : "Ready — connects automatically over cellular or local Wi-Fi";
                    }
                    row.Children.Add(Note(phoneStatus));
                    awayPairedList.Children.Add(row);
                }
            }

            awayGrantsList.Children.Clear();
            foreach (var grant in activeSnap.ActiveGrants)
            {
                var row = new Grid { Padding = new Thickness(0, 2, 0, 2), ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Each grant row shows the tool name, the sanitised phone label and how many times
                // the grant has auto-allowed.
                row.Children.Add(Note($"{grant.ToolName} · {Veltaro.PhonePad.PhoneApprovalPrompt.SanitizeLabel(grant.PhoneLabel, 40)} · {grant.UseCount} auto-allowed"));
                var revoke = SettingsChrome.Button("Revoke", SettingsChrome.ButtonSize.Small, false, true);
                var grantId = grant.Id;
                // The grant ID is copied into a local so the handler captures this grant's ID.
                revoke.Click += (_, _) => away.RevokeGrant(grantId);
                Grid.SetColumn(revoke, 1);
                row.Children.Add(revoke);
                awayGrantsList.Children.Add(row);
            }
        }
        finally { refreshingAway = false; }
    }

    /// <summary>
    /// Redraws the phone-pad card, and returns early until the switch and list controls exist.
    /// </summary>
    private void RefreshPhonePad()
    {
        if (padSwitch == null || padList == null) return;
        var snap = deps.Host.PhonePad;
        var pad = snap.UiState;
        bool gate = pad.GateMet;

        Visibility Show(bool x) => x ? Visibility.Visible : Visibility.Collapsed;

        padCaption.Text = gate
            ? "Use phones signed in to " + (pad.AccountEmail ?? "your Veltaro account") + " as extra pads on this Wi-Fi."
            : "Sign in to use this.";
        // The padSwitching flag brackets only the programmatic IsOn write, and the switch shows on
        // only when the user preference is set and the gate is met.
        padSwitching = true;
        padSwitch.IsOn = pad.Preference && gate;
        padSwitching = false;
        padSwitch.IsEnabled = gate;

        bool awayActive = snap.Away?.IsAwayActive ?? false;
        // The feature counts as on when the gate is met and either the preference is set or away
        // mode is active, so away mode keeps the status, error and phone list visible with the
        // switch off.
        bool effectiveFeatureOn = gate && (pad.Preference || awayActive);
        padStatus.Text = PhonePadCopy.StatusLine(effectiveFeatureOn, pad.Running);
        padError.Text = effectiveFeatureOn ? (pad.Error ?? "") : "";
        if (padChipText != null && padChipDot != null)
        {
            var (chip, dot) = PhonePadCopy.CardChip(gate, pad.Preference || awayActive, pad.Running, pad.Connected, pad.Phones.Count, pad.Error != null);
            padChipText.Text = chip;
            // The chip's dot brush follows the dot kind, and any kind not listed uses the strong
            // hairline brush.
            padChipDot.Fill = dot switch
            {
                PhonePadCopy.ChipDot.Error => Terra,
                PhonePadCopy.ChipDot.Connected => Green,
                PhonePadCopy.ChipDot.Waiting => Accent,
                _ => HairlineStrong,
            };
        }
        padNotice.Text = pad.Notice ?? "";
        padSignInButton.Visibility = Show(!gate);
        // One chained assignment makes the retry button and the error text visible together, and
        // only when the gate is met and an error message is present.
        padRetryButton.Visibility = padError.Visibility = Show(gate && padError.Text.Length > 0);
        padExpiredLine.Visibility = Show(gate && pad.PhonesExpired);
        padStatus.Visibility = Show(padStatus.Text.Length > 0);
        padNotice.Visibility = Show(padNotice.Text.Length > 0);
        if (padUnreadableNotice != null)
            padUnreadableNotice.Visibility = Show(gate && pad.ConfirmedStoreUnreadable);
        if (padLimitNotice != null)
        {
            // The limit notice shows only while its end time is still in the future in UTC; a past
            // or missing time clears and collapses it.
            if (gate && pad.ApprovalLimitUntil is { } until && until > DateTimeOffset.UtcNow)
            {
                padLimitNotice.Text = PhonePadCopy.LimitNotice(until);
                padLimitNotice.Visibility = Visibility.Visible;
            }
            else
            {
                padLimitNotice.Text = "";
                padLimitNotice.Visibility = Visibility.Collapsed;
            }
        }
        if (padApprovalPanel != null)
        {
            if (pad.PendingApproval is { } pending)
            {
                // The pending request's identity is kept in a field while the panel is shown and
                // cleared to null when no approval is pending.
                padApprovalIdentity = pending.Identity;
                padApprovalTitle.Text = PhonePadCopy.ApprovalTitle(pending.Label);
                padApprovalBody.Text = PhonePadCopy.ApprovalBody(pending.Code, pending.ViaRelay);
                padApprovalMeta.Text = PhonePadCopy.ApprovalMeta(pending.Platform, pending.PhoneId);
                var remaining = snap.ApprovalArmingRemaining;
                // Deny and Allow stay disabled until the arming delay has run out; until then the
                // timer is set to the remaining time, and once armed the timer is stopped.
                bool armed = remaining <= TimeSpan.Zero;
                padApprovalDeny.IsEnabled = armed;
                padApprovalAllow.IsEnabled = armed;
                if (!armed && padApprovalArmTimer != null)
                {
                    padApprovalArmTimer.Interval = remaining;
                    padApprovalArmTimer.Start();
                }
                else padApprovalArmTimer?.Stop();
                padApprovalPanel.Visibility = Visibility.Visible;
            }
            else
            {
                padApprovalIdentity = null;
                padApprovalArmTimer?.Stop();
                padApprovalPanel.Visibility = Visibility.Collapsed;
            }
        }

        bool empty = pad.Phones.Count == 0;
        bool showPhones = effectiveFeatureOn;
        padPhonesHeader.Visibility = showPhones ? Visibility.Visible : Visibility.Collapsed;
        // The header and list follow the effective on state, and the empty note needs both that
        // state and zero phones.
        padList!.Visibility = showPhones ? Visibility.Visible : Visibility.Collapsed;
        padEmpty.Visibility = showPhones && empty ? Visibility.Visible : Visibility.Collapsed;
        padList.Children.Clear();
        var entries = PhonePadCopy.Entries(pad.Phones);
        // The first three entries are always listed directly. For example, five entries give three
        // rows, a separator line and a disclosure holding the other two.
        foreach (var (phone, status) in entries.Take(3))
            padList.Children.Add(PhoneRow(phone, status));
        if (entries.Count > 3)
        {
            var more = new StackPanel();
            foreach (var (phone, status) in entries.Skip(3))
                more.Children.Add(PhoneRow(phone, status));
            padList.Children.Add(new Border { Height = 1, Background = Hairline });
            var disclosure = SettingsChrome.Disclosure(PhonePadCopy.ShowAll(entries.Count), more, phonesShowAll);
            disclosure.Margin = new Thickness(0, 6, 0, 6);
            if (disclosure.Children[0] is Button toggle)
                toggle.Click += (_, _) => phonesShowAll = more.Visibility == Visibility.Visible;
            padList.Children.Add(disclosure);
        }
        // The migration notice evaluates the pad's running, gate, pending-notice, migrated-phone
        // and loaded state on every redraw.
        padMigrationNotice?.Evaluate(pad.Running, pad.GateMet, pad.NoticePending, pad.MigratedPhones, pad.PhonesLoaded);
    }

    /// <summary>
    /// Opens the phone-pad section, then queues the notice dialog at low priority on the window's
    /// dispatcher; if queuing fails, the failure callback runs at once instead.
    /// </summary>
    private void PresentApprovalMigrationNotice(IReadOnlyList<string> labels, Action onDismissed, Action onFailed)
    {
        OpenPhonePad();
        if (!window.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => ShowApprovalMigrationNoticeDialogAsync(labels, onDismissed, onFailed)))
            onFailed();
    }

    /// <summary>
    /// Exactly one of the two callbacks runs: dismissed only when OK is pressed, and failed for any
    /// other close result or any exception, including a missing XAML root.
    /// </summary>
    private async void ShowApprovalMigrationNoticeDialogAsync(IReadOnlyList<string> labels, Action onDismissed, Action onFailed)
    {
        XamlRoot? root = null;
        try
        {
            if (window.Content is FrameworkElement element) root = element.XamlRoot;
            if (root == null) throw new InvalidOperationException("Phone-pad notice has no XAML root");
            var body = new TextBlock
            {
                Text = labels.Count == 1
                    ? $"{labels[0]} was already approved on this Mac. If you do not recognise it, revoke it."
                    : $"{labels.Count} phone labels were already approved on this Mac. If you do not recognise them, revoke them.",
                FontFamily = Flex,
                FontSize = 13.5,
                LineHeight = 22,
                Foreground = InkBody,
                TextWrapping = TextWrapping.Wrap,
            };
            var details = new StackPanel { Spacing = 8 };
            // At most four labels are listed, and the rest are summarised. For example, six labels
            // show four names followed by "and 2 more".
            const int shownLabels = 4;
            foreach (var label in labels.Take(shownLabels))
                details.Children.Add(new TextBlock { Text = label, FontFamily = Flex, FontSize = 14, Foreground = InkHead });
            if (labels.Count > shownLabels)
                details.Children.Add(new TextBlock { Text = $"and {labels.Count - shownLabels} more", FontFamily = Flex, FontSize = 13, Foreground = Ink3 });
            var dialog = new ContentDialog
            {
                Title = labels.Count == 1 ? "Approved phone added" : $"{labels.Count} approved phones added",
                Content = new ScrollViewer { MaxHeight = 300, Content = new StackPanel { Spacing = 14, Children = { body, details } } },
                PrimaryButtonText = "OK",
                XamlRoot = root,
            };
            ApplyFlexFont(dialog);
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary) onDismissed();
            else onFailed();
        }
        catch { onFailed(); }
    }

    /// <summary>
    /// The account tab stacks the account card above the sync card.
    /// </summary>
    private Microsoft.UI.Xaml.FrameworkElement AccountTab()
    {
        var stack = new StackPanel { Spacing = 14 };
        foreach (var c in new Microsoft.UI.Xaml.UIElement[] { AccountCard(), SyncCard() }) stack.Children.Add(c);
        return stack;
    }

    private StackPanel AccountCard()
    {
        // The text blocks created here are stored in fields that RefreshAccount fills and shows or
        // hides later, so this must run before any account refresh.
        accountStatusTop = Body("");
        accountStatus = Note("");
        accountName = Body("");
        accountEmail = Note("");
        ownerLine = Note("Developer mode on");
        var manage = new HyperlinkButton
        {
            Content = "Manage computers and licences",
            NavigateUri = new Uri("https://veltaro.example/account"),
            FontFamily = Flex,
            FontSize = 14,
            Foreground = AccentText,
            Padding = new Thickness(0),
        };
        signOut = SettingsChrome.Button("Sign out on this computer", SettingsChrome.ButtonSize.Large, false, false);
        signIn = SettingsChrome.Button("Sign in on veltaro.example", SettingsChrome.ButtonSize.Large, false, false);
        cancelPair = SettingsChrome.Button("Cancel", SettingsChrome.ButtonSize.Large, false, false);
        optionalCaption = Body("Sign in to sync settings and to use the phone pad. The keypad works without an account.");
        browserCaption = Note("Your browser opens veltaro.example. Sign in with Google or your email and password, then approve this computer.");
        // Sign-in passes the machine name and a fixed version string to the account service.
        signIn.Click += (_, _) => deps.Account.SignIn(Environment.MachineName, "1.4.2");
        signOut.Click += (_, _) => deps.Account.SignOut();
        // Cancel ends a sign-in in progress by calling the same sign-out used for a signed-in
        // account.
        cancelPair.Click += (_, _) => deps.Account.SignOut();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(signOut);
        actions.Children.Add(signIn);
        actions.Children.Add(cancelPair);
        var card = CardPanel();
        card.Spacing = 14;
        card.HorizontalAlignment = HorizontalAlignment.Stretch;
        foreach (var child in new Microsoft.UI.Xaml.UIElement[] { accountStatusTop, accountName, accountEmail, ownerLine, accountStatus, optionalCaption, browserCaption, manage, actions })
            card.Children.Add(child);
        var outer = new StackPanel { Spacing = 10 };
        outer.Children.Add(Section("Your Veltaro account"));
        outer.Children.Add(card);
        accountManage = manage;
        return outer;
    }

    /// <summary>
    /// Shows or hides each account control based on whether a profile exists and whether a sign-in
    /// is in progress, then refreshes the sync and advanced sections that depend on account state.
    /// </summary>
    private void RefreshAccount()
    {
        Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
        var a = deps.Account;
        bool signed = a.Profile != null;
        accountStatusTop.Text = a.Status;
        // When signed out, the status shows at the top of the card. When signed in, it moves below
        // the name, and only if it differs from "Signed in as " plus the profile email, so that
        // line does not repeat the email shown just above.
        accountStatusTop.Visibility = Show(!signed && a.Status.Length > 0);
        accountStatus.Text = a.Status;
        accountStatus.Visibility = Show(signed && a.Status != "Signed in as " + a.Profile!.Email && a.Status.Length > 0);
        accountName.Text = signed ? a.Profile!.DisplayName : "";
        accountEmail.Text = signed ? a.Profile!.Email : "";
        accountName.Visibility = accountEmail.Visibility = Show(signed);
        // The developer-mode line needs a signed-in profile, owner developer mode and an account
        // that allows core use.
        ownerLine.Visibility = Show(signed && OwnerDeveloperMode && a.AllowsCoreUse);
        accountManage.Visibility = Show(signed);
        signOut.Visibility = Show(signed);
        // During sign-in, the sign-in button and both captions hide and only Cancel stays visible.
        signIn.Visibility = Show(!signed && !a.SigningIn);
        cancelPair.Visibility = Show(a.SigningIn);
        optionalCaption.Visibility = Show(!signed && !a.SigningIn);
        browserCaption.Visibility = Show(!signed && !a.SigningIn);
        RefreshSync();
        RefreshAdvanced();
    }
}

/*
 * Works out, from licence state, which parts of the online licence UI appear and in what order.
 * The tab layout decides which card sections show and whether an account action or notice appears.
 * The pane layout returns the ordered list of pane parts. The controls map a lock cause to the
 * buttons offered, and the section model combines those controls with status, card kind and seats.
 * Every method is a pure static factory with no shared state.
 */
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.App;

/// <summary>
/// ThisComputer is the flag OnlineLicenceSectionModel.Make looks for when deciding whether to hide
/// the separate deactivate control.
/// </summary>
public sealed record OnlineSeat(string Id, string Label, bool ThisComputer, long LastSeenUnix);

public sealed record OnlineLicenceTabLayout(
    bool ShowsCard,
    bool ShowsCardChrome,
    bool ShowsOfflineActivate,
    bool ShowsBetaSection,
    bool ShowsOnlinePane,
    int AccountActionCount,
    int AccountNoticeCount)
{
    public static OnlineLicenceTabLayout Make(
        bool betaApplies,
        bool trialExists,
        bool cardSellsLicence,
        bool signedIn,
        bool canActivate,
        string accountNotice)
    {
        var beta = OnlineLicenseModel.IsVisible(betaApplies, trialExists);
        // The tab counts as active when either beta flag holds, and both account counts depend on
        // it.
        var tab = betaApplies || beta;
        // Offline activation shows only when the card sells a licence and neither beta flag is
        // set. Each count is 0 or 1: with the tab active, signed in, canActivate true and an empty
        // notice, the action count is 1 and the notice count is 0.
        return new OnlineLicenceTabLayout(
            ShowsCard: true,
            ShowsCardChrome: true,
            ShowsOfflineActivate: cardSellsLicence && !betaApplies && !beta,
            ShowsBetaSection: betaApplies,
            ShowsOnlinePane: beta,
            AccountActionCount: tab && signedIn && canActivate ? 1 : 0,
            AccountNoticeCount: tab && signedIn && !string.IsNullOrEmpty(accountNotice) ? 1 : 0);
    }
}

public static class OnlineLicencePaneLayout
{
    /// <summary>
    /// The list always starts with Heading and Status and ends with SeatsHeading, Seats and
    /// DeactivateThisComputer, so it holds 9 to 13 parts. A null or empty message leaves out its
    /// part.
    /// </summary>
    public static IReadOnlyList<OnlineLicencePanePart> Parts(
        string? activationMessage,
        string accountNotice,
        bool accountAction,
        bool removed)
    {
        var parts = new List<OnlineLicencePanePart>
        {
            OnlineLicencePanePart.Heading,
            OnlineLicencePanePart.Status,
        };
        if (!string.IsNullOrEmpty(activationMessage))
        {
            parts.Add(OnlineLicencePanePart.ActivationMessage);
        }

        if (!string.IsNullOrEmpty(accountNotice))
        {
            parts.Add(OnlineLicencePanePart.AccountNotice);
        }

        parts.AddRange([
            OnlineLicencePanePart.Claim,
            OnlineLicencePanePart.Device,
            OnlineLicencePanePart.Activate,
        ]);

        if (accountAction)
        {
            parts.Add(OnlineLicencePanePart.AccountAction);
        }

        parts.Add(OnlineLicencePanePart.CheckNow);

        if (removed)
        {
            parts.Add(OnlineLicencePanePart.ActivateAgain);
        }

        parts.AddRange([
            OnlineLicencePanePart.SeatsHeading,
            OnlineLicencePanePart.Seats,
            OnlineLicencePanePart.DeactivateThisComputer,
        ]);

        return parts;
    }
}

public readonly record struct OnlineLicenceControls(
    bool CheckNow,
    bool ActivateAgain,
    bool Seats,
    bool DeactivateThisComputer)
{
    public static OnlineLicenceControls For(LicenceCause? lockCause, bool removedStatus, int seatCount)
    {
        // A null lockCause matches no pattern, so checking and deactivation stay on. For example,
        // null, removedStatus true and 3 seats turn all four controls on.
        var checksNow = lockCause is not (
            LicenceCause.NotConfirmed
            or LicenceCause.RefundedOrRevoked);
        // This is false when the lock cause is itself Removed, even though the status reports
        // removal.
        var activateAgain = removedStatus && lockCause != LicenceCause.Removed;
        // Zero seats hides the list whatever the cause.
        var seats = seatCount > 0 && lockCause is not (
            LicenceCause.RefundedOrRevoked
            or LicenceCause.KeyUnknown);
        var deactivate = lockCause is not (
            LicenceCause.RefundedOrRevoked
            or LicenceCause.SeatLimit
            or LicenceCause.KeyUnknown
            or LicenceCause.NotConfirmed);

        return new OnlineLicenceControls(
            CheckNow: checksNow,
            ActivateAgain: activateAgain,
            Seats: seats,
            DeactivateThisComputer: deactivate);
    }
}

public sealed record OnlineLicenceSectionModel(
    string? Status,
    bool Licensed,
    bool ShowsSeats,
    bool ShowsDeactivateThisComputer,
    bool ShowsActivateAgain,
    bool CardChecksNow,
    bool CardShowsDeactivate)
{
    public static OnlineLicenceSectionModel Make(
        OnlineActivationStatus status,
        LicenseCardKind cardKind,
        OnlineLicenceControls controls,
        IReadOnlyList<OnlineSeat> seats,
        string statusText)
    {
        // A backed state clears the status text, so Status is null.
        var backed = status is OnlineActivationStatus.Licensed
            || status is OnlineActivationStatus.None && cardKind == LicenseCardKind.Trial;
        // This is false when seats are hidden or empty. When it is true, the standalone deactivate
        // control is hidden.
        var thisComputer = controls.Seats && seats.Any(seat => seat.ThisComputer);
        // CardShowsDeactivate is always false, whatever the controls say.
        return new OnlineLicenceSectionModel(
            Status: backed ? null : statusText,
            Licensed: cardKind == LicenseCardKind.Licensed,
            ShowsSeats: controls.Seats,
            ShowsDeactivateThisComputer: controls.DeactivateThisComputer && !thisComputer,
            ShowsActivateAgain: controls.ActivateAgain,
            CardChecksNow: controls.CheckNow,
            CardShowsDeactivate: false);
    }
}

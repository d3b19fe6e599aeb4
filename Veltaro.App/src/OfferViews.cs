/*
 * Turns an offer evaluation into ready-to-render pieces: whether the offer runs, the main-window
 * banner, the post-trial card and the milestone notification. Banner and Card only map their
 * inputs to copy from OfferCopy, LicenseCardCopy and LicenceRows. MilestoneNotice also reads and
 * records fired notifications through the fired and mark callbacks it is given. The time zone only
 * changes how dates and times are written in the copy.
 */
using System;
using System.Linq;
using Veltaro.Host.Licensing;

namespace Veltaro.App;

/// The offer's pure decisions.
public static class OfferViews
{
    /// Where the offer runs.
    public static bool RunsOffer(OfferPhase phase) => phase is not (OfferPhase.None or OfferPhase.Hidden);

    /// Whether to take over again on resume: stopped before, running now, with a single launch takeover.
    public static bool RetakeOnResume(bool wasStopped, bool stoppedNow, int launchTakeover)
        => wasStopped && !stoppedNow && launchTakeover == 1;

    /// The main-window banner for that evaluation, ready to render. Null where there is
    /// nothing: no days to offer on, or nothing visible.
    public static OfferBannerView? Banner(OfferEvaluation offer, OfferBannerVisibility visibility, TimeZoneInfo zone)
    {
        // Both DaysLeft and TrialEnd must be present; the patterns bind them as days and end for
        // the copy below.
        if (!visibility.Visible(offer) || offer.DaysLeft is not { } days || offer.TrialEnd is not { } end)
            return null;
        // The third argument is BannerLines' window threshold. For Tomorrow or Today it is min(3,
        // days - 1), always below days, so the first wording is used: days 1 gives threshold 0,
        // and 1 > 0. Otherwise it is max(6, days), never below days, so the countdown wording is
        // used: days 8 gives "8 days left in your trial".
        var (primary, trial) = OfferCopy.BannerLines(days, end, zone,
            offer.Banner is OfferBanner.Tomorrow or OfferBanner.Today ? Math.Min(3, days - 1)
            : Math.Max(6, days));
        return new OfferBannerView(OfferCopy.BannerFigure, OfferCopy.FigureOff, primary, trial, OfferCopy.BannerButton,
            OfferCopy.BannerHideAccessible, OfferCopy.BannerRegionAccessible);
    }

    /// The offer card for the phase; null where the phase has none.
    public static OfferCardView? Card(OfferEvaluation offer, LicenseCard reasonCard, bool store, TimeZoneInfo zone)
    {
        // Shared by the Post25 and PostBuy cards and by the KeyFailed card; only Post25 appends an
        // offer row, flagged false where these are true.
        var offerSide = new OfferSideRow[]
        {
            new(OfferCopy.SideKeypad, OfferCopy.SideKeypadValue, true),
            new(OfferCopy.SidePhonePad, OfferCopy.SidePhonePadValue, true),
            new(OfferCopy.SideTiles, OfferCopy.SideTilesValue, true)
        };
        switch (offer.Phase)
        {
            case OfferPhase.Post25:
            {
                // A missing offer day count becomes 0, which SideOfferValue shows as "ends today".
                var days = offer.OfferDaysLeft ?? 0;
                // PostEnd is dereferenced with !, so a Post25 evaluation without it throws here.
                return new OfferCardView(offer.Phase, OfferCopy.CardKicker, OfferCopy.CardFigure,
                    OfferCopy.CardTitle25(offer.PostEnd!.Value, zone), OfferCopy.CardBody25, null,
                    OfferCopy.CardButton25, OfferCardAction.None, OfferCopy.CardEnterKey,
                    [.. offerSide, new(OfferCopy.SideOffer, OfferCopy.SideOfferValue(days), false)], days,
                    OfferCopy.StatusRow, OfferCardAction.EnterKey);
            }

            case OfferPhase.PostBuy:
                // No figure and no day count; only the three shared side rows.
                return new OfferCardView(offer.Phase, OfferCopy.CardKicker, null,
                    OfferCopy.CardTitleBuy, OfferCopy.CardBodyBuy, null,
                    OfferCopy.CardButtonBuy, OfferCardAction.None, OfferCopy.CardEnterKey, offerSide, null,
                    OfferCopy.StatusRow, OfferCardAction.EnterKey);

            case OfferPhase.KeyFailed:
            {
                var look = LicenseCardCopy.For(reasonCard);
                // Every kind other than Invalid takes the online branch of the switch below.
                var online = reasonCard.Kind != LicenseCardKind.Invalid;
                var buy = OfferCardAction.BuyLicence;
                // Online cards get DownloadUpdate when an update is required, else BuyLicence,
                // with no secondary action. Offline cards are chosen by cause. SeatLimit writes to
                // us when its computers are unlisted and manages computers otherwise. Causes not
                // listed get BuyLicence plus EnterKey.
                var (primary, secondaryAction) = (online, reasonCard.Cause) switch
                {
                    (true, _) => (reasonCard.Kind == LicenseCardKind.UpdateRequired ? OfferCardAction.DownloadUpdate : OfferCardAction.BuyLicence,
                        OfferCardAction.None),
                    (false, LicenceCause.NotConfirmed) => (OfferCardAction.CheckNow, OfferCardAction.None),
                    (false, LicenceCause.RefundedOrRevoked) => (OfferCardAction.EnterKey, buy),
                    (false, LicenceCause.Removed) => (OfferCardAction.ActivateAgain, OfferCardAction.EnterKey),
                    (false, LicenceCause.SeatLimit) => (reasonCard.SeatLimitUnlisted ? OfferCardAction.WriteToUs : OfferCardAction.ManageComputers,
                        OfferCardAction.None),
                    (false, LicenceCause.SwapLimit) => (OfferCardAction.WriteToUs, OfferCardAction.CheckNow),
                    (false, LicenceCause.KeyUnknown) => (OfferCardAction.EnterKey, OfferCardAction.WriteToUs),
                    _ => (buy, OfferCardAction.EnterKey)
                };
                // EnterKey uses the offer's own key label; the other secondary actions reuse the
                // look's secondary button, and None shows no button.
                var secondary = secondaryAction switch
                {
                    OfferCardAction.EnterKey => OfferCopy.CardEnterKey,
                    OfferCardAction.BuyLicence or OfferCardAction.CheckNow or OfferCardAction.WriteToUs => look.SecondaryButton,
                    _ => null
                };

                // Invalid cards take their status row from LicenceRows; other kinds show the
                // title. The last argument is false only while a NotConfirmed card is still
                // checking.
                return new OfferCardView(offer.Phase, null, null,
                    look.Title, look.Body, look.Caption,
                    primary == OfferCardAction.None ? null : look.PrimaryButton, primary, secondary, offerSide, null,
                    reasonCard.Kind == LicenseCardKind.Invalid ? LicenceRows.Row(reasonCard) : look.Title, secondaryAction,
                    reasonCard.Cause != LicenceCause.NotConfirmed || !reasonCard.Checking);
            }
            default:
                return null;
        }
    }

    /// The single OS notification due at this state, already marked. One offer means one
    /// system notification per state; an evaluation that leapfrogs several fires only the
    /// latest.
    public static Notice? MilestoneNotice(OfferEvaluation offer, Func<string, bool> fired, Action<string> mark, TimeZoneInfo zone)
    {
        // Milestone numbers 1 to 3 whose key, at index number minus one, has already fired.
        var already = Enumerable.Range(1, 3).Where(m => fired(OfferSchedule.MilestoneKeys[m - 1])).ToHashSet();
        var (due, alsoMarked) = OfferSchedule.Fire(offer.Milestone, already);
        if (due is not { } milestone) return null;
        // Only numbers not fired before are passed to mark, so milestones an evaluation skipped
        // past are recorded without firing.
        foreach (var extra in alsoMarked.Except(already))
            mark(OfferSchedule.MilestoneKeys[extra - 1]);
        var key = "veltaro.offer.n" + milestone;
        // Milestones 1 and 2 need TrialEnd, and any other milestone needs PostEnd; a missing value
        // throws.
        var (title, body) = milestone switch
        {
            1 => OfferCopy.Notification1(offer.TrialEnd!.Value, zone),
            2 => OfferCopy.Notification2(offer.DaysLeft ?? 0, offer.TrialEnd!.Value, zone),
            _ => OfferCopy.Notification3(offer.PostEnd!.Value, zone)
        };
        return new Notice(NoticeKind.OfferMilestone, key, title, body);
    }
}

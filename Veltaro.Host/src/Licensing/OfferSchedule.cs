using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.Host.Licensing;

/// <summary>
/// The v0.3 30 -> 25 offer schedule (Appendix B in specs/offer-rollout.md). Every rule is here, in
/// the host, so an extra or a dropped milestone is a one-file fix and the web price page cannot
/// drift off the render. Offer windows are day counts, never wall-clock deadlines.
/// </summary>
public static class OfferSchedule
{
    /// <summary>The re-engagement window length of a v0.3 10-day trial: seven days left.</summary>
    public const int Milestone1DaysLeft = 7;
    /// <summary>The lifecycle-only billing reminder for a v0.3 10-day trial: three days left.</summary>
    public const int Milestone2DaysLeft = 3;
    /// <summary>Pre-existing v0.2 trial cohorts keep their 15-day milestone calendar.</summary>
    public const int LegacyMilestone1DaysLeft = 11;
    /// <summary>
    /// The legacy second milestone sits at twice the v0.3 one, which is what Milestone2ForTrialDays
    /// returns for 15-day trials.
    /// </summary>
    public const int LegacyMilestone2DaysLeft = 6;
    /// <summary>Everyone inside the trial window pays 30 for the release that follows the trial --
    /// the work paid for with a trial is the lever, not a lighter 25 used to reach first pixels.</summary>
    public const int TrialPercent = 30;
    /// <summary>The standard price once the release after a trial has been used, or for anyone who
    /// consumed their window still trialing (trial -> post-offer direct).</summary>
    public const int PostPercent = 25;
    /// <summary>Days after the trial in which the 25 still applies.</summary>
    public const int PostWindowDays = 15;

    /// <summary>
    /// Any trial shorter than the post window counts as a v0.3 trial, so 10 days gives 7 and 15
    /// days gives 11.
    /// </summary>
    public static int Milestone1ForTrialDays(int totalTrialDays)
        => totalTrialDays < PostWindowDays ? Milestone1DaysLeft : LegacyMilestone1DaysLeft;

    /// <summary>
    /// A 10-day trial gives 3 and a 15-day trial gives 6, matching LegacyMilestone2DaysLeft.
    /// </summary>
    public static int Milestone2ForTrialDays(int totalTrialDays)
        => totalTrialDays < PostWindowDays ? Milestone2DaysLeft : Milestone2DaysLeft * 2;

    /// <summary>
    /// Start-based estimate for bundled trial tiles, which cannot read licence.dat. Exact for trial
    /// starts -- the calendar boundary is strictly post-v0.2 -- and matches the signed trial-end row.
    /// </summary>
    public static int Milestone1ForStart(DateTimeOffset? trialStart, int? totalTrialDays = null)
        => Milestone1ForTrialDays(EffectiveTrialDays(trialStart, null, TimeZoneInfo.Utc, totalTrialDays));

    /// <inheritdoc cref="Milestone1ForStart"/>
    public static int Milestone2ForStart(DateTimeOffset? trialStart, int? totalTrialDays = null)
        => Milestone2ForTrialDays(EffectiveTrialDays(trialStart, null, TimeZoneInfo.Utc, totalTrialDays));

    /// <summary>
    /// The signed in-app trial row wins. All-10 trial IDs plus a Lisbon cohort boundary provide the
    /// authoritative fallback, but every Lisbon 15-day start remains 15 even if its row is absent.
    /// </summary>
    public static int EffectiveTrialDays(
        DateTimeOffset? trialStart,
        DateTimeOffset? trialEnd,
        TimeZoneInfo zone,
        int? totalTrialDays = null)
    {
        // A supplied trial length always decides, collapsed to exactly 10 or 15; for example 12
        // gives 10 and 20 gives 15.
        if (totalTrialDays is { } signed)
        {
            return signed < PostWindowDays ? TrialCalendar.TrialDays : PostWindowDays;
        }
        // With no start and no supplied length, the v0.3 length is assumed.
        if (trialStart is not { } start)
        {
            return TrialCalendar.TrialDays;
        }
        var calendarDays = TrialCalendar.TrialDaysForStart(start);
        if (calendarDays < PostWindowDays)
        {
            return TrialCalendar.TrialDays;
        }
        // A 15-day calendar start whose recorded end falls no later than the 10-day end is treated
        // as a 10-day trial.
        if (trialEnd is { } end && end <= TrialCalendar.End(start, zone, TrialCalendar.TrialDays))
        {
            return TrialCalendar.TrialDays;
        }
        return calendarDays;
    }

    /// <summary>The moment the price behind the trial (25) stops applying.</summary>
    public static DateTimeOffset PostEnd(DateTimeOffset trialStart, TimeZoneInfo zone, int? trialDays = null)
    {
        var days = trialDays ?? TrialCalendar.TrialDaysForStart(trialStart);
        // The post window runs on from the trial's wall-clock end, so a 10-day trial starting at
        // 09:00 local ends its post offer 25 days later at 09:00 local, across DST changes.
        var local = TimeZoneInfo.ConvertTime(trialStart, zone).DateTime.AddDays(days + PostWindowDays);
        return TrialCalendar.WallToInstant(local, zone);
    }

    /// <summary>
    /// ADR-007's hard stop: render off the instant a billing refresh confirms the licence is gone,
    /// and on a confirmed expired trial. An unassessed paid result (<c>feedAllows</c>) never stops
    /// render; no feed keeps the trial on its own clock, with its legacy tamper signals -- and a
    /// lapsed paid licence stays off.
    /// </summary>
    public static bool RenderStopped(
        bool freeBeta,
        bool feedAllows,
        LicenceVerdict? licence,
        bool awayEntitled = false)
    {
        // With no free beta, no away entitlement and no licence verdict, nothing is known yet, so
        // render continues.
        if (!freeBeta && !awayEntitled && licence is null) return false;
        // A feed refusal stops render in every case; otherwise only a licence that disallows use
        // stops it, and never under free beta or away entitlement. The null check above guarantees
        // licence is set when it is dereferenced here.
        return !feedAllows || !(freeBeta || awayEntitled) && !licence!.AllowsUse;
    }

    /// <summary>
    /// The offer phase, milestone, price and banner for the current licence and trial clock.
    /// </summary>
    public static OfferEvaluation Evaluate(
        LicenceVerdict? licence,
        bool freeBeta,
        bool feedAllows,
        DateTimeOffset? trialStart,
        DateTimeOffset? trialEnd,
        DateTimeOffset effectiveNow,
        TimeZoneInfo zone,
        bool awayEntitled = false,
        int? totalTrialDays = null)
    {
        var stopped = RenderStopped(freeBeta, feedAllows, licence, awayEntitled);
        var trialDays = EffectiveTrialDays(trialStart, trialEnd, zone, totalTrialDays);
        // The post-offer end exists only when both trial start and trial end are known; without it
        // the default branch always reports PostBuy.
        var postEnd = trialEnd is not null && trialStart is not null
            ? PostEnd(trialStart.Value, zone, trialDays)
            : (DateTimeOffset?)null;

        // Every result carries the trial end, post end and stop flag, whatever the phase.
        OfferEvaluation plain(
            OfferPhase phase, int? milestone = null, int percent = 0,
            OfferBanner? banner = null, int? days = null, int? offerDays = null)
            => new(phase, milestone, percent, banner, days, offerDays, trialEnd, postEnd, stopped);

        // ADR-007 hard stop: a confirmed expired trial blanks the device on its side of the
        // contract, counter and banner included.
        if (stopped && !feedAllows) return plain(OfferPhase.Hidden);

        // Free beta and away entitlement suppress every offer once render is not stopped.
        if (freeBeta || awayEntitled || licence is null)
            return plain(OfferPhase.None);

        int milestone1 = Milestone1ForTrialDays(trialDays);
        int milestone2 = Milestone2ForTrialDays(trialDays);
        switch (licence)
        {
            // A signed paid entitlement ends the offer.
            case LicenceVerdict.Licensed:
                return plain(OfferPhase.None);

            case LicenceVerdict.Invalid:
                return plain(OfferPhase.KeyFailed);

            // More days left than the first milestone means only a plain countdown, with no price
            // shown.
            case LicenceVerdict.Trial(var daysLeft) when daysLeft > milestone1:
                return plain(OfferPhase.None, days: daysLeft);

            // At or below the first milestone the 30 offer applies; for a 10-day trial, 5 days
            // left is milestone 1 and 3 days left is milestone 2.
            case LicenceVerdict.Trial(var daysLeft):
                return plain(
                    OfferPhase.Trial30,
                    milestone: daysLeft > milestone2 ? 1 : 2,
                    percent: TrialPercent,
                    banner: BannerFor(daysLeft, milestone2),
                    days: daysLeft);

            default:
                // Any verdict other than Licensed, Invalid or Trial lands here, so the 25 offer
                // applies only while the effective clock is before the post end.
                if (postEnd is { } end && effectiveNow < end)
                    return plain(
                        OfferPhase.Post25,
                        milestone: 3,
                        percent: PostPercent,
                        offerDays: TrialCalendar.DaysLeft(end, effectiveNow, zone));
                return plain(OfferPhase.PostBuy);
        }
    }

    /// <summary>The banner for a given number of offer days left. Day 10/7, Day 5/3, Tomorrow, Today.</summary>
    public static OfferBanner BannerFor(int daysLeft, int milestone2DaysLeft = Milestone2DaysLeft)
        => daysLeft switch
        {
            0 => OfferBanner.Today,
            1 => OfferBanner.Tomorrow,
            var d when d <= Math.Max(2, milestone2DaysLeft) => OfferBanner.Day10,
            _ => OfferBanner.Day5,
        };

    /// <summary>
    /// Index 0 holds milestone 1, so key i belongs to milestone i + 1.
    /// </summary>
    public static readonly string[] MilestoneKeys =
        ["veltaro.offer.0.3.n1", "veltaro.offer.0.3.n2", "veltaro.offer.0.3.n3"];

    public static (int? Fired, IReadOnlySet<int> FiredBefore) Fire(int? milestone, IReadOnlySet<int> firedBefore)
    {
        // A milestone already fired returns the original set unchanged and reports nothing fired.
        if (milestone is not { } n || firedBefore.Contains(n)) return (null, firedBefore);
        var all = new HashSet<int>(firedBefore);
        // Firing a later milestone also marks every earlier one, so firing 3 records {1, 2, 3} and
        // 1 and 2 never fire afterwards.
        for (int milestoneN = 1; milestoneN <= n; milestoneN++)
            all.Add(milestoneN);
        return (n, all);
    }
}

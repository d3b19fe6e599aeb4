using System;

namespace Veltaro.Host.Licensing;

/// <summary>
/// The result of evaluating the upgrade-offer state: the phase, the milestone reached, a
/// percentage, the banner to show, the days left in the trial and the offer, the trial and
/// post-trial end instants, and whether rendering has stopped.
/// </summary>
public sealed record OfferEvaluation(OfferPhase Phase, int? Milestone, int Percent,
    OfferBanner? Banner, int? DaysLeft, int? OfferDaysLeft,
    DateTimeOffset? TrialEnd, DateTimeOffset? PostEnd, bool RenderStopped);

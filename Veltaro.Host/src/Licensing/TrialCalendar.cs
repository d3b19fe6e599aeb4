namespace Veltaro.Host.Licensing;

/// <summary>
/// v0.2 calendar-fixed trial days and the shared countdown (specs/offer-rollout.md
/// "Trial countdown", ADR-007 "A trial is the right to see the frame").
/// </summary>
public static class TrialCalendar
{
    /// <summary>The v0.3 trial length in days.</summary>
    public const int TrialDays = 10;
    /// <summary>Pre-existing v0.2 trial windows keep the older 15-day calendar.</summary>
    public const int LegacyTrialDays = 15;
    /// <summary>First Europe/Lisbon start instant selected for the measured 10-day cohort.</summary>
    public const long Trial10DayCutoffSec = 1795866901L;

    /// <summary>Bundled tiles and extensions do not receive <c>totalTrialDays</c>; use their start calendar.</summary>
    /// <remarks>Exact while every 15-day start is at or before the Lisbon cohort boundary. Apply only after the pure trial is assessed inside its window, where it must match the signed <c>trialEndAt</c> row. IDs are v0.3 when <c>TrialDaysForStart(start) < 15</c>; otherwise the row is v0.2.</remarks>
    public static int TrialDaysForStart(DateTimeOffset start)
        => start.ToUnixTimeSeconds() >= Trial10DayCutoffSec ? TrialDays : LegacyTrialDays;

    /// <summary>
    /// Europe/Lisbon, IANA id first, falling back to the Windows id "GMT Standard Time".
    /// </summary>
    public static TimeZoneInfo Lisbon()
    {
        // The IANA id is tried first. If it is missing the Windows id is used, and that lookup can
        // still throw.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Lisbon"); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return TimeZoneInfo.FindSystemTimeZoneById("GMT Standard Time");
        }
    }

    /// <summary>The trial's final instant: same wall-clock hour, <paramref name="trialDays"/> days on.</summary>
    public static DateTimeOffset End(DateTimeOffset start, TimeZoneInfo zone, int? trialDays = null)
    {
        // Days are added to local wall time and not to the instant, so the end keeps the start's
        // clock hour across DST changes.
        var local = TimeZoneInfo.ConvertTime(start, zone).DateTime.AddDays(trialDays ?? TrialDaysForStart(start));
        return WallToInstant(local, zone);
    }

    /// <summary>
    /// Whole calendar days remaining in the signed trial window, in the measurement zone.
    /// <paramref name="effectiveNow"/> is already the ADR-007 effective clock.
    /// </summary>
    public static int DaysLeft(
        DateTimeOffset start, DateTimeOffset end, DateTimeOffset effectiveNow, TimeZoneInfo zone,
        int? trialDays = null)
    {
        var today = TimeZoneInfo.ConvertTime(effectiveNow, zone).Date;
        // The count is in whole local dates and is clamped to 0 through the trial length, so a
        // past end gives 0, never a negative number.
        return Math.Clamp(
            (TimeZoneInfo.ConvertTime(end, zone).Date - today).Days,
            0, trialDays ?? TrialDaysForStart(start));
    }

    /// <summary>
    /// Pre-existing v0.2 signed-end calendar; v0.3 millisecond rows use the defaulted overload.
    /// </summary>
    public static int DaysLeft(DateTimeOffset end, DateTimeOffset effectiveNow, TimeZoneInfo zone)
    {
        var today = TimeZoneInfo.ConvertTime(effectiveNow, zone).Date;
        // The upper bound is always 15, whatever the trial's real length.
        return Math.Clamp((TimeZoneInfo.ConvertTime(end, zone).Date - today).Days, 0, LegacyTrialDays);
    }

    /// <summary>
    /// Wall clock to instant for a zone, resolving DST boundaries toward the earliest valid mapping
    /// (matching trialStart rules: offset chosen where the local clock reads the requested hour).
    /// </summary>
    internal static DateTimeOffset WallToInstant(DateTime wall, TimeZoneInfo zone)
    {
        var unspecified = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        var candidates = new List<DateTimeOffset>();
        // Sampling offsets two hours on either side covers both offsets around a DST change, so an
        // ambiguous fall-back hour yields two candidates.
        foreach (var trialOffset in new[]
                 {
                     zone.GetUtcOffset(unspecified.AddHours(-2)),
                     zone.GetUtcOffset(unspecified),
                     zone.GetUtcOffset(unspecified.AddHours(2)),
                 }.Distinct())
        {
            var candidate = new DateTimeOffset(unspecified, trialOffset);
            // An offset is kept only if it converts back to the same wall time, which rules out
            // offsets that would land in a gap.
            if (TimeZoneInfo.ConvertTime(candidate, zone).DateTime == unspecified
                && !candidates.Contains(candidate))
            {
                candidates.Add(candidate);
            }
        }
        // Of two valid mappings the earlier instant wins.
        if (candidates.Count > 0) return candidates.Min();
        // Spring-forward gap (02:00-03:00 style): the wall time before DST started.
        var preGap = zone.GetUtcOffset(unspecified.AddHours(-2));
        // Inside a spring-forward gap no offset round-trips, so the offset from before the gap is
        // used and the instant lands past the skipped hour.
        return new DateTimeOffset(unspecified, preGap);
    }
}

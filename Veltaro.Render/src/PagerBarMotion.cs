using System;

namespace Veltaro.Render;

/// <summary>
/// Durations, in seconds, and curves of the pager's motion.
/// </summary>
public static class PagerBarMotion
{
    /// <summary>Length of one breath of the status dots, in seconds.</summary>
    public const double BreathPeriod = 3.2;

    /// <summary>
    /// Lowest brightness the breathing dots reach, as a fraction of full.
    /// </summary>
    public const double BreathLow = 0.75;

    /// <summary>
    /// Seconds for the bar to grow or shrink along Curve.
    /// </summary>
    public const double Duration = 0.42;

    public static readonly PagerCurve Curve = new(0.30, 0.70, 0.20, 1.00);

    /// <summary>
    /// Seconds a thumbnail takes to fade in once the growth reaches it.
    /// </summary>
    public const double Current = 0.30;

    public const double ThumbnailFade = 0.3;

    public const double StatusFade = 0.3;

    public const double StatusPress = 0.12;

    public const double PairFade = 0.28;

    public static readonly PagerCurve Ease = new(0.25, 0.10, 0.25, 1.00);

    public static readonly PagerCurve EaseOut = new(0.00, 0.00, 0.58, 1.00);

    /// <summary>
    /// Brightness of the breathing dots at <paramref name="time"/>: from full down to <see cref="BreathLow"/>
    /// over the first half of each <see cref="BreathPeriod"/> and back up over the second, along the
    /// ease-in-out curve.
    /// </summary>
    public static double Breath(double time)
    {
        // Fractional part of time over the period, in [0, 1) for positive and negative time alike;
        // for example, 4.0 s gives 1.25 minus 1, so 0.25.
        var phase = time / BreathPeriod - Math.Floor(time / BreathPeriod);
        // Doubling splits the period into a falling leg in [0, 1) and a rising leg in [1, 2).
        var leg = phase * 2;
        var t = leg < 1 ? leg : leg - 1;
        var eased = PagerCurve.EaseInOut.Value(t);
        // Both legs meet at BreathLow at mid-period and at 1.0 at the period's ends, so the
        // brightness has no jump.
        return leg < 1
            ? 1.0 - (1.0 - BreathLow) * eased
            : BreathLow + (1.0 - BreathLow) * eased;
    }

    /// <summary>
    /// The opacity of a thumbnail at <paramref name="progress"/> of the bar's growth.
    ///
    /// The time at which <see cref="Curve"/> reaches the place is looked up through its inverse, and the
    /// thumbnail fades along <see cref="Ease"/> over <see cref="Current"/> seconds from there. Retirement
    /// runs the same pairing from the other end.
    /// </summary>
    public static double GrowthOpacity(double progress, bool inserting)
    {
        if (progress <= 0) return 0;
        if (progress >= 1) return 1;
        var place = inserting ? progress : 1 - progress;
        // The inverse curve turns a place along the growth back into time; for example, place 0.5
        // on Curve gives some fraction of Duration, and opacity follows from that time.
        var start = Curve.Inverse.Value(place) * Duration;
        // Clamped at 1, so a thumbnail is fully opaque once Current seconds of growth have passed,
        // even though Duration is longer.
        var opacity = Ease.Value(Math.Min(1, start / Current));
        return inserting ? opacity : 1 - opacity;
    }
}

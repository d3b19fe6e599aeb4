/*
 * Converts between instants and seconds counted from the fixed UTC ReferenceEpoch, in both
 * directions; DistantPast stands for the earliest representable DateTimeOffset.
 */
using System;

namespace Veltaro.Sessions;

public static class Dates
{
    public static readonly DateTimeOffset ReferenceEpoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public static DateTimeOffset DistantPast => DateTimeOffset.MinValue;

    public static DateTimeOffset FromReference(double seconds) => ReferenceEpoch + TimeSpan.FromSeconds(seconds);

    public static double ToReference(DateTimeOffset at) => (at - ReferenceEpoch).TotalSeconds;
}

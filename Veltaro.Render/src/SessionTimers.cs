/*
 * Formats elapsed seconds as a short label, clock style while active under an hour.
 */
using System.Globalization;

namespace Veltaro.Render;
public static class SessionTimers
{
    public static string Elapsed(long secondsIn, bool timerActive)
    {
        var seconds = Math.Max(0L, secondsIn);
        // Negatives clamp to 0; active 125s gives "2:05", inactive 125s gives "2m", and 7200s
        // gives "2h" either way.
        if (timerActive && seconds < 3_600L) return (seconds / 60L).ToString(CultureInfo.InvariantCulture) + ":" + (seconds % 60L).ToString("00", CultureInfo.InvariantCulture);
        if (seconds < 60L) return seconds + "s";
        if (seconds < 3_600L) return (seconds / 60L).ToString() + "m";
        if (seconds < 86_400L) return (seconds / 3_600L).ToString() + "h";
        return (seconds / 86_400L).ToString() + "d";
    }
}

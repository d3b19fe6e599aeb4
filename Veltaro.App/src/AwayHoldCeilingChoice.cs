/*
 * Normalizes a raw hold-ceiling value in seconds into the 30–600 range and matches it against
 * fixed presets.
 */
using System;

namespace Veltaro.App;

/// <summary>Hold ceiling choice in seconds for Veltaro Away (30s–10 min).</summary>
public static class AwayHoldCeilingChoice
{
    public const int DefaultSeconds = 600;
    public const int MinSeconds = 30;
    public const int MaxSeconds = 600;

    /// <summary>Preset labels in ascending order.</summary>
    public static readonly (int Seconds, string Label)[] Presets =
    [
        (30, "30 seconds"),
        (60, "1 minute"),
        (120, "2 minutes"),
        (300, "5 minutes"),
        (600, "10 minutes"),
    ];

    /// <summary>
    /// Non-finite input yields 600; other input is rounded with halves going to even, then clamped,
    /// so 44.5 gives 44 and 900 gives 600.
    /// </summary>
    public static int Clamp(double rawSeconds)
    {
        if (!double.IsFinite(rawSeconds))
            return DefaultSeconds;

        var rounded = Math.Round(rawSeconds);
        return (int)Math.Clamp(rounded, MinSeconds, MaxSeconds);
    }

    /// <summary>
    /// Only an exact preset match is kept; any other value, such as 90, returns DefaultSeconds.
    /// </summary>
    public static int NearestPreset(double rawSeconds)
    {
        var clamped = Clamp(rawSeconds);
        foreach (var (seconds, _) in Presets)
        {
            if (seconds == clamped)
                return seconds;
        }

        return DefaultSeconds;
    }
}

/*
 * Holds shared keypad sizes, timing and orb constants plus a helper that wraps time values.
 */
using System;
using System.Numerics;

namespace Veltaro.Render.Keypad;

public static class KeyGeo
{
    public const int Key = 118, Gap = 40;
    public const double Fps = 30, Anchor = 16384;
    public const int Subsamples = 4;
    public const float Transition = 0.6f;
    public const int Panel = 434;
    public const float OrbCy = 0.84f, OrbZoom = 1.1f, OrbBlur = 1.18f, OrbPeak = 1.0f, TzFloor = 0.5f, Tau = 6.2831855f;
    /// <summary>
    /// Wraps t into [0, Anchor): 20000 becomes 3616 and -1 becomes 16383.
    /// </summary>
    public static double Anchored(double t) => t - Math.Floor(t / Anchor) * Anchor;

    /// <summary>
    /// These two sum to 1.
    /// </summary>
    public static readonly float Row3 = 0.7281106f, KP = 0.2718894f;
}

/*
 * Holds the drawing constants for the approve button and blends its fill colour over a background.
 * FillOver picks the fill alpha for the enabled state, then moves each 8-bit colour channel of the
 * ground toward Ink by that fraction.
 */
using System;

namespace Veltaro.Render;

public static class ApproveTint
{
    public const uint Ink = 0x2EB85C;
    public const double FillAlpha = 0.16;
    public const double FillAlphaDisabled = 0.03;
    public const double BorderWidth = 1;
    public const double BorderAlpha = 0.55;
    public const double BorderAlphaDisabled = 0.18;
    public const double GlowAlpha = 0.28;
    public const double GlowRadius = 16;
    public const double RingAlpha = 0.28;
    public const double RingWidth = 2;
    public const double ArcWidth = 3;
    public const double RingDisabledOpacity = 0.45;
    public const double CheckWidth = 2.2;
    public const double CheckScale = 0.52;
    public const uint DisabledInk = 0x9C8F80;
    public const double DenyFillAlpha = 0.06;
    public const double DenyBorderAlpha = 0.45;

    public static double FillAlphaFor(bool enabled) => enabled ? FillAlpha : FillAlphaDisabled;

    public static double BorderAlphaFor(bool enabled) => enabled ? BorderAlpha : BorderAlphaDisabled;

    public static uint FillOver(uint ground, bool enabled)
    {
        uint Channel(uint g, uint i, double k, int shift)
        {
            var c = (double)((g >> shift) & 0xFF);
            var b = (double)((i >> shift) & 0xFF);
            // Linear blend, rounded and clamped to a byte. A ground channel of 0 against an ink
            // channel of 200 with k 0.16 gives 0 + 200 × 0.16 = 32.
            var v = (uint)Math.Clamp(Math.Round(c + (b - c) * k), 0, 255);
            return v << shift;
        }
        var alpha = FillAlphaFor(enabled);
        // Only bits 0–23 are written, so any top byte in ground is not kept in the result.
        return Channel(ground, Ink, alpha, 16) | Channel(ground, Ink, alpha, 8) | Channel(ground, Ink, alpha, 0);
    }
}

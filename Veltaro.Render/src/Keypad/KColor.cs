/*
 * Converts channel values between sRGB encoding and linear light, and unpacks 0xRRGGBB integers
 * into linear RGB, defining background BG.
 */
using System;
using System.Numerics;

namespace Veltaro.Render.Keypad;

public static class KColor
{
    // sRGB transfer functions
    public static float SrgbToLinear(float c) => c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
    /// <summary>
    /// Negative input is clamped to 0 before encoding.
    /// </summary>
    public static float LinearToSrgb(float c) { float x = MathF.Max(0, c); return x <= 0.0031308f ? x * 12.92f : 1.055f * MathF.Pow(x, 1f / 2.4f) - 0.055f; }
    // 0xRRGGBB → linear RGB
    public static Vector3 Lin(uint h) => new(SrgbToLinear(((h >> 16) & 0xff) / 255f), SrgbToLinear(((h >> 8) & 0xff) / 255f), SrgbToLinear((h & 0xff) / 255f));
    public static readonly Vector3 BG = Lin(0x0B0908);
}

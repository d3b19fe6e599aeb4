namespace Veltaro.Render;

/// <summary>
/// The maths functions the renderers share. Every painter calls these rather than Math/MathF
/// directly, so the float paths and rounding agree across the orb, hub and tile code.
/// </summary>
public static class KMath
{
    public static float Exp(float x) => MathF.Exp(x);
    public static float Sin(float x) => MathF.Sin(x);
    public static float Cos(float x) => MathF.Cos(x);
    public static float Sqrt(float x) => MathF.Sqrt(x);

    /// <summary>Rounds halves up (toward +infinity), as the JavaScript reference's Math.round does.</summary>
    public static int RoundHalfUp(double x) => (int)Math.Floor(x + 0.5);

    public static int Clamp255(long v) => v < 0 ? 0 : v > 255 ? 255 : (int)v;
}

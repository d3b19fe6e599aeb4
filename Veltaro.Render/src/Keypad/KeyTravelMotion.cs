/*
 * Holds the shared timing and layout math for animating a light that travels between keypad keys.
 * A trip's age in seconds becomes a clamped 0..1 progress, which drives cubic easing, per-key
 * blend weights and text fades. Keys sit on a three-column grid spaced 158 px apart.
 */
using System;
using System.Linq;
using System.Numerics;
using Veltaro.Sessions;

namespace Veltaro.Render.Keypad;

public static class KeyTravelMotion
{
    public const double MaxGap = 0.5;
    public const float Reach = 1.3f;
    public const float Tail = 0.04f;

    public enum Kind { Move, Arrive, Depart }

    /// <summary>
    /// Unmatched modes map to "grid", the same as Grid itself.
    /// </summary>
    public static string View(PadMode mode) => mode switch
    {
        PadMode.Grid => "grid",
        PadMode.FocusMode f => "focus/" + f.Uid,
        PadMode.SubagentFocus h => "helper/" + h.ParentUID + "/" + h.SubagentUID,
        PadMode.Subagents s => "subagents/" + s.Page + "/" + s.ParentUID,
        _ => "grid",
    };

    /// <summary>
    /// Trips last 0.8 s; for example, age 0.4 gives 0.5, and negative ages clamp to 0.
    /// </summary>
    public static float Progress(double age) => (float)System.Math.Min(System.Math.Max(age / 0.8, 0), 1);

    public static float EaseInOutCubic(float x) => x < .5f ? 4 * x * x * x : 1 - MathF.Pow(-2 * x + 2, 3) / 2;
    /// <summary>
    /// For Move, a middle key fades in over the first 15% and out over the last 15%, so at p=0.5
    /// its weight is 1*1=1. Arrive lights only the target over 0..0.9, and Depart fades only the
    /// source out by 0.75.
    /// </summary>
    public static float Weight(Kind kind, int k, int from, int to, float p) =>
       kind == Kind.Move ? (k == from ? 1 : Look.Smoothstep(0, .15f, p)) * (k == to ? 1 : (1 - Look.Smoothstep(.85f, 1, p)))
       : kind == Kind.Arrive ?
           k == to ? Look.Smoothstep(0, .9f, p) : 0 :
           k == from ? 1 - Look.Smoothstep(0, .75f, p) : 0;

    public static float IncomingTextAlpha(double age) => Look.Smoothstep(.45f, .8f, (float)age);
    public static float OutgoingTextAlpha(double age) => 1 - Look.Smoothstep(0, .25f, (float)age);

    /// <summary>
    /// Row-major indexing: k=4 is row 1, column 1, which gives (158,158).
    /// </summary>
    public static Vector2 KeyOrigin(int k)
    {
        int row = k / 3, col = k % 3;
        return new(col * 158, row * 158);
    }
}

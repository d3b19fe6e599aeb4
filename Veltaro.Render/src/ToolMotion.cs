/*
 * Generates the two moving marks, a tick pulse and a centre dip that OrbMotion draws for the tool
 * state, with one choreography per tool family. Each family splits time into cycles, and the cycle
 * index feeds a hash so every cycle gets its own fixed random choices: stop counts, lateral
 * offsets, targets. Under a demo clock the index is reduced modulo a family-specific count, so the
 * random choices repeat in a loop. Smoothed, used through Frosted, averages RawFrame over seven
 * nearby times, weighting positions by intensity.
 */
using System;
using Veltaro.Sessions;

namespace Veltaro.Render;

public static class ToolMotion
{
    private const float Tau = MathF.PI * 2f;

    // ---- deterministic pseudo-random --------------------------------------

    private static float H(long n, int k, float seed)
        => OrbNoise.Hash3((int)n, k, (int)(seed * 977f)) * 0.5f + 0.5f;

    /// <summary>Cycle index + phase in cycle (a = t/P + seed*0.37,
    /// n = floor(a), u = (a-n)*P).</summary>
    private static (long N, float U) Cycle(double t, double period, float seed)
    {
        // Example: t = 5, period 2 and seed 0 give a = 2.5, so n = 2 and u = 1.0 s. The seed
        // shifts each session's cycle boundaries by 0.37 of a period per unit of seed.
        double a = t / period + seed * 0.37;
        long n = (long)Math.Floor(a);
        return (n, (float)((a - n) * period));
    }

    /// <summary>Decaying tick at age dt after a hit (time constant rel).</summary>
    private static float Tick(float dt, float rel = 0.22f)
        => dt < 0 ? 0f : KMath.Exp(-dt / rel) * Smoothstep(0f, 0.06f, dt);

    /// <summary>Hop 0→1 starting at t0, lasting d.</summary>
    private static float Hop(float a, float t0, float d) => Smoothstep(t0, t0 + d, a);
    /// <summary>
    /// Window: fades in over fi after a0 and fades out over fo before a1, so it is 1 in between.
    /// </summary>
    private static float Win(float a, float a0, float a1, float fi, float fo)
        => Smoothstep(a0, a0 + fi, a) * (1 - Smoothstep(a1 - fo, a1, a));

    private static float Smoothstep(float a, float b, float x)
    {
        float v = Math.Clamp((x - a) / (b - a), 0f, 1f);
        return v * v * (3 - 2 * v);
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    // ---- per-family motion -------------------------------------------------

    /// <summary>Unsmoothed per-family tool motion at time t; an optional demo
    /// clock switches each family to a loop-commensurate period.</summary>
    public static Frame RawFrame(string kind, double t, float seed, DemoLoopClock? clock = null)
    {
        // Both marks start at zero intensity, so a family that sets only M1 leaves M2 hidden.
        var f = new Frame { M1 = new Mark(0, 0, 0), M2 = new Mark(0, 0, 0) };
        switch (kind)
        {
            case "shell":
            {
                // 2.6 s cycle logically; 2.608695652173913 s at visual-loop scale.
                var (n, u) = Cycle(t, clock is null ? 2.6 : 60d / 23d, seed);
                // Reducing the index modulo 23 repeats the random picks every 23 cycles, which is
                // 60 s at the 60/23 period.
                long nn = clock is null ? n : Mod(n, 23);
                // Between 4 and 6 stops for H in [0, 1], spread over about 1.75 s starting 0.30 s
                // into the cycle. Each stop is jittered by up to ±0.175 of the spacing.
                int stops = 4 + (int)(H(nn, 1, seed) * 2.99f);
                float dt = 1.75f / stops;
                float sx = 0, sy = 0, tk = 0;
                for (int j = 0; j < stops; j++)
                {
                    float s = 0.30f + (j + 0.35f * (H(nn, 10 + j, seed) - 0.5f)) * dt;
                    // Each hop adds up to 1, so sx/stops climbs from 0 to 1 as stops complete.
                    // That walks M1 from −0.78 to 0.78. M2 is the same walk delayed by 0.07 s and
                    // shown at 0.45 intensity.
                    sx += Hop(u, s, 0.18f);
                    sy += Hop(u - 0.07f, s, 0.18f);
                    tk += Tick(u - s - 0.18f);
                }
                float env = Win(u, 0.05f, 2.35f, 0.22f, 0.30f);
                float lat = 0.16f * (H(nn, 2, seed) - 0.5f);
                f.M1 = new Mark(-0.78f + 1.56f * sx / stops, lat, env);
                f.M2 = new Mark(-0.78f + 1.56f * sy / stops, lat, 0.45f * env);
                f.Tk = tk * env;
                break;
            }
            case "read":
            {
                var (n, u) = Cycle(t, clock is null ? 2.1 : 60d / 29d, seed);
                long nn = clock is null ? n : Mod(n, 29);
                float rate = 0.95f + 0.35f * H(nn, 1, seed);
                float start = 0.10f + 0.30f * H(nn, 3, seed);
                // x sweeps 0→1 at a per-cycle rate after a per-cycle start delay. The mark is
                // visible only while x is roughly 0..1. M2 trails 0.1 behind at 0.4 intensity.
                float x = (u - start) / rate;
                float env = Smoothstep(0f, 0.14f, x) * (1 - Smoothstep(0.84f, 1f, x));
                float lat = 0.18f * (H(nn, 2, seed) - 0.5f);
                f.M1 = new Mark(-0.85f + 1.7f * x, lat, env);
                f.M2 = new Mark(-0.85f + 1.7f * (x - 0.1f), lat, 0.4f * env);
                break;
            }
            case "edit":
            {
                var (n, u) = Cycle(t, clock is null ? 1.9 : 30d / 16d, seed);
                long nn = clock is null ? n : Mod(n, 32);
                // The mark rides from the previous cycle's spot to this cycle's spot in the first
                // 0.18 s. M2 stays at the old spot as a fading trace.
                var (tx, ty) = E32(clock is null ? n - 1 : Mod(n - 1, 32));
                var (sx, sy) = E32(nn);
                float ride = Hop(u, 0f, 0.18f);
                // Between 5 and 9 presses, each 0.13 s apart from 0.26 s. Their summed ticks,
                // capped at 1, raise M1 from 0.45 to full intensity.
                int presses = 5 + (int)(H(nn, 6, seed) * 4.99f);
                float ripple = 0;
                for (int j = 0; j < presses; j++)
                {
                    float s = 0.26f + j * 0.13f + 0.05f * (H(nn, 20 + j, seed) - 0.5f);
                    ripple += Tick(u - s, 0.07f);
                }
                f.M1 = new Mark(Lerp(tx, sx, ride), Lerp(ty, sy, ride),
                                0.45f + 0.55f * MathF.Min(1f, ripple));
                f.M2 = new Mark(tx, ty, 0.5f * Smoothstep(0f, 0.12f, u) * (1 - Smoothstep(0.2f, 1.2f, u)));
                f.Tk = 0.35f * MathF.Min(1f, ripple);
                break;
            }
            case "web":
            {
                double period = clock is null ? 2.4 : 2.4;
                var (n, u) = Cycle(t, period, seed);
                long nn = clock is null ? n : Mod(n, 25);
                long pn = clock is null ? n - 1 : Mod(n - 1, 25);
                // A per-cycle side (±1) and lateral offset. M1 flies out along a quadratic path to
                // ±1.15, and M2 flies back from there starting at prSrt.
                float sent = H(nn, 1, seed) < 0.5f ? -1f : 1f;
                float lat = 0.22f * (H(nn, 2, seed) - 0.5f);
                float prSent = Math.Clamp((u - 0.12f) / 0.55f, 0f, 1f);
                float prSrt = 1.05f + 0.35f * H(nn, 3, seed);
                float prArr = 1.05f + 0.35f * H(pn, 3, seed);
                float mrSent = Math.Clamp((u - prSrt) / 0.55f, 0f, 1f);
                f.M1 = new Mark(sent * 1.15f * prSent * prSent, lat * prSent,
                                Win(u, 0.12f, 0.67f, 0.08f, 0.20f));
                float e = 1 - (1 - mrSent) * (1 - mrSent);
                f.M2 = new Mark(sent * 1.15f * (1 - e), lat * (1 - e),
                                Win(u, prSrt, prSrt + 0.58f, 0.20f, 0.06f));
                float period2 = (float)period;
                // The second term is the previous cycle's return tick, shifted by one period. A
                // tick that began near the end of the last cycle keeps decaying after the wrap
                // instead of cutting off.
                f.Tk = Tick(u - prSrt - 0.55f)
                     + Tick(u + period2 - prArr - 0.55f);
                break;
            }
            case "delegate":
            {
                double cycleP = clock is null ? 3.2 : 60d / 19d;
                for (int root = 0; root < 2; root++)
                {
                    // Two roots run half a cycle apart with a slightly different seed. The second
                    // mirrors the side and is dimmed to 0.8.
                    var (n, u) = Cycle(t + root * cycleP * 0.5, cycleP, seed + root * 0.21f);
                    long nn = clock is null ? n : Mod(n, 19);
                    float sent = (H(nn, 1, seed) < 0.5f ? -1f : 1f) * (root == 0 ? 1f : -1f);
                    float sx = Smoothstep(0.1f, 0.8f, u);
                    float hold = Smoothstep(0.7f, 2.9f, u);
                    var m = new Mark(sent * (0.30f + 0.22f * sx + 0.8f * hold),
                                     -0.45f * hold - 0.4f * (H(nn, 2, seed) - 0.5f) * hold,
                                     sx * (1 - Smoothstep(1.4f, 2.9f, u))
                                        * (root == 0 ? 1f : 0.8f));
                    if (root == 0) f.M1 = m; else f.M2 = m;
                    // Both roots add to HeartDip, so the centre dip can reach 0.2 when their
                    // launches overlap.
                    f.HeartDip += 0.1f * Smoothstep(0.1f, 0.8f, u) * (1 - Smoothstep(0.8f, 1.6f, u));
                }

                break;
            }
            case "plan":
            {
                var (n, u) = Cycle(t, clock is null ? 2.3 : 30d / 13d, seed);
                long nn = clock is null ? n : Mod(n, 26);
                // The tip makes two hops at 0.25 + seg and 0.25 + 2·seg, so tip goes 0→2 and M1
                // climbs from −0.95 to 0.45. M2 starts rising only after the first hop is done.
                float seg = 0.42f + 0.08f * H(nn, 1, seed);
                float tip = 0, tk = 0;
                for (int i = 1; i <= 2; i++)
                {
                    float s = 0.25f + i * seg;
                    tip += Hop(u, s, 0.18f);
                    tk += Tick(u - s - 0.18f);
                }
                // An extra tick marks the start of the climb.
                tk += Tick(u - 0.28f);
                float env = Win(u, 0.15f, 0.25f + 3 * seg + 0.35f, 0.12f, 0.3f);
                f.M1 = new Mark(-0.66f, -0.95f + 0.7f * tip, env);
                f.M2 = new Mark(-0.66f, -0.95f + 0.7f * MathF.Max(0, tip - 1f), 0.35f * env * MathF.Min(1, tip));
                f.Tk = tk * env;
                break;
            }
            case "integration":
            {
                var (n, u) = Cycle(t, clock is null ? 2.5 : 60d / 24d, seed);
                long nn = clock is null ? n : Mod(n, 24);
                float slackL = 0.10f * (H(nn, 1, seed) - 0.5f);
                float slackR = 0.20f * (H(nn, 2, seed) - 0.5f);
                // The two marks converge from ±1.1 toward ±0.24. slackL makes one arrive early and
                // the other late by the same amount, and the tick fires when both are held.
                float pL = Math.Clamp((u - 0.15f - slackL) / 0.8f, 0, 1);
                float pR = Math.Clamp((u - 0.15f + slackL) / 0.8f, 0, 1);
                float hold = 0.95f + MathF.Abs(slackL);
                float env = 1 - Smoothstep(hold, hold + 0.35f, u);
                f.M1 = new Mark(-1.1f + 0.86f * pL, slackR * (1 - pL),
                                Smoothstep(0.15f, 0.4f, u) * env);
                f.M2 = new Mark(1.1f - 0.86f * pR, -slackR * (1 - pR),
                                Smoothstep(0.15f, 0.4f, u) * env);
                f.Tk = Tick(u - hold);
                break;
            }
            default:
            {
                // "other" circles in quarter-turn hops; under a demo clock the
                // period is 0.625 s.
                double pw = clock is null ? 0.62 : 5d / 8d;
                var (n, u) = Cycle(t, pw, seed);
                long nn = clock is null ? n : Mod(n, 96);
                // n % 4 in C# takes the dividend's sign; normalise to [0,4) first.
                float k = ((nn % 4) + 4) % 4 + Hop(u, 0f, 0.18f);
                float ang = -Tau * k / 4f + seed;
                f.M1 = new Mark(0.72f * KMath.Cos(ang), 0.85f * KMath.Sin(ang), 0.65f);
                float pwf = (float)pw;
                // The period (about 0.62 s) is short compared with the tick decay, so the ticks
                // from the current cycle and the two previous ones are summed.
                f.Tk = 0.7f * (Tick(u - 0.18f) + Tick(u + pwf - 0.18f) + Tick(u + 2 * pwf - 0.18f));
                break;
            }
        }
        return f;

        (float X, float Y) E32(long m)
        {
            // A per-index point on an ellipse with radius 0.62..0.98 for H in [0, 1], with y
            // flattened to 0.8. It reads the enclosing seed.
            float ang = Tau * H(m, 4, seed);
            float rad = 0.62f + 0.36f * H(m, 5, seed);
            return (rad * KMath.Cos(ang), 0.80f * rad * KMath.Sin(ang));
        }
    }

    /// <summary>
    /// Modulo that always returns a value in [0, m) for negative n, unlike C# %.
    /// </summary>
    private static long Mod(long n, int m)
    {
        long r = n % m;
        return r < 0 ? r + m : r;
    }

    public static Frame Smoothed(string kind, double t, float seed, DemoLoopClock? clock = null)
    {
        var result = new Frame();
        for (int i = 0; i < offsets.Length; i++)
        {
            // With a demo clock, sample times come from the clock's phase plus the offset and t is
            // ignored. Otherwise samples are spread ±0.1 s around t.
            double sampleTime = clock is null ? t + offsets[i] : clock.Value.PhaseWithOffset(offsets[i]);
            var sample = RawFrame(kind, sampleTime, seed, clock);
            float weight = weights[i];
            // Positions are accumulated weighted by intensity, so a mostly faded sample barely
            // pulls the averaged position.
            result.M1.X += weight * sample.M1.I * sample.M1.X;
            result.M1.Y += weight * sample.M1.I * sample.M1.Y;
            result.M1.I += weight * sample.M1.I;
            result.M2.X += weight * sample.M2.I * sample.M2.X;
            result.M2.Y += weight * sample.M2.I * sample.M2.Y;
            result.M2.I += weight * sample.M2.I;
            result.Tk += weight * sample.Tk;
            result.HeartDip += weight * sample.HeartDip;
        }
        // Dividing by the summed intensity turns the position sums back into intensity-weighted
        // means. With zero total intensity, the positions stay 0.
        if (result.M1.I > 0) { result.M1.X /= result.M1.I; result.M1.Y /= result.M1.I; }
        if (result.M2.I > 0) { result.M2.X /= result.M2.I; result.M2.Y /= result.M2.I; }
        return result;
    }

    public static Frame Frosted(string kind, double t, float seed, DemoLoopClock? clock = null)
        => Smoothed(kind, t, seed, clock);

    private static readonly double[] offsets =
    [
        -0.1,
        -0.06666666666666667,
        -0.03333333333333333,
        0,
        0.03333333333333333,
        0.06666666666666667,
        0.1
    ];
    /// <summary>
    /// The seven weights are symmetric and sum to 1.00, so a constant frame passes through
    /// unchanged.
    /// </summary>
    private static readonly float[] weights = [0.03f, 0.10f, 0.22f, 0.30f, 0.22f, 0.10f, 0.03f];

    /// <summary>
    /// Mutable value types; Smoothed relies on new Frame() starting every field at zero before
    /// accumulating.
    /// </summary>
    public struct Mark { public float X, Y, I; public Mark(float x, float y, float i) { X = x; Y = y; I = i; } }
    public struct Frame { public Mark M1, M2; public float Tk, HeartDip; }
}

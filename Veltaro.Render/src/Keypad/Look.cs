using System;
using Veltaro.Sessions;

namespace Veltaro.Render.Keypad;

/// <summary>
/// The per-state orb look parameters. Params is a pure function of
/// (state, t, seed, age): a held state animates, and Mix blends from
/// wherever the look was toward its target.
/// </summary>
public record struct FP : IEquatable<FP>
{
    // centre position / size / intensity
    public float Cx, Cy, Cs, Ci;
    // halo size / intensity
    public float Hs, Hi;
    /// <summary>
    /// Background floor brightness; zero in the default look.
    /// </summary>
    public float Floor;
    // two expanding rings: radius / width / intensity (the second ring too)
    public float Rr, Rw, Ri, R2r, R2w, R2i;
    // two loci: position / size / intensity
    public float L1x, L1y, L1s, L1i, L2x, L2y, L2s, L2i;
    // wave ripple / grain boil
    public float Ripple, Grain, GrainRate;

    public FP()
    {
        // Defaults centre everything at (0.5, 0.84) with every intensity zero, so an unset state
        // draws nothing; Empty relies on this.
        Cx = 0.5f; Cy = 0.84f; Cs = 0.12f; Ci = 0f;
        Hs = 0.36f; Hi = 0f; Floor = 0f;
        Rr = 0f; Rw = 0.05f; Ri = 0f;
        R2r = 0f; R2w = 0.05f; R2i = 0f;
        L1x = 0.5f; L1y = 0.84f; L1s = 0.1f; L1i = 0f;
        L2x = 0.5f; L2y = 0.84f; L2s = 0.1f; L2i = 0f;
        Ripple = 0f; Grain = 0f; GrainRate = 0.2f;
    }
}

public static class Look
{
    private const float Tau = MathF.PI * 2f;
    /// <summary>
    /// Shared still brightness for stopped orbs; the stopped halo scales with ci relative to this
    /// value.
    /// </summary>
    public const float StoppedLevel = 0.91333336f;

    /// <summary>Key inks for the question and approve faces: Quartz the primary text, Muted the
    /// secondary text, Fog the dark ground (veils and ink on filled badges).</summary>
    public const uint Quartz = Ink.Text, Muted = Ink.TextDim, Fog = 0x0B0908;
    /// <summary>Opacity of a dimmed (not chosen) face, and of a control that cannot act yet.</summary>
    public const double Dim = ApproveInk.DimAlpha, DisabledAlpha = 0.45;

    /// <summary>Soft cos breath in [0, 1], smoothstepped.</summary>
    public static float Breath(float t, float T, float phase = 0f)
    {
        // Raised-cosine 0..1 over period T, then smoothstepped so the breath lingers at both ends;
        // phase is in cycles, not radians.
        var w = 0.5f - 0.5f * MathF.Cos(Tau * (t / T + phase));
        return w * w * (3f - 2f * w);
    }

    public static float Fract(float x) => x - MathF.Floor(x);
    public static float Smoothstep(float a, float b, float x)
    {
        // Clamped to 0..1 before easing; a == b divides by zero.
        var u = Math.Min(Math.Max((x - a) / (b - a), 0f), 1f);
        return u * u * (3f - 2f * u);
    }

    public static float EaseOutQuad(float x) => 1f - (1f - x) * (1f - x);
    public static float EaseInQuad(float x) => x * x;
    public static float Lerp(float a, float b, float k) => a + (b - a) * k;

    /// <summary>A pulse: exp(-r²/0.0008) before its peak, exp(-r/0.14)·(1−exp(-r/0.01)) after.</summary>
    public static float Pulse(float ph, float at)
    {
        var r = ph - at;
        // Before the peak a narrow Gaussian rise; after it a fast attack times a slow decay, so
        // the value is 0 exactly at the peak and peaks shortly after.
        if (r < 0f) { return MathF.Exp(-(r * r) / 0.0008f); }
        return MathF.Exp(-r / 0.14f) * (1f - MathF.Exp(-r / 0.01f));
    }

    /// <summary>_ring_env: arrival/exit gating of a ring body.</summary>
    public static float RingEnv(float p)
    {
        // Zero outside the open interval 0..1, so a ring is fully hidden before it starts and once
        // it finishes.
        if (p <= 0f || p >= 1f) { return 0f; }
        return Smoothstep(0f, 0.18f, p) * MathF.Pow(1f - p, 1.4f);
    }

    /// <summary>_flare: exp(-age/0.4) · smoothstep(0, 0.1, age).</summary>
    public static float Flare(float age)
        => age < 0f ? 0f : MathF.Exp(-age / 0.4f) * Smoothstep(0f, 0.1f, age);

    /// <summary>The text-zone factor: 0.5 + 0.5·smoothstep(0.28, 0.56, v).</summary>
    public static float TextZone(float v) => 0.5f + 0.5f * Smoothstep(0.28f, 0.56f, v);

    /// <summary>
    /// The interruptible blend (<c>_mix</c>): every numeric field, with the
    /// asymmetric rings and the GrainRate held/stable-clock exceptions.
    /// </summary>
    public static FP Mix(FP a, FP b, float k, bool stableGrainClock = false)
        => new()
        {
            Cx = Lerp(a.Cx, b.Cx, k), Cy = Lerp(a.Cy, b.Cy, k), Cs = Lerp(a.Cs, b.Cs, k), Ci = Lerp(a.Ci, b.Ci, k),
            Hs = Lerp(a.Hs, b.Hs, k), Hi = Lerp(a.Hi, b.Hi, k), Floor = Lerp(a.Floor, b.Floor, k),
            Rr = (a.Ri > 0f && b.Ri > 0f) ? Lerp(a.Rr, b.Rr, k) : (b.Ri > 0f ? b.Rr : a.Rr),
            Rw = Lerp(a.Rw, b.Rw, k), Ri = Lerp(a.Ri, b.Ri, k),
            R2r = (a.R2i > 0f && b.R2i > 0f) ? Lerp(a.R2r, b.R2r, k) : (b.R2i > 0f ? b.R2r : a.R2r),
            R2w = Lerp(a.R2w, b.R2w, k), R2i = Lerp(a.R2i, b.R2i, k),
            L1x = Lerp(a.L1x, b.L1x, k), L1y = Lerp(a.L1y, b.L1y, k), L1s = Lerp(a.L1s, b.L1s, k), L1i = Lerp(a.L1i, b.L1i, k),
            L2x = Lerp(a.L2x, b.L2x, k), L2y = Lerp(a.L2y, b.L2y, k), L2s = Lerp(a.L2s, b.L2s, k), L2i = Lerp(a.L2i, b.L2i, k),
            Ripple = Lerp(a.Ripple, b.Ripple, k), Grain = Lerp(a.Grain, b.Grain, k),
            GrainRate = (stableGrainClock && (a.Grain == 0f || b.Grain == 0f))
                ? (b.Grain > 0f ? b.GrainRate : a.GrainRate) : Lerp(a.GrainRate, b.GrainRate, k),
        };

    /// <summary>
    /// OrbLook: centre and locus sizes ×1.1×1.18, their intensities ÷1.18,
    /// loci pushed 1.1× further from the centre; rings untouched.
    /// </summary>
    public static FP OrbLook(FP p)
    {
        const float mag = 1.1f, widen = 1.18f;
        // hc = 1/1.18 ≈ 0.847, so widening by 1.18 keeps the size times intensity product roughly
        // unchanged.
        var hc = MathF.Pow(widen, -1f);
        return p with
        {
            Cs = p.Cs * mag * widen, Ci = p.Ci * hc,
            L1x = p.Cx + (p.L1x - p.Cx) * mag, L1y = p.Cy + (p.L1y - p.Cy) * mag,
            L1s = p.L1s * mag * widen, L1i = p.L1i * hc,
            L2x = p.Cx + (p.L2x - p.Cx) * mag, L2y = p.Cy + (p.L2y - p.Cy) * mag,
            L2s = p.L2s * mag * widen, L2i = p.L2i * hc,
        };
    }

    /// <summary>The tool-kind name the tool motion is keyed by; no kind is "other".</summary>
    public static string ToolKindName(ToolKind? k) => k switch
    {
        ToolKind.Shell => "shell",
        ToolKind.Edit => "edit",
        ToolKind.Read => "read",
        ToolKind.Web => "web",
        ToolKind.Delegate => "delegate",
        ToolKind.Plan => "plan",
        ToolKind.Integration => "integration",
        _ => "other",
    };

    /// <summary>The tool look: centre and halo pulse with the motion's tick,
    /// two loci follow its two motion points over the lit body.</summary>
    public static void ToolFrosted(ToolKind? kind, double t, float seed, ref FP p)
    {
        // ToolMotion supplies the motion; this maps it onto the look.
        var m = ToolMotion.Frosted(ToolKindName(kind), t, seed);

        // Tick brightens the core up to 20 percent while HeartDip subtracts directly, e.g. Tk 1
        // and HeartDip 0.1 gives 0.64·1.1 = 0.704.
        p.Ci = 0.64f * (1f + 0.2f * m.Tk - m.HeartDip);
        p.Cs = 0.095f;
        p.Hi = 0.22f * (1f + 0.12f * m.Tk);
        p.Hs = 0.32f;
        p.Grain = 0f;

        // Motion points map to ±0.36 horizontally and ±0.11 vertically around the centre (0.5,
        // 0.84).
        p.L1x = 0.5f + 0.36f * m.M1.X;
        p.L1y = 0.84f + 0.11f * m.M1.Y;
        p.L1s = 0.052f;
        p.L1i = 0.95f * m.M1.I;
        p.L2x = 0.5f + 0.36f * m.M2.X;
        p.L2y = 0.84f + 0.11f * m.M2.Y;
        p.L2s = 0.0624f;
        p.L2i = 0.57f * m.M2.I;
    }

    /// <summary>
    /// The activity look for a state, HOLD rules intact.
    /// </summary>
    public static FP LegacyParams(OrbState s, float t, float seed, float age, ToolKind? kind = null)
    {
        var p = new FP();
        switch (s)
        {
            case OrbState.Offline:
                // Offline sets only a ring; the core stays at zero intensity.
                p.Rr = 0.13f; p.Rw = 0.032f; p.Ri = 0.55f;   // the outward ring, held
                break;
            case OrbState.Idle:
            {
                // TARGET Ci ~0.62: the central core; one LF sway, x only
                var br = Breath(t, 6f, seed * 0.13f);
                p.Ci = 0.62f * (0.9f + 0.1f * br);
                p.Cs = 0.10f; p.Hi = 0.18f * (0.9f + 0.1f * br); p.Hs = 0.30f;
                p.Cx = 0.5f + 0.015f * OrbNoise.Fbm(t * 0.05f + seed, seed, 0.3f);
                break;
            }
            case OrbState.Starting:
            {
                // Core fades in over the first 1.4 s of age and then holds.
                var c = Smoothstep(0f, 1.4f, age);                      // HOLD active
                var br = Breath(t, 2f, seed);
                p.Ci = 0.85f * c * (0.92f + 0.08f * br);
                p.Cs = 0.08f + 0.05f * c; p.Hi = 0.30f * c; p.Hs = 0.34f;
                // Ring starts 0.4 s after entry and runs 1.6 s; rp is unclamped so the width keeps
                // growing, but RingEnv hides the ring once rp reaches 1.
                var rp = (age - 0.4f) / 1.6f;
                var cl = Math.Min(Math.Max(rp, 0f), 1f);
                p.Rr = 0.12f + 0.50f * EaseOutQuad(cl);
                p.Rw = 0.05f + 0.03f * rp;
                p.Ri = 0.45f * RingEnv(rp);
                break;
            }
            case OrbState.Thinking:
            {
                var br = Breath(t, 3.2f, seed * 0.07f);
                p.Ci = 0.95f * (0.88f + 0.12f * br);
                p.Cs = 0.12f; p.Hi = 0.30f; p.Hs = 0.36f;
                // Two loci orbiting the centre on ellipses.
                // L1: period 5.3 s, slow-winding amplitude 0.15 + 0.03 sin(t/11),
                //     ellipse (x = r·cosθ, y = 0.6·r·sinθ).
                float th1 = Tau * t / 5.3f + seed;
                float r1 = 0.15f + 0.03f * MathF.Sin(Tau * t / 11f + seed);
                p.L1x = 0.5f + r1 * MathF.Cos(th1);
                p.L1y = 0.84f + 0.6f * r1 * MathF.Sin(th1);
                p.L1s = 0.10f; p.L1i = 0.30f;
                // L2: period 7.9 s, counter-rotating, amplitude 0.17,
                //     phase offset 2.1 + seed·1.7.
                float th2 = -Tau * t / 7.9f + 2.1f + seed * 1.7f;
                const float r2 = 0.17f;
                p.L2x = 0.5f + r2 * MathF.Cos(th2);
                p.L2y = 0.84f + 0.6f * r2 * MathF.Sin(th2);
                p.L2s = 0.11f; p.L2i = 0.26f;
                p.Grain = 0.10f; p.GrainRate = 0.22f;
                break;
            }
            case OrbState.Tool:
                ToolFrosted(kind, t, seed, ref p);
                break;
            case OrbState.Streaming:
                p.Ci = 0.90f; p.Cs = 0.130f; p.Hi = 0.36f; p.Hs = 0.370f;   // HOLD
                p.Ripple = 0.20f; p.Grain = 0.05f; p.GrainRate = 0.15f;
                break;
            case OrbState.Permission:
            {
                var br = Breath(t, 1.6f, 0f);
                // Escalation with waiting time: p60 ramps between 30 s and 60 s, p30 between 120 s
                // and 180 s of age.
                var p60 = Smoothstep(30f, 60f, age);
                var p30 = Smoothstep(120f, 180f, age);
                p.Ci = (0.72f + 0.45f * br) * (1f + 0.12f * p30);
                p.Cs = 0.14f + 0.02f * br;
                p.Hi = 0.26f + 0.12f * p60; p.Hs = 0.33f + 0.05f * p30;
                p.Floor = 0.10f * p60 + 0.06f * p30;
                // The two rings are half a 1.6 s cycle apart; the second ring only appears once
                // p30 rises after two minutes.
                var ph1 = Fract(t / 1.6f + 0.5f);
                p.Rr = 0.16f + 0.50f * EaseOutQuad(ph1); p.Rw = 0.075f + 0.03f * ph1;
                p.Ri = (0.50f + 0.25f * p60) * RingEnv(ph1);
                var ph0 = Fract(t / 1.6f);
                p.R2r = 0.16f + 0.50f * EaseOutQuad(ph0); p.R2w = 0.075f + 0.03f * ph0;
                p.R2i = 0.40f * p30 * RingEnv(ph0);
                // Flare peaks about 0.1 s after entry and decays with a 0.4 s time constant,
                // briefly brightening core and halo.
                var f = Flare(age);
                p.Ci *= 1f + 0.35f * f; p.Hi *= 1f + 0.30f * f;
                break;
            }
            case OrbState.Question:
            {
                // two quick pulses
                var ph = Fract(t / 2f);
                // Second pulse sits at phase 0.24 of the 2 s cycle, 0.48 s after the first, at 65
                // percent strength.
                var g = Pulse(ph, 0f) + 0.65f * Pulse(ph, 0.12f / 0.5f);
                var p60 = Smoothstep(30f, 60f, age);
                var p120 = Smoothstep(120f, 180f, age);
                p.Ci = 0.5f + 0.6f * g * (1f + 0.2f * p60);
                p.Cs = 0.115f + 0.045f * g;
                p.Hi = 0.24f + 0.1f * g + 0.12f * p60;
                p.Hs = 0.34f;
                p.Floor = 0.08f + 0.1f * p60 + 0.08f * p120;
                p.Rr = 0.14f + 0.45f * EaseOutQuad(ph);
                p.Rw = 0.05f + 0.03f * ph;
                p.Ri = 0.35f * p120 * RingEnv(ph);
                var f2 = Flare(age);
                p.Ci *= 1f + 0.35f * f2; p.Hi *= 1f + 0.30f * f2;
                break;
            }
            case OrbState.Done:
            {
                p.Ci = 0.82f; p.Cs = 0.13f; p.Hi = 0.30f; p.Hs = 0.38f;     // HOLD
                p.Grain = 0.03f; p.GrainRate = 0.04f;
                // Ring plays in the first 32 percent of each 8 s cycle (about 2.56 s); dp runs
                // past 1 afterwards and RingEnv keeps it hidden.
                var cyc = Fract((t + seed * 3f) / 8f);
                const float dur = 0.32f;   // of the 8 s cycle
                var dp = cyc / dur;
                p.Rr = 0.12f + 0.45f * EaseOutQuad(Math.Min(dp, 1f));
                p.Rw = 0.06f + 0.04f * Math.Min(dp, 1f);
                p.Ri = 0.22f * RingEnv(dp);
                var f = Flare(age);
                p.Ci *= 1f + 0.30f * f; p.Hi *= 1f + 0.30f * f;
                break;
            }
            case OrbState.Error:
            {
                var e = 0.88f + 0.12f * OrbNoise.VNoise(t * 1.3f, seed, 3.1f);   // erratic, steady
                // Occasional dimming: chat rises only when the slow noise passes 0.55, cutting the
                // core by up to 25 percent.
                var chat = Smoothstep(0.55f, 0.8f, OrbNoise.VNoise(t * 0.45f, seed + 7f, 1.3f));
                p.Ci = 0.90f * e * (1f - 0.25f * chat);                          // dim flicker, HOLD via e
                p.Cs = 0.12f; p.Hi = 0.28f * e; p.Hs = 0.34f;
                p.Floor = 0.18f;
                p.Grain = 0.06f; p.GrainRate = 0.50f;
                var f = Flare(age);
                p.Ci *= 1f + 0.35f * f; p.Hi *= 1f + 0.30f * f;
                break;
            }
            case OrbState.Compacting:
            {
                const float dur = 2.4f;
                var ph = Fract(t / dur + seed * 0.1f);
                // INWARD ring (one ring), eased-in (accelerating) descent.
                p.Rr = 0.52f - 0.42f * EaseInQuad(ph);
                p.Rw = 0.06f - 0.02f * ph;
                // Ring fades in over the first 12 percent and out over the last 20 percent so the
                // wrap from 0.10 back to 0.52 is not seen.
                p.Ri = 0.45f * Smoothstep(0f, 0.12f, ph) * (1f - Smoothstep(0.8f, 1f, ph));
                // Squeeze: a Gaussian flash around the wrap of each inward cycle.
                static float Gauss(float x, float c, float w)
                {
                    var d = (x - c) / w;
                    return MathF.Exp(-0.5f * d * d);
                }
                // Two Gaussians centred at 0.97 and −0.03 form one flash that stays continuous
                // across the wrap from 1 to 0.
                var squeeze = Gauss(ph, 0.97f, 0.07f) + Gauss(ph, -0.03f, 0.07f);
                p.Ci = 0.60f + 0.35f * squeeze;
                p.Cs = 0.11f;
                p.Hi = 0.26f; p.Hs = 0.36f - 0.08f * ph;
                break;
            }
            case OrbState.Empty:
                break;
        }

        // Every activity look passes through OrbLook, so the sizes and intensities above are
        // before that widening.
        return OrbLook(p);
    }

    /// <summary>
    /// Every stopped orb's display: one still level — Idle's twinkling
    /// oscillates around it — centred, mid-size, unlocussed. Other states:
    /// the activity look.
    /// </summary>
    public static FP Params(OrbState s, float t, float seed, float age, ToolKind? kind = null)
    {
        if (!OrbStates.IsStoppedOrb(s)) { return LegacyParams(s, t, seed, age, kind); }
        var ci = StoppedLevel
            + (s == OrbState.Idle ? 0.05f * (Breath(t, 6f, seed * 0.13f) - 0.5f) : 0f);
        return OrbLook(new FP { Ci = ci, Cs = 0.136f, Hi = 0.28f * ci / StoppedLevel, Hs = 0.3f });
    }

    /// <summary>Work-panel presentation params: space mapped to the panel
    /// band, sizes reduced — colour never transformed.</summary>
    public static FP PanelParams(FP p, bool stopped = false)
    {
        // Horizontal offsets from centre are stretched 2.2×; vertical maps 0..1 into a KP-high
        // band starting at Row3.
        static float Px(float x) => 0.5f + (x - 0.5f) * 2.2f;
        static float Py(float y) => KeyGeo.Row3 + y * KeyGeo.KP;
        p.Cx = Px(p.Cx); p.Cy = Py(p.Cy); p.Cs *= stopped ? 0.78f : 0.6f; p.Hs *= 0.6f;
        if (stopped) { p.Ci *= 0.72f; }   // a still orb is a quieter one
        p.L1x = Px(p.L1x); p.L1y = Py(p.L1y); p.L1s *= 0.6f;
        p.L2x = Px(p.L2x); p.L2y = Py(p.L2y); p.L2s *= 0.6f;
        p.Rr *= 0.8f; p.Rw *= 0.8f; p.R2r *= 0.8f; p.R2w *= 0.8f;
        return p;
    }

    /// <summary>Pip brightness per state, continuous 0..1: Empty 0, Offline a
    /// dim 0.3, Idle a 0.5–0.55 twinkle, activity states their breathing level.</summary>
    public static float PipLevel(OrbState st, float t, float seed)
    {
        switch (st)
        {
            case OrbState.Empty: return 0f;
            case OrbState.Offline: return 0.3f;
            case OrbState.Idle: return 0.5f + 0.05f * Breath(t, 6f, seed * 0.13f);
            case OrbState.Starting: return 0.75f + 0.1f * Breath(t, 2f, seed);
            case OrbState.Thinking: return 0.8f + 0.14f * Breath(t, 3.2f, seed * 0.07f);
            case OrbState.Tool: return 0.84f + 0.16f * (0.5f + 0.5f * MathF.Sin(Tau * t / 2.4f + seed));
            case OrbState.Streaming: return 0.95f + 0.06f * OrbNoise.Fbm(t * 1.1f, seed, 0f);
            case OrbState.Permission: return 0.55f + 0.55f * Breath(t, 1.6f, 0f);
            case OrbState.Question:
            {
                var ph = Fract(t / 2f);
                return 0.55f + 0.5f * (Pulse(ph, 0f) + 0.65f * Pulse(ph, 0.12f / 0.5f));
            }
            case OrbState.Done: return 0.92f;
            case OrbState.Error: return 0.8f * (0.88f + 0.12f * OrbNoise.VNoise(t * 1.3f, seed, 3.1f));
            default /* compacting */: return 0.6f + 0.3f * MathF.Sin(MathF.PI * Fract(t / 2.4f));
        }
    }
}

/*
 * Turns a status string, a host time and a per-session seed into the full parameter set the orb is
 * drawn with: centre glow, highlight, two orbiting lights, two rings, floor, ripple and grain.
 * ParamsAt converts host milliseconds to the wrapped MacClock time, StateParams handles the wrap,
 * and Params holds the per-status formulas, with tool states delegating to ToolMotion.
 * SessionParams and Mix build on the same output: one collapses the calmer statuses to a fixed
 * look, the other blends two parameter sets. OrbSeeds hashes a session id into the seed that
 * offsets phases and noise so sessions don't move in lockstep.
 */
using System;
using System.Collections.Concurrent;
using Veltaro.Sessions;

namespace Veltaro.Render;

/// <summary>Orb motion layer: macOS reference-date host clock,
/// per-state parameter math, compound pulse envelope.</summary>
public static class OrbMotion
{
    /// <summary>
    /// Light positions are spread away from the centre by this factor in Zoom, and centre and light
    /// intensities are divided by OrbBlur before returning.
    /// </summary>
    private const double OrbZoom = 1.1;
    private const double OrbBlur = 1.18;
    public const double SessionLevel = 0.9025;
    private const double Tau = Math.PI * 2;

    /// <summary>Stabilized orb y-centre.</summary>
    public const double OrbCy = 0.84;

    /// <summary>
    /// Cubic ease over the clamped input: 0 at or below 0, 1 at or above 1, and 0.5 at x = 0.5.
    /// </summary>
    public static double Smoothstep01(double x)
    {
        double v = Math.Clamp(x, 0, 1);
        return v * v * (3 - 2 * v);
    }

    /// <summary>
    /// Maps x linearly so that a gives 0 and b gives 1 before easing. For example, Smoothstep(30,
    /// 60, 45) evaluates Smoothstep01(0.5), which is 0.5.
    /// </summary>
    public static double Smoothstep(double a, double b, double x)
        => Smoothstep01((x - a) / (b - a));

    /// <summary>
    /// Raised cosine over one period, then eased. Raw is 0 at t = 0 and 1 at t = period/2 when
    /// phase is 0, so the output swings 0→1→0 once per period with flattened ends. Phase is in
    /// cycles, not radians.
    /// </summary>
    public static double Breath(double t, double period, double phase = 0)
    {
        double raw = 0.5 - 0.5 * Math.Cos(Tau * (t / period + phase));
        return raw * raw * (3 - 2 * raw);   // smoothstep(0,1,raw) — cubic, not quintic
    }

    public static double EaseOutQuad(double p) => 1 - (1 - p) * (1 - p);
    public static double EaseInQuad(double p) => p * p;

    /// <summary>Ring lifetime bell: smoothstep(0,0.18,p)*(1-p)^1.4 (0 outside 0..1, p==1 exactly 0).</summary>
    public static double RingEnv(double p)
        => p <= 0 || p >= 1 ? 0 : Smoothstep(0, 0.18, p) * Math.Pow(1 - p, 1.4);

    /// <summary>Transition flare: env = exp(-age/0.4) * sm(0, 0.1, age).</summary>
    public static double Flare(double age)
        => Math.Exp(-age / 0.4) * Smoothstep(0, 0.1, age);

    /// <summary>
    /// Fractional part toward negative infinity, so Fract(-0.25) is 0.75. The phase is always in
    /// [0, 1), even for negative times.
    /// </summary>
    public static double Fract(double x) => x - Math.Floor(x);

    /// <summary>Attention pulse p(φ): peak at ph=at, 0.14 exp tail with a 0.01
    /// exp rise after it, Gaussian lead-in before it.</summary>
    public static double Pulse(double ph, double at)
    {
        // After the peak the value is a 0.14 s decay multiplied by a 0.01 s rise. At d = 0.05 that
        // gives exp(-0.357)·(1−exp(-5)) ≈ 0.69. Before the peak it is a Gaussian with d² scaled by
        // 0.0008.
        double d = ph - at;
        return d >= 0 ? Math.Exp(-d / 0.14) * (1 - Math.Exp(-d / 0.010)) : Math.Exp(-d * d / 0.0008);
    }

    /// <summary>Param assembly from the bridge text:
    /// host clock mac = hostNowMs/1000 - 978307200; age = (hostNowMs - t0Ms)/1000.</summary>
    public static OrbParams ParamsAt(string status, double hostNowMs, long t0Ms,
                                     double seed, string? toolKind = null)
    {
        // No demo clock is passed on, so StateParams always takes the anchored path from here.
        double rf = MacClock.RefSeconds(hostNowMs);
        double age = (hostNowMs - t0Ms) / 1000.0;
        return StateParams(status, rf, seed, age, toolKind);
    }

    /// <summary>State parameters on the reference clock `rf`. Without a demo
    /// clock the clock is wrapped at the anchor (tool frames excepted); with a
    /// demo clock `rf` is passed through unchanged.</summary>
    public static OrbParams StateParams(string status, double rf, double seed, double age,
                                        string? toolKind = null, DemoLoopClock? clock = null)
    {
        // A demo clock skips wrapping entirely; Params then picks its loop-commensurate periods.
        if (clock is not null)
            return Params(status, rf, seed, age, toolKind, clock);
        // Tool frames use the unwrapped clock.
        if (status == "tool") return Params(status, rf, seed, age, toolKind);
        // Wraps rf into [0, 16384). The trigonometric and noise terms below then get small
        // arguments rather than the very large raw seconds count.
        double ta = MacClock.Anchored(rf);
        OrbParams wall = OrbMotion.Params(status, ta, seed, age, toolKind);
        // Cross-fade across the anchor wrap so the parameters stay continuous
        // during the first 0.6 s after each wrap.
        if (ta >= 0.6 || rf < MacClock.Anchor) return wall;
        // ta + Anchor is the time the unwrapped curve would have reached, so it continues the
        // values shown just before the wrap. Example: rf = 16384.3 gives ta = 0.3 and a mix weight
        // of 0.5 toward the wrapped values. T is then reported on the wrapped clock.
        OrbParams fade = OrbMotion.Params(status, ta + MacClock.Anchor, seed, age, toolKind);
        return OrbMotion.Mix(fade, wall, Smoothstep(0.0, 0.6, ta)) with { T = ta };
    }

    /// <summary>Per-state parameter math. `t` is the state clock;
    /// `age` is seconds since the current transition token settled.</summary>
    public static OrbParams Params(string status, double t, double seed, double age, string? toolKind = null,
                                   DemoLoopClock? clock = null)
    {
        // Defaults describe a plain centred glow with no lights, rings, floor, ripple or grain.
        // Each case overrides only what it uses.
        double ciOff = 0, rsm = 0.12;
        double ctrX = 0.5; double hi = 0, hs = 0.36;
        double l1x = 0.5, l1y = OrbCy, l1s = 0.10, l1i = 0;
        double l2x = 0.5, l2y = OrbCy, l2s = 0.10, l2i = 0;
        double rr = 0, rw = 0.05, ri = 0;
        double rr2 = 0, r2w = 0.05, r2i = 0;
        double floor = 0, ripple = 0, grain = 0, gr = 0.2;

        switch (status)
        {
            case "offline":
                rr = 0.13; rw = 0.032; ri = 0.55; // dead watcher: one slow warning dot
                break;
            case "idle":
            {
                double b = Breath(t, 6, seed * 0.13);                 // period 6 s
                ciOff = 0.62 * (0.9 + 0.1 * b);
                rsm = 0.1;
                hi = 0.18 * (0.9 + 0.1 * b);
                hs = 0.3;
                // With a demo clock, a periodic noise keeps the drift looping. Otherwise slow
                // noise at t·0.05 shifts the centre by a small multiple (0.015) of the noise
                // value.
                ctrX = clock is not null
                    ? 0.5 + 0.015 * OrbNoise.FbmPeriodicX1(t, (float)seed, (float)seed, 0.3f, 3)
                    : 0.5 + 0.015 * OrbNoise.Fbm((float)(t * 0.05 + seed), (float)seed, 0.3f, 1);
                break;
            }
            case "starting":
            {
                // Boot ramps from 0 to 1 over the first 1.4 s after the transition settles.
                double boot = Smoothstep(0, 1.4, age);
                ciOff = 0.85 * boot * (0.92 + 0.08 * Breath(t, 2, seed));
                rsm = 0.08 + 0.05 * boot;
                hi = 0.30 * boot;
                hs = 0.34;
                // The ring starts 0.4 s in and lives 1.6 s. RingEnv is 0 for p outside (0, 1), so
                // the ring is invisible before age 0.4 and after age 2.0, even though rw keeps
                // growing with the unclamped p.
                double p = (age - 0.4) / 1.6;
                rr = 0.12 + 0.50 * EaseOutQuad(Math.Clamp(p, 0, 1));
                rw = 0.05 + 0.03 * p;
                ri = 0.45 * RingEnv(p);
                break;
            }
            case "thinking":
            {
                // Demo-clock periods have the form 60/n, so exactly n cycles fit in 60 s. For
                // example, 60/19 ≈ 3.16 s stands in for 3.2 s.
                double cycleP = clock is null ? 3.2 : 60d / 19d;
                double revP = clock is null ? 5.3 : 60d / 11d;
                double vp = clock is null ? 7.9 : 60d / 8d;
                double pp = clock is null ? 11 : 60d / 5d;
                // condensation: scale 0.88..1.00, 3.2 s
                double cond = Breath(t, cycleP, seed * 0.07);
                ciOff = 0.95 * (0.88 + 0.12 * cond);
                rsm = 0.12; hi = 0.30; hs = 0.36;
                // first light orbits the centre every revP
                double ang = Tau * t / revP + seed;
                // The orbit radius wobbles between 0.12 and 0.18 over the pp period. The y offset
                // is flattened to 0.6 of the radius, making the path an ellipse.
                double r = 0.15 + 0.03 * Math.Sin(Tau * t / pp + seed);
                l1x = 0.5 + r * Math.Cos(ang);
                l1y = OrbCy + 0.6 * r * Math.Sin(ang);
                l1s = 0.10; l1i = 0.30;
                // second light on a slower counter-rotating path
                double hph = -Tau * t / vp + 2.1 + seed * 1.7;
                l2x = 0.5 + 0.17 * Math.Cos(hph);
                l2y = OrbCy + 0.6 * 0.17 * Math.Sin(hph);
                l2s = 0.11; l2i = 0.26;
                grain = 0.10; gr = clock is null ? 0.22 : 13d / 60d;
                break;
            }
            case "tool":
            {
                // The arm positions from ToolMotion are scaled into orb space: ±0.36 horizontally
                // and ±0.11 vertically around the centre. Tk brightens the centre and HeartDip
                // dims it.
                var m = ToolMotion.Frosted(toolKind ?? "other", t, (float)seed, clock);
                ciOff = 0.64 * (1 + 0.2 * m.Tk - m.HeartDip);
                rsm = 0.095; hi = 0.22 * (1 + 0.12 * m.Tk); hs = 0.32;
                grain = 0;
                l1x = 0.5 + 0.36 * m.M1.X; l1y = OrbCy + 0.11 * m.M1.Y;   // solid arm
                l1s = 0.052; l1i = 0.95 * m.M1.I;
                l2x = 0.5 + 0.36 * m.M2.X; l2y = OrbCy + 0.11 * m.M2.Y;   // shadow arm
                l2s = 0.0624; l2i = 0.57 * m.M2.I;
                break;
            }
            case "streaming":
            {
                ciOff = 0.9;
                rsm = 0.13;
                hi = 0.36;
                hs = 0.37;
                ripple = 0.20;
                grain = 0.05;
                gr = 0.15;
                break;
            }
            case "waitingPermission":
            {
                double perP = clock is null ? 1.6 : 30d / 19d;
                double breath = Breath(t, perP);
                // The look escalates with waiting time. Strengthen ramps between 30 and 60 s, and
                // ring3 between 120 and 180 s.
                double strengthen = Smoothstep(30, 60, age);
                double ring3 = Smoothstep(120, 180, age);
                ciOff = (0.72 + 0.45 * breath) * (1 + 0.12 * ring3);
                rsm = 0.14 + 0.02 * breath;
                hi = 0.26 + 0.12 * strengthen;
                hs = 0.33 + 0.05 * ring3;
                floor = 0.1 * strengthen + 0.06 * ring3;
                // The first ring runs half a period out of phase with the second. The second (ph2)
                // is only visible once ring3 has ramped in, because its intensity is multiplied by
                // ring3.
                double ph = Fract(t / perP + 0.5);
                rr = 0.16 + 0.50 * EaseOutQuad(ph);
                rw = 0.075 + 0.03 * ph;
                ri = (0.5 + 0.25 * strengthen) * RingEnv(ph);
                double ph2 = Fract(t / perP);
                rr2 = 0.16 + 0.50 * EaseOutQuad(ph2);
                r2w = 0.075 + 0.03 * ph2;
                r2i = 0.4 * ring3 * RingEnv(ph2);
                // A short flare after the transition brightens the centre by up to 35% and the
                // highlight by up to 30%. It starts at 0 at age 0.
                double f = Flare(age);
                ciOff *= 1 + 0.35 * f;
                hi *= 1 + 0.3 * f;
                break;
            }
            case "waitingQuestion":
            {
                // p2 = 0.65·p(φ−0.24): double pulse
                double q = Fract(t / 2);
                double p = Pulse(q, 0) + 0.65 * Pulse(q, 0.24);
                double s1 = Smoothstep(30, 60, age);
                double s2 = Smoothstep(120, 180, age);
                ciOff = 0.5 + 0.6 * p * (1 + 0.2 * s1);
                rsm = 0.115 + 0.045 * p;
                hi = 0.24 + 0.10 * p + 0.12 * s1;
                hs = 0.34;
                floor = 0.08 + 0.10 * s1 + 0.08 * s2;
                rr = 0.14 + 0.45 * EaseOutQuad(q);
                rw = 0.05 + 0.03 * q;
                // This ring only appears after 120 s of waiting, since s2 is 0 before that.
                ri = 0.35 * s2 * RingEnv(q);
                double fq = Flare(age);
                ciOff *= 1 + 0.35 * fq;
                hi *= 1 + 0.3 * fq;
                break;
            }
            case "done":
            {
                ciOff = 0.82;
                rsm = 0.13;
                hi = 0.3;
                hs = 0.38;
                grain = 0.03; gr = clock is null ? 0.04 : 1d / 30d;
                // completion ping every 8 s
                double period = clock is null ? 8d : 7.5;
                // The ping occupies the first 32% of each period. Once pPh/0.32 reaches 1, the
                // radius and width hold and RingEnv returns 0, so the ring is hidden for the rest
                // of the period.
                double pPh = Fract((t + seed * 3) / period);
                rr = 0.12 + 0.45 * EaseOutQuad(Math.Min(pPh / 0.32, 1));
                rw = 0.06 + 0.04 * Math.Min(pPh / 0.32, 1);
                ri = 0.22 * RingEnv(pPh / 0.32);
                double f = Flare(age);
                ciOff *= 1 + 0.3 * f;
                hi *= 1 + 0.3 * f;
                break;
            }
            case "error":
            {
                // Periodic noise variants loop over the demo clock using whole cycle counts (78
                // and 27 per 60 s). The other branch samples plain value noise at the equivalent
                // rates.
                double fail = clock is not null
                    ? 0.88 + 0.12 * OrbNoise.VNoisePeriodicX((float)(78d * t / 60d), (float)seed, 3.1f, 78)
                    : 0.88 + 0.12 * OrbNoise.VNoise((float)(t * 1.3), (float)seed, 3.1f);
                double deep = clock is not null
                    ? Smoothstep(0.55, 0.8, OrbNoise.VNoisePeriodicX((float)(27d * t / 60d), (float)(seed + 7), 1.3f, 27))
                    : Smoothstep(0.55, 0.8, OrbNoise.VNoise((float)(t * 0.45), (float)(seed + 7), 1.3f));
                // When deep saturates at 1, the centre dims by a quarter.
                ciOff = 0.9 * fail * (1 - 0.25 * deep);
                rsm = 0.12; hi = 0.28 * fail; hs = 0.34;
                floor = 0.18;
                grain = 0.06;
                gr = 0.5;                          // staticky error
                double f = Flare(age);
                ciOff *= 1 + 0.35 * f; hi *= 1 + 0.3 * f;
                break;
            }
            case "compacting":
            {
                // The ring contracts from radius 0.52 to 0.10 over each 2.4 s cycle, easing in so
                // it collapses fastest at the end.
                double c = Fract(t / 2.4 + seed * 0.1);   // period 2.4 s
                rr = 0.52 - 0.42 * EaseInQuad(c);
                rw = 0.06 - 0.02 * c;
                ri = 0.45 * Smoothstep(0, 0.12, c) * (1 - Smoothstep(0.8, 1, c));
                // Two Gaussians sit at c = 0.97 and c = −0.03, one period apart. The centre flash
                // peaks as the ring collapses and stays continuous across the cycle seam.
                double col = Math.Exp(-0.5 * Math.Pow((c - 0.97) / 0.07, 2)) +
                             Math.Exp(-0.5 * Math.Pow((c + 0.03) / 0.07, 2));
                ciOff = 0.6 + 0.35 * col;
                rsm = 0.11;
                hi = 0.26;
                hs = 0.36 - 0.08 * c;
                break;
            }
            default:
                // Any status not listed falls back to the still look, marked as not animated.
                return OrbParams.Still with { Animated = false };
        }

        // Centre and light sizes are scaled by 1.298 on output. Intensities for the centre and
        // lights are divided by OrbBlur; ring values pass through unscaled.
        double size = 1.298;
        var (l1, l1y2) = Zoom(l1x, l1y);
        var (l2, l2y2) = Zoom(l2x, l2y);
        return new OrbParams(
            Ci: ciOff / OrbBlur, Cs: rsm * size,
            Cx: ctrX, Cy: OrbCy,
            Hi: hi, Hs: hs,
            L1x: l1, L1y: l1y2, L1s: l1s * size, L1i: l1i / OrbBlur,
            L2x: l2, L2y: l2y2, L2s: l2s * size, L2i: l2i / OrbBlur,
            Rr: rr, Rw: rw, Ri: ri,
            R2r: rr2, R2w: r2w, R2i: r2i, Floor: floor,
            Animated: true, Ripple: ripple, Grain: grain,
            GrainRate: gr, T: t, Seed: seed);

        (double X, double Y) Zoom(double x, double y)
            => (ctrX + (x - ctrX) * OrbZoom,
                OrbCy + (y - OrbCy) * OrbZoom);
    }

    /// <summary>Session-level parameters: working maps to thinking; idle, done
    /// and offline share one still look, with a faint breath while idle.</summary>
    public static OrbParams SessionParams(string status, double rf, double seed, double age, string? toolKind = null,
                                          DemoLoopClock? clock = null)
    {
        // Only idle, done and offline, after mapping working to thinking, take the fixed look
        // below. Every other status goes through the normal state path.
        string st = status == "working" ? "thinking" : status;
        if (st is not ("idle" or "done" or "offline"))
            return StateParams(st, rf, seed, age, toolKind, clock);

        bool idle = st == "idle";
        double ta = clock is null ? MacClock.Anchored(rf) : rf;
        // In the idle state the centre intensity breathes ±0.025 around its base (before division
        // by OrbBlur), on the same 6 s breath used by Params.
        double brM = idle ? 0.05 * (Breath(ta, 6, seed * 0.13) - 0.5) : 0;
        return OrbParams.Still with
        {
            Ci = 0.88549 + brM / OrbBlur, Cs = 0.16397,
            Hi = 0.26825, Hs = 0.35465,
            Animated = idle, T = idle ? ta : 0, Seed = seed
        };
    }

    /// <summary>Linear interpolation of all state parameters; ring radii are
    /// only mixed while both rings are visible.</summary>
    public static OrbParams Mix(OrbParams a, OrbParams b, double k, bool stableGrainClock = false)
    {
        // Clamping the weight means k beyond 0..1 returns exactly a or b for every interpolated
        // field.
        k = Math.Clamp(k, 0, 1);
        double L(double x, double y) => x + (y - x) * k;
        // A ring's radius is interpolated only when both sides show that ring. Otherwise the
        // visible side's radius is kept, so a ring fading in or out doesn't also sweep its radius.
        // If neither side shows it, a's radius is used.
        double rr = a.Ri > 0 && b.Ri > 0 ? L(a.Rr, b.Rr) : (b.Ri > 0 ? b.Rr : a.Rr);
        double r2 = a.R2i > 0 && b.R2i > 0 ? L(a.R2r, b.R2r) : (b.R2i > 0 ? b.R2r : a.R2r);
        // With stableGrainClock, if either side has no grain, the rate comes from the side that
        // has grain. This keeps the grain animation speed fixed while grain fades.
        double grainRate = stableGrainClock && (a.Grain == 0 || b.Grain == 0)
            ? (b.Grain > 0 ? b.GrainRate : a.GrainRate) : L(a.GrainRate, b.GrainRate);
        // Animated is true if either side is animated. Seed always comes from b.
        return new OrbParams(L(a.Ci, b.Ci), L(a.Cs, b.Cs), L(a.Cx, b.Cx), L(a.Cy, b.Cy),
                             L(a.Hi, b.Hi), L(a.Hs, b.Hs),
                             L(a.L1x, b.L1x), L(a.L1y, b.L1y), L(a.L1s, b.L1s), L(a.L1i, b.L1i),
                             L(a.L2x, b.L2x), L(a.L2y, b.L2y), L(a.L2s, b.L2s), L(a.L2i, b.L2i),
                             rr, L(a.Rw, b.Rw), L(a.Ri, b.Ri),
                             r2, L(a.R2w, b.R2w), L(a.R2i, b.R2i), L(a.Floor, b.Floor),
                             a.Animated || b.Animated,
                             L(a.Ripple, b.Ripple), L(a.Grain, b.Grain), grainRate,
                             L(a.T, b.T), b.Seed);
    }

    /// <summary>Text-zone protection value: 0.5 in the body, 1 in the support ring.</summary>
    public static double TextZone(double v) => 0.5 + 0.5 * Smoothstep(0.28, 0.56, v);
}

/// <summary>macOS reference-date host clock: seconds since 2001-01-01,
/// t = mac − 16384·floor(mac/16384).</summary>
public static class MacClock
{
    /// <summary>
    /// ReferenceEpochS is the offset subtracted from Unix seconds to get the reference-date seconds
    /// count.
    /// </summary>
    public const double ReferenceEpochS = 978307200.0;
    public const double Anchor = 16384.0;

    public static double RefSeconds(double hostNowMs) => hostNowMs / 1000.0 - ReferenceEpochS;
    /// <summary>
    /// Floor-based wrap into [0, Anchor), which also works for negative t. For example,
    /// Anchored(16390) is 6.
    /// </summary>
    public static double Anchored(double t) => t - Math.Floor(t / Anchor) * Anchor;
}

/// <summary>Deterministic per-session seed: FNV-1a 64 over the UTF-8 session id,
/// seed = 0.3 + (h mod 8501)/1000 ∈ [0.3,8.8).</summary>
public static class OrbSeeds
{
    /// <summary>
    /// The split allows at most three pieces, so a session id that itself contains '/' stays whole
    /// in parts[2].
    /// </summary>
    public static double OfUid(string uid)
    {
        // "hook/<port>/<sessionId>" seeds from the session id; anything with
        // fewer segments is used as is.
        string[] parts = uid.Split('/', 3, StringSplitOptions.None);
        return Of(parts.Length > 2 ? parts[2] : uid);
    }

    public static ulong Fnv1a64(string id)
    {
        // These are the standard FNV-1a 64-bit offset basis and prime. The multiply wraps modulo
        // 2^64 as unchecked ulong arithmetic.
        const ulong offset = 14695981039346656037UL, prime = 1099511628211UL;
        ulong h = offset;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(id))
        {
            h = (h ^ b) * prime;
        }
        return h;
    }

    /// <summary>Per-session seed from the UTF-8 FNV-1a of the session identifier.</summary>
    public static double Of(string id)
        => 0.3 + Fnv1a64(id) % 8501 / 1000.0;
}

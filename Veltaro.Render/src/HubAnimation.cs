using Veltaro.PhonePad;

namespace Veltaro.Render;

/// <summary>
/// Java's 48-bit linear congruential generator, reproduced so that a seed yields the
/// same stream of doubles as java.util.Random.
/// </summary>
internal sealed class JavaRandom(long seed)
{
    /// <summary>
    /// The seed is scrambled and masked to 48 bits exactly as java.util.Random does, so the first
    /// double matches for the same seed.
    /// </summary>
    private long seed = (seed ^ 0x5DEECE66DL) & ((1L << 48) - 1);

    private int Next(int bits)
    {
        seed = (seed * 0x5DEECE66DL + 0xBL) & ((1L << 48) - 1);
        // Unsigned shift keeps the top bits; the int cast wraps like Java's, which matters for
        // 32-bit draws.
        return (int)(seed >>> (48 - bits));
    }

    /// <summary>((next26 &lt;&lt; 27) + next27) * 2^-53.</summary>
    public double NextDouble() => (((long)Next(26) << 27) + Next(27)) * (1.0 / (1L << 53));
}

/// <summary>
/// The JVM's string hash — a pure function of the UTF-16 code units, which is why C#
/// has to spell it out rather than reach for its randomized one.
/// </summary>
internal static class JavaString
{
    public static int HashCode(string s)
    {
        int h = 0;
        foreach (char c in s)
        {
            // Wraps on overflow like Java's int arithmetic, as long as the project does not enable
            // checked arithmetic.
            h = 31 * h + c;
        }

        return h;
    }
}

/// <summary>
/// A small animated wave whose amplitude and color follow the counts of working,
/// waiting and failing sessions. Update eases the channels toward their target;
/// the frame methods turn a sample into a polyline.
/// </summary>
public sealed class HubWave
{
    /// <summary>Seconds from the Unix epoch to 2001-01-01.</summary>
    public const double UnixTo2001 = 978307200;

    public sealed record Target(
        double E, double W, double R,
        double Red, double Green, double Blue)
    {
        /// <summary>The working count is capped at 8.</summary>
        public static Target FromCounts(int working, int waiting, int errors, uint color)
        {
            // E is sqrt(working / 8), so 2 working gives 0.5 and 8 or more gives 1; negative
            // counts count as 0.
            return new Target(
                Math.Sqrt(Math.Min(8, Math.Max(0, working)) / 8.0),
                waiting > 0 ? 1 : 0,
                errors > 0 && waiting == 0 ? 1 : 0,
                ((color >> 16) & 0xFF) / 255.0,
                ((color >> 8) & 0xFF) / 255.0,
                (color & 0xFF) / 255.0);
        }

        internal double[] Channels() => [E, W, R, Red, Green, Blue];
    }

    public sealed record Sample(
        double E, double W, double R, double Red, double Green, double Blue, bool Active);

    public readonly record struct Point(double X, double Y);

    /// <summary>
    /// Equality compares the points element by element; the hash uses only their count.
    /// </summary>
    public sealed record Frame(
        IReadOnlyList<Point> Points, uint Color, double Alpha, double StrokeWidth)
    {
        public bool Equals(Frame? o)
        {
            return o is not null && Points.SequenceEqual(o.Points)
                && Color == o.Color && Alpha == o.Alpha && StrokeWidth == o.StrokeWidth;
        }

        /// <summary>
        /// Equal frames have equal point counts, colors and alphas, so hashing the count alone
        /// keeps the equality contract.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Points.Count, Color, Alpha);
    }

    private double[] values = new double[6];
    private double[] velocities = new double[6];
    private double[] targets = new double[6];
    private double? previousTime;
    private Basis? basis;

    // Critically damped spring at ω = 8, so the channels settle without overshoot.
    public Sample Update(double t, Target target, bool reducedMotion = false)
    {
        var next = target.Channels();

        // A missing clock, a clock that went backwards or reduced motion snaps the channels to the
        // target with zero velocity instead of easing.
        if (previousTime is not double p || t < p || reducedMotion)
        {
            values = (double[])next.Clone();
            Array.Clear(velocities);
        }
        else
        {
            double dt = t - p;
            // Exact step of the damped spring solution, so a long gap between frames still lands
            // near the target rather than overshooting.
            double damp = Math.Exp(-8 * dt);
            for (int i = 0; i < values.Length; i++)
            {
                double x = values[i] - targets[i];
                double v = velocities[i] + 8 * x;
                // Displacement and velocity are advanced from the old target, then the new target
                // is stored below, so a target change only takes effect on the next step.
                values[i] = targets[i] + (x + v * dt) * damp;
                velocities[i] = (velocities[i] - 8 * v * dt) * damp;
            }
        }

        targets = next;
        previousTime = t;

        // Settled means every channel is within 1e-4 of its target and moving slower than 8e-4 per
        // second.
        bool settled = Enumerable.Range(0, values.Length).All(
            i => Math.Abs(values[i] - targets[i]) <= 1e-4 && Math.Abs(velocities[i]) <= 8e-4);

        return new Sample(
            values[0], values[1], values[2], values[3], values[4], values[5],
            !reducedMotion && !(values[0] + values[1] + values[2] <= 1e-4 && settled));
    }

    /// <summary>The hub card's geometry, derived from its size.</summary>
    public Frame PhoneFrame(double width, double height, double density, double t,
        Sample sample, bool reducedMotion = false)
    {
        return MakeFrame(
            left: 56 * density,
            right: width - 104 * density,
            baseline: height - 6.5 * density,
            amplitude: 2.4 * Math.Min(width / 696, height / 150),
            stroke: 2 * Math.Min(width / 696, height / 150),
            t: t, sample: sample, reducedMotion: reducedMotion);
    }

    /// <summary>
    /// One sample every other pixel. The basis is cached and rebuilt only when the
    /// segment count changes.
    /// </summary>
    public Frame MakeFrame(double left, double right, double baseline, double amplitude,
        double stroke, double t, Sample sample, bool reducedMotion = false)
    {
        uint Component(double c) => (uint)KMath.RoundHalfUp(Math.Clamp(c, 0, 1) * 255);

        // One segment per 2 px, at least one, so an empty or inverted span still yields two points
        // and no division by zero.
        int segments = Math.Max(1, (int)Math.Ceiling(Math.Max(0, right - left) / 2));
        var basis = this.basis is { Segments: var s } && s == segments
            ? this.basis
            : this.basis = new Basis(segments);

        // Reduced motion freezes the wave at q = 0.4; otherwise the clock is read one 60 Hz frame
        // ahead.
        double q = reducedMotion ? 0.4 : t + 1.0 / 60.0;
        double p1 = Phase(q, 4.7), p2 = Phase(q, 4.7 * Math.Sqrt(2)), p3 = Phase(q, 6.1 * Math.Sqrt(2));
        double p4 = Phase(q, 9 * Math.Sqrt(2)), hb = Heartbeat(q);
        // Example: E = 1, W = 0, R = 0 gives amp 2; the heartbeat only adds when sessions are
        // waiting.
        double amp = 2 * sample.E + sample.W * (0.75 + 0.45 * hb) + 0.7 * sample.R;

        double s1 = Math.Sin(p1), c1 = Math.Cos(p1), s2 = Math.Sin(p2), c2 = Math.Cos(p2);
        double s3 = Math.Sin(p3), c3 = Math.Cos(p3), s4 = Math.Sin(p4), c4 = Math.Cos(p4);

        var points = new Point[segments + 1];
        for (int i = 0; i <= segments; i++)
        {
            double w = 0.78 * (basis.S1[i] * c1 - basis.C1[i] * s1)
                + 0.22 * (basis.S2[i] * c2 + basis.C2[i] * s2);
            double bk = 0.5 * sample.W * hb * (basis.S3[i] * c3 - basis.C3[i] * s3);
            double lt = 0.45 * sample.R * (basis.S4[i] * c4 - basis.C4[i] * s4);
            points[i] = new Point(
                left + (right - left) * i / segments,
                baseline + amplitude * (basis.G[i] * (0.12 + amp * w + bk + lt)));
        }

        // Only RGB is packed; the top byte is always zero and opacity travels separately as Alpha.
        uint argb = (Component(sample.Red) << 16) | (Component(sample.Green) << 8) | Component(sample.Blue);
        // Alpha is capped at 0.85; with E = 1, W = 1, hb = 1, R = 0 the sum is 0.82.
        double alpha = Math.Min(0.85, 0.3 + 0.22 * sample.E + sample.W * (0.15 + 0.15 * hb)
            + 0.08 * sample.R);
        return new Frame(points, argb, alpha, stroke);
    }

    /// <summary>
    /// q is reduced modulo the period first, so large clock values keep their precision
    /// in the sine and cosine.
    /// </summary>
    public static double Phase(double q, double period)
    {
        // A negative q leaves a negative remainder, which still gives a valid angle for sine and
        // cosine.
        return 2 * Math.PI * (q % period) / period;
    }

    /// <summary>
    /// Smoothstep of a raised cosine with a 1.6s period: zero at whole periods, one
    /// halfway between.
    /// </summary>
    public static double Heartbeat(double t)
    {
        double b = 0.5 - 0.5 * Math.Cos(Phase(t, 1.6));
        return b * b * (3 - 2 * b);
    }

    /// <summary>
    /// Per-point basis terms, computed once per segment count.
    /// </summary>
    private sealed class Basis
    {
        public readonly int Segments;
        public readonly double[] G, S1, C1, S2, C2, S3, C3, S4, C4;

        public Basis(int segments)
        {
            Segments = segments;
            int n = segments + 1;
            G = new double[n]; S1 = new double[n]; C1 = new double[n];
            S2 = new double[n]; C2 = new double[n]; S3 = new double[n];
            C3 = new double[n]; S4 = new double[n]; C4 = new double[n];

            for (int i = 0; i <= segments; i++)
            {
                double fx = (double)i / segments;
                double srch = Math.Sin(Math.PI * fx);
                // The sine-squared envelope pins both ends to the baseline; the ends are set to
                // exactly zero rather than relying on sin(π) being tiny.
                G[i] = i == 0 || i == segments ? 0 : srch * srch;

                double u = 2.3 * Math.PI * fx;
                S1[i] = Math.Sin(u); C1[i] = Math.Cos(u);

                double v = 4.2 * Math.PI * fx + 0.8;
                S2[i] = Math.Sin(v); C2[i] = Math.Cos(v);

                double vb = 1.3 * Math.PI * fx;
                S3[i] = Math.Sin(vb); C3[i] = Math.Cos(vb);

                double vl = 4.8 * Math.PI * fx;
                S4[i] = Math.Sin(vl); C4[i] = Math.Cos(vl);
            }
        }
    }
}

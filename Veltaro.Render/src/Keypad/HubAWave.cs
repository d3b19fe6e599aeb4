using SkiaSharp;

namespace Veltaro.Render.Keypad;

/// <summary>Wave stroke for the hub key: a quiet baseline that swells with activity, pulses while waiting and gains
/// a faster ripple on errors.</summary>
public static class HubAWave
{
    /// <summary>
    /// Maps t onto 0..2π within one period, e.g. t = 2.4 with period 1.6 gives 0.8/1.6·2π = π. A
    /// negative t leaves a negative remainder and so a negative phase.
    /// </summary>
    public static double Phase(double t, double period)
        => t % period / period * Math.Tau;
    /// <summary>Smoothstepped pulse with a 1.6 second period.</summary>
    public static double Heartbeat(double t)
    {
        // Raised cosine in 0..1: it is 0 at t = 0 and 1 at t = 0.8, and smoothstep then flattens
        // both ends of each beat.
        var phase = 0.5 - 0.5 * Math.Cos(Phase(t, 1.6));
        return phase * phase * (3 - 2 * phase);
    }
    public static double Offset(double u, double t, HubAWaveValues v)
    {
        // sin² envelope pins the wave to zero at both ends (u = 0 and u = 1) and is 1 at the
        // middle.
        var window = Math.Pow(Math.Sin(Math.PI * u), 2);
        var heart = Heartbeat(t);
        // Two drifting modes make up the base motion; the second period is scaled by √2, so the
        // two never fall back into step.
        var fleet = 0.78 * Math.Sin(2 * Math.PI * 1.15 * u - Phase(t, 4.7))
            + 0.22 * Math.Sin(2 * Math.PI * 2.1 * u + Phase(t, 4.7 * Math.Sqrt(2)) + 0.8);
        // With nothing active amp is 0 and only the 0.12 bias is left, leaving a still, slightly
        // raised arc.
        var amp = 2 * v.Energy + v.Waiting * (0.75 + 0.45 * heart) + 0.7 * v.Error;
        var first = 0.5 * v.Waiting * heart * Math.Sin(2 * Math.PI * 0.65 * u - Phase(t, 6.1 * Math.Sqrt(2)));
        var second = 0.45 * v.Error * Math.Sin(2 * Math.PI * 2.4 * u - Phase(t, 9 * Math.Sqrt(2)));
        // This must stay equal to Basis.Offset with Coefficients for the same u and t, since
        // Stroke draws through that form.
        return window * (0.12 + amp * fleet + first + second);
    }
    /// <summary>For a stroke, the phase and excitation are per-frame constants; only u varies along the path. The nine
    /// per-u values --- envelope plus the eight mode bases --- are therefore computed once per sample position.</summary>
    public sealed class Basis
    {
        private readonly double envelope, s1, c1, s2, c2, s3, c3, s4, c4;
        public Basis(double u)
        {
            // Same envelope as Offset; all nine values depend only on u, so a cached array of
            // these stays valid across frames.
            envelope = Math.Pow(Math.Sin(Math.PI * u), 2);
            s1 = Math.Sin(2 * Math.PI * 1.15 * u); c1 = Math.Cos(2 * Math.PI * 1.15 * u);
            s2 = Math.Sin(2 * Math.PI * 2.1 * u + 0.8); c2 = Math.Cos(2 * Math.PI * 2.1 * u + 0.8);
            s3 = Math.Sin(2 * Math.PI * 0.65 * u); c3 = Math.Cos(2 * Math.PI * 0.65 * u);
            s4 = Math.Sin(2 * Math.PI * 2.4 * u); c4 = Math.Cos(2 * Math.PI * 2.4 * u);
        }
        /// <summary>
        /// Expands sin(a ± p) into sin a·cos p ± cos a·sin p, so each term needs one multiply per
        /// mode.
        /// </summary>
        public double Offset(Coefficients c)
            => envelope * (0.12 + s1 * c.S1 + c1 * c.C1 + s2 * c.S2 + c2 * c.C2 + s3 * c.S3 + c3 * c.C3 + s4 * c.S4 + c4 * c.C4);
    }
    /// <summary>Per-frame coefficients ---  the phases and amplitudes above are fixed within a frame, so each mode's
    /// sine and cosine enter the offset only through a constant scale in front of the shared u-only bases in Basis.</summary>
    public sealed class Coefficients
    {
        public readonly double S1, C1, S2, C2, S3, C3, S4, C4;
        public Coefficients(HubAWaveValues v, double t)
        {
            var heart = Heartbeat(t);
            // Must match amp in Offset term for term, or the drawn stroke would differ from
            // Offset.
            var amp = 2 * v.Energy + v.Waiting * (0.75 + 0.45 * heart) + 0.7 * v.Error;
            var p1 = Phase(t, 4.7);
            var p2 = Phase(t, 4.7 * Math.Sqrt(2));
            var p3 = Phase(t, 6.1 * Math.Sqrt(2));
            var p4 = Phase(t, 9 * Math.Sqrt(2));
            // Mode 1 subtracts its phase, sin(a − p) = sin a cos p − cos a sin p, hence the
            // negative cosine scale; mode 2 adds its phase, so C2 is positive.
            S1 = 0.78 * amp * Math.Cos(p1); C1 = -0.78 * amp * Math.Sin(p1);
            S2 = 0.22 * amp * Math.Cos(p2); C2 = 0.22 * amp * Math.Sin(p2);
            S3 = 0.5 * v.Waiting * heart * Math.Cos(p3); C3 = -0.5 * v.Waiting * heart * Math.Sin(p3);
            S4 = 0.45 * v.Error * Math.Cos(p4); C4 = -0.45 * v.Error * Math.Sin(p4);
        }
    }
    public sealed class Stroke
    {
        private readonly Dictionary<int, Basis[]> bases = [];
        /// <summary>The bases depend only on the segment count, so they are built once per count and reused until it
        /// changes; at most four counts are kept.</summary>
        public void Draw(KeyCanvas ctx, HubAWaveValues v, double clock, int width, int height, bool still, bool phone = false)
        {
            // An aspect ratio of at least 2.6 selects the wide layout, designed on a 700×150 grid;
            // other sizes use a 118×118 grid.
            var wide = width / (double)height >= 2.6;
            var sx = width / (phone ? 696.0 : (wide ? 700.0 : 118.0));
            var sy = height / (wide ? 150.0 : 118.0);
            var s = Math.Min(sx, sy);
            // Still frames always sample t = 0.4, so a static render looks the same each time;
            // live frames look one 60 Hz frame ahead.
            var at = still ? 0.4 : clock + 1.0 / 60.0;
            // The phone layout uses absolute pixels and ignores sx. Note that the ternary groups
            // as phone ? 112 : (…)·sx.
            var x0 = phone ? 112.0 : (wide ? 24.0 : 8.0) * sx;
            var x1 = phone ? width - 320.0 : (wide ? 652.0 : 102.0) * sx;
            var y = (phone ? 137.0 : wide ? 132.0 : 113.0) * sy;
            var scale = s * (wide ? 2.4 : 1);
            var alpha = 0.3 + 0.22 * v.Energy + v.Waiting * (0.15 + 0.15 * Heartbeat(at)) + 0.08 * v.Error;
            // About one segment per 2 px of span, e.g. x1 = 600 gives 300 segments and 301 sample
            // points.
            var segments = (int)Math.Ceiling(x1 / 2.0);
            if (!bases.TryGetValue(segments, out var b))
            {
                // Clearing everything rather than evicting one entry keeps the cache at no more
                // than four arrays when sizes keep changing.
                if (bases.Count >= 4) bases.Clear();
                b = [.. Enumerable.Range(0, segments + 1).Select(i => new Basis(i / (double)segments))];
                bases[segments] = b;
            }
            var coefficients = new Coefficients(v, at);
            using var path = new SKPath();
            for (var i = 0; i < b.Length; i++)
            {
                var x = x0 + x1 * i / segments; var off = y + scale * b[i].Offset(coefficients);
                if (i == 0) path.MoveTo((float)x, (float)off); else path.LineTo((float)x, (float)off);
            }
            // Round to nearest: 0.5 maps to 128 rather than 127. Clamping keeps the value inside
            // the byte range.
            var red = (byte)(Math.Clamp(v.Red, 0, 1) * 255 + 0.5); var green = (byte)(Math.Clamp(v.Green, 0, 1) * 255 + 0.5);
            var blue = (byte)(Math.Clamp(v.Blue, 0, 1) * 255 + 0.5);
            ctx.Draw(path, ((uint)red << 16) | ((uint)green << 8) | blue, Math.Min(0.85, alpha), (float)(2 * s), SKStrokeCap.Round, SKStrokeJoin.Round, 0f, 0f, false);
        }
    }
}

using Veltaro.PhonePad;

namespace Veltaro.Render;

/// <summary>
/// Motes drifting across the hub's dust band. Each frame depends only on the seed and
/// the clock, so it can be recomputed from scratch at any time.
/// </summary>
public sealed class HubDust
{
    private const int Count = 24;

    private readonly int width;
    private readonly double density;
    private readonly PhoneHub.Rect band;
    private readonly double inset;

    private readonly double[] phase = new double[Count], speed = new double[Count];
    private readonly double[] vertical = new double[Count], sizes = new double[Count];

    public HubDust(int width, int height, double density = 2, long seed = 0x4F524254L)
    {
        this.width = width;
        this.density = density;
        band = PhoneHub.DustBand(height, density);
        inset = 20 * density;

        var random = new JavaRandom(seed);
        for (int i = 0; i < Count; i++)
        {
            phase[i] = random.NextDouble();
            speed[i] = 0.002 + random.NextDouble() * 0.003;
            vertical[i] = random.NextDouble();
            sizes[i] = (0.25 + random.NextDouble() * 0.35) * density;
        }
    }

    public Frame CreateFrame() => new(Count);

    /// <summary>Fills o with the motes' positions, sizes and colors at nowMs.</summary>
    public void Render(long nowMs, bool reducedMotion, Frame o)
    {
        // Reduced motion pins every mote at its clock-zero position.
        double t = reducedMotion ? 0 : nowMs / 1000.0;
        double travel = Math.Max(0, width - 2 * inset);
        for (int i = 0; i < Count; i++)
        {
            double x = phase[i] + t * speed[i];
            // Keeps only the fraction, so each mote wraps back to the left edge after crossing.
            x -= Math.Floor(x);
            // When the card is narrower than two insets, travel is zero and every mote sits at the
            // centre.
            o.X[i] = (float)(Math.Min(inset, width / 2.0) + travel * x);
            // Vertical bob.
            double y = vertical[i] * 2 * Math.PI + t * 0.09;
            o.Y[i] = (float)(band.Y + band.Height * 0.5
                + Math.Max(0, band.Height * 0.5 - sizes[i]) * Math.Sin(y));
            o.Radius[i] = (float)sizes[i];

            // Every 8th mote brightens briefly on a 13s cycle.
            double lift = reducedMotion || i % 8 != 0 ? 0
                : Math.Pow(Math.Max(0, Math.Cos(2 * Math.PI * (t / 13 + phase[i]))), 12);
            // Fades a mote in over the first 5% of its path and out over the last 5%.
            double reveal = Math.Min(1, Math.Min(x, 1 - x) * 20); // soft travel edges
            int gray = KMath.RoundHalfUp((reducedMotion ? 10 : 16 + 20 * lift) * reveal);
            // The computed gray level becomes the alpha byte over one of two fixed tints
            // alternating by index.
            o.Colors[i] = (gray << 24) | (i % 2 == 0 ? 0xEFD4A8 : 0xE8BEB0);
        }
    }

    public sealed class Frame
    {
        public readonly float[] X, Y, Radius;
        public readonly int[] Colors;

        internal Frame(int count)
        {
            X = new float[count];
            Y = new float[count];
            Radius = new float[count];
            Colors = new int[count];
        }
    }
}

using System.Linq;
using System.Runtime.CompilerServices;
namespace Veltaro.Render.Keypad;
/// <summary>
/// Precomputed light tables for the keypad renderer: separable Gaussian factors along x and y for the pips, their halos,
/// the dots and the glow, with tails below 1e-15 flushed to exact zero, plus the live columns and rows of the dots.
/// </summary>
public sealed class HubLightScratch
{
    public readonly int Width;
    public readonly int Height;

    public readonly byte[] XMask;
    public readonly byte[] YMask;

    public readonly int[] PipLo = new int[8];
    public readonly int[] PipHi = new int[8];

    public readonly bool[] PipContiguous = new bool[8];

    public readonly float[] GlowX;
    public readonly float[] GlowY;
    public readonly float[] PipRow;
    public readonly float[] HaloRow;
    public readonly float[] DotRow;
    public readonly float[][] PipBase;
    public readonly float[][] HaloBase;
    public readonly float[][] DotX;
    public readonly float[] PipX;
    public readonly float[] HaloX;

    /// <summary>The largest values of <see cref="PipRow"/> and <see cref="HaloRow"/> after flushing.</summary>
    public readonly float PipPeak;
    public readonly float HaloPeak;

    public readonly float[] GlowR;
    public readonly float[] GlowG;
    public readonly float[] GlowB;

    /// <summary>Dot live-cell membership: per column a bit for each dot whose x factor is nonzero there, per row 255 where
    /// the dot row factor is nonzero.</summary>
    public readonly byte[] DotXLive;
    public readonly byte[] DotYLive;

    public Ramp GlowRamp;
    public float GlowLevel = float.NaN;

    public HubLightScratch(int width, int height, bool flushTails = true)
    {
        Width = width; Height = height;
        float W = width, H = height;
        float square = H / W;
        // Pixel-centre coordinates: u = (pixel+0.5)/resolution.
        float[] xc = Enumerable.Range(0, width).Select(i => (i + 0.5f) / W).ToArray();
        float[] b  = Enumerable.Range(0, height).Select(i => (i + 0.5f) / H).ToArray();
        float a = 0.85169494f;      // pip centre v
        float pipS = 0.024f, haloS = 0.065f, dotS = 0.011016949f;
        // The glow centre at v=1.1 lies below the surface, so only its upper flank shows.
        GlowX = Gaussian(xc, 0.5f, 0.55f); GlowY = Gaussian(b, 1.1f, 0.24f);
        PipRow = Gaussian(b, a, pipS); HaloRow = Gaussian(b, a, haloS); DotRow = Gaussian(b, a, dotS);
        // Eight pip centres spread evenly across the middle band: centre k sits at (k+0.5)/8 of
        // that band's width plus its left margin.
        float[] onePip = Enumerable.Range(0, 8).Select(i => (i + 0.5f) / 8f * 0.84745765f + 0.076271184f).ToArray();
        // Horizontal sigmas are scaled by height/width so each Gaussian stays round in pixels on a
        // non-square surface.
        PipBase = onePip.Select(c => Gaussian(xc, c, pipS * square)).ToArray();
        HaloBase = onePip.Select(c => Gaussian(xc, c, haloS * square)).ToArray();
        DotX = onePip.Select(c => Gaussian(xc, c, dotS * square)).ToArray();
        // Tail flush: values below 1e-15 become exact zero.
        void Flush(float[] k) { for (int x = 0; x < k.Length; x++) if (k[x] < 1e-15f) k[x] = 0; }
        // With flushing off, no tail becomes exact zero, so every column and row reads as live for
        // the dots.
        if (flushTails)
        {
            Flush(PipRow); Flush(HaloRow); Flush(DotRow);
            foreach (var c in PipBase) Flush(c);
            foreach (var c in HaloBase) Flush(c);
            foreach (var k in DotX) Flush(k);
        }
        // Peaks are taken after flushing, so they match the tables actually used.
        PipPeak = PipRow.Max(); HaloPeak = HaloRow.Max();
        PipX = new float[8 * width]; HaloX = new float[8 * width];
        XMask = new byte[width];
        YMask = new byte[height];
        GlowR = new float[width * height];
        GlowG = new float[width * height];
        GlowB = new float[width * height];
        DotXLive = new byte[width];
        DotYLive = new byte[height];
        for (int x = 0; x < width; x++)
        {
            // Bit k of a column is set when dot k reaches it, so a byte holds all eight dots;
            // eight is the byte's limit.
            for (int k = 0; k < 8; k++) if (DotX[k][x] != 0) { DotXLive[x] |= (byte)(1 << k); }
        }
        // Rows are all-or-nothing because every dot shares the same vertical factor DotRow.
        for (int k = 0; k < height; k++) if (DotRow[k] != 0) DotYLive[k] = 255;
    }

    /// <summary>
    /// Unnormalised: the value at the centre is exactly 1, not scaled to unit area.
    /// </summary>
    internal static float[] Gaussian(float[] c, float centre, float sigma) =>
        c.Select(v => { float t = (v - centre) / sigma; return MathF.Exp(-0.5f * t * t); }).ToArray();
}

/*
 * Precomputes two octaves of hashed-lattice value noise over a square grid, so that each lookup
 * costs one lerp per octave. The constructor maps grid coordinates through xOf and yOf. It lerps
 * the lattice hashes in z and then in x, and stores each octave as a plane with one row per
 * lattice y and one column per grid index. Eval and Eval8 then lerp between two adjacent plane
 * rows and mix the two octaves.
 */
using System.Numerics;
using System.Runtime.Intrinsics;

namespace Veltaro.Render.Keypad;

/// <summary>
/// Two-octave quintic value noise sampled on a grid. The z and x interpolations are done up front
/// into one plane per octave, leaving only the y interpolation per evaluation.
/// </summary>
internal sealed class KNoisePlane
{
    private readonly int n;
    /// <summary>
    /// iy and wy hold one block of n entries per octave: the lattice row below each grid y,
    /// relative to that octave's lowest row, and the quintic weight toward the next row.
    /// </summary>
    private readonly int[] iy;
    private readonly float[] wy;
    private readonly int ny0, ny1;
    private readonly float[] plane0, plane1;

    /// <summary>
    /// Quintic fade 6t^5 - 15t^4 + 10t^3 maps 0 to 0 and 1 to 1, with zero first and second
    /// derivatives at both ends.
    /// </summary>
    private static float Quint(float t) => t * t * t * (t * (t * 6 - 15) + 10);

    public KNoisePlane(FieldGrid grid, Func<float, float> xOf, Func<float, float> yOf, float z)
    {
        n = grid.N;
        iy = new int[2 * n];
        wy = new float[2 * n];
        var xs = grid.Coord.Select(xOf).ToArray();
        var ys = grid.Coord.Select(yOf).ToArray();
        float zc = z;
        var nys = new int[2];
        var planes = new float[2][];
        for (int o = 0; o < 2; o++)
        {
            // xs and ys are indexed by the same grid index, so one pass per octave serves both
            // axes of the square grid.
            var xf = xs.Select(MathF.Floor).ToArray();
            var yf = ys.Select(MathF.Floor).ToArray();
            var xi = xf.Select(v => (int)v).ToArray();
            var yi = yf.Select(v => (int)v).ToArray();
            // The upper bounds get +1 so that the upper lattice neighbour of every sample lies
            // inside the tables.
            int minX = xi.Min(), maxX = xi.Max() + 1, minY = yi.Min(), maxY = yi.Max() + 1;
            for (int x = 0; x < n; x++) { iy[o * n + x] = yi[x] - minY; wy[o * n + x] = Quint(ys[x] - yf[x]); }
            float zf = MathF.Floor(zc);
            int zi = (int)zf;
            float zt = Quint(zc - zf);
            int nyp = maxY - minY + 1;
            var latz = new float[(maxX - minX + 1) * nyp];
            for (int i = minX; i <= maxX; i++)
                for (int j = minY; j <= maxY; j++)
                {
                    // Each lattice value at (i, j) is the hash lerped between the z slices below
                    // and above zc.
                    float h0 = OrbNoise.Hash3(i, j, zi), h1 = OrbNoise.Hash3(i, j, zi + 1);
                    latz[(i - minX) * nyp + (j - minY)] = h0 + (h1 - h0) * zt;
                }
            var pa = new float[n * nyp];
            for (int x = 0; x < n; x++)
            {
                // Lerp along x between lattice columns pi and pi+1, which sit nyp floats apart in
                // latz.
                int pi = xi[x] - minX;
                float ty = Quint(xs[x] - xf[x]);
                for (int j = 0; j < nyp; j++)
                {
                    int idx = pi * nyp + j;
                    pa[x * nyp + j] = latz[idx] + (latz[idx + nyp] - latz[idx]) * ty;
                }
            }
            // Transposed so that one lattice row is n contiguous floats across grid x, which lets
            // Eval8 load eight neighbouring x values at once.
            var pb = new float[n * nyp];
            for (int x = 0; x < n; x++)
                for (int j = 0; j < nyp; j++)
                    pb[j * n + x] = pa[x * nyp + j];
            nys[o] = nyp;
            planes[o] = pb;
            // Second octave: coordinates are scaled by 2.03 with fixed offsets, and z is scaled by
            // 1.6.
            for (int x = 0; x < n; x++) { xs[x] = xs[x] * 2.03f + 1.7f; ys[x] = ys[x] * 2.03f + 9.2f; }
            zc *= 1.6f;
        }
        ny0 = nys[0]; ny1 = nys[1];
        plane0 = planes[0]; plane1 = planes[1];
    }

    public float Eval(int x, int y)
    {
        // Row iy[y] and the row after it, which starts n floats later, are lerped by the y weight.
        int a = iy[y] * n + x;
        float wya = wy[y];
        float v0 = plane0[a] + (plane0[a + n] - plane0[a]) * wya;
        int b = iy[n + y] * n + x;
        float wyb = wy[n + y];
        float v1 = plane1[b] + (plane1[b + n] - plane1[b]) * wyb;
        // The weights 0.5 and 0.25 are divided by their sum 0.75. If both octaves give 0.8, the
        // result is (0.4 + 0.2) / 0.75 = 0.8.
        return (0 + 0.5f * v0 + 0.25f * v1) / 0.75f;
    }

    /// <summary>
    /// Same result as Eval for x through x+7, read as 256-bit loads from each plane row; x + 7 must
    /// stay within the row of n floats.
    /// </summary>
    public Vector256<float> Eval8(int x, int y)
    {
        int a = iy[y] * n + x;
        int b = iy[n + y] * n + x;
        unsafe
        {
            fixed (float* pa = plane0, pb = plane1)
            {
                var wyav = Vector256.Create(wy[y]);
                var v0 = Vector256.Load(pa + a) + (Vector256.Load(pa + a + n) - Vector256.Load(pa + a)) * wyav;
                var wybv = Vector256.Create(wy[n + y]);
                var v1 = Vector256.Load(pb + b) + (Vector256.Load(pb + b + n) - Vector256.Load(pb + b)) * wybv;
                var w = Vector256.Create(0 + 0.5f) * v0 + Vector256.Create(0 + 0.25f) * v1;
                return w / Vector256.Create(0.75f);
            }
        }
    }
}

namespace Veltaro.Render;

/// <summary>
/// Value noise and fbm on an integer lattice (the render.js primitives). The lattice hash is the
/// one the vector quantisers use (KeyField.QuickHash8, HubBackdrop), so scalar and vector paths
/// see the same noise.
/// </summary>
public static class OrbNoise
{
    /// <summary>Hash of a lattice point, in [-1, 1].</summary>
    public static float Hash3(int x, int y, int z)
    {
        int seed = unchecked(x * -1918454973 ^ y * -669632447 ^ z * -887442657);
        seed ^= seed >>> 15;
        seed = unchecked(seed * 739982445);
        seed ^= seed >>> 12;
        seed = unchecked(seed * 695872825);
        seed ^= seed >>> 15;
        return (seed & 0xFFFFFF) / 16777215f * 2f - 1f;
    }

    private static float Quint(float t) => t * t * t * (t * (t * 6 - 15) + 10);

    public static int FloorMod(int a, int n) => ((a % n) + n) % n;

    /// <summary>Lattice cells crossed in one 60 s loop by a noise axis moving at rate per second
    /// (at least one, so a looped axis always wraps).</summary>
    public static int LatticeSize(double rate) => Math.Max(1, (int)Math.Round(rate * 60.0));

    /// <summary>Quintic value noise at (x, y, z); a period above zero wraps the x lattice.</summary>
    private static float Noise(float x, float y, float z, int period)
    {
        float fx = MathF.Floor(x), fy = MathF.Floor(y), fz = MathF.Floor(z);
        int ix = (int)fx, iy = (int)fy, iz = (int)fz;
        float tx = Quint(x - fx), ty = Quint(y - fy), tz = Quint(z - fz);
        int x0 = period > 0 ? FloorMod(ix, period) : ix, x1 = period > 0 ? FloorMod(ix + 1, period) : ix + 1;
        float Plane(int zz)
        {
            float a = Hash3(x0, iy, zz), b = Hash3(x1, iy, zz), c = Hash3(x0, iy + 1, zz), d = Hash3(x1, iy + 1, zz);
            float top = a + (b - a) * tx, bottom = c + (d - c) * tx;
            return top + (bottom - top) * ty;
        }
        float p0 = Plane(iz), p1 = Plane(iz + 1);
        return p0 + (p1 - p0) * tz;
    }

    public static float VNoise(float x, float seed, float scale) => Noise(x, seed, scale, 0);

    /// <summary>Value noise whose x lattice repeats every period cells.</summary>
    public static float VNoisePeriodicX(float x, float seed, float scale, int period) => Noise(x, seed, scale, period);

    /// <summary>Octaves of value noise, each at about double the frequency (2.03, offset so the
    /// lattices never line up) and half the weight, normalised back into [-1, 1].</summary>
    public static float Fbm(float x, float y, float z, int octaves = 1) => FbmCore(x, y, z, octaves, 0);

    /// <summary>One octave of fbm over a 60 s loop: x advances period lattice cells per loop
    /// from offset, and wraps, so the value at t and t + 60 agree.</summary>
    public static float FbmPeriodicX1(double t, float offset, float y, float z, int period)
    {
        double loops = t / 60.0;
        loops -= Math.Floor(loops);
        return FbmCore((float)(offset + period * loops), y, z, 1, period);
    }

    private static float FbmCore(float x, float y, float z, int octaves, int period)
    {
        float sum = 0f, weight = 0.5f, total = 0f;
        for (int o = 0; o < octaves; o++)
        {
            sum += weight * Noise(x, y, z, period);
            total += weight;
            weight *= 0.5f;
            x = x * 2.03f + 1.7f; y = y * 2.03f + 9.2f; z *= 1.6f;
            if (period > 0) period *= 2;
        }
        return total > 0 ? sum / total : 0f;
    }
}

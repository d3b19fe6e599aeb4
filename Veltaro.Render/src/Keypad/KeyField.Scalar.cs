using System.Numerics;

namespace Veltaro.Render.Keypad;

public static partial class KeyField
{
    /// <summary>The scalar twin of QuantiseVector, for CPUs without AVX2: the same per-pixel hash
    /// streams, the same dither fade near BG and the same RGBA byte order, so both paths give
    /// identical bytes.</summary>
    static void QuantiseScalar(Vector3[] src, int srcW, int x0, int y0, int side, long frame, byte[] dst)
    {
        int o1 = (int)(frame * 2), o2 = (int)(frame * 2 + 1);
        int key1 = o1 * -887442657, key2 = o2 * -887442657;
        for (int y = 0; y < side; y++)
        {
            int sy = y0 + y, sRow = sy * srcW + x0;
            int seed = sy * -669632447;
            for (int x = 0; x < side; x++)
            {
                Vector3 px = src[sRow + x];
                int ti = (y * side + x) * 4;
                // BG pixels take the constant solid colour, as in the vector path.
                if (px == BG) { dst[ti] = 0x0B; dst[ti + 1] = 0x09; dst[ti + 2] = 0x08; dst[ti + 3] = 0xFF; continue; }
                int dKey = (x0 + x) * -1918454973;
                float h1 = QuickHash(dKey ^ seed ^ key1) * 0.5f + 0.5f, h2 = QuickHash(dKey ^ seed ^ key2) * 0.5f + 0.5f;
                float delta = MathF.Max(px.X - BG.X, MathF.Max(px.Y - BG.Y, px.Z - BG.Z));
                float extra = (h1 - h2) * MathF.Min(1f, delta * 400f);
                dst[ti] = (byte)ExactSRGBByte.Convert(px.X, extra);
                dst[ti + 1] = (byte)ExactSRGBByte.Convert(px.Y, extra);
                dst[ti + 2] = (byte)ExactSRGBByte.Convert(px.Z, extra);
                dst[ti + 3] = 0xFF;
            }
        }
    }
}

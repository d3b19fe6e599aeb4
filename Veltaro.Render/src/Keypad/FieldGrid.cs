using System;
using System.Collections.Generic;

namespace Veltaro.Render.Keypad;

/// <summary>A field sampled at texel centres: the normalised coordinate and the
/// text zone per texel, plus the floor parameters. Scale 1 is the 118px key
/// raster and the 434px panel; other scales get their own cached grid.</summary>
public sealed class FieldGrid
{
    public readonly int N;               // texels per side
    public readonly float[] Coord;       // normalised centre ((k+0.5)/N) per texel
    public readonly float[] Tz;          // text zone per texel
    public readonly float FloorY;
    public readonly float FloorS;
    /// <summary>
    /// Key and Panel are built when the class is first used; other scales are created on first
    /// request.
    /// </summary>
    public static readonly FieldGrid Key   = new(118, Look.TextZone, 1.22f, 0.85f);
    public static readonly FieldGrid Panel = new(434, PanelZone, 1.08f, 0.8f);

    static float PanelZone(float v) => 0.35f + 0.65f * Look.Smoothstep(0.45f, 0.76f, v);
    static readonly Dictionary<int, FieldGrid> keyAt = new();
    static readonly Dictionary<int, FieldGrid> panelAt = new();
    /// <summary>
    /// The scaled caches take no lock, so concurrent first calls from several threads are not
    /// guarded.
    /// </summary>
    public static FieldGrid KeyAt(int scale) =>
        scale == 1 ? Key : At(keyAt, scale, 118, Look.TextZone, 1.22f, 0.85f);
    public static FieldGrid PanelAt(int scale) =>
        scale == 1 ? Panel : At(panelAt, scale, 434, PanelZone, 1.08f, 0.8f);
    static FieldGrid At(Dictionary<int, FieldGrid> cache, int scale, int side,
                        Func<float, float> tz, float floorY, float floorS) =>
        cache.TryGetValue(scale, out var g) ? g : cache[scale] = new(side * scale, tz, floorY, floorS);

    public FieldGrid(int n, Func<float, float> tz, float floorY, float floorS)
    {
        N = n;
        Coord = new float[n];
        Tz = new float[n];
        for (int k = 0; k < n; k++)
        {
            // Texel centres, not edges: with N = 4 the coordinates are 0.125, 0.375, 0.625, 0.875.
            Coord[k] = (k + .5f) / n;
            Tz[k] = tz(Coord[k]);
        }
        FloorY = floorY;
        FloorS = floorS;
    }

    /// <summary>
    /// Shares the coordinate array with the source grid; only the text zone array is new.
    /// </summary>
    FieldGrid(int n, float[] coord, float[] tz, float floorY, float floorS)
    { N = n; Coord = coord; Tz = tz; FloorY = floorY; FloorS = floorS; }

    /// <summary>A copy whose text zone, from word row 3 on, is pulled down by w
    /// towards the row-3 band (rising over 0.4–0.62 of the row); only values
    /// above the band are lowered.</summary>
    public FieldGrid WithRow3Band(float w)
    {
        var tz = (float[])Tz.Clone();
        for (int k = 0; k < N; k++)
        {
            float v = (Coord[k] - KeyGeo.Row3) / KeyGeo.KP;  // shape field within word row 3
            // Texels above word row 3 keep their value.
            if (v < 0) continue;
            float z3 = 0.35f + 0.65f * Look.Smoothstep(0.4f, 0.62f, v);
            // Only the part above z3 is reduced, by fraction w: w = 1 clamps to z3, w = 0 changes
            // nothing, and values at or below z3 are never raised.
            tz[k] -= w * MathF.Max(0, tz[k] - z3);
        }
        return new FieldGrid(N, Coord, tz, FloorY, FloorS);
    }
}

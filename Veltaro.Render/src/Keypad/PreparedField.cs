/*
 * Turns one field sample into per-axis lookup tables and accumulates its colour over a rectangle
 * of pixels. PreparedFieldBase is a row-major N×N buffer that CacheBase can fill with the geometry
 * field and hand to Accumulate. PreparedField's constructor factorises each Gaussian lobe into an
 * x table times a y table, keeps squared distances for the rings, and builds optional ripple and
 * grain noise planes. Accumulate computes geometry, applies ripple, grain and the per-row tz
 * factor, then maps the value through the current ramp, blended with the previous ramp by K. It
 * adds the resulting colour into the output, eight pixels at a time where Vector256 is accelerated
 * and per pixel otherwise.
 */
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace Veltaro.Render.Keypad;

/// <summary>
/// Holds one N×N geometry field, indexed y * N + x, together with the parameters it was made for.
/// </summary>
public sealed class PreparedFieldBase
{
    public readonly FP Parameters;
    public readonly int N;
    public readonly float[] Values;
    public PreparedFieldBase(FP parameters, int n) { Parameters = parameters; N = n; Values = new float[n * n]; }
}

/// <summary>
/// A <see cref="FieldSample"/> lowered into per-pixel primitives: the Gaussian-factorised
/// geometry field plus the colour ramp.
/// </summary>
public sealed class PreparedField
{
    /// <summary>
    /// When set, the AVX2 interleaved store is bypassed and the element-wise store path is taken
    /// instead.
    /// </summary>
    internal static bool ScalarStoreForTests;
    public readonly int N;
    /// <summary>
    /// Per-axis tables of length N. Each 2D term is X[x] * Y[y]. The floor, L1 and L2 tables are
    /// empty when their term is absent.
    /// </summary>
    private readonly float[] heartX, heartY, haloX, haloY, floorX, floorY, l1X, l1Y, l2X, l2Y, dX, dY, coord, tz;
    private readonly bool hasFloor, hasL1, hasL2, hasR1, hasR2;
    private readonly float rr, rw, ri, r2r, r2w, r2i, rippleAmp, grainAmp;
    private readonly float t, du, dv;
    private readonly KNoisePlane? ripple, grain;
    public readonly Ramp Rc;
    public readonly Ramp? Rp;
    public readonly float K;

    /// <summary>
    /// Static switch read by every later constructor: Gaussian factors with magnitude below 1e-15
    /// are stored as exact zeros.
    /// </summary>
    public static bool FlushTails = true;

    /// <summary>
    /// du and dv shift every centre and the noise coordinates, so the whole field moves by that
    /// offset.
    /// </summary>
    public PreparedField(FieldSample s, float seed, FieldGrid grid, float du = 0, float dv = 0)
    {
        var nn = grid.N;
        N = nn; t = s.T; K = s.K; this.du = du; this.dv = dv;
        Rc = s.Pal.SessionRamp(s.Cur);
        // No previous state gives a null Rp, and then colours come from Rc alone. When the current
        // state is a stopped orb, the previous ramp is taken as a session ramp.
        Rp = s.Prev is { } pv ? (OrbStates.IsStoppedOrb(s.Cur) ? s.Pal.SessionRamp(pv) : s.Pal.RampOf(pv)) : null;

        // Gaussian profile along one axis: amp * exp(-0.5 * ((c - c0) / sig)^2). For example, c =
        // c0 + sig gives about 0.607 * amp. Only the X tables carry the amplitude and the Y tables
        // use 1, so each product applies the amplitude once.
        float[] aup(float amp, float c0, float sig)
        {
            var o = new float[nn];
            for (int i = 0; i < nn; i++) { float d = (grid.Coord[i] - c0) / sig; o[i] = amp * MathF.Exp(-0.5f * d * d); }
            if (FlushTails)
                for (int i = 0; i < nn; i++) if (MathF.Abs(o[i]) < 1e-15f) o[i] = 0;
            return o;
        }
        var fp = s.P;
        heartX = aup(fp.Ci, fp.Cx + du, fp.Cs); heartY = aup(1, fp.Cy + dv, fp.Cs);
        // The halo's vertical spread is 0.75 of its horizontal one.
        haloX = aup(fp.Hi, fp.Cx + du, fp.Hs); haloY = aup(1, fp.Cy + dv, fp.Hs * 0.75f);
        hasFloor = fp.Floor > 0;
        hasL1 = fp.L1i > 0; hasL2 = fp.L2i > 0;
        // The floor term is centred at x = 0.5 + du on row grid.FloorY, with a fixed vertical
        // sigma of 0.3.
        floorX = hasFloor ? aup(fp.Floor, 0.5f + du, grid.FloorS) : [];
        floorY = hasFloor ? aup(1, grid.FloorY + dv, 0.3f) : [];
        l1X = hasL1 ? aup(fp.L1i, fp.L1x + du, fp.L1s) : [];
        l1Y = hasL1 ? aup(1, fp.L1y + dv, fp.L1s) : [];
        l2X = hasL2 ? aup(fp.L2i, fp.L2x + du, fp.L2s) : [];
        l2Y = hasL2 ? aup(1, fp.L2y + dv, fp.L2s) : [];

        // Squared distances from the heart centre per axis, so a ring's radius at a pixel is
        // sqrt(dX[x] + dY[y]).
        dX = new float[nn]; dY = new float[nn];
        for (int i = 0; i < nn; i++)
        {
            float a = grid.Coord[i] - (fp.Cx + du);
            float b = grid.Coord[i] - (fp.Cy + dv);
            dX[i] = a * a; dY[i] = b * b;
        }
        coord = grid.Coord;
        tz = grid.Tz;

        // A ring is active only when its intensity exceeds 1e-3.
        bool ring = fp.Ri > 1e-3f || fp.R2i > 1e-3f;
        hasR1 = ring && fp.Ri > 1e-3f;
        hasR2 = ring && fp.R2i > 1e-3f;
        rr = fp.Rr; rw = fp.Rw; ri = fp.Ri;
        r2r = fp.R2r; r2w = fp.R2w; r2i = fp.R2i;

        rippleAmp = fp.Ripple; grainAmp = fp.Grain;
        float z0 = s.T, dz = fp.GrainRate;
        // Noise planes are built only for amplitudes above 1e-3. Ripple stretches x by 1.2 and y
        // by 0.7 and drifts with T * 0.1. Grain uses scale 2 on both axes and drifts with T *
        // GrainRate. Both subtract du and dv so the noise moves with the field.
        ripple = fp.Ripple > 1e-3f ? new KNoisePlane(grid, c => (c - du) * 1.2f + seed, c => (c - dv) * 0.7f, z0 * 0.1f + seed) : null;
        grain = fp.Grain > 1e-3f ? new KNoisePlane(grid, c => (c - du) * 2.0f + seed * 3f, c => (c - dv) * 2.0f, z0 * dz + seed) : null;
    }

    /// <summary>
    /// Pure geometry at one pixel: the sum of the separable Gaussian terms plus each ring as a
    /// Gaussian in distance from the heart. Ripple, grain and tz are not included.
    /// </summary>
    private float Geometry(int x, int y)
    {
        float v = heartX[x] * heartY[y] + haloX[x] * haloY[y];
        if (hasFloor) v += floorX[x] * floorY[y];
        if (hasL1) v += l1X[x] * l1Y[y];
        if (hasL2) v += l2X[x] * l2Y[y];

        if (hasR1 || hasR2)
        {
            float dist = MathF.Sqrt(dX[x] + dY[y]);
            if (hasR1)
            {
                float zr = (dist - rr) / rw;
                v += ri * MathF.Exp(-0.5f * zr * zr);
            }
            if (hasR2)
            {
                float zr = (dist - r2r) / r2w;
                v += r2i * MathF.Exp(-0.5f * zr * zr);
            }
        }
        return v;
    }

    /// <summary>
    /// Fills <b>b</b> with the pure geometry field for every pixel. Run once per shape; setting
    /// <see cref="cachedBase"/> lets <see cref="Accumulate"/> read the cached values instead of evaluating
    /// geometry per pixel.
    /// </summary>
    public void CacheBase(PreparedFieldBase b, bool fill)
    {
        // With fill false, b.Values is used as it stands and is not recomputed.
        if (fill)
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    b.Values[y * N + x] = Geometry(x, y);
        // cachedBase is set in both cases. Accumulate reads it only on its plain path when Rp is
        // null.
        cachedBase = b;
    }

    public unsafe void Accumulate(int row0, int row1, int col0, int col1, Vector3[] o, int firstRow = 0,
        float weight = 1f, Vector3 bias = default, float tail = 0f)
    {
        // plain means colours are added unchanged; otherwise each one is shifted by bias and
        // scaled by weight and the optional tail ramp.
        bool plain = weight == 1 && bias == Vector3.Zero && tail == 0;
        // Cached geometry is used only when plain and no previous ramp exists; every other case
        // recomputes geometry per pixel.
        var baseValues = plain && Rp == null ? cachedBase?.Values : null;

        if (!Vector256.IsHardwareAccelerated)
        {
            AccumulateScalar(row0, row1, col0, col1, o, firstRow, weight, bias, tail, plain, baseValues);
            return;
        }

        // Without rings or noise, the vector loop needs only the separable sum times tz.
        bool pureGeometry = !hasR1 && !hasR2 && ripple == null && grain == null;

        // Stack scratch for the ring's float->Exp bridge and the ripple modifier's per-lane ripple/colour-f stash.
        float* expBuf = stackalloc float[8];
        // expBuf first holds ring distances and later spills f8 for the per-lane fallback.
        // modScratch carries ring terms and is handed to ApplyModifiers as its ripple buffer.
        float* modScratch = stackalloc float[8];

        // Fixing an empty array yields a null pointer, which is safe here because absent terms are
        // never loaded. bp is null when there is no cached base.
        fixed (float* hx = heartX, hyc = haloX, ci = coord)
        fixed (float* fx0 = floorX, l1xp = l1X, l2xp = l2X, dxp = dX, bp = baseValues)
        fixed (Vector3* oPtr = o)
        {
            // The Vector3 output viewed as packed floats, three per pixel.
            float* outF = (float*)oPtr;

            for (int y = row0; y < row1; y++)
            {
                float f = coord[y] - dv;
                float tzv = tz[y];
                // Ripple phase for the row: 2π * (2.4 * f + 1.3 * t).
                float rippleRow = 6.2831855f * (f * 2.4f + t * 1.3f);
                // Output rows are counted from firstRow, so o can hold just a band of rows, each N
                // pixels wide.
                int rowBase = (y - firstRow) * N;

                // Per-row y-factor splats are loop-invariant (the y-geometry doesn't change
                // within a row), so hoist them out of the x loop.
                var hyV = Vector256.Create(heartY[y]);
                var hyc2V = Vector256.Create(haloY[y]);
                var fyV = hasFloor ? Vector256.Create(floorY[y]) : Vector256<float>.Zero;
                var l1yV = hasL1 ? Vector256.Create(l1Y[y]) : Vector256<float>.Zero;
                var l2yV = hasL2 ? Vector256.Create(l2Y[y]) : Vector256<float>.Zero;
                var dyV = Vector256.Create(dY[y]);
                var tzVec = Vector256.Create(tzv);

                int x = col0;
                // Eight pixels per iteration; the scalar loop below handles the remaining columns.
                for (; x + 8 <= col1; x += 8)
                {
                    Vector256<float> f8;
                    if (bp != null)
                    {
                        // Cached values are pure geometry, so ripple, grain and tz are still
                        // applied afterwards.
                        f8 = Vector256.Load(bp + (y * N + x));
                        f8 = ApplyModifiers(f8, x, y, rippleRow, tzVec, expBuf, modScratch);
                    }
                    else if (pureGeometry)
                    {
                        f8 = Vector256.Load(hx + x) * hyV + Vector256.Load(hyc + x) * hyc2V;
                        if (hasFloor) f8 += Vector256.Load(fx0 + x) * fyV;
                        if (hasL1) f8 += Vector256.Load(l1xp + x) * l1yV;
                        if (hasL2) f8 += Vector256.Load(l2xp + x) * l2yV;
                        f8 *= tzVec;
                    }
                    else
                    {
                        f8 = Vector256.Load(hx + x) * hyV + Vector256.Load(hyc + x) * hyc2V;
                        if (hasFloor) f8 += Vector256.Load(fx0 + x) * fyV;
                        if (hasL1) f8 += Vector256.Load(l1xp + x) * l1yV;
                        if (hasL2) f8 += Vector256.Load(l2xp + x) * l2yV;

                        if (hasR1 || hasR2)
                        {
                            // The distance is computed as a vector. Exp then runs per lane through
                            // expBuf, and the ring term is summed back as a vector.
                            var distV = Vector256.Sqrt(Vector256.Load(dxp + x) + dyV);
                            Vector256.Store(distV, expBuf);
                            if (hasR1)
                            {
                                for (int i = 0; i < 8; i++)
                                {
                                    float zr1 = (expBuf[i] - rr) / rw;
                                    modScratch[i] = ri * MathF.Exp(-0.5f * zr1 * zr1);
                                }
                                f8 += Vector256.Load(modScratch);
                            }
                            if (hasR2)
                            {
                                for (int i = 0; i < 8; i++)
                                {
                                    float zr2 = (expBuf[i] - r2r) / r2w;
                                    modScratch[i] = r2i * MathF.Exp(-0.5f * zr2 * zr2);
                                }
                                f8 += Vector256.Load(modScratch);
                            }
                        }

                        f8 = ApplyModifiers(f8, x, y, rippleRow, tzVec, expBuf, modScratch);
                    }

                    // If the ramp cannot evaluate the eight values as a vector, has is false and
                    // the per-lane path evaluates each pixel with Rc.Eval.
                    bool has = Rc.TryEval8(f8, out var cr, out var cg, out var cb);
                    if (has && Rp != null)
                    {
                        has = Rp.TryEval8(f8, out var pr, out var pg, out var pb);
                        if (has)
                        {
                            // K blends from the previous colour toward the current one: K = 1
                            // gives the current ramp's colour, and K = 0.5 gives the midpoint of
                            // the two.
                            var kv = Vector256.Create(K);
                            cr = pr + (cr - pr) * kv;
                            cg = pg + (cg - pg) * kv;
                            cb = pb + (cb - pb) * kv;
                        }
                    }

                    // Interleaves the planar r, g and b vectors into 24 floats in r, g, b order
                    // per pixel. The permutes pick the source lanes, and the blend masks
                    // 0b10010010 and 0b00100100 place g and b. The first vector ends up as r0 g0
                    // b0 r1 g1 b1 r2 g2, and the other two continue the sequence.
                    if (plain && has && Avx2.IsSupported && !ScalarStoreForTests)
                    {
                        int k0 = (rowBase + x) * 3;
                        var ilsr = Vector256.Create(0, 0, 0, 1, 1, 1, 2, 2);
                        var ilk = Vector256.Create(2, 3, 3, 3, 4, 4, 4, 5);
                        var ilsb = Vector256.Create(5, 5, 6, 6, 6, 7, 7, 7);
                        var lr = Avx.Blend(Avx.Blend(Avx2.PermuteVar8x32(cr, ilsr), Avx2.PermuteVar8x32(cg, ilsr), 0b10010010), Avx2.PermuteVar8x32(cb, ilsr), 0b00100100);
                        var lg = Avx.Blend(Avx.Blend(Avx2.PermuteVar8x32(cb, ilk), Avx2.PermuteVar8x32(cr, ilk), 0b10010010), Avx2.PermuteVar8x32(cg, ilk), 0b00100100);
                        var lb = Avx.Blend(Avx.Blend(Avx2.PermuteVar8x32(cg, ilsb), Avx2.PermuteVar8x32(cb, ilsb), 0b10010010), Avx2.PermuteVar8x32(cr, ilsb), 0b00100100);
                        Vector256.Store(Vector256.Load(outF + k0) + lr, outF + k0);
                        Vector256.Store(Vector256.Load(outF + k0 + 8) + lg, outF + k0 + 8);
                        Vector256.Store(Vector256.Load(outF + k0 + 16) + lb, outF + k0 + 16);
                    }
                    else if (plain && has)
                    {
                        // Same interleaved add, done element by element.
                        int k = (rowBase + x) * 3;
                        outF[k + 0] += cr[0]; outF[k + 1] += cg[0]; outF[k + 2] += cb[0];
                        outF[k + 3] += cr[1]; outF[k + 4] += cg[1]; outF[k + 5] += cb[1];
                        outF[k + 6] += cr[2]; outF[k + 7] += cg[2]; outF[k + 8] += cb[2];
                        outF[k + 9] += cr[3]; outF[k + 10] += cg[3]; outF[k + 11] += cb[3];
                        outF[k + 12] += cr[4]; outF[k + 13] += cg[4]; outF[k + 14] += cb[4];
                        outF[k + 15] += cr[5]; outF[k + 16] += cg[5]; outF[k + 17] += cb[5];
                        outF[k + 18] += cr[6]; outF[k + 19] += cg[6]; outF[k + 20] += cb[6];
                        outF[k + 21] += cr[7]; outF[k + 22] += cg[7]; outF[k + 23] += cb[7];
                    }
                    else
                    {
                        // Per-lane path for a ramp that fell back or for non-plain accumulation.
                        // Non-plain adds (pix - bias) * weight, times a smoothstep from 0.5 * tail
                        // to 1.5 * tail of the field value when tail > 0. With tail = 0.2, values
                        // up to 0.1 add nothing and values from 0.3 add full weight.
                        Vector256.Store(f8, expBuf);
                        for (int i = 0; i < 8; i++)
                        {
                            float fv = expBuf[i];
                            var pix = has ? new Vector3(cr[i], cg[i], cb[i]) : Rc.Eval(fv);
                            if (!has && Rp != null)
                            {
                                var pp = Rp.Eval(fv);
                                pix = pp + (pix - pp) * K;
                            }
                            if (plain)
                                o[rowBase + x + i] += pix;
                            else
                                o[rowBase + x + i] += (pix - bias) * (tail > 0
                                    ? weight * Look.Smoothstep(0.5f * tail, 1.5f * tail, fv) : weight);
                        }
                    }
                }
                // Remaining columns, fewer than eight, computed per pixel in the same order as the
                // vector path.
                for (; x < col1; x++)
                {
                    float fv = bp != null ? bp[y * N + x] : Geometry(x, y);
                    if (ripple != null)
                    {
                        float xc = coord[x] - du;
                        // Ripple scales the value by 1 ± rippleAmp. The phase adds the row phase,
                        // 1.4 times the noise, and a term growing with the square of the distance
                        // from x = 0.5.
                        fv *= 1 + rippleAmp * MathF.Sin(rippleRow + 1.4f * ripple.Eval(x, y) + 3 * (xc - 0.5f) * (xc - 0.5f));
                    }
                    if (grain != null)
                        fv *= 1 + grainAmp * grain.Eval(x, y);
                    fv *= tzv;
                    var pix = Rc.Eval(fv);
                    if (Rp != null)
                    {
                        var pp = Rp.Eval(fv);
                        pix = pp + (pix - pp) * K;
                    }
                    if (plain)
                        o[rowBase + x] += pix;
                    else
                        o[rowBase + x] += (pix - bias) * (tail > 0
                            ? weight * Look.Smoothstep(0.5f * tail, 1.5f * tail, fv) : weight);
                }
            }
        }
    }

    /// <summary>
    /// Path used when Vector256 is not hardware accelerated. It runs, per pixel, the same steps as
    /// the vector tail loop.
    /// </summary>
    private void AccumulateScalar(int row0, int row1, int col0, int col1, Vector3[] o, int firstRow,
        float weight, Vector3 bias, float tail, bool plain, float[]? baseValues)
    {
        for (int y = row0; y < row1; y++)
        {
            float f = coord[y] - dv;
            float tzv = tz[y];
            float rippleRow = 6.2831855f * (f * 2.4f + t * 1.3f);
            int rowBase = (y - firstRow) * N;
            for (int x = col0; x < col1; x++)
            {
                float fv = baseValues != null ? baseValues[y * N + x] : Geometry(x, y);
                if (ripple != null)
                {
                    float xc = coord[x] - du;
                    fv *= 1 + rippleAmp * MathF.Sin(rippleRow + 1.4f * ripple.Eval(x, y) + 3 * (xc - 0.5f) * (xc - 0.5f));
                }
                if (grain != null)
                    fv *= 1 + grainAmp * grain.Eval(x, y);
                fv *= tzv;
                var pix = Rc.Eval(fv);
                if (Rp != null)
                {
                    var pp = Rp.Eval(fv);
                    pix = pp + (pix - pp) * K;
                }

                if (plain)
                    o[rowBase + x] += pix;
                else
                    o[rowBase + x] += (pix - bias) * (tail > 0
                        ? weight * Look.Smoothstep(0.5f * tail, 1.5f * tail, fv) : weight);
            }
        }
    }

    /// <summary>
    /// Applies ripple, grain and tz in the same order as the scalar path. Ripple runs per lane
    /// through the caller's buffers because MathF.Sin is scalar, while grain uses the noise plane's
    /// eight-wide Eval8.
    /// </summary>
    private unsafe Vector256<float> ApplyModifiers(Vector256<float> f8, int x, int y, float rippleRow,
        Vector256<float> tzVec, float* fBuf, float* tBuf)
    {
        if (ripple != null)
        {
            Vector256.Store(ripple.Eval8(x, y), fBuf);
            Vector256.Store(f8, tBuf);

            for (int i = 0; i < 8; i++)
            {
                float xc = coord[x + i] - du;
                tBuf[i] *= 1 + rippleAmp * MathF.Sin(rippleRow + 1.4f * fBuf[i] + 3 * (xc - 0.5f) * (xc - 0.5f));
            }
            f8 = Vector256.Load(tBuf);
        }
        if (grain != null)
            f8 *= Vector256.Create(1f) + Vector256.Create(grainAmp) * grain.Eval8(x, y);

        f8 *= tzVec;

        return f8;
    }

    /// <summary>
    /// Geometry values cached by <see cref="CacheBase"/>.
    /// Null while geometry will be computed inline.
    /// </summary>
    PreparedFieldBase? cachedBase;
}

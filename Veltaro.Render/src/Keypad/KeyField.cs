/*
 * Builds the keypad canvas light in linear Vector3 colour and turns regions of it into packed RGBA
 * bytes. KeyLightInto and PanelKeyLight fill float buffers by driving PreparedField.Accumulate
 * over key rectangles and then dividing by a sample count. HubLight averages over a list of frame
 * times. For each frame it adds a cached glow plane plus per-pip contributions, using the
 * caller-owned HubLightScratch for masks, spans, per-pip profiles and the glow plane itself; pip
 * terms are offsets from BG, while the glow plane holds absolute values. Quantise then reads a
 * square of such a buffer and writes 32-bit pixels through an AVX2 path or a scalar one, and the
 * two public test flags force the scalar branches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace Veltaro.Render.Keypad;

/// <summary>Composites the keypad canvas light: the per-key field light, the hub and pip glow, and
/// the dithered quantisation of key panels into pixel bytes.</summary>
public static partial class KeyField
{
    /// <summary>
    /// Background colour used by every pass: it seeds and offsets the light passes, and Quantise
    /// tests for exact equality with it to pick the solid background pixel.
    /// </summary>
    static readonly Vector3 BG = KColor.BG;

    /// <summary>Accumulates each light's weighted field samples over its key rectangle, then divides
    /// by the largest sample count. The canvas starts at BG once per sample slot, or at zero when
    /// the first light carries no offsets or weights.</summary>
    public static void KeyLightInto(IReadOnlyList<KeyLight> lights, FieldGrid grid, Vector3[] o)
    {
        // The grid is N×N, and key rectangles come in 118-unit coordinates that are multiplied by
        // scale. For example, N = 236 gives scale 2, so rows 10..20 become 20..40.
        int area = grid.N * grid.N;
        int scale = grid.N / 118;
        // keys is the largest sample count over all lights and becomes the final divisor. The
        // Count check keeps Max off an empty list. E.g. lights with 2 and 4 samples give keys = 4
        // and a final factor of 0.25.
        int keys = Math.Max(1, lights.Count == 0 ? 1 : lights.Max(l => l.Samples.Length));
        // With no samples anywhere, including an empty list (All is true for no elements), the
        // canvas is plain BG and no division happens.
        if (lights.All(l => l.Samples.Length == 0)) { Array.Fill(o, BG, 0, area); return; }
        // When the first light has no offsets or weights the canvas starts from zero and that light
        // accumulates on a zero background; every other light accumulates on BG.
        bool zeroBase = lights.Count > 0 && lights[0].Du.Count == 0 && lights[0].Dv.Count == 0 && lights[0].W.Count == 0;
        // Seeding with BG·keys means a pixel that no sample touches comes back to BG, up to
        // rounding, after the final 1/keys scale.
        Vector3 seed = zeroBase ? Vector3.Zero : BG * keys;
        Array.Fill(o, seed, 0, area);
        for (int li = 0; li < lights.Count; li++)
        {
            KeyLight l = lights[li];
            // The zero background is used only for light 0, and only when the canvas was
            // zero-seeded; every later light gets BG.
            Vector3 bg = li == 0 && zeroBase ? Vector3.Zero : BG;
            for (int k = 0; k < l.Samples.Length; k++)
            {
                // A missing weight defaults to 1 and a missing offset to 0, so W, Du and Dv may be
                // shorter than Samples.
                float w = k < l.W.Count ? l.W[k] : 1f;
                // Near-zero weights and empty or inverted rectangles skip the sample, but that
                // sample still counted toward keys.
                if (w <= 0.0005f || l.Row1 <= l.Row0 || l.Col1 <= l.Col0) continue;
                float du = k < l.Du.Count ? l.Du[k] : 0f;
                float dv = k < l.Dv.Count ? l.Dv[k] : 0f;
                // A PreparedField is built for each sample and offset pair, only for this one
                // Accumulate call.
                PreparedField f = new(l.Samples[k], l.Seed, grid, du, dv);
                f.Accumulate(l.Row0 * scale, l.Row1 * scale, l.Col0 * scale, l.Col1 * scale, o, 0, w, bg, l.Tail);
            }
        }
        float inv = 1f / keys;
        // Vector3 is three floats, so area·3 floats are scaled.
        ScaleBy(o, area * 3, inv);
    }

    /// <summary>
    /// Multiplies the first floats elements of o, viewed as a flat float array, by k in place. It
    /// works eight at a time where 256-bit vectors are accelerated, then finishes with a scalar
    /// tail. E.g. 300 floats take 37 vector steps (296 floats) and 4 scalar ones. floats must not
    /// exceed o.Length·3.
    /// </summary>
    static unsafe void ScaleBy(Vector3[] o, int floats, float k)
    {
        fixed (Vector3* op = o)
        {
            float* p = (float*)op;
            int i = 0;
            if (Vector256.IsHardwareAccelerated)
            {
                Vector256<float> kv = Vector256.Create(k);
                for (; i + 8 <= floats; i += 8)
                    Vector256.Store(Vector256.Load(p + i) * kv, p + i);
            }
            for (; i < floats; i++) p[i] *= k;
        }
    }

    /// <summary>Parity variable so tests can pin the vectorised prepass against the scalar.</summary>
    public static bool HubScalarForTests;

    /// <summary>Averages the hub glow plane plus each pip's stroke and halo light (or, for Empty pips,
    /// its dot profile) over the given frame times.</summary>
    public static void HubLight(IReadOnlyList<Pip> pips, OrbState urgent, PaletteSet glowPal, float[] times, Vector3[] o, HubLightScratch s)
    {
        // o must hold at least Width·Height entries. It is cleared here and then receives one
        // summed contribution per frame time before the final average.
        int w = s.Width, h = s.Height, area = w * h;
        Array.Fill(o, Vector3.Zero, 0, area);
        // An Empty pip's dot colour, kept as an offset from BG like the ramp contributions below.
        Vector3 emptyPip = KColor.Lin(0x2A2420) - BG;
        Ramp glow = glowPal.RampOf(urgent);
        // Each pip's ramp is looked up once per call and indexed like pips.
        Ramp[] rampCache = pips.Select(p => p.Pal.RampOf(p.State)).ToArray();
        // Bitmask of pips in Empty state — their contributions come from the separable dot profile
        // instead of a ramp lookup.
        int emptyBits = 0;
        // Bit p stands for pip p, the same layout as the XMask and YMask lanes.
        for (int p = 0; p < pips.Count; p++) if (pips[p].State == OrbState.Empty) emptyBits |= 1 << p;
        foreach (float t in times)
        {
            // Hub glow level for this frame: Permission uses 0.22 plus 0.1 times Look.Breath, Idle
            // is fixed at 0.1, and every other state uses 0.16.
            float hubGlow = urgent == OrbState.Permission ? 0.22f + 0.1f * Look.Breath(t, 1.6f, 0f) : urgent == OrbState.Idle ? 0.1f : 0.16f;
            // Prepass: per-pip separable masks + stroke profiles. The X and Y masks hold one bit per
            // pip, OR-accumulated across all pips; a row with YMask==0 takes a stroke-free fast path
            // that only blits the pre-baked glow.
            Array.Clear(s.XMask);
            Array.Clear(s.YMask);
            for (int p = 0; p < pips.Count; p++)
            {
                // Lane bit for pip p, as a byte to match the mask arrays.
                byte lane = (byte)(1 << p);
                if (pips[p].State == OrbState.Empty)
                {
                    // Empty pips copy their precomputed live bits from DotXLive and DotYLive,
                    // masked to their own lane.
                    for (int x = 0; x < w; x++) s.XMask[x] |= (byte)(s.DotXLive[x] & lane);
                    for (int y = 0; y < h; y++) s.YMask[y] |= (byte)(s.DotYLive[y] & lane);
                    continue;
                }
                // The per-frame pip level scales the pip and halo column profiles by 1.3 and 0.35.
                float u = Look.PipLevel(pips[p].State, t, pips[p].Seed);
                float pg = 1.3f * u, hg = 0.35f * u;
                float maxX = 0f, maxY = 0f;
                for (int x = 0; x < w; x++)
                {
                    float px = pg * s.PipBase[p][x], hx = hg * s.HaloBase[p][x];
                    s.PipX[p * w + x] = px; s.HaloX[p * w + x] = hx;
                    maxX = MathF.Max(maxX, px);
                    maxY = MathF.Max(maxY, hx);
                    // A column is flagged when its gain at the row profile peaks exceeds 1e-7, the
                    // same threshold used when adding.
                    if (px * s.PipPeak + hx * s.HaloPeak > 1e-7f) s.XMask[x] |= (byte)(1 << p);
                }
                for (int y = 0; y < h; y++)
                {
                    // The row flag pairs the largest pip and halo column gains with this row's
                    // profiles, so one test per row covers every column of the pip.
                    if (maxX * s.PipRow[y] + maxY * s.HaloRow[y] > 1e-7f) s.YMask[y] |= (byte)(1 << p);
                }
            }
            // The glow plane is rebuilt only when the ramp instance or the level changes. A
            // constant level therefore reuses the plane across frames, and across calls that share
            // the scratch.
            if (!ReferenceEquals(s.GlowRamp, glow) || s.GlowLevel != hubGlow)
            {
                GlowPlane(glow, hubGlow, s);
                s.GlowRamp = glow; s.GlowLevel = hubGlow;
            }
            // Per-lane x-span of flagged columns, and whether that span is contiguous.
            for (int l = 0; l < 8; l++)
            {
                // lo is the first flagged column and hi is one past the last. A lane with no flags
                // ends with lo = hi = w and is skipped later. E.g. flags at columns 3, 4 and 6
                // give lo 3, hi 7 and contig false.
                int lb = 1 << l;
                int lo = 0, hi = w;
                while (lo < w && (s.XMask[lo] & lb) == 0) lo++;
                while (hi > lo && (s.XMask[hi - 1] & lb) == 0) hi--;
                bool contig = true;
                for (int x = lo; x < hi; x++) if ((s.XMask[x] & lb) == 0) { contig = false; break; }
                s.PipLo[l] = lo; s.PipHi[l] = hi; s.PipContiguous[l] = contig;
            }
            // Main pass: rows whose YMask is 0 only take the glow; the rest add each flagged pip,
            // vectorised where the hardware allows.
            for (int y = 0; y < h; y++)
            {
                float fy = s.PipRow[y], hy = s.HaloRow[y], dy = s.DotRow[y];
                int ro = y * w;
                // Unflagged row: only the absolute glow value is added.
                if (s.YMask[y] == 0)
                {
                    // Stroke off the row entirely: only the pre-baked glow blits through, no ramp eval.
                    for (int x = 0; x < w; x++) o[ro + x] += new Vector3(s.GlowR[ro + x], s.GlowG[ro + x], s.GlowB[ro + x]);
                    continue;
                }
                // The scalar route runs when 256-bit vectors aren't accelerated or when the test
                // flag pins it.
                if (!System.Runtime.Intrinsics.Vector256.IsHardwareAccelerated || HubScalarForTests)
                {
                    for (int x = 0; x < w; x++)
                    {
                        Vector3 acc = new(s.GlowR[ro + x], s.GlowG[ro + x], s.GlowB[ro + x]);
                        // The pips live at this pixel are those flagged in both its column and its
                        // row.
                        int active = s.XMask[x] & s.YMask[y];
                        while (active != 0)
                        {
                            // Takes the lowest set bit, then clears it. E.g. active 0b0110 visits
                            // pip 1, then pip 2.
                            int p = BitOperations.TrailingZeroCount(active);
                            active &= active - 1;
                            if ((emptyBits & (1 << p)) != 0) { acc += emptyPip * (s.DotX[p][x] * dy); continue; }
                            float g = s.PipX[p * w + x] * fy + s.HaloX[p * w + x] * hy;
                            // Ramp colour enters as an offset from BG, so several pips can stack
                            // on the absolute glow.
                            if (g > 1e-7f) acc += rampCache[p].Eval(g) - BG;
                        }
                        o[y * w + x] += acc;
                    }
                    continue;
                }
                // Vectorised path for the row.
                HubRowVector(s, y, fy, hy, dy, emptyBits, emptyPip, rampCache, o);
            }
        }
        // Divides the per-frame sums by the frame count, so times must be non-empty for a finite
        // average.
        float invFrames = 1f / times.Length;
        ScaleBy(o, area * 3, invFrames);
    }

    /// <summary>
    /// Vector form of one flagged row of HubLight: the same glow base and per-pip sum, staged in
    /// three per-channel stack buffers and added to o once at the end. It walks only the pips set
    /// in the row's YMask. For each pip it visits only columns lo..hi from the span prepass;
    /// HubScalarForTests lets tests compare it against the scalar loop.
    /// </summary>
    static unsafe void HubRowVector(HubLightScratch s, int y, float py, float hy, float dy, int emptyBits, Vector3 emptyPip, Ramp[] ramps, Vector3[] o)
    {
        int w = s.Width;
        int ro = y * w;
        // Per-channel row accumulators seeded from the glow plane.
        float* scal = stackalloc float[w + 8], scag = stackalloc float[w + 8], scab = stackalloc float[w + 8];
        // The buffers start from the absolute glow values of the row, just as acc does in the
        // scalar path.
        for (int x = 0; x < w; x++) { scal[x] = s.GlowR[ro + x]; scag[x] = s.GlowG[ro + x]; scab[x] = s.GlowB[ro + x]; }
        int yBits = s.YMask[y];
        Vector256<float> bgR = Vector256.Create(BG.X), bgG = Vector256.Create(BG.Y), bgB = Vector256.Create(BG.Z);
        Vector256<float> zero = Vector256<float>.Zero;
        Vector256<float> g0 = Vector256.Create(1e-7f);
        float* rtmp = stackalloc float[8];
        while (yBits != 0)
        {
            int p = BitOperations.TrailingZeroCount(yBits); yBits &= yBits - 1;
            int lb = 1 << p;
            int lo = s.PipLo[p], hi = s.PipHi[p];
            // Lane with no flagged columns.
            if (lo >= hi) continue;
            bool contig = s.PipContiguous[p];
            // Empty pips and spans with gaps go pixel by pixel, checking each column's flag.
            if ((emptyBits & lb) != 0 || !contig)
            {
                // Scalar tile path: Empty pips add their dot profile, non-contiguous spans fall back
                // to the scalar gain formula.
                float[] dotRow = s.DotX[p];
                bool isEmpty = (emptyBits & lb) != 0;
                for (int x = lo; x < hi; x++)
                {
                    if ((s.XMask[x] & lb) == 0) continue;
                    if (isEmpty)
                    {
                        float v = dotRow[x] * dy;
                        scal[x] += emptyPip.X * v;
                        scag[x] += emptyPip.Y * v;
                        scab[x] += emptyPip.Z * v;
                    }
                    else
                    {
                        float g = s.PipX[p * w + x] * py + s.HaloX[p * w + x] * hy;
                        if (g <= 1e-7f) continue;
                        Vector3 contribution = ramps[p].Eval(g) - BG;
                        scal[x] += contribution.X; scag[x] += contribution.Y; scab[x] += contribution.Z;
                    }
                }
            }
            else
            {
                // Vector tile path: pip and halo gains stay in 8-wide vector registers across the
                // evaluation; Empty pips never reach this path.
                fixed (float* pip = &s.PipX[p * w], halo = &s.HaloX[p * w])
                {
                    Vector256<float> pyv = Vector256.Create(py), hyv = Vector256.Create(hy);
                    Ramp ramp = ramps[p];
                    // Steps eight columns at a time from lo. A contiguous span means every column
                    // in lo..hi is flagged, so full blocks need no per-column flag check.
                    for (int x = lo; x < hi; x += 8)
                    {
                        int n = Math.Min(8, hi - x);
                        // The last partial block (fewer than eight columns before hi) is done per
                        // pixel, so no load crosses hi.
                        if (n < 8)
                        {
                            for (int xx = x; xx < x + n; xx++)
                            {
                                if ((s.XMask[xx] & lb) == 0) continue;
                                float gs = pip[xx] * py + halo[xx] * hy;
                                if (gs <= 1e-7f) continue;
                                Vector3 c = ramp.Eval(gs) - BG;
                                scal[xx] += c.X; scag[xx] += c.Y; scab[xx] += c.Z;
                            }
                            continue;
                        }
                        Vector256<float> g = Vector256.Load(pip + x) * pyv + Vector256.Load(halo + x) * hyv;
                        // Lanes at or below the threshold are dropped, as in the scalar path.
                        Vector256<float> active = Vector256.GreaterThan(g, g0);
                        if (active == zero) continue;
                        Vector256<float> gc = Vector256.ConditionalSelect(active, g, zero);
                        float maxG = MathF.Max(MathF.Max(MathF.Max(gc[0], gc[1]), MathF.Max(gc[2], gc[3])), MathF.Max(MathF.Max(gc[4], gc[5]), MathF.Max(gc[6], gc[7])));
                        // Dropped lanes are given the block's largest active gain, so every input
                        // to TryEval8 is a gain from this block; their results are masked off
                        // below. E.g. gains (0, 0.3, 0.5, …) with lane 0 inactive evaluate lane 0
                        // at 0.5.
                        Vector256<float> gm = Vector256.ConditionalSelect(active, g, Vector256.Create(maxG));
                        Vector256<float> oR, oG, oB;
                        // TryEval8 may decline a block; each lane above the threshold then goes
                        // through Eval.
                        if (ramp.TryEval8(gm, out oR, out oG, out oB))
                        {
                            Vector256.Store(Vector256.Load(scal + x) + Vector256.ConditionalSelect(active, oR - bgR, zero), scal + x);
                            Vector256.Store(Vector256.Load(scag + x) + Vector256.ConditionalSelect(active, oG - bgG, zero), scag + x);
                            Vector256.Store(Vector256.Load(scab + x) + Vector256.ConditionalSelect(active, oB - bgB, zero), scab + x);
                        }
                        else
                        {
                            // Stores the raw gains, so inactive lanes fail the threshold again in
                            // the loop.
                            Vector256.Store(g, rtmp);
                            for (int l = 0; l < 8; l++)
                            {
                                float gv = rtmp[l];
                                if (gv <= 1e-7f) continue;
                                Vector3 c = ramp.Eval(gv) - BG;
                                scal[x + l] += c.X; scag[x + l] += c.Y; scab[x + l] += c.Z;
                            }
                        }
                    }
                }
            }
        }
        // The channels are recombined and added once per pixel.
        for (int x = 0; x < w; x++) o[ro + x] += new Vector3(scal[x], scag[x], scab[x]);
    }

    /// <summary>Shared glow plane rows: the glow ramp evaluated at the separable glow gain, written
    /// as absolute per-channel values (no <c>- BG</c> scratch layer).</summary>
    static unsafe void GlowPlane(Ramp rf, float glow, HubLightScratch s)
    {
        // The gain at (x, y) is GlowX[x]·GlowY[y]·glow, with the row factor k computed once per
        // row. Results go to GlowR, GlowG and GlowB at y·Width + x, as absolute colours.
        int w = s.Width, h = s.Height;
        fixed (float* gx = s.GlowX, gr = s.GlowR, gg = s.GlowG, gb = s.GlowB)
        {
            for (int y = 0; y < h; y++)
            {
                float k = s.GlowY[y] * glow;
                int ro = y * w;
                int x = 0;
                if (Vector256.IsHardwareAccelerated)
                {
                    Vector256<float> kv = Vector256.Create(k);
                    for (; x + 8 <= w; x += 8)
                    {
                        // If TryEval8 declines, the block is filled by scalar Eval at the same
                        // gains.
                        if (rf.TryEval8(Vector256.Load(gx + x) * kv, out Vector256<float> vr, out Vector256<float> vg, out Vector256<float> vb))
                        {
                            Vector256.Store(vr, gr + ro + x);
                            Vector256.Store(vg, gg + ro + x);
                            Vector256.Store(vb, gb + ro + x);
                        }
                        else
                        {
                            for (int l = 0; l < 8; l++)
                            {
                                Vector3 c = rf.Eval(s.GlowX[x + l] * k);
                                gr[ro + x + l] = c.X; gg[ro + x + l] = c.Y; gb[ro + x + l] = c.Z;
                            }
                        }
                    }
                }
                // Scalar tail for widths that aren't a multiple of eight, or the whole row when
                // vectors aren't accelerated.
                for (; x < w; x++)
                {
                    Vector3 c = rf.Eval(s.GlowX[x] * k);
                    gr[ro + x] = c.X; gg[ro + x] = c.Y; gb[ro + x] = c.Z;
                }
            }
        }
    }

    /// <summary>Prepares each sample of a key panel with its parameters adjusted by
    /// <see cref="Look.PanelParams"/> for the sample's stopped or running state.</summary>
    public static PreparedField[] PreparePanel(FieldSample[] samples, float seed, FieldGrid grid)
        => samples.Select(s => { FieldSample r = s; r.P = Look.PanelParams(s.P, OrbStates.IsStoppedOrb(s.Cur)); return new PreparedField(r, seed, grid, 0f, 0f); }).ToArray();

    /// <summary>Averages the prepared fields over each key panel's 118² interior at <c>scale ×</c>
    /// — key <c>k</c>'s top-left at <c>((k%3)·158s, (k/3)·158s)</c>.</summary>
    public static unsafe void PanelKeyLight(PreparedField[] prepared, int key, Vector3[] o, int scale = 1)
    {
        // Row stride of o in Vector3 units: the field size, or 434·scale when there are no fields
        // (two 158 steps plus one 118 panel).
        int w = prepared.Length != 0 ? prepared[0].N : 434 * scale;
        // E.g. key 4 at scale 2 is column 1, row 1, so ox = oy = 316 and sz = 236.
        int ox = key % 3 * 158 * scale, oy = key / 3 * 158 * scale, sz = 118 * scale;
        fixed (Vector3* op = o)
        {
            float* o0 = (float*)op;
            uint panelBytes = (uint)(sz * sizeof(Vector3));
            // Clears only the panel rectangle, one row of sz Vector3 (12 bytes each) at a time;
            // the rest of o is kept.
            for (int y = oy; y < oy + sz; y++) Unsafe.InitBlockUnaligned(o0 + (y * w + ox) * 3, 0, panelBytes);
            // Each field adds with weight 1, a default background and a zero tail.
            foreach (PreparedField f in prepared) f.Accumulate(oy, oy + sz, ox, ox + sz, o, 0, 1f, default, 0f);
            // With no fields the panel stays zero and the factor is 1.
            float inv = prepared.Length != 0 ? 1f / prepared.Length : 1f;
            float* op2 = (float*)op;
            int rowFloats = sz * 3;
            int i = 0;
            if (Vector256.IsHardwareAccelerated)
            {
                Vector256<float> kv = Vector256.Create(inv);
                for (int y = oy; y < oy + sz; y++)
                {
                    // Row start in floats: (y·w + ox)·3.
                    float* seg = op2 + (y * w + ox) * 3;
                    i = 0;
                    for (; i + 8 <= rowFloats; i += 8)
                        Vector256.Store(Vector256.Load(seg + i) * kv, seg + i);
                    for (; i < rowFloats; i++) seg[i] *= inv;
                }
            }
            else
            {
                for (int y = oy; y < oy + sz; y++)
                {
                    float* seg = op2 + (y * w + ox) * 3;
                    i = 0;
                    for (; i < rowFloats; i++) seg[i] *= inv;
                }
            }
        }
    }

    /// <summary>Dithered quantisation of the prepared panel light into a key region of the
    /// composited panel frame (RGBA bytes). Pixels at the bare background get a constant solid
    /// colour; others get the exact sRGB byte of their light plus a per-pixel, per-frame dither that
    /// fades out close to the background.</summary>
    public static void Quantise(Vector3[] src, int srcW, int x0, int y0, int side, long frame, byte[] dst)
    {
        // The vector path needs AVX2 for its gathers and integer multiplies.
        if (System.Runtime.Intrinsics.X86.Avx2.IsSupported && !QuantiseScalarForTests)
        {
            QuantiseVector(src, srcW, x0, y0, side, frame, dst);
            return;
        }
        QuantiseScalar(src, srcW, x0, y0, side, frame, dst);
    }

    /// <summary>Parity variable so tests can pin the vectorised panel quantiser against the scalar.</summary>
    public static bool QuantiseScalarForTests;

    /// <summary>
    /// Eight-lane form of QuickHash. Logical shifts and low 32-bit multiplies wrap like the scalar
    /// int arithmetic, so each lane gives the same value QuickHash gives for that seed.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector256<float> QuickHash8(Vector256<int> seed)
    {
        seed ^= Vector256.ShiftRightLogical(seed, 15);
        seed = Avx2.MultiplyLow(seed, Vector256.Create(739982445));
        seed ^= Vector256.ShiftRightLogical(seed, 12);
        seed = Avx2.MultiplyLow(seed, Vector256.Create(695872825));
        seed ^= Vector256.ShiftRightLogical(seed, 15);
        // The low 24 bits map onto [-1, 1]: 0 gives -1 and 0xFFFFFF gives 1.
        return Vector256.ConvertToSingle(seed & Vector256.Create(0xFFFFFF)) / Vector256.Create(16777215f) * Vector256.Create(2f) - Vector256.Create(1f);
    }

    /// <summary>
    /// Integer mixing hash of seed, returned in [-1, 1]. It relies on the int multiplications
    /// wrapping.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static float QuickHash(int seed)
    {
        seed ^= seed >>> 15;
        seed *= 739982445;
        seed ^= seed >>> 12;
        seed *= 695872825;
        seed ^= seed >>> 15;
        // A 24-bit integer is exact in a float, so the output step is 2/16777215.
        return (seed & 0xFFFFFF) / 16777215f * 2f - 1f;
    }

    /// <summary>Exact sRGB byte of <paramref name="c"/> plus dither <paramref name="d"/> for 8 lanes:
    /// looks up the <c>lo/hi</c> table bounds at <c>c·32768</c>; where both round to the same byte (or
    /// the byte saturates at 255) that byte is taken, and lanes in the linear segment use
    /// <c>c·12.92·255</c>. <paramref name="done"/> marks the lanes settled here; the rest need the
    /// scalar conversion.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static unsafe Vector256<int> SrgbByte8(Vector256<float> c, Vector256<float> d, float* lo, float* hi, out Vector256<float> done)
    {
        Vector256<float> half = Vector256.Create(0.5f), zero = Vector256<float>.Zero, cap = Vector256.Create(255f);
        // Table lanes are those strictly between the sRGB linear-segment threshold and 1.
        Vector256<float> inRange = Vector256.GreaterThan(c, Vector256.Create(0.0031308f)) & Vector256.LessThan(c, Vector256.Create(1f));
        // The index is trunc(c·32768) clamped to 0..32767. E.g. c = 0.5 reads entry 16384.
        Vector256<int> idx = Avx.ConvertToVector256Int32WithTruncation(c * Vector256.Create(32768f));
        idx = Vector256.Min(Vector256.Max(idx, Vector256<int>.Zero), Vector256.Create(32767));
        // Scale 4 makes the gathers read whole float entries.
        Vector256<float> vlo = Avx2.GatherVector256(lo, idx, 4), vhi = Avx2.GatherVector256(hi, idx, 4);
        // Candidate byte: the lower bound plus the dither, rounded by +0.5, clamped to 0..255 and
        // truncated.
        Vector256<int> sel = Avx.ConvertToVector256Int32WithTruncation(Vector256.Max(Vector256.Min(vlo + d + half, cap), zero));
        Vector256<float> selHi = Vector256.ConvertToSingle(sel + Vector256.Create(1));
        // A lane settles when the upper bound with the same dither stays below sel+1, so both
        // bounds round to sel, or when sel is already 255.
        Vector256<float> clear = inRange & (Vector256.Equals(sel, Vector256.Create(255)).AsSingle() | Vector256.LessThan(vhi + d + half, selHi));
        Vector256<float> isLin = Vector256.LessThanOrEqual(c, Vector256.Create(0.0031308f));
        // Linear-segment byte: c·12.92·255 + d + 0.5, clamped and truncated. E.g. c = 0.001 and d
        // = 0 give 3.79, so 3.
        Vector256<int> slow = Avx.ConvertToVector256Int32WithTruncation(Vector256.Max(Vector256.Min(Vector256.Max(zero, c) * Vector256.Create(12.92f) * cap + d + half, cap), zero));
        // Lanes with c ≥ 1, or lanes that didn't settle, are left to ExactSRGBByte.Convert in the
        // caller.
        done = clear | isLin;
        return Vector256.ConditionalSelect(clear.As<float, int>(), sel, slow);
    }

    /// <summary>
    /// AVX2 form of the quantiser for a side×side square at (x0, y0) of src, whose row stride is
    /// srcW. dst receives side·side packed 32-bit pixels, row by row. Each pixel's dither comes
    /// from two hashes of its column, row and frame, so the output depends only on position and
    /// frame. The scalar tail computes the same values.
    /// </summary>
    static unsafe void QuantiseVector(Vector3[] src, int srcW, int x0, int y0, int side, long frame, byte[] dst)
    {
        // Two keys per frame, frame·2 and frame·2+1, cast to int.
        int o1 = (int)(frame * 2), o2 = (int)(frame * 2 + 1);
        int key1 = o1 * -887442657, key2 = o2 * -887442657;
        int* cIdx = stackalloc int[side + 8];
        // The column hash inputs are fixed for the whole square, so they are computed once.
        for (int x = 0; x < side; x++) cIdx[x] = (x0 + x) * -1918454973;
        // Float offsets of one channel across eight consecutive Vector3, at a stride of 3.
        Vector256<int> i2 = Vector256.Create(0, 3, 6, 9, 12, 15, 18, 21);
        Vector256<float> bgR = Vector256.Create(BG.X), bgG = Vector256.Create(BG.Y), bgB = Vector256.Create(BG.Z);
        Vector256<float> half = Vector256.Create(0.5f), gain = Vector256.Create(400f), one = Vector256.Create(1f);
        int* stash = stackalloc int[8];
        int* stashG = stackalloc int[8];
        int* stashB = stackalloc int[8];
        float* stashD = stackalloc float[8];
        fixed (float* lo = ExactSRGBByte.Lo, hi = ExactSRGBByte.Hi)
        fixed (Vector3* s = src)
        fixed (byte* d = dst)
        {
            uint* d32 = (uint*)d;
            float* s0 = (float*)s;
            for (int y = 0; y < side; y++)
            {
                int sy = y0 + y, sRow = sy * srcW + x0;
                // The row seed is XORed with each frame key. Because XOR is associative, cv ^ rv1
                // equals the scalar tail's dKey ^ seed ^ key1.
                int seed = sy * -669632447; Vector256<int> rv1 = Vector256.Create(seed ^ key1), rv2 = Vector256.Create(seed ^ key2);
                int dRow = y * side;
                int x = 0;
                for (; x + 8 <= side; x += 8)
                {
                    float* p = s0 + (sRow + x) * 3;
                    Vector256<float> r = Avx2.GatherVector256(p + 0, i2, 4), g = Avx2.GatherVector256(p + 1, i2, 4), b = Avx2.GatherVector256(p + 2, i2, 4);
                    // Exact equality with BG in all three channels marks the solid-background
                    // lanes.
                    Vector256<float> isBG = Vector256.Equals(r, bgR) & Vector256.Equals(g, bgG) & Vector256.Equals(b, bgB);
                    Vector256<int> cv = Vector256.Load(cIdx + x);
                    // Both hashes are shifted from [-1, 1] to [0, 1].
                    Vector256<float> h1 = QuickHash8(cv ^ rv1) * half + half, h2 = QuickHash8(cv ^ rv2) * half + half;
                    Vector256<float> delta = Vector256.Max(r - bgR, Vector256.Max(g - bgG, b - bgB));
                    // The dither is the difference of the two hashes, within [-1, 1] byte, scaled
                    // by min(1, 400·delta), where delta is the largest channel excess over BG.
                    // E.g. delta 0.001 keeps 0.4 of it, and from 0.0025 up it is full.
                    Vector256<float> extra = (h1 - h2) * Vector256.Min(one, delta * gain);
                    Vector256<float> done0, done1, done2;
                    Vector256<int> b0 = SrgbByte8(r, extra, lo, hi, out done0);
                    Vector256<int> b1 = SrgbByte8(g, extra, lo, hi, out done1);
                    Vector256<int> b2 = SrgbByte8(b, extra, lo, hi, out done2);
                    // When all eight lanes are settled or background, the mask is 0xFF and the
                    // per-lane pass is skipped.
                    if (Vector256.ExtractMostSignificantBits(done0 & done1 & done2 | isBG) != 0xFF)
                    {
                        Vector256.Store(b0, stash);
                        Vector256.Store(b1, stashG);
                        Vector256.Store(b2, stashB);
                        Vector256.Store(extra, stashD);
                        uint bgMask = Vector256.ExtractMostSignificantBits(isBG);
                        uint doneR = Vector256.ExtractMostSignificantBits(done0), doneG = Vector256.ExtractMostSignificantBits(done1), doneB = Vector256.ExtractMostSignificantBits(done2);
                        for (int l = 0; l < 8; l++)
                        {
                            // Background lanes get the constant below, so their bytes aren't
                            // needed.
                            if (((bgMask >> l) & 1) != 0) continue;
                            Vector3 px = src[sRow + x + l];
                            // Only unsettled channels are recomputed, with the same dither value.
                            if ((doneR >> l & 1) == 0) stash[l] = ExactSRGBByte.Convert(px.X, stashD[l]);
                            if ((doneG >> l & 1) == 0) stashG[l] = ExactSRGBByte.Convert(px.Y, stashD[l]);
                            if ((doneB >> l & 1) == 0) stashB[l] = ExactSRGBByte.Convert(px.Z, stashD[l]);
                        }
                        b0 = Vector256.Load(stash); b1 = Vector256.Load(stashG); b2 = Vector256.Load(stashB);
                    }
                    // Packs alpha 255 in the top byte, then blue, green and red, so on
                    // little-endian x86 the bytes land in memory as R, G, B, A.
                    Vector256<int> packed = Vector256.Create(unchecked((int)0xFF000000)) | Vector256.ShiftLeft(b2 & Vector256.Create(255), 16) | Vector256.ShiftLeft(b1 & Vector256.Create(255), 8) | (b0 & Vector256.Create(255));
                    // Background lanes take the fixed packed value instead.
                    packed = Vector256.ConditionalSelect(isBG.As<float, int>(), Vector256.Create(unchecked((int)0xFF08090B)), packed);
                    Vector256.Store(packed.As<int, uint>(), d32 + dRow + x);
                }
                // Remaining columns when side isn't a multiple of eight.
                for (; x < side; x++)
                {
                    Vector3 px = src[sRow + x];
                    int ti = dRow + x;
                    // Same exact BG test and constant as the vector lanes.
                    if (px == BG) { d32[ti] = 0xFF08090B; continue; }
                    int dKey = cIdx[x];
                    float h1 = QuickHash(dKey ^ seed ^ key1) * 0.5f + 0.5f, h2 = QuickHash(dKey ^ seed ^ key2) * 0.5f + 0.5f;
                    float delta = MathF.Max(px.X - BG.X, MathF.Max(px.Y - BG.Y, px.Z - BG.Z));
                    float extra = (h1 - h2) * MathF.Min(1f, delta * 400f);
                    // Each channel is cast to a byte before packing.
                    uint br = (byte)ExactSRGBByte.Convert(px.X, extra), bg = (byte)ExactSRGBByte.Convert(px.Y, extra), bb = (byte)ExactSRGBByte.Convert(px.Z, extra);
                    d32[ti] = 0xFF000000u | bb << 16 | bg << 8 | br;
                }
            }
        }
    }
}

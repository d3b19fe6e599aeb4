/*
 * Renders a hub's lighting field into a width×height×3 buffer of linear light and then quantises
 * it to opaque ARGB pixels, with optional dithering. The field is a soft ambient glow from the
 * bottom edge plus eight pip slots along one row: each slot gets a core and a halo, or a small dot
 * when its pip is empty. Render builds an identity string from the lead palette, the urgent state
 * and the pips. When that string changes, or the scene animates, Render rebuilds the per-pip ramps
 * and calls ComputeLight. ComputeLight takes the columns that fill whole vectors through
 * EnsureGlow and LightRowVector, and the remaining columns through a scalar loop. Quantisation
 * then runs through QuantiseVector when AVX2 is available, and otherwise through a scalar loop
 * that uses a small cache of noise planes; LightVersion lets Changes report whether a redraw is
 * needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text;
using Veltaro.Render.Keypad;
using Veltaro.Sessions;
using static Veltaro.Render.OrbFrame;
using static Veltaro.Render.OrbMotion;
using static Veltaro.Render.OrbNoise;
using static System.MathF;

namespace Veltaro.Render;

/// <summary>The hub's whole lit field, rendered as opaque ARGB.</summary>
public sealed class HubBackdrop
{
    internal const double Key = 118.0;

    /// <summary>
    /// A full turn in radians; the "tool" status uses it to turn its 2.4-second period into a sine
    /// phase.
    /// </summary>
    const double Tau = 2 * Math.PI;
    const double OrbBlur = 1.18;
    /// <summary>
    /// Statuses whose pip level does not depend on time. Any pip in another status makes the field
    /// animated, so the light is recomputed every frame.
    /// </summary>
    static readonly HashSet<string> StillStates = new() { "empty", "offline", "done" };

    /// The empty pip's colour, stored as a delta off Bg.
    static readonly float[] EmptyPip = MakeEmptyPip();

    /// <summary>
    /// Converts the packed colour to linear RGB through LinearRamp.Lin, then subtracts Bg.
    /// ComputeLight can then add this delta, scaled by the dot kernel, on top of the glow without
    /// counting the background a second time.
    /// </summary>
    static float[] MakeEmptyPip()
    {
        var ep = new float[3];
        LinearRamp.Lin(0x2A2420, ep, 0);
        return new[] { ep[0] - Bg[0], ep[1] - Bg[1], ep[2] - Bg[2] };
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// Advances whenever the lit field changes.
    /// </summary>
    public long LightVersion { get; private set; }

    /// <summary>
    /// Per-thread switch: when set, Render uses the scalar quantise loop even where AVX2 is
    /// supported.
    /// </summary>
    [ThreadStatic] internal static bool ScalarQuantise;
    /// <summary>
    /// Per-thread switch: when set, ComputeLight sets end to 0, so every column goes through the
    /// scalar light loop.
    /// </summary>
    [ThreadStatic] internal static bool ScalarLight;

    /// <summary>
    /// Ramps keyed by palette and status. Returning the same instance for a repeated request lets
    /// EnsureGlow compare ramps by reference.
    /// </summary>
    readonly Dictionary<(AgentPalette, string), LinearRamp> ramps = new();
    /// <summary>
    /// Dither planes keyed by frame. noiseOrder records insertion order so the oldest plane is
    /// evicted first.
    /// </summary>
    readonly Dictionary<long, float[]> noisePlanes = new();
    readonly Queue<long> noiseOrder = new();

    /// <summary>
    /// glowX and glowY form the separable ambient glow. pipRow, haloRow and dotRow are the vertical
    /// profiles, all centred on the same pip row.
    /// </summary>
    readonly float[] glowX, glowY, pipRow, haloRow, dotRow;
    /// <summary>
    /// Per-frame horizontal profiles already scaled by each pip's level; slot pi occupies indices
    /// [pi*width, (pi+1)*width).
    /// </summary>
    readonly float[] pipX, haloX;            // [pipSlots, width] laid flat
    /// <summary>
    /// Unscaled horizontal Gaussians for each of the eight slots, built once in the constructor.
    /// </summary>
    readonly float[][] pipBase, haloBase, dotX;
    /// <summary>
    /// Bit pi is set where pip pi may contribute to that column or row; a pixel's candidates are
    /// xMask[x] &amp; yMask[y].
    /// </summary>
    readonly byte[] xMask, yMask;
    /// <summary>
    /// Largest values of the pip and halo vertical profiles. ComputeLight uses them to bound a
    /// column's best possible contribution over every row.
    /// </summary>
    readonly float pipPeak, haloPeak;

    // The captured light, pre-sRGB.
    readonly float[] light;

    /// <summary>
    /// Identity of the light currently held in the light buffer; null after a null hub clears it.
    /// </summary>
    string lightKey;
    /// <summary>
    /// rampKey is the identity those ramps were built for. ComputeLight still patches single slots
    /// when a pip's palette object changes.
    /// </summary>
    AgentPalette[] rampPals;         // pip i's ramp, parallel to rampArr; valid iff rampKey == lightKey
    LinearRamp[] rampArr;
    string rampKey;

    /// <summary>
    /// xHash holds the per-column hash term for vector dithering and is built on first use.
    /// xMaskInt is xMask widened to ints so it can load into Vector&lt;int&gt;.
    /// </summary>
    int[] xHash;
    int[] xMaskInt;

    public HubBackdrop(int width, int height)
    {
        Width = width; Height = height;
        glowX = new float[width]; glowY = new float[height];
        pipRow = new float[height]; haloRow = new float[height]; dotRow = new float[height];
        pipBase = new float[8][]; haloBase = new float[8][]; dotX = new float[8][];
        pipX = new float[8 * width]; haloX = new float[8 * width];
        xMask = new byte[width]; yMask = new byte[height];
        light = new float[width * height * 3];

        // Horizontal sigmas are multiplied by height/width so each kernel is round in pixels. With
        // width 400 and height 100, rs is 0.25: the pip's x sigma is 0.006 of the width, which is
        // 2.4 px, matching its y sigma of 0.024×100 = 2.4 px.
        var rs = (float)height / width;
        const float pipIn = 0.024f;
        const float pipCentreY = 0.85169494f;
        const float haloBlur = 0.065f, dotBlur = 0.011016949f;
        // Samples an unnormalised Gaussian at pixel centres (i+0.5)/n. The peak value is 1 where
        // the coordinate equals centre.
        void G(int n, Func<int, float> coord, float centre, float sigma, float[] o)
        {
            for (int i = 0; i < n; i++)
            {
                float z = (coord(i) - centre) / sigma;
                o[i] = KMath.Exp(-0.5f * z * z);
            }
        }
        G(width, i => (i + 0.5f) / width, 0.5f, 0.55f, glowX);
        // The centre 1.1 lies below the bottom edge, so the glow is strongest on the last row and
        // fades upward.
        G(height, k => (k + 0.5f) / height, 1.1f, 0.24f, glowY);
        G(height, y => (y + 0.5f) / height, pipCentreY, pipIn, pipRow);
        G(height, y => (y + 0.5f) / height, pipCentreY, haloBlur, haloRow);
        G(height, y => (y + 0.5f) / height, pipCentreY, dotBlur, dotRow);
        for (int i = 0; i < 8; i++)
        {
            pipBase[i] = new float[width]; haloBase[i] = new float[width]; dotX[i] = new float[width];
            // Spreads the eight slot centres symmetrically about 0.5. Slot 0 lands at
            // 0.0625×0.8475+0.0763 ≈ 0.129 and slot 7 at about 0.871.
            float cx = (i + 0.5f) / 8 * 0.84745765f + 0.076271184f;
            G(width, x => (x + 0.5f) / width, cx, pipIn * rs, pipBase[i]);
            G(width, x => (x + 0.5f) / width, cx, haloBlur * rs, haloBase[i]);
            G(width, x => (x + 0.5f) / width, cx, dotBlur * rs, dotX[i]);
        }
        // These maxima let ComputeLight test a column once against the brightest row instead of
        // testing every row.
        pipPeak = pipRow.Max(); haloPeak = haloRow.Max();
    }

    /// <summary>
    /// Each pixel's value is the difference of two hashes, each mapped by *0.5+0.5, seeded with
    /// 2·frame and 2·frame+1. The vector quantiser uses the same seed pair.
    /// </summary>
    float[] NoisePlane(long frame)
    {
        if (noisePlanes.TryGetValue(frame, out var cached)) return cached;
        var p = new float[Width * Height];
        int sp = (int)(frame * 2), sd = (int)(frame * 2 + 1);
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                p[y * Width + x] = (Hash3(x, y, sp) * 0.5f + 0.5f) - (Hash3(x, y, sd) * 0.5f + 0.5f);
        // Evicts before inserting, so at most four planes are held; a cache hit does not move its
        // frame in the queue.
        if (noisePlanes.Count >= 4) noisePlanes.Remove(noiseOrder.Dequeue());
        noisePlanes[frame] = p; noiseOrder.Enqueue(frame);
        return p;
    }

    // A hub without a lead agent falls back to the reference palette.
    static AgentPalette LeadPal(RenderTheme theme, HubState hub) =>
        hub.LeadAgent.Length > 0 ? AgentPalettes.Of(theme, hub.LeadAgent) : AgentPalettes.Reference;

    /// <summary>The hub's urgent glow state, shared by the window and the keypad.</summary>
    internal static string UrgentOf(HubState hub) => hub.Waiting > 0 ? "waitingPermission"
        : hub.Errors > 0 ? "error" : hub.Working > 0 ? "thinking"
        : hub.Done > 0 ? "done" : "idle";

    /// <summary>Whether the field animates from frame to frame.</summary>
    internal static bool Animated(string urgent, HubPip[] pips) =>
        urgent == "waitingPermission" || pips.Any(p => !StillStates.Contains(p.Status));

    /// <summary>
    /// Same rule as the string overload: each pip's state is mapped through OrbStates.Activity
    /// before the still-state check, and the Permission urgent state animates regardless of the
    /// pips.
    /// </summary>
    internal static bool Animated(OrbState urgent, IReadOnlyList<Pip> pips) =>
        urgent == OrbState.Permission || pips.Any(p => !StillStates.Contains(OrbStates.Activity(p.State)));

    /// The lit field's fingerprint: lead palette identity, urgent state, and each pip's
    /// status, seed and palette identity.
    static string Identity(AgentPalette leadPal, string urgent, HubPip[] pips)
    {
        // Palettes enter the key by RuntimeHelpers.GetHashCode, so they count by object identity
        // rather than by content. The seed is written with "R" and the invariant culture, so any
        // change in its value changes the key. Pip order also matters.
        var sb = new StringBuilder(96);
        sb.Append(RuntimeHelpers.GetHashCode(leadPal)).Append('|').Append(urgent);
        foreach (var p in pips) sb.Append('|').Append(p.Status).Append(';').Append(p.Seed.ToString("R", CultureInfo.InvariantCulture)).Append(';').Append(RuntimeHelpers.GetHashCode(p.Palette));
        return sb.ToString();
    }

    public bool Changes(RenderTheme theme, HubState hub, HubPip[] pips, long since)
    {
        // A caller whose version is stale always needs a redraw. For example, a caller holding
        // version 5 while LightVersion is 6 gets true without any further checks.
        if (since != LightVersion) return true;
        // A null hub needs a redraw only while light is still held, because Render would then
        // clear it and bump the version.
        if (hub == null) return lightKey is not null;
        var leadPal = LeadPal(theme, hub);
        var urgent = UrgentOf(hub);
        // Both the glow and the pips being in still states, with an unchanged identity, is the
        // only case that returns false.
        return Identity(leadPal, urgent, pips) != lightKey || Animated(urgent, pips);
    }

    /// <summary>Renders the hub's field into a new buffer.</summary>
    public int[] Render(RenderTheme theme, HubState hub, HubPip[] pips, long frame, long hostNow, bool dither = true, DemoLoopClock? clock = default)
    {
        // Allocates a fresh buffer on every call; the overload below lets the caller reuse one.
        var o = new int[Width * Height];
        Render(theme, hub, pips, frame, hostNow, o, dither, clock);
        return o;
    }

    /// <summary>
    /// Render into a caller-owned buffer. Identical pixels to Render, but the
    /// buffer is the caller's to reuse across frames.
    /// </summary>
    public void Render(RenderTheme theme, HubState hub, HubPip[] pips, long frame, long hostNow, int[] o, bool dither = true, DemoLoopClock? clock = default)
    {
        // Packed opaque background. It is written for a null hub and for pixels whose light equals
        // Bg exactly.
        const int bg = unchecked((int)0xFF0B0908);
        if (hub == null)
        {
            // The version advances only on the transition away from held light, so repeated null
            // frames do not report a change.
            if (lightKey is not null) LightVersion++;
            lightKey = null;
            Array.Fill(o, bg);
            return;
        }

        var leadPal = LeadPal(theme, hub);
        var urgent = UrgentOf(hub);
        string key = Identity(leadPal, urgent, pips);

        // When neither condition holds, the previous light buffer is reused and only the
        // quantisation below runs again, with this frame's dither.
        if (Animated(urgent, pips) || key != lightKey)
        {
            lightKey = key;
            LightVersion++;
            // An animated frame with an unchanged key keeps the existing ramp arrays instead of
            // reallocating them.
            if (rampKey != key)
            {
                rampKey = key;
                rampPals = new AgentPalette[pips.Length];
                rampArr = new LinearRamp[pips.Length];
                for (int pi = 0; pi < pips.Length; pi++)
                {
                    rampPals[pi] = pips[pi].Palette;
                    rampArr[pi] = RampFor(pips[pi].Palette, pips[pi].Status);
                }
            }
            {
                // The phase time comes from the demo clock when one is supplied, otherwise from
                // the anchored host clock; either way it is taken 1/60 s ahead.
                var tau = clock is { } c ? c.PhaseWithOffset(1.0 / 60) : MacClock.Anchored(MacClock.RefSeconds(hostNow) + 1.0 / 60);
                double period = clock.HasValue ? 1.5789473684210527 : 1.6;
                // Under waitingPermission the glow breathes around 0.22. Idle holds a constant
                // 0.10, and every other urgent state holds 0.16.
                double breath = urgent == "waitingPermission" ? 0.22 + 0.10 * Breath(tau, period, 0) : urgent == "idle" ? 0.10 : 0.16;
                ComputeLight(leadPal, urgent, breath, tau, pips, clock);
            }
        }

        // Under the demo clock the dither is indexed by the frame within the loop, so the noise
        // repeats with the loop.
        long frightFrame = clock is { } c2 ? c2.FrameInLoop : frame;
        // The AVX2 path writes the whole buffer and returns; the loop below is the fallback.
        if (Avx2.IsSupported && !ScalarQuantise) { QuantiseVector(frightFrame, dither, o); return; }
        float[] noise = dither ? NoisePlane(frightFrame) : null;
        float nearBg = Bg[0], nearBgG = Bg[1], nearBgB = Bg[2];
        for (int p = 0, n = Width * Height; p < n; p++)
        {
            int ix = p * 3;
            float l0 = light[ix], l1 = light[ix + 1], l2 = light[ix + 2];
            // A pixel exactly at Bg skips conversion and gets the packed background, matching the
            // vector path's background lanes.
            if (l0 == nearBg && l1 == nearBgG && l2 == nearBgB) { o[p] = bg; continue; }
            // Dither is faded in by the brightest channel's excess over Bg, times 400 and capped
            // at 1. An excess of 0.001 gives 0.4 of the noise; 0.0025 or more gives all of it.
            float dd = noise != null
                ? noise[p] * Min(1f, Max(l0 - nearBg, Max(l1 - nearBgG, l2 - nearBgB)) * 400f) : 0f;
            // All three channels share one dither offset and are packed as R<<16 | G<<8 | B under
            // full alpha.
            o[p] = unchecked((int)0xFF000000) | (ExactSRGBByte.Convert(l0, dd) << 16) | (ExactSRGBByte.Convert(l1, dd) << 8) | ExactSRGBByte.Convert(l2, dd);
        }
    }

    /// <summary>
    /// Lane-per-pixel quantisation, eight at a time. The scalar tail below it
    /// serves the columns left over after the last full group of eight.
    /// </summary>
    unsafe void QuantiseVector(long frame, bool dither, int[] o)
    {
        int w = Width, h = Height;
        // Width is fixed per instance, so the column hash table is built once on first use.
        if (xHash == null)
        {
            xHash = new int[w];
            for (int x = 0; x < w; x++) xHash[x] = x * -1918454973;
        }
        // Same seed pair as NoisePlane, premultiplied on the next line so each lane needs only
        // XORs with the row and column terms.
        int sp = (int)(frame * 2), sd = (int)(frame * 2 + 1);
        int ep = sp * -887442657, ed = sd * -887442657;
        const int emptyBg = unchecked((int)0xFF0B0908);
        float nearBg = Bg[0], nearBgG = Bg[1], nearBgB = Bg[2];
        // Three gathers straight off the interleaved light buffer.
        var stride = Vector256.Create(0, 3, 6, 9, 12, 15, 18, 21);
        Vector256<float> vBg = Vector256.Create(nearBg), vBgG = Vector256.Create(nearBgG), vBgB = Vector256.Create(nearBgB);
        Vector256<float> vHalf = Vector256.Create(0.5f), gain = Vector256.Create(400f), one = Vector256.Create(1f);
        var vOpaque = Vector256.Create(unchecked((int)0xFF000000));
        var vEmptyOut = Vector256.Create(emptyBg);
        var byteMask = Vector256.Create(0xff);

        // Stack scratch used to repair individual lanes when a group contains unsettled channels.
        int* spillR = stackalloc int[8];
        int* spillG = stackalloc int[8];
        int* spillB = stackalloc int[8];
        float* spillD = stackalloc float[8];
        // Pins the lookup tables, the light buffer, the column hashes and the output, so the raw
        // pointers stay valid for the whole loop.
        fixed (float* lo = ExactSRGBByte.Lo, hi = ExactSRGBByte.Hi, lm = light)
        fixed (int* h1 = xHash, h2 = o)
        {
        for (int y = 0; y < h; y++)
        {
            // Row hash term, combined by XOR with each seed once per row and with xHash per lane.
            int ly = y * -669632447;
            var v61a = Vector256.Create(ly ^ ep);
            var v61b = Vector256.Create(ly ^ ed);
        int rowStart = y * w;
        int xo = 0;
        // Only whole groups of eight go here. For width 100, columns 0–95 are vectorised and 96–99
        // fall to the tail loop.
        for (; xo + 8 <= w; xo += 8)
        {
            var lBase = lm + (rowStart + xo) * 3;
            // With a scale of 4 bytes and indices 0, 3, …, 21, one gather reads a single channel
            // of eight consecutive interleaved pixels.
            var vL0 = Avx2.GatherVector256(lBase, stride, (byte)4);
            var vL1 = Avx2.GatherVector256(lBase + 1, stride, (byte)4);
            var vL2 = Avx2.GatherVector256(lBase + 2, stride, (byte)4);
            // All ones in a lane only when all three channels equal Bg exactly.
            var bg = Vector256.Equals(vL0, vBg) & Vector256.Equals(vL1, vBgG) & Vector256.Equals(vL2, vBgB);
            var dd = Vector256<float>.Zero;
            if (dither)
            {
                var qt = Vector256.Load(h1 + xo);
                // Lane-wise version of the scalar noise formula: the difference of two hashes,
                // each mapped by *0.5+0.5.
                var noise = (KeyField.QuickHash8(qt ^ v61a) * vHalf + vHalf) - (KeyField.QuickHash8(qt ^ v61b) * vHalf + vHalf);
                var bright = Vector256.Max(vL0 - vBg, Vector256.Max(vL1 - vBgG, vL2 - vBgB));
                dd = noise * Vector256.Min(one, bright * gain);
            }
            // Besides the byte, SrgbByte8 returns a mask of lanes it could settle; lanes left
            // clear need ExactSRGBByte.Convert.
            var c0 = KeyField.SrgbByte8(vL0, dd, lo, hi, out var s0);
            var c1 = KeyField.SrgbByte8(vL1, dd, lo, hi, out var s1);
            var c2 = KeyField.SrgbByte8(vL2, dd, lo, hi, out var s2);
            // If every lane is background or settled in all three channels, the repair below is
            // skipped entirely.
            if (Vector256.ExtractMostSignificantBits(s0 & s1 & s2 | bg) != 0xFFu)
            {
                // Repair the lanes the vector path could not settle.
                c0.Store(spillR);
                c1.Store(spillG);
                c2.Store(spillB);
                dd.Store(spillD);
                // Lane flags as bit sets: b0 marks background lanes, and b1–b3 mark settled red,
                // green and blue.
                uint b0 = bg.ExtractMostSignificantBits();
                uint b1 = s0.ExtractMostSignificantBits();
                uint b2 = s1.ExtractMostSignificantBits();
                uint b3 = s2.ExtractMostSignificantBits();
                for (int i = 0; i < 8; i++)
                {
                    // Background lanes are replaced by the select after the loop, so converting
                    // them would be wasted work.
                    if ((b0 >> i & 1) != 0) continue;
                    int r = (rowStart + xo + i) * 3;
                    // Only an unsettled channel is recomputed, using the same dither amount the
                    // vector path used for that lane.
                    if ((b1 >> i & 1) == 0) spillR[i] = ExactSRGBByte.Convert(light[r], spillD[i]);
                    if ((b2 >> i & 1) == 0) spillG[i] = ExactSRGBByte.Convert(light[r + 1], spillD[i]);
                    if ((b3 >> i & 1) == 0) spillB[i] = ExactSRGBByte.Convert(light[r + 2], spillD[i]);
                }
                c0 = Vector256.Load(spillR);
                c1 = Vector256.Load(spillG);
                c2 = Vector256.Load(spillB);
            }
            // Masking to the low byte before shifting keeps higher bits of a lane from spilling
            // into the neighbouring channel.
            var outp = vOpaque | Vector256.ShiftLeft(c0 & byteMask, 16)
                              | Vector256.ShiftLeft(c1 & byteMask, 8)
                              | c2 & byteMask;
            // Background lanes receive the packed background instead of the converted colour.
            Vector256.Store(
                Vector256.ConditionalSelect(bg.AsInt32(), vEmptyOut, outp),
                h2 + rowStart + xo);
        }
        // Tail columns follow the scalar path in Render but hash directly instead of reading a
        // noise plane.
        for (; xo < w; xo++)
        {
            int p = rowStart + xo, ix = p * 3;
            float l0a = light[ix], l1a = light[ix + 1], l2a = light[ix + 2];
            if (l0a == nearBg && l1a == nearBgG && l2a == nearBgB) { o[p] = emptyBg; continue; }
            float d = 0f;
            if (dither)
            {
                float bright = Max(l0a - nearBg, Max(l1a - nearBgG, l2a - nearBgB));
                d = (Hash3(xo, y, sp) * 0.5f + 0.5f - (Hash3(xo, y, sd) * 0.5f + 0.5f)) * Min(1f, bright * 400f);
            }
            o[p] = unchecked((int)0xFF000000) | (ExactSRGBByte.Convert(l0a, d) << 16) | (ExactSRGBByte.Convert(l1a, d) << 8) | ExactSRGBByte.Convert(l2a, d);
        }
        }
        }
    }

    /// Returns a cached ramp or builds one.
    LinearRamp RampFor(AgentPalette p, string status)
    {
        // The first request for a pair builds the ramp; later requests return that same instance.
        if (!ramps.TryGetValue((p, status), out var r))
            ramps[(p, status)] = r = new LinearRamp(p, status);
        return r;
    }

    /// The CPU half of <see cref="Render"/>: the captured light. Every kernel is a
    /// separable Gaussian, folded per pixel from precomputed row and column tables.
    void ComputeLight(AgentPalette leadPal, string urgent, double glow, double tf,
                      HubPip[] pips, DemoLoopClock? clock = default)
    {
        // The glow is coloured by the lead palette's ramp for the urgent state.
        var rf = RampFor(leadPal, urgent);
        // These are the arrays Render built for the current key; slots are patched in place below.
        var pals = rampPals; var rampsFor = rampArr;
        int width = Width, height = Height;
        int emptyBits = 0;
        // Bits are only ORed in below, so both masks must start empty on each call.
        xMask.AsSpan().Clear();
        yMask.AsSpan().Clear();
        for (int pi = 0; pi < pips.Length; pi++)
        {
            // One bit per slot; the masks are bytes, so slots run from 0 to 7.
            int bit = 1 << pi;
            var pip = pips[pi];
            // An empty pip sets its bit across both masks, so its dot is added at every pixel
            // without a threshold test.
            if (pip.Status == "empty")
            {
                emptyBits |= bit;
                for (int x = 0; x < width; x++) xMask[x] |= (byte)bit;
                for (int y = 0; y < height; y++) yMask[y] |= (byte)bit;
                continue;
            }
            // A slot whose palette object changed gets a fresh ramp, compared by reference.
            if (!ReferenceEquals(pals[pi], pip.Palette)) { pals[pi] = pip.Palette; rampsFor[pi] = RampFor(pip.Palette, pip.Status); }
            double level = PipLevel(pip.Status, tf, pip.Seed, clock);

            // The core is driven at 1.3× the level and the halo at 0.35×. A "done" pip at 0.92
            // gives 1.196 and 0.322.
            float lvl0 = (float)(1.3 * level), lvl1 = (float)(0.35 * level);
            float[] pb = pipBase[pi], hb = haloBase[pi];
            float pMax = 0f, hMax = 0f;
            for (int x = 0; x < width; x++)
            {
                float xv = lvl0 * pb[x], hv = lvl1 * hb[x];
                pipX[pi * width + x] = xv; haloX[pi * width + x] = hv;
                if (xv > pMax) pMax = xv;
                if (hv > hMax) hMax = hv;
                // xv·pipPeak + hv·haloPeak is the most this column can receive in any row. If that
                // stays under 1e-7, the column is never visited for this pip.
                if (xv * pipPeak + hv * haloPeak > 1e-07f) xMask[x] |= (byte)bit;
            }
            for (int y = 0; y < height; y++)
            {
                // The row test uses the horizontal maxima, so xMask & yMask over-approximates the
                // pip's support; each pixel is still checked against the threshold.
                if (pMax * pipRow[y] + hMax * haloRow[y] > 1e-07f) yMask[y] |= (byte)bit;
            }
        }
        int la = Vector<float>.Count;
        // end is the largest multiple of the vector width that fits: 100 columns with 8 lanes
        // gives 96.
        int end = ScalarLight ? 0 : width - width % la;
        if (end > 0 && (xMaskInt == null || xMaskInt.Length != width)) xMaskInt = new int[width];
        if (end > 0)
            for (int x = 0; x < width; x++) xMaskInt[x] = xMask[x];
        // The glow table is only needed for the vector columns.
        if (end > 0) EnsureGlow(rf, glow, end);
        for (int y = 0; y < height; y++)
        {
            float gv = (float)(glowY[y] * glow);
            float pipVal = pipRow[y], hloVal = haloRow[y], dotVal = dotRow[y];
            if (end > 0) LightRowVector(y, end, gv, pipVal, hloVal, dotVal, emptyBits, rf, rampsFor);
            int o = (y * width + end) * 3;
            for (int x = end; x < width; x++)
            {
                // The glow ramp supplies the whole background once. Each pip below then subtracts
                // Bg after its ramp, so it adds only its excess over background.
                light[o] = 0f; light[o + 1] = 0f; light[o + 2] = 0f;
                rf.AddEval(glowX[x] * gv, light, o, 1f);
                int mask = xMask[x] & yMask[y] & 0xFF;
                while (mask != 0)
                {
                    // Slots are visited from the lowest set bit upward, the same order as
                    // LightRowVector, so the float sums accumulate identically.
                    int pi = BitOperations.TrailingZeroCount(mask);
                    mask &= mask - 1;                 // clear the bit: no rescan
                    int bit = 1 << pi;
                    if ((emptyBits & bit) != 0)
                    {
                        // Empty pip: the darker EmptyPip delta is scaled by the separable dot
                        // kernel.
                        float r = dotX[pi][x] * dotVal;
                        light[o] += EmptyPip[0] * r;
                        light[o + 1] += EmptyPip[1] * r;
                        light[o + 2] += EmptyPip[2] * r;
                    }
                    else
                    {
                        float v = pipX[pi * width + x] * pipVal + haloX[pi * width + x] * hloVal;
                        // Same threshold as the vector path's wins mask.
                        if (v > 1e-07f)
                        {
                            rampsFor[pi].AddEval(v, light, o, 1f);
                            light[o] -= Bg[0]; light[o + 1] -= Bg[1]; light[o + 2] -= Bg[2];
                        }
                    }
                }
                o += 3;
            }
        }
    }

    /// <summary>How many times the glow table has been rebuilt.</summary>
    internal int GlowFills { get; private set; }

    // The glow field over the first `end` columns, tabulated and reused while the
    // ramp, glow level and span are unchanged.
    double glowLevel = double.NaN;
    int glowEnd = -1;
    float[] glowR, glowG, glowB;
    LinearRamp glowRamp;

    /// Recompute against a glow, a ramp, or a span that differs from the cached one.
    void EnsureGlow(LinearRamp rf, double glow, int end)
    {
        // Reuses the table when the ramp instance, the exact glow value and the span all match.
        // The initial NaN never equals anything, so the first call always fills. Under
        // waitingPermission the glow level changes each frame, so the table is rebuilt each frame.
        if (ReferenceEquals(rf, glowRamp) && glow.Equals(glowLevel) && end == glowEnd) return;
        int width = Width, height = Height, la = Vector<float>.Count;
        int n = width * height;
        // Sized for the full frame, but only the first end columns of each row are filled.
        if (glowR == null || glowR.Length != n) { glowR = new float[n]; glowG = new float[n]; glowB = new float[n]; }
        for (int y = 0; y < height; y++)
        {
            var vGy = new Vector<float>((float)(glowY[y] * glow));
            // end is a multiple of the vector width, so no partial vector is read.
            for (int x = 0; x < end; x += la)
            {
                rf.Eval(new Vector<float>(glowX, x) * vGy,
                        out var ar, out var ag, out var ab);
                (Vector<float>.Zero + ar).CopyTo(glowR, y * width + x);
                (Vector<float>.Zero + ag).CopyTo(glowG, y * width + x);
                (Vector<float>.Zero + ab).CopyTo(glowB, y * width + x);
            }
        }
        // GlowFills lets callers count how often the cache missed.
        glowRamp = rf; glowLevel = glow; glowEnd = end; ++GlowFills;
    }

    // One row, a vector of pixels at a time: the same addends in the same order as
    // the scalar loop.
    float[] lr, lg, lb;

    /// <summary>
    /// Starts each vector from the cached glow, adds pips lane by lane under their masks, collects
    /// the row in lr/lg/lb, then interleaves it into light for columns [0, end).
    /// </summary>
    void LightRowVector(int y, int end, float gy, float py, float hy, float dy,
                        int emptyBits, LinearRamp rf, LinearRamp[] rampsFor)
    {
        int width = Width, la = Vector<float>.Count;
        if (lr == null || lr.Length != width) { lr = new float[width]; lg = new float[width]; lb = new float[width]; }
        int my = yMask[y];
        var vGy = new Vector<float>(gy);
        Vector<float> vPy = new Vector<float>(py), vHy = new Vector<float>(hy), vDy = new Vector<float>(dy);
        var t = new Vector<float>(1e-07f);
        Vector<float> vBg0 = new Vector<float>(Bg[0]), vBg1 = new Vector<float>(Bg[1]), vBg2 = new Vector<float>(Bg[2]);
        int o = y * width;
        for (int x = 0; x < end; x += la)
        {
            var r0 = new Vector<float>(glowR, o + x);
            var r1 = new Vector<float>(glowG, o + x);
            var r2 = new Vector<float>(glowB, o + x);
            // Per lane: the pips possible in that column that are also possible in this row.
            var m = new Vector<int>(xMaskInt, x) & new Vector<int>(my);
            for (int pi = 0; pi < 8; pi++)
            {
                int bit = 1 << pi;
                // Slots absent from the whole row are skipped before any lane work.
                if ((my & bit) == 0) continue;
                var lanes = Vector.Equals(m & new Vector<int>(bit), new Vector<int>(bit));
                if (lanes == Vector<int>.Zero) continue;
                if ((emptyBits & bit) != 0)
                {
                    var addend = new Vector<float>(dotX[pi], x) * vDy;
                    // ConditionalSelect leaves lanes outside the pip's mask untouched, just as the
                    // scalar loop never visits them.
                    r0 = Vector.ConditionalSelect(lanes, r0 + new Vector<float>(EmptyPip[0]) * addend, r0);
                    r1 = Vector.ConditionalSelect(lanes, r1 + new Vector<float>(EmptyPip[1]) * addend, r1);
                    r2 = Vector.ConditionalSelect(lanes, r2 + new Vector<float>(EmptyPip[2]) * addend, r2);
                    continue;
                }
                var v = new Vector<float>(pipX, pi * width + x) * vPy
                      + new Vector<float>(haloX, pi * width + x) * vHy;
                // A lane wins only when it is in the mask and above 1e-7, matching the scalar
                // test.
                var wins = lanes & Vector.GreaterThan(v, t);
                if (wins == Vector<int>.Zero) continue;
                // The ramp is evaluated for all lanes, but only winning lanes take the result,
                // again minus Bg.
                rampsFor[pi].Eval(v, out var er, out var eg, out var eb);
                r0 = Vector.ConditionalSelect(wins, r0 + er - vBg0, r0);
                r1 = Vector.ConditionalSelect(wins, r1 + eg - vBg1, r1);
                r2 = Vector.ConditionalSelect(wins, r2 + eb - vBg2, r2);
            }
            r0.CopyTo(lr, x); r1.CopyTo(lg, x); r2.CopyTo(lb, x);
        }
        int rowStart = y * width * 3;
        // Converts the planar scratch row into the interleaved RGB layout of light.
        for (int x = 0; x < end; x++) { light[rowStart] = lr[x]; light[rowStart + 1] = lg[x]; light[rowStart + 2] = lb[x]; rowStart += 3; }
    }

    /// A pip's light level for its status at time t; still states return a constant.
    /// <param name="t">The animation clock in seconds.</param>
    /// <param name="seed">The pip's own phase seed.</param>
    internal static double PipLevel(string status, double t, double seed, DemoLoopClock? clock = default)
    {
        // Unknown statuses fall to 0, the same as empty.
        switch (status)
        {
            case "empty": return 0;
            case "offline": return 0.3;
            case "idle": return 0.5 + 0.05 * Breath(t, 6, seed * 0.13);
            case "starting": return 0.75 + 0.10 * Breath(t, 2, seed);
            case "thinking": return 0.80 + 0.14 * Breath(t, clock.HasValue ? 3.1578947368421053 : 3.2, seed * 0.07);
            // The sine's phase is shifted by the seed and its period is 2.4 s, so the level swings
            // between 0.84 and 1.00.
            case "tool": return 0.84 + 0.16 * (0.5 + 0.5 * Math.Sin((Tau * t / 2.4) + seed));
            case "streaming": return clock is { } ? 0.95 + 0.06 * FbmPeriodicX1(t, 0f, (float)seed, 0f, 66) : 0.95 + 0.06 * Fbm((float)(t * 1.1), (float)seed, 0f, 1);
            case "waitingPermission": return 0.55 + 0.55 * Breath(t, clock.HasValue ? 1.5789473684210527 : 1.6, 0);
            // Two pulses in each 2-second cycle, the second offset by 0.24 and weighted at 0.65.
            case "waitingQuestion": return 0.55 + 0.50 * (Pulse(Fract(t / 2), 0) + 0.65 * Pulse(Fract(t / 2), 0.24));
            case "done": return 0.92;
            case "error": return 0.80 * (0.88 + 0.12 * (clock is { } ? VNoisePeriodicX((float)(78 * t / 60.0), (float)seed, 3.1f, 78) : VNoise((float)(t * 1.3), (float)seed, 3.1f)));
            // A half sine over each 2.4-second cycle, rising from 0.6 to 0.9 and back. At t = 1.2
            // the fraction is 0.5 and the level is 0.9.
            case "compacting": return 0.6 + 0.3 * Math.Sin(Math.PI * Fract(t / 2.4));
            default: return 0;
        }
    }
}

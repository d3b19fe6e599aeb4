/*
 * Maps a scalar position to linear RGB by interpolating between colour stops, with an implicit BG
 * stop at 0, along a curve that is 65% linear and 35% smoothstep. With normalizing ramps, each
 * result keeps the direction of its offset from BG but is rescaled so its luminance follows the
 * averaged luminance of those ramps. Eval is the scalar path; TryEval8 handles eight positions
 * with AVX2, using broadcast constants when every lane shares one segment and per-lane gathers
 * otherwise. All tables are built in the constructor and only read afterwards.
 */
using System;
using System.Numerics;
using System.Linq;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace Veltaro.Render.Keypad;

public sealed class Ramp
{
    // stops: position and 0xRRGGBB each; normalizingTo supplies the luminance curve the ramp is scaled to
    public Ramp((float Pos, uint Rgb)[] stops, Ramp[]? normalizingTo = null)
    {
        // One working point per stop of the first ramp: its position and the mean, over all ramps,
        // of that stop's Rec. 709 luminance above BG. Every ramp must have at least as many stops
        // as the first. Point 0 is (0, 0), since each ramp starts at BG.
        if (normalizingTo is { Length: > 0 })
        {
            var basis = normalizingTo[0];
            working = new (float, float)[basis.count];
            for (int i = 0; i < basis.count; i++)
            {
                float l = 0;
                foreach (var n in normalizingTo)
                {
                    var w = n.col[i] - KColor.BG;
                    l += w.X * 0.2126f + w.Y * 0.7152f + w.Z * 0.0722f;
                }
                working[i] = (basis.pos[i], l / normalizingTo.Length);
            }
        }
        else
        {
            working = [];
        }
        // Index 0 is the implicit BG stop at position 0; width and delta hold differences to the
        // previous stop and stay zero at index 0.
        count = stops.Length + 1;
        pos = new float[count];
        col = new Vector3[count];
        width = new float[count];
        delta = new Vector3[count];
        pos[0] = 0; col[0] = KColor.BG;
        for (int i = 0; i < stops.Length; i++) { pos[i + 1] = stops[i].Pos; col[i + 1] = KColor.Lin(stops[i].Rgb); }
        for (int i = 1; i < count; i++)
        {
            width[i] = pos[i] - pos[i - 1];
            delta[i] = col[i] - col[i - 1];
        }
        colX = col.Select(c => c.X).ToArray();
        colY = col.Select(c => c.Y).ToArray();
        colZ = col.Select(c => c.Z).ToArray();
        deltaX = delta.Select(c => c.X).ToArray();
        deltaY = delta.Select(c => c.Y).ToArray();
        deltaZ = delta.Select(c => c.Z).ToArray();
        wPos = working.Select(w => w.Pos).ToArray();
        wLum = working.Select(w => w.Lum).ToArray();
    }

    /// <summary>
    /// Example: if the raw colour sits 0.2 luminance above BG and the working curve gives 0.1 at f,
    /// the offset from BG is halved.
    /// </summary>
    public Vector3 Eval(float f)
    {
        var c = Raw(f);
        // The !(f > 0) form also sends NaN down the unscaled return.
        if (working.Length == 0 || !(f > 0)) { return c; }
        var d = c - KColor.BG;
        float lum = d.X * 0.2126f + d.Y * 0.7152f + d.Z * 0.0722f;
        // Colours at or near BG pass through rather than dividing by almost zero.
        if (!(lum > 1e-6f)) { return c; }
        float lo = WorkingLuminance(f);
        return KColor.BG + d * (lo / lum);
    }

    /// <summary>
    /// Follows the same formulas as Eval per lane; returns false with zeroed outputs when Vector256
    /// acceleration or AVX2 is missing.
    /// </summary>
    public bool TryEval8(Vector256<float> f8, out Vector256<float> r8, out Vector256<float> g8, out Vector256<float> b8)
    {
        if (!Vector256.IsHardwareAccelerated || !Avx2.IsSupported) { r8 = g8 = b8 = default; return false; }
        var lo = f8.GetLower();
        var hi = f8.GetUpper();
        float fmin = HorizontalMin(lo, hi);
        float fmax = HorizontalMax(lo, hi);

        if (fmax <= 0)
        {
            r8 = Vector256.Create(col[0].X); g8 = Vector256.Create(col[0].Y); b8 = Vector256.Create(col[0].Z);
            return true;
        }
        // Lanes at or below 0 or at or past the last stop need clamping, which only the gather
        // path applies.
        if (fmin <= 0 || fmax >= pos[^1])
        {
            return EvalGather8(f8, out r8, out g8, out b8);
        }

        // Finds the segment holding fmax; it ends before the last stop because fmax < pos[^1].
        // With pos {0, 0.5, 1} and fmax 0.7, span is 2.
        int span = 1;
        while (fmax >= pos[span])
        {
            span++;
        }
        // If fmin lies in an earlier segment the lanes straddle a stop and cannot share one set of
        // constants.
        if (fmin < pos[span - 1])
        {
            return EvalGather8(f8, out r8, out g8, out b8);
        }
        var start = Vector256.Create(pos[span - 1]);
        var t0 = (f8 - start) / Vector256.Create(width[span]);
        // Eased fraction: t0 = 0.5 gives 0.5, t0 = 0.25 gives 0.35 × 0.15625 + 0.65 × 0.25 ≈
        // 0.217; 0 and 1 map to themselves, so colours meet at each stop.
        var eased = t0 * t0 * (Vector256.Create(3f) - Vector256.Create(2f) * t0) * Vector256.Create(0.35f) + t0 * Vector256.Create(0.65f);
        r8 = Vector256.Create(col[span - 1].X) + Vector256.Create(delta[span].X) * eased;
        g8 = Vector256.Create(col[span - 1].Y) + Vector256.Create(delta[span].Y) * eased;
        b8 = Vector256.Create(col[span - 1].Z) + Vector256.Create(delta[span].Z) * eased;

        if (working.Length == 0)
        {
            return true;
        }
        // Past the last working point lanes need the clamp to its luminance; the gather path
        // recomputes every lane from scratch.
        if (fmax >= working[^1].Pos)
        {
            return EvalGather8(f8, out r8, out g8, out b8);
        }
        int workingSpan = 1;
        while (fmax >= working[workingSpan].Pos)
        {
            workingSpan++;
        }
        if (fmin < working[workingSpan - 1].Pos)
        {
            return EvalGather8(f8, out r8, out g8, out b8);
        }
        var red = r8 - Vector256.Create(KColor.BG.X);
        var green = g8 - Vector256.Create(KColor.BG.Y);
        var blue = b8 - Vector256.Create(KColor.BG.Z);
        var luminance = red * Vector256.Create(0.2126f) + green * Vector256.Create(0.7152f) + blue * Vector256.Create(0.0722f);
        // fmin > 0 is already known here, so only Eval's luminance test remains.
        var visible = Vector256.GreaterThan(luminance, Vector256.Create(1e-6f));
        var from = working[workingSpan - 1];
        var to = working[workingSpan];
        var t = (f8 - Vector256.Create(from.Pos)) / Vector256.Create(to.Pos - from.Pos);
        var easedLum = t * t * (Vector256.Create(3f) - Vector256.Create(2f) * t) * Vector256.Create(0.35f) + t * Vector256.Create(0.65f);
        // Lanes failing the test may divide by near zero, but ConditionalSelect keeps their
        // unscaled colour.
        var targetLum = (Vector256.Create(from.Lum) + Vector256.Create(to.Lum - from.Lum) * easedLum) / luminance;
        r8 = Vector256.ConditionalSelect(visible, Vector256.Create(KColor.BG.X) + red * targetLum, r8);
        g8 = Vector256.ConditionalSelect(visible, Vector256.Create(KColor.BG.Y) + green * targetLum, g8);
        b8 = Vector256.ConditionalSelect(visible, Vector256.Create(KColor.BG.Z) + blue * targetLum, b8);
        return true;
    }

    /// <summary>
    /// Each lane finds its own segment by counting the stops it has reached, then gathers that
    /// segment's values from the flat arrays.
    /// </summary>
    bool EvalGather8(Vector256<float> f8, out Vector256<float> r8, out Vector256<float> g8, out Vector256<float> b8)
    {
        var span = Vector256.Create(1);
        var one = span;
        for (int i = 1; i < count; i++)
        {
            // A true mask is -1 as an int, so & one adds 1 per stop reached. With pos {0, 0.5, 1}:
            // f 0.7 gives 2, f 1.2 gives 3 = count. This matches Raw's scan only for ascending
            // positions.
            span += Vector256.AsInt32(Vector256.GreaterThanOrEqual(f8, Vector256.Create(pos[i]))) & one;
        }
        var above = Vector256.AsSingle(Vector256.Equals(span, Vector256.Create(count)));
        var below = Vector256.LessThanOrEqual(f8, Vector256<float>.Zero);
        // Clamping keeps gather indices inside the arrays for lanes past the end; their
        // interpolated values are replaced below.
        var high = Vector256.Min(span, Vector256.Create(count - 1));
        var low = high - one;
        unsafe
        {
            fixed (float* posP = pos, widthP = width, colXP = colX, colYP = colY, colZP = colZ, deltaXP = deltaX, deltaYP = deltaY, deltaZP = deltaZ)
            {
                // Scale 4 is the byte size of a float, so indices count elements.
                var f0 = Avx2.GatherVector256(posP, low, 4);
                var fw = Avx2.GatherVector256(widthP, high, 4);
                var t0 = (f8 - f0) / fw;
                var eased = t0 * t0 * (Vector256.Create(3f) - Vector256.Create(2f) * t0) * Vector256.Create(0.35f) + t0 * Vector256.Create(0.65f);
                r8 = Avx2.GatherVector256(colXP, low, 4) + Avx2.GatherVector256(deltaXP, high, 4) * eased;
                g8 = Avx2.GatherVector256(colYP, low, 4) + Avx2.GatherVector256(deltaYP, high, 4) * eased;
                b8 = Avx2.GatherVector256(colZP, low, 4) + Avx2.GatherVector256(deltaZP, high, 4) * eased;
            }
        }
        r8 = Vector256.ConditionalSelect(above, Vector256.Create(col[^1].X), r8);
        g8 = Vector256.ConditionalSelect(above, Vector256.Create(col[^1].Y), g8);
        b8 = Vector256.ConditionalSelect(above, Vector256.Create(col[^1].Z), b8);
        // Applied after the end-stop select, so a lane that is both gets BG, as in Raw where f <=
        // 0 is tested first.
        r8 = Vector256.ConditionalSelect(below, Vector256.Create(col[0].X), r8);
        g8 = Vector256.ConditionalSelect(below, Vector256.Create(col[0].Y), g8);
        b8 = Vector256.ConditionalSelect(below, Vector256.Create(col[0].Z), b8);
        if (working.Length == 0) { return true; }

        var red = r8 - Vector256.Create(KColor.BG.X);
        var green = g8 - Vector256.Create(KColor.BG.Y);
        var blue = b8 - Vector256.Create(KColor.BG.Z);
        var luminance = red * Vector256.Create(0.2126f) + green * Vector256.Create(0.7152f) + blue * Vector256.Create(0.0722f);
        // f > 0 mirrors Eval's early return for non-positive or NaN positions.
        var visible = Vector256.GreaterThan(luminance, Vector256.Create(1e-6f)) & Vector256.GreaterThan(f8, Vector256<float>.Zero);
        if (visible == Vector256<float>.Zero) { return true; }

        int workingCount = working.Length;
        var workingSpan = Vector256.Create(1);
        var workingOne = workingSpan;
        for (int i = 1; i < workingCount; i++)
        {
            workingSpan += Vector256.AsInt32(Vector256.GreaterThanOrEqual(f8, Vector256.Create(wPos[i]))) & workingOne;
        }
        // Lanes at or past the last working point; with a single working point every lane lands
        // here.
        var pastWhite = Vector256.AsSingle(Vector256.Equals(workingSpan, Vector256.Create(workingCount)));
        var workingHigh = Vector256.Min(workingSpan, Vector256.Create(workingCount - 1));
        // With one working point high is 0 and this clamp keeps low at 0; the resulting 0/0
        // interpolation is discarded through pastWhite.
        var workingLow = Vector256.Max(workingHigh - workingOne, Vector256<int>.Zero);
        Vector256<float> targetLum;
        unsafe
        {
            fixed (float* posP = wPos, lumP = wLum)
            {
                var p0 = Avx2.GatherVector256(posP, workingLow, 4);
                var p1 = Avx2.GatherVector256(posP, workingHigh, 4);
                var l0 = Avx2.GatherVector256(lumP, workingLow, 4);
                var l1 = Avx2.GatherVector256(lumP, workingHigh, 4);
                var t = (f8 - p0) / (p1 - p0);
                var eased = t * t * (Vector256.Create(3f) - Vector256.Create(2f) * t) * Vector256.Create(0.35f) + t * Vector256.Create(0.65f);
                targetLum = l0 + (l1 - l0) * eased;
            }
        }
        // Matches WorkingLuminance returning the last point's luminance after its loop.
        targetLum = Vector256.ConditionalSelect(pastWhite, Vector256.Create(wLum[^1]), targetLum);
        var scale = targetLum / luminance;
        r8 = Vector256.ConditionalSelect(visible, Vector256.Create(KColor.BG.X) + red * scale, r8);
        g8 = Vector256.ConditionalSelect(visible, Vector256.Create(KColor.BG.Y) + green * scale, g8);
        b8 = Vector256.ConditionalSelect(visible, Vector256.Create(KColor.BG.Z) + blue * scale, b8);
        return true;
    }

    /// <summary>
    /// Same eased interpolation as Raw, over the averaged luminance points; Eval calls it only with
    /// f &gt; 0.
    /// </summary>
    float WorkingLuminance(float f)
    {
        for (int i = 1; i < working.Length; i++)
        {
            var from = working[i - 1]; var to = working[i];
            if (f >= to.Pos) { continue; }
            float t0 = (f - from.Pos) / (to.Pos - from.Pos);
            float eased = t0 * t0 * (3f - 2f * t0) * 0.35f + t0 * 0.65f;
            return from.Lum + (to.Lum - from.Lum) * eased;
        }
        return working[^1].Lum;
    }

    /// <summary>
    /// Scalar reduction of all eight lanes, used to test whether they share one segment.
    /// </summary>
    static float HorizontalMin(Vector128<float> a, Vector128<float> b)
        => MathF.Min(MathF.Min(MathF.Min(a[0], a[1]), MathF.Min(a[2], a[3])), MathF.Min(MathF.Min(b[0], b[1]), MathF.Min(b[2], b[3])));

    static float HorizontalMax(Vector128<float> a, Vector128<float> b)
        => MathF.Max(MathF.Max(MathF.Max(a[0], a[1]), MathF.Max(a[2], a[3])), MathF.Max(MathF.Max(b[0], b[1]), MathF.Max(b[2], b[3])));

    /// <summary>
    /// The first stop whose position exceeds f closes the segment; t0 is f's fraction of that
    /// segment's width, and its eased value scales delta from the earlier colour.
    /// </summary>
    Vector3 Raw(float f)
    {
        if (f <= 0) { return col[0]; }
        for (int i = 1; i < count; i++)
        {
            if (f >= pos[i]) { continue; }
            float t0 = (f - pos[i - 1]) / width[i];
            float t1 = t0 * t0 * (3f - 2f * t0) * 0.35f + t0 * 0.65f;
            return col[i - 1] + delta[i] * t1;
        }
        return col[^1];
    }

    /// <summary>
    /// Every per-stop array holds count entries, one per stop including the BG stop.
    /// </summary>
    readonly int count;
    readonly float[] pos, width;
    readonly Vector3[] col, delta;
    readonly (float Pos, float Lum)[] working;
    // Parallel lane columns (X/Y/Z) for the eight-wide path.
    readonly float[] colX, colY, colZ, deltaX, deltaY, deltaZ, wPos, wLum;
}

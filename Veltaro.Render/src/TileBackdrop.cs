/*
 * Builds a quarter-resolution backdrop from an optional square frame, shades it, blurs it and
 * scales it back to full size. The constructor precomputes each cell's shade, the clamped
 * neighbour indices for the blur and the glyph window in cell units. Compose samples the frame
 * through that window, mixes it over a background colour and blends it toward that colour by the
 * shade, writing Backdrop. Blur turns Backdrop into Soft, and Upscale or UpscaleBilinear write
 * Soft at Width×Height into a caller's array, so calls run in the order Compose, Blur, then one
 * upscale. All working buffers are fields reused across calls.
 */
using System;
using Veltaro.PhonePad;

namespace Veltaro.Render;

/// <summary>A quarter-resolution backdrop (one cell per 4×4 pixels). <see cref="Compose"/> mixes a
/// frame over a base colour and shades it. <see cref="Blur"/> softens it. <see cref="Upscale"/> or
/// <see cref="UpscaleBilinear"/> scales it back to Width×Height.</summary>
public sealed class TileBackdrop
{
    /// <summary>
    /// Weight that pulls each cell toward the background colour, with 1 giving pure background;
    /// shadeA combines halo and vertical ramp, shadeBareA holds the halo alone.
    /// </summary>
    private readonly float[] shadeA;
    private readonly float[] shadeBareA;
    /// <summary>
    /// Per-column and per-row source index, fraction and window coverage, filled by Map for the
    /// current frame size.
    /// </summary>
    private readonly int[] colI, rowI;
    private readonly float[] colF, colC, rowF, rowC;
    /// <summary>
    /// Unpacked channels of Backdrop (c*) and their horizontal blur sums (r*), reused by every Blur
    /// call.
    /// </summary>
    private readonly int[] cr, cg, cb, rr, rg, rb;
    /// <summary>
    /// xs[fx + k] is column fx + k - 2 and ys[fy + k] is row fy + k - 3, both clamped, so the blur
    /// taps need no bounds checks.
    /// </summary>
    private readonly int[] xs, ys;
    private readonly double[] frameX = new double[4];
    /// <summary>
    /// Allocated on the first Upscale and kept; the taps depend only on sizes fixed in the
    /// constructor.
    /// </summary>
    private float[]? tmpW;
    private double[]? accW;
    private (int[] I, double[] W, int[] Span, double[] Norm)? colTaps, rowTaps;
    /// <summary>
    /// -1 matches no frame size, so the first non-null frame always triggers Map.
    /// </summary>
    private int mapN = -1;

    public int Width { get; }
    public int Height { get; }
    public int Bw { get; }
    public int Bh { get; }

    /// <summary>The composed backdrop, Bw×Bh cells of packed 0xRRGGBB. Overwritten by <see cref="Compose"/>.</summary>
    public int[] Backdrop { get; }
    /// <summary>Backdrop after the 1-2-3-2-1 × 1-2-3-4-3-2-1 blur. Overwritten by <see cref="Blur"/>.</summary>
    public int[] Soft { get; }

    public TileBackdrop(int width, int height)
    {
        Width = width;
        Height = height;
        // A width of 130 gives ceil(32.5) = 33 cells; Math.Max keeps at least one cell when the
        // size is zero.
        Bw = Math.Max(1, (int)Math.Ceiling(width / 4d));
        Bh = Math.Max(1, (int)Math.Ceiling(height / 4d));
        int bn = Bw, bh = Bh, n = bn * bh;
        Backdrop = new int[n]; Soft = new int[n];
        shadeA = new float[n];
        shadeBareA = new float[n];
        colI = new int[bn]; colF = new float[bn]; colC = new float[bn];
        rowI = new int[bh]; rowF = new float[bh]; rowC = new float[bh];
        cr = new int[n]; cg = new int[n]; cb = new int[n];
        rr = new int[n]; rg = new int[n]; rb = new int[n];
        // neighbour indices for the blur, clamped to the edges
        xs = new int[bn + 4];
        // For bn = 5 this yields 0,0,0,1,2,3,4,4,4, repeating the edge columns.
        for (int x = 0; x < xs.Length; x++) xs[x] = Math.Clamp(x - 2, 0, bn - 1);
        ys = new int[bh + 6];
        for (int y = 0; y < ys.Length; y++) ys[y] = Math.Clamp(y - 3, 0, bh - 1);

        // per-cell shade from the glow's radial fade and a vertical ramp
        var (gxR, gy) = TileGeometry.GlowCenter(width, height);
        double gx = gxR, fade = TileGeometry.FadeRadius(width, height);
        var fadeStops = TileGeometry.FadeStops;
        // tailY is the height fraction, measured up from the bottom, of the glow centre, kept in
        // [0.05, 0.95] so the ramp below never divides by zero.
        double tailY = Math.Clamp(1 - gy / height, 0.05, 0.95);
        for (int fy = 0; fy < bh; fy++)
            for (int fx = 0; fx < bn; fx++)
            {
                double px = (fx + 0.5) * width / bn, py = (fy + 0.5) * height / bh;
                // d is the distance of the cell centre from the glow centre, divided by the fade
                // radius; from d = 1 outward the halo stays 1.
                double d = Math.Sqrt((px - gx) * (px - gx) + (py - gy) * (py - gy)) / fade;
                double halo = 1;
                // Linear interpolation between the neighbouring pair of FadeStops (distance,
                // halo), taken from the first stop whose distance reaches d; if none does, halo
                // stays 1.
                if (d < 1) for (int s = 1; s < fadeStops.Length; s++)
                    if (d <= fadeStops[s].Item1)
                    {
                        var (d0, h0) = fadeStops[s - 1]; var (d1, h1) = fadeStops[s];
                        halo = h0 + (h1 - h0) * (d - d0) / (d1 - d0); break;
                    }
                // ty is 1 at the bottom edge and 0 at the top; luma stays 0.38 until ty passes
                // tailY, then rises linearly to 0.6 at the bottom, e.g. tailY 0.5 and ty 0.75 give
                // 0.38 + 0.22 × 0.5 = 0.49.
                double ty = (height - py) / height;
                double luma = ty <= tailY ? 0.38 : 0.38 + (0.6 - 0.38) * (ty - tailY) / (1 - tailY);
                // Both values are snapped to 8-bit steps before they are combined.
                double hh = KMath.RoundHalfUp(halo * 255.0) / 255.0, lu = KMath.RoundHalfUp(luma * 255.0) / 255.0;
                // lu + hh(1 − lu) combines the two as a screen: the result is 1 when either one is
                // 1.
                shadeA[fy * bn + fx] = (float)(lu + hh * (1 - lu));
                shadeBareA[fy * bn + fx] = (float)hh;
            }

        // the glyph window in cell coordinates: x0, x1, y0, y1
        double glyphScale = TileGeometry.GlowScale(width, height);
        double side = 118 * glyphScale;
        // The window is a square of side pixels, horizontally centred and resting on the bottom
        // edge, so frameX[3] works out to bh.
        frameX[0] = (width - side) / 2 * bn / width; frameX[1] = frameX[0] + side * bn / width;
        frameX[2] = (height - side) * bh / height;   frameX[3] = height * (double)bh / height;
    }

    /// <summary>Fills Backdrop: where the glyph window covers a cell, the frame is sampled bilinearly
    /// and mixed over <paramref name="bg"/> by that coverage; the result is then blended toward
    /// <paramref name="bg"/> by the cell's shade (the bare shade when <paramref name="bare"/>).
    /// <paramref name="bg"/> is 0xRRGGBB.</summary>
    public void Compose(OrbFrame? frame, uint bg = 0x0B0908, bool bare = false)
    {
        float bgR = (bg >> 16) & 0xff, bgG = (bg >> 8) & 0xff, bgB = bg & 0xff;
        float[] shade = bare ? shadeBareA : shadeA;
        // The sampling tables are rebuilt only when the frame size changes; a null frame leaves
        // them as they are.
        if (frame != null && frame.N != mapN) Map(frame.N);
        int[]? px = frame?.Rgb;
        int n = frame?.N ?? 0;
        int bn = Bw;
        for (int fy = 0; fy < Bh; fy++)
        {
            // Without a frame the row coverage is 0, so m is 0 and every cell keeps the background
            // before shading.
            float raw = px != null ? rowC[fy] : 0;
            int yi = rowI[fy];
            float fy0 = rowF[fy];
            for (int fx = 0; fx < bn; fx++)
            {
                float br = bgR, bg2 = bgG, bb = bgB;
                // m, the product of column and row coverage, lies in [0, 1] and is fractional only
                // on cells the window's edge cuts through.
                float m = raw * colC[fx];
                if (px != null && m > 0)
                {
                    int xi = colI[fx];
                    float fxx = colF[fx];
                    int p00 = px[yi * n + xi], p10 = px[yi * n + xi + 1];
                    int p01 = px[(yi + 1) * n + xi], p11 = px[(yi + 1) * n + xi + 1];
                    br = br + (Bil(p00, p10, p01, p11, 16, fxx, fy0) - br) * m;
                    bg2 = bg2 + (Bil(p00, p10, p01, p11, 8, fxx, fy0) - bg2) * m;
                    bb = bb + (Bil(p00, p10, p01, p11, 0, fxx, fy0) - bb) * m;
                }
                float mk = shade[fy * bn + fx];
                float inv = 1 - mk;
                // The mixed colour is rounded first, then blended: result = mix × (1 − mk) + bg ×
                // mk, rounded and clamped per channel.
                int r2 = KMath.RoundHalfUp(KMath.RoundHalfUp(br) * inv + bgR * mk);
                int g2 = KMath.RoundHalfUp(KMath.RoundHalfUp(bg2) * inv + bgG * mk);
                int b2 = KMath.RoundHalfUp(KMath.RoundHalfUp(bb) * inv + bgB * mk);
                Backdrop[fy * bn + fx] = Math.Clamp(r2, 0, 255) << 16 | Math.Clamp(g2, 0, 255) << 8 | Math.Clamp(b2, 0, 255);
            }
        }
    }

    /// <summary>Bilinear sample of the 8-bit channel at bit <paramref name="s"/> between four
    /// packed 0xRRGGBB pixels.</summary>
    private static float Bil(int p00, int p10, int p01, int p11, int s, float fx, float fy)
    {
        float t00 = (p00 >> s) & 0xff, t10 = (p10 >> s) & 0xff;
        float t01 = (p01 >> s) & 0xff, t11 = (p11 >> s) & 0xff;
        // Interpolates along x on the top and bottom rows, then along y, e.g. t00 = 0, t10 = 100,
        // fx = 0.5 gives 50 on the top row.
        return (t00 + (t10 - t00) * fx) * (1 - fy) + (t01 + (t11 - t01) * fx) * fy;
    }

    /// <summary>For an n×n frame: each column's and row's coverage by the glyph window, and its
    /// source index and fraction for bilinear sampling.</summary>
    private void Map(int n)
    {
        mapN = n;
        for (int i = 0; i < Bw; i++)
        {
            colC[i] = (float)Coverage(i, frameX[0], frameX[1]);
            // u maps the cell centre into frame pixels and is clamped to [0, n − 1]; capping the
            // index at n − 2 keeps xi + 1 in range, so u = n − 1 samples index n − 2 with fraction
            // 1.
            double u = Math.Clamp((i + 0.5 - frameX[0]) / (frameX[1] - frameX[0]) * n - 0.5, 0, n - 1);
            colI[i] = Math.Min((int)u, n - 2);
            colF[i] = (float)(u - colI[i]);
        }
        for (int fy = 0; fy < Bh; fy++)
        {
            rowC[fy] = (float)Coverage(fy, frameX[2], frameX[3]);
            double u = Math.Clamp((fy + 0.5 - frameX[2]) / (frameX[3] - frameX[2]) * n - 0.5, 0, n - 1);
            rowI[fy] = Math.Min((int)u, n - 2);
            rowF[fy] = (float)(u - rowI[fy]);
        }
    }

    /// <summary>
    /// Overlap length of cell [i, i + 1) with [a, b], from 0 to 1, e.g. i = 3, a = 3.4, b = 10
    /// gives 4 − 3.4 = 0.6.
    /// </summary>
    private static double Coverage(int i, double a, double b)
        => Math.Clamp(Math.Min(i + 1.0, b) - Math.Max(i, a), 0d, 1d);

    /// <summary>Blurs Backdrop into Soft: 1-2-3-2-1 across, 1-2-3-4-3-2-1 down, rounded.</summary>
    public void Blur()
    {
        int bn = Bw, bh = Bh, n = bn * bh;
        for (int i = 0; i < n; i++)
        {
            int p = Backdrop[i];
            cr[i] = (p >> 16) & 255; cg[i] = (p >> 8) & 255; cb[i] = p & 255;
        }
        for (int fy = 0; fy < bh; fy++)
        {
            int row = fy * bn;
            for (int fx = 0; fx < bn; fx++)
            {
                // Columns fx − 2 through fx + 2 with edge clamping; their weights sum to 9.
                int c0 = row + xs[fx], c1 = row + xs[fx + 1], c2 = row + fx, c3 = row + xs[fx + 3], c4 = row + xs[fx + 4];
                rr[c2] = cr[c0] + 2 * cr[c1] + 3 * cr[c2] + 2 * cr[c3] + cr[c4];
                rg[c2] = cg[c0] + 2 * cg[c1] + 3 * cg[c2] + 2 * cg[c3] + cg[c4];
                rb[c2] = cb[c0] + 2 * cb[c1] + 3 * cb[c2] + 2 * cb[c3] + cb[c4];
            }
        }
        for (int fy = 0; fy < bh; fy++)
        {
            // The centre row is fy itself, because ys[fy + 3] is always fy.
            int r0 = ys[fy] * bn, r1 = ys[fy + 1] * bn, r2 = ys[fy + 2] * bn, r3 = fy * bn,
                r4 = ys[fy + 4] * bn, r5 = ys[fy + 5] * bn, r6 = ys[fy + 6] * bn;
            for (int fx = 0; fx < bn; fx++)
            {
                // weights sum to 9 × 16 = 144; +72 rounds to nearest
                int r = rr[r0 + fx] + 2 * rr[r1 + fx] + 3 * rr[r2 + fx] + 4 * rr[r3 + fx] + 3 * rr[r4 + fx] + 2 * rr[r5 + fx] + rr[r6 + fx];
                int g = rg[r0 + fx] + 2 * rg[r1 + fx] + 3 * rg[r2 + fx] + 4 * rg[r3 + fx] + 3 * rg[r4 + fx] + 2 * rg[r5 + fx] + rg[r6 + fx];
                int b = rb[r0 + fx] + 2 * rb[r1 + fx] + 3 * rb[r2 + fx] + 4 * rb[r3 + fx] + 3 * rb[r4 + fx] + 2 * rb[r5 + fx] + rb[r6 + fx];
                Soft[r3 + fx] = ((r + 72) / 144) << 16 | ((g + 72) / 144) << 8 | ((b + 72) / 144);
            }
        }
    }

    /// <summary>Lanczos-3 taps for resampling <paramref name="src"/> samples to <paramref name="dst"/>:
    /// source indices, weights, each output's span into them, and each output's weight sum.</summary>
    private static (int[] I, double[] W, int[] Span, double[] Norm) Taps(int src, int dst)
    {
        // Each output centre is mapped into source coordinates, and six taps, from lo − 2 to lo +
        // 3, are taken around it. Zero weights are skipped and out-of-range indices are clamped,
        // so edge samples repeat. For src 4 and dst 16, output 0 centres at −0.375, so lo = −1 and
        // j runs from −3 to 2.
        var idx = new System.Collections.Generic.List<int>();
        var wts = new System.Collections.Generic.List<double>();
        // span[i]..span[i + 1] delimits output i's taps; the extra final entry ends the last span.
        var span = new int[dst + 1];
        var norm = new double[dst];
        for (int i = 0; i < dst; i++)
        {
            span[i] = idx.Count;
            // The taps are not widened for downscaling.
            double center = (i + 0.5) * src / dst - 0.5;       // both scales here are ≤ 1
            int lo = (int)Math.Floor(center);
            double total = 0;
            for (int j = lo - 2; j <= lo + 3; j++)
            {
                double w = Lanczos3(center - j);
                if (w == 0) continue;
                idx.Add(Math.Clamp(j, 0, src - 1));
                wts.Add(w);
                total += w;
            }
            // Dividing by this sum later keeps flat colour unchanged, even with clamped taps.
            norm[i] = total;
        }
        span[dst] = idx.Count;
        return (idx.ToArray(), wts.ToArray(), span, norm);
    }

    /// <summary>Lanczos-3 upscale of Soft to Width×Height into <paramref name="o"/>: a horizontal
    /// pass into a float scratch, then a vertical pass accumulated in doubles, each channel
    /// normalized, rounded and clamped. Requires a prior <see cref="Blur"/>.</summary>
    public void Upscale(int[] o)
    {
        int N = Width, Nh = Height, bn = Bw, bh = Bh;
        // Horizontal result: bh source rows × N output columns × 3 channels, as floats.
        var scratch = tmpW ??= new float[N * bh * 3];
        var (cI, cW, cSpan, cNorm) = colTaps ??= Taps(bn, N);
        var (rI, rW, rSpan, rNorm) = rowTaps ??= Taps(bh, Nh);

        for (int fy = 0; fy < bh; fy++)
        {
            int off = fy * bn;
            for (int ox = 0; ox < N; ox++)
            {
                double tr = 0, tg = 0, tb = 0;
                for (int k = cSpan[ox]; k < cSpan[ox + 1]; k++)
                {
                    double w = cW[k];
                    int p = Soft[off + cI[k]];
                    tr += w * ((p >> 16) & 255);
                    tg += w * ((p >> 8) & 255);
                    tb += w * (p & 255);
                }
                // Each horizontal result is divided by its own weight sum.
                double n = cNorm[ox];
                int q = (fy * N + ox) * 3;
                scratch[q] = (float)(tr / n); scratch[q + 1] = (float)(tg / n); scratch[q + 2] = (float)(tb / n);
            }
        }

        // One output row of doubles, cleared and refilled for each oy.
        var accRow = accW ??= new double[N * 3];
        for (int oy = 0; oy < Nh; oy++)
        {
            int s0 = rSpan[oy], s1 = rSpan[oy + 1];
            double n = rNorm[oy];
            Array.Clear(accRow);
            int acc = N * 3;
            // Each step widens vN floats into two double vectors of vD lanes each, which assumes
            // vN = 2 × vD.
            int vN = System.Numerics.Vector<float>.Count;
            int vD = System.Numerics.Vector<double>.Count;
            for (int k = s0; k < s1; k++)
            {
                double a = rW[k];
                // Each vertical tap adds a whole scratch row, scaled by its weight, into accRow.
                int voff = rI[k] * acc;
                var vaD = new System.Numerics.Vector<double>(a);
                var f = new ReadOnlySpan<float>(scratch, voff, acc);
                var ac = new Span<double>(accRow, 0, acc);
                int j = 0;
                for (; j + vN <= acc; j += vN)
                {
                    System.Numerics.Vector.Widen(new System.Numerics.Vector<float>(f[j..]), out var d0, out var d1);
                    (new System.Numerics.Vector<double>(ac[j..]) + vaD * d0).CopyTo(ac[j..]);
                    (new System.Numerics.Vector<double>(ac[(j + vD)..]) + vaD * d1).CopyTo(ac[(j + vD)..]);
                }
                for (; j < acc; j++) ac[j] += a * f[j];       // scalar tail
            }
            int orow = oy * N;
            for (int ox = 0; ox < N; ox++)
                o[orow + ox] = KMath.Clamp255(KMath.RoundHalfUp(accRow[ox * 3] / n)) << 16
                             | KMath.Clamp255(KMath.RoundHalfUp(accRow[ox * 3 + 1] / n)) << 8
                             | KMath.Clamp255(KMath.RoundHalfUp(accRow[ox * 3 + 2] / n));
        }
    }

    /// <summary>Bilinear upscale of Soft to Width×Height into <paramref name="o"/>, sampling at
    /// pixel centres with edges clamped.</summary>
    public void UpscaleBilinear(int[] o)
    {
        int N = Width, Nh = Height, bn = Bw, bh = Bh;
        for (int Y = 0; Y < Nh; Y++)
        {
            // Same centre mapping as Map. Capping y0 at bh − 2 and flooring it at 0 keeps y1
            // valid, and when bh is 1 both rows are 0.
            double dpY = Math.Clamp((Y + 0.5) * bh / Nh - 0.5, 0, bh - 1);
            int y0 = Math.Max(Math.Min((int)dpY, bh - 2), 0);
            double Wy = dpY - y0;
            int y1 = Math.Min(y0 + 1, bh - 1);
            for (int X = 0; X < N; X++)
            {
                double dpX = Math.Clamp((X + 0.5) * bn / N - 0.5, 0, bn - 1);
                int x0 = Math.Max(Math.Min((int)dpX, bn - 2), 0);
                double Wx = dpX - x0;
                int x1 = Math.Min(x0 + 1, bn - 1);
                int row_r = 0;
                // Interpolates the red, green and blue channels in turn and packs each at its
                // shift.
                for (int shift = 16; shift >= 0; shift -= 8)
                {
                    int a = Soft[y0 * bn + x0] >> shift & 255, bq = Soft[y0 * bn + x1] >> shift & 255,
                        c = Soft[y1 * bn + x0] >> shift & 255, d = Soft[y1 * bn + x1] >> shift & 255;
                    double sr = (a + (bq - a) * Wx) * (1 - Wy) + (c + (d - c) * Wx) * Wy;
                    row_r |= KMath.Clamp255(KMath.RoundHalfUp(sr)) << shift;
                }
                o[Y * N + X] = row_r;
            }
        }
    }

    /// <summary>The Lanczos kernel with three lobes.</summary>
    private static double Lanczos3(double x)
    {
        double ax = Math.Abs(x);
        // Returns 1 near zero, where the formula would be 0/0.
        if (ax < 1e-9) return 1;
        // The kernel is zero from |x| = 3 outward, so at most six integer taps are non-zero.
        if (ax >= 3) return 0;
        double p = Math.PI * x;
        // Equals sinc(x) × sinc(x / 3), written with a single division.
        return 3 * Math.Sin(p) * Math.Sin(p / 3) / (p * p);
    }

}

using System;
using SkiaSharp;

namespace Veltaro.Render;

/// <summary>
/// The resting-state treatment of the focus ground, built from an authored field image.
/// </summary>
public static class FocusGround
{
    /// <summary>
    /// Resamples <paramref name="field"/> to 8×8 and scales it back up to the backdrop grid.
    /// The result is blurred and upscaled into <paramref name="o"/>. Each row is then blended
    /// toward the palette background. The blend weight falls from 0.45 at the bottom to 0.1
    /// at the split row, then rises to 0.66 at the top.
    /// </summary>
    public static void KeyWash(SKImage field, AgentPalette palette, int w, int h, int[] o)
    {
        // Coarse grid holding the wash before Blur and Upscale write the full w×h result into o; o
        // is indexed as py * w + px, so it must hold at least w*h entries.
        var tb = new TileBackdrop(w, h);
        using (var small = new SKBitmap(new SKImageInfo(8, 8, SKColorType.Bgra8888, SKAlphaType.Opaque)))
        {
            using (var canvas = new SKCanvas(small))
            {
                // Cleared to black so any area the image leaves uncovered stays black rather than
                // holding undefined pixels.
                canvas.Clear(SKColors.Black);
                using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
                canvas.DrawImage(field, SKRect.Create(0, 0, 8, 8), paint);
            }

            using var big = new SKBitmap(new SKImageInfo(tb.Bw, tb.Bh, SKColorType.Bgra8888, SKAlphaType.Opaque));
            using (var canvas = new SKCanvas(big))
            {
                canvas.Clear(SKColors.Black);
                using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
                canvas.DrawBitmap(small, SKRect.Create(0, 0, tb.Bw, tb.Bh), paint);
            }

            for (int py = 0; py < tb.Bh; py++)
                for (int px = 0; px < tb.Bw; px++)
                {
                    SKColor c = big.GetPixel(px, py);
                    // Packs as 0xRRGGBB with no alpha; the mask keeps the top byte zero.
                    tb.Backdrop[py * tb.Bw + px] = (c.Red << 16 | c.Green << 8 | c.Blue) & 0xFFFFFF;
                }
        }

        tb.Blur();
        tb.Upscale(o);

        // blend toward the palette background color
        uint bgVal = palette.Bg;
        double cr = (bgVal >> 16) & 0xFF, cg = (bgVal >> 8) & 0xFF, cb = bgVal & 0xFF;
        double lo = 21 * TileGeometry.GlowScale(w, h);
        double y0 = h - lo;
        // Clamped so neither blend segment has zero width; sy of 0 or 1 would divide by zero
        // below.
        double sy = Math.Clamp(1.0 - y0 / h, 0.05, 0.95);
        for (int py = 0; py < h; py++)
        {
            // t runs from near 1 at the top row to near 0 at the bottom, sampled at row centres.
            double t = 1.0 - (py + 0.5) / h;
            // Piecewise linear: 0.45 at t=0, 0.1 at t=sy, 0.66 at t=1. With sy=0.2 and t=0.1, mix
            // is 0.275.
            double mix = t <= sy
                ? 0.45 - 0.35 * (t / sy)
                : 0.1 + 0.56 * ((t - sy) / (1.0 - sy));
            for (int px = 0; px < w; px++)
            {
                int i = py * w + px;
                int bg = o[i];
                int nr = KMath.Clamp255((long)Math.Round((bg >> 16 & 255) * (1 - mix) + cr * mix));
                int ng = KMath.Clamp255((long)Math.Round((bg >> 8 & 255) * (1 - mix) + cg * mix));
                int nb = KMath.Clamp255((long)Math.Round((bg & 255) * (1 - mix) + cb * mix));
                o[i] = nr << 16 | ng << 8 | nb;
            }
        }
    }
}

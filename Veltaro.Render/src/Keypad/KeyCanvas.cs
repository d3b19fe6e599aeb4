using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Veltaro.Render.Keypad;

/// <summary>The pad core's drawing surface, backed by Skia and rendering into an
/// opaque RGBA byte buffer.</summary>
public sealed class KeyCanvas : IDisposable
{
    /// <summary>
    /// Converts the blur value callers pass into a Skia sigma: a blur of 8 gives sigma 4.
    /// </summary>
    public const float ShadowSigmaPerBlur = 0.5f;
    public readonly int Side, Scale;
    /// <summary>Opaque RGBA pixels. Pixel (x, y) occupies bytes ((y * Side) + x) * 4 .. +3.</summary>
    public readonly byte[] Rgbx;
    readonly GCHandle pin;
    readonly SKBitmap bitmap;
    readonly SKCanvas canvas;
    readonly SKPaint paint = new() { IsAntialias = true };
    readonly SKPaint shadowPaint = new() { IsAntialias = true };

    /// <summary>When set on a thread, drawing calls on that thread produce no pixels.</summary>
    [ThreadStatic] public static bool SuppressPixels;
    public const int GlyphSupersample = 2;

    /// <summary>
    /// Alpha starts at 1 so drawing before any SetAlpha is fully opaque.
    /// </summary>
    State st = new() { Alpha = 1 };
    readonly Stack<State> stack = new();

    // the 2x scratch raster the high-detail glyph path rasterises into, downsampled
    // 2x2 into ssSmall and then drawn onto the 1x canvas
    SKBitmap? ssMask; SKCanvas? ssCanvas; SKBitmap? ssSmall;
    readonly SKPaint ssPaint = new() { IsAntialias = true, Color = SKColors.White };

    // Cache of the downsampled glyph masks the high-detail path rasterises at 2x,
    // keyed by path, matrix and device region; entries unused for more than two
    // frames are dropped.
    public static bool CacheMasks = Environment.GetEnvironmentVariable("VELTARO_KEYPAD_MASK_CACHE") != "0";
    sealed class CachedMask { public byte[] Bytes = Array.Empty<byte>(); public long Used; }
    /// <summary>
    /// The path is compared by reference, not by contents, so an equal path rebuilt each frame
    /// never hits the cache.
    /// </summary>
    readonly record struct MaskKey(SKPath Path, SKMatrix Matrix, SKRectI Region);
    readonly Dictionary<MaskKey, CachedMask> masks = new(new MaskKeyComparer());
    sealed class MaskKeyComparer : IEqualityComparer<MaskKey>
    {
        /// <summary>
        /// Bit patterns compare floats exactly, so 0 and -0 count as different, and a NaN equals
        /// itself, keeping Equals and GetHashCode consistent.
        /// </summary>
        static int B(float f) => BitConverter.SingleToInt32Bits(f);
        static bool Same(SKMatrix a, SKMatrix b) =>
            B(a.ScaleX) == B(b.ScaleX) && B(a.SkewX) == B(b.SkewX) && B(a.TransX) == B(b.TransX)
         && B(a.SkewY) == B(b.SkewY) && B(a.ScaleY) == B(b.ScaleY) && B(a.TransY) == B(b.TransY)
         && B(a.Persp0) == B(b.Persp0) && B(a.Persp1) == B(b.Persp1) && B(a.Persp2) == B(b.Persp2);
        public bool Equals(MaskKey a, MaskKey b) =>
            ReferenceEquals(a.Path, b.Path) && Same(a.Matrix, b.Matrix) && a.Region == b.Region;
        /// <summary>
        /// The hash uses only some matrix fields; Equals still checks all nine, so keys that share
        /// a hash compare correctly.
        /// </summary>
        public int GetHashCode(MaskKey k) =>
            HashCode.Combine(RuntimeHelpers.GetHashCode(k.Path),
                B(k.Matrix.TransX), B(k.Matrix.TransY), B(k.Matrix.ScaleX), k.Region);
    }
    public long MaskHits;
    long generation;

    struct State
    {
        public float Alpha;
        public float ShadowBlur;
        public uint ShadowHex;
        public float ShadowAlpha;
    }

    public KeyCanvas(int side = 118, int scale = 1)
    {
        Side = side; Scale = scale;
        // Four bytes per pixel; 118 gives 55,696 bytes. Starts all 0xFF, i.e. opaque white.
        Rgbx = new byte[side * side * 4];
        Array.Fill(Rgbx, byte.MaxValue);
        // Pinned so Skia can write into the managed array at a fixed address for the canvas's
        // lifetime; freed in Dispose.
        pin = GCHandle.Alloc(Rgbx, GCHandleType.Pinned);
        bitmap = new SKBitmap();
        bitmap.InstallPixels(new SKImageInfo(side, side, SKColorType.Rgba8888, SKAlphaType.Opaque),
            pin.AddrOfPinnedObject(), side * 4);
        canvas = new SKCanvas(bitmap);
        // Drawing coordinates are in logical units; with scale 2 a 118-pixel side covers 59 units.
        if (scale != 1) canvas.Scale(scale);
    }

    public SKPixmap PeekPixels() => bitmap.PeekPixels();

    public void Save() { stack.Push(st); canvas.Save(); }

    public void Restore()
    {
        // Restore keeps working when more Restores than Saves occur, leaving state unchanged,
        // though canvas.Restore still runs.
        if (stack.Count > 0) st = stack.Pop();
        canvas.Restore();
    }

    public void SetAlpha(double a) => st.Alpha = (float)a;

    public void SetShadow(double blur, uint hex, double alpha)
    {
        st.ShadowBlur = (float)blur; st.ShadowHex = hex; st.ShadowAlpha = (float)alpha;
    }

    /// <summary>
    /// Setting blur and alpha to zero is enough, because Draw only draws a shadow when both are
    /// positive.
    /// </summary>
    public void ClearShadow() => st.ShadowBlur = st.ShadowAlpha = 0;

    public void ClipRect(double x, double y, double w, double h) =>
        canvas.ClipRect(SKRect.Create((float)x, (float)y, (float)w, (float)h));

    public void Flush() => canvas.Flush();

    static SKColor Color(uint hex, float a)
    {
        // hex is 0xRRGGBB; bits above 24 are ignored. Alpha is clamped, so a product above 1 still
        // gives 255.
        return new SKColor((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex,
            (byte)Math.Clamp(MathF.Round(a * 255), 0, 255));
    }

    /// <summary>Draw path fill (stroke 0) or stroke (width > 0) at layer alpha a.
    /// dx/dy offset the drawing (and its shadow), composed through Save/Restore.
    /// glyphs additionally supersamples the fill at 2x and downsamples 2x2 back
    /// into the 1x raster; strokes stay on the 1x vector path.</summary>
    public void Draw(SKPath path, uint hex, double alpha, float stroke = 0,
                     SKStrokeCap cap = SKStrokeCap.Butt, SKStrokeJoin join = SKStrokeJoin.Miter,
                     float dx = 0, float dy = 0, bool glyphs = false)
    {
        if (SuppressPixels) return;
        float a = (float)alpha * st.Alpha;
        // Zero or negative combined alpha skips both shadow and fill.
        if (a <= 0) return;
        bool moved = dx != 0 || dy != 0;
        if (moved) { canvas.Save(); canvas.Translate(dx, dy); }
        if (st.ShadowBlur > 0 && st.ShadowAlpha > 0)
        {
            Setup(shadowPaint, stroke, cap, join);
            shadowPaint.Color = Color(st.ShadowHex, st.ShadowAlpha * a);
            // The blur filter is built per call and detached after drawing, so the shared shadow
            // paint holds no disposed filter.
            using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, st.ShadowBlur * ShadowSigmaPerBlur);
            shadowPaint.MaskFilter = blur;
            canvas.DrawPath(path, shadowPaint);
            shadowPaint.MaskFilter = null;
        }
        Setup(paint, stroke, cap, join);
        paint.Color = Color(hex, a);
        // Strokes ignore the glyphs flag and take the direct path.
        if (glyphs && stroke == 0)
            FillSupersampled(path, paint);
        else
            canvas.DrawPath(path, paint);
        if (moved) canvas.Restore();
    }

    void FillSupersampled(SKPath path, SKPaint ink)
    {
        int SS = GlyphSupersample;
        int W = Side * SS;
        // Scratch rasters are created lazily at full side size and reused for every later glyph
        // draw.
        if (ssMask == null)
        {
            ssMask = new SKBitmap(new SKImageInfo(W, W, SKColorType.Alpha8, SKAlphaType.Premul));
            ssCanvas = new SKCanvas(ssMask);
            ssSmall = new SKBitmap(new SKImageInfo(Side, Side, SKColorType.Alpha8, SKAlphaType.Premul));
        }
        // TotalMatrix already includes the Scale(scale) base and any dx/dy translation, so the
        // mask bounds are in raster pixels.
        var m = canvas.TotalMatrix; // device to the 1x raster's pixel space (incl. the Scale(scale) base)
        // only the transformed path's bounds (plus a pixel) within the device clip are visited
        var bounds = m.MapRect(path.Bounds);
        var clip = canvas.DeviceClipBounds;
        int x0 = Math.Max(Math.Max(0, clip.Left), (int)MathF.Floor(bounds.Left) - 1);
        int y0 = Math.Max(Math.Max(0, clip.Top), (int)MathF.Floor(bounds.Top) - 1);
        int x1 = Math.Min(Math.Min(Side, clip.Right), (int)MathF.Ceiling(bounds.Right) + 1);
        int y1 = Math.Min(Math.Min(Side, clip.Bottom), (int)MathF.Ceiling(bounds.Bottom) + 1);
        // A path that lies wholly outside the clip or raster draws nothing.
        if (x1 <= x0 || y1 <= y0) return;
        var key = new MaskKey(path, m, new SKRectI(x0, y0, x1, y1));
        int w = x1 - x0;

        void Compose()
        {
            canvas.Save();
            // The downsampled mask is already in device pixels, so the matrix is reset and the
            // bitmap is drawn at the origin; the clip confines it to the region.
            canvas.ResetMatrix();
            canvas.ClipRect(SKRect.Create(x0, y0, w, y1 - y0));
            // An Alpha8 bitmap drawn with the ink paint takes its colour and alpha from the paint,
            // tinting the coverage mask.
            canvas.DrawBitmap(ssSmall!, 0, 0, ink);
            canvas.Restore();
        }

        unsafe
        {
            byte* sp = (byte*)ssSmall!.GetPixels();
            int sr = ssSmall.RowBytes;
            if (CacheMasks && masks.TryGetValue(key, out var hit))
            {
                hit.Used = generation;
                fixed (byte* c = hit.Bytes)
                    for (int y = y0; y < y1; y++)
                        Buffer.MemoryCopy(c + (y - y0) * w, sp + y * sr + x0, w, w);
                MaskHits++;
                ssSmall.NotifyPixelsChanged();
                Compose();
                return;
            }

            var ss = ssCanvas!;
            ss.Save();
            // Only the region being drawn is cleared; pixels of ssMask outside it keep older
            // content and are never read.
            ss.ClipRect(SKRect.Create(x0 * SS, y0 * SS, w * SS, (y1 - y0) * SS));
            ss.Clear(SKColors.Transparent);
            ss.Scale(SS);
            ss.Concat(ref m);
            ss.DrawPath(path, ssPaint);
            ss.Restore();

            int dr = ssMask.RowBytes;
            byte* mp = (byte*)ssMask.GetPixels();
            for (int y = y0; y < y1; y++)
            {
                // Two source rows per output row. Each output pixel averages a 2x2 block with
                // rounding: sum 510 gives (510+2)>>2 = 128.
                byte* r0 = mp + y * SS * dr, r1 = r0 + dr;
                byte* o = sp + y * sr;
                for (int x = x0; x < x1; x++)
                {
                    int i = x * SS;
                    int s = r0[i] + r0[i + 1] + r1[i] + r1[i + 1];
                    o[x] = (byte)((s + 2) >> 2);
                }
            }
            if (CacheMasks)
            {
                var bytes = new byte[w * (y1 - y0)];
                fixed (byte* c = bytes)
                    for (int y = y0; y < y1; y++)
                        Buffer.MemoryCopy(sp + y * sr + x0, c + (y - y0) * w, w, w);
                Remember(key, new CachedMask { Bytes = bytes, Used = generation });
            }
            Compose();
        }
    }

    void Remember(MaskKey key, CachedMask m)
    {
        // When the cache grows past 512 masks it is wiped entirely rather than trimmed.
        if (masks.Count > 512) masks.Clear();
        masks[key] = m;
    }

    // Drops cached masks not used for more than two frames.
    public void NextFrame()
    {
        generation++;
        if (masks.Count == 0) return;
        List<MaskKey>? stale = null;
        foreach (var kv in masks)
            if (generation - kv.Value.Used > 2)
                (stale ??= new()).Add(kv.Key);
        if (stale != null) foreach (var k in stale) masks.Remove(k);
    }

    static void Setup(SKPaint p, float stroke, SKStrokeCap cap, SKStrokeJoin join)
    {
        p.Style = stroke > 0 ? SKPaintStyle.Stroke : SKPaintStyle.Fill;
        p.StrokeWidth = stroke; p.StrokeCap = cap; p.StrokeJoin = join;
    }

    public void FillRect(double x, double y, double w, double h, uint hex, double alpha)
    {
        using var path = new SKPath();
        path.AddRect(SKRect.Create((float)x, (float)y, (float)w, (float)h));
        Draw(path, hex, alpha);
    }

    public void FillEllipse(double x, double y, double w, double h, uint hex, double alpha)
    {
        using var path = new SKPath();
        path.AddOval(SKRect.Create((float)x, (float)y, (float)w, (float)h));
        Draw(path, hex, alpha);
    }

    public void StrokeEllipse(double x, double y, double w, double h, uint hex, double alpha,
                              float width)
    {
        using var path = new SKPath();
        path.AddOval(SKRect.Create((float)x, (float)y, (float)w, (float)h));
        Draw(path, hex, alpha, width);
    }

    /// <summary>Composite an image over the canvas at the given alpha times the layer alpha.</summary>
    public void DrawImage(SKImage image, SKRect dest, double alpha)
    {
        if (SuppressPixels) return;
        // Paint colour white with alpha only, so the image keeps its own colours and is just
        // faded.
        using var p = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
        p.Color = new SKColor(255, 255, 255,
            (byte)Math.Clamp(MathF.Round((float)alpha * st.Alpha * 255), 0, 255));
        canvas.DrawImage(image, dest, p);
    }

    // Everything drawn between BeginLayer and EndLayerWithEdgeFade composites as one image.
    public void BeginLayer()
    {
        stack.Push(st);
        // BeginLayer pushes the state like Save, so it must be closed by EndLayerWithEdgeFade,
        // which pops it; using Restore instead leaves the stack unbalanced.
        canvas.SaveLayer();
    }

    /// <summary>End a layer whose content fades at its horizontal ends, as a DstIn
    /// gradient over the layer. Gradient: transparent at x0, opaque from the
    /// edge fraction of [x0, x1] to 1 − edge, transparent again at x1.</summary>
    public void EndLayerWithEdgeFade(double x0, double x1, double y0, double y1,
                                     float edge)
    {
        // DstIn keeps the layer only where the gradient is opaque, scaling its alpha by the
        // gradient's alpha.
        using var p = new SKPaint { BlendMode = SKBlendMode.DstIn };
        using var grad = SKShader.CreateLinearGradient(
            new SKPoint((float)x0, 0), new SKPoint((float)x1, 0),
            new[] { new SKColor(0, 0, 0, 0), new SKColor(0, 0, 0, 255),
                    new SKColor(0, 0, 0, 255), new SKColor(0, 0, 0, 0) },
            new[] { 0f, edge, 1 - edge, 1f }, SKShaderTileMode.Clamp);
        p.Shader = grad;
        // The rectangle covers the whole canvas in logical units, so content outside x0..x1 is
        // cleared by the clamped transparent ends.
        canvas.DrawRect(SKRect.Create(0, 0, Side / Scale, Side / Scale), p);
        canvas.Restore();
        st = stack.Pop();
    }

    /// <summary>Fills the whole raster with the panel background.</summary>
    public void FillBG()
    {
        // The background is stored linear and converted to sRGB, then rounded to the nearest byte.
        byte bg = (byte)(KColor.LinearToSrgb(KColor.BG.X) * 255 + 0.5);
        byte bbg = (byte)(KColor.LinearToSrgb(KColor.BG.Y) * 255 + 0.5);
        byte bbb = (byte)(KColor.LinearToSrgb(KColor.BG.Z) * 255 + 0.5);
        // The opaque render surface is bytewise R:G:B:A; a little-endian word fill
        // writes those four bytes per pixel.
        uint bgWord = (uint)bg | ((uint)bbg << 8) | ((uint)bbb << 16) | 0xFF000000U;
        // Writes straight into the buffer without Skia, ignoring any clip or layer state.
        unsafe { fixed (byte* p = Rgbx) new Span<uint>(p, Side * Side).Fill(bgWord); }
    }

    public void Dispose()
    {
        canvas.Dispose(); bitmap.Dispose(); paint.Dispose(); shadowPaint.Dispose();
        ssCanvas?.Dispose(); ssMask?.Dispose(); ssSmall?.Dispose(); ssPaint.Dispose();
        pin.Free();
    }
}

using System.Runtime.InteropServices;
using Veltaro.Sessions;
using SkiaSharp;

namespace Veltaro.Render;

/// <summary>Composes session tiles: the <see cref="TileRenderer"/> character ground, or else the orb frame
/// upscaled over the agent background, or else the flat card colour, then the text layer on top.</summary>
public sealed class NativeTileComposer : IDisposable
{
    /// <summary>Opaque card colour ground.</summary>
    public const int Card = 0x141210;

    readonly FlexFonts? fonts;
    readonly Dictionary<(int, int), TileRenderer> renderers = new();

    public bool ProviderAppIcons { get; set; } = true;

    public NativeTileComposer(FlexFonts? fonts = null)
    {
        this.fonts = fonts;
    }

    /// <summary>External provider icon PNGs by key.</summary>
    public IReadOnlyDictionary<string, byte[]>? ProviderIconPngs { get; set; }

    public KeypadTheme? KeypadTheme { get; set; }
    public IReadOnlyDictionary<AgentKind, KeypadTheme>? AgentKeypadThemes { get; set; }

    /// Total number of text-layer rasterisations across this composer's renderers.
    public int TextRasterizations => renderers.Values.Sum(r => r.TextRasterizations);

    public TileRenderer TextRenderer(int width, int height)
    {
        // One renderer per size, created on first use and reused; the shared settings are pushed
        // again on every call so setter changes reach cached renderers.
        if (!renderers.TryGetValue((width, height), out var r))
            renderers[(width, height)] = r = new TileRenderer(width, height, fonts, 118, 4);
        r.ProviderAppIcons = ProviderAppIcons;
        r.ProviderIconPngs = ProviderIconPngs;
        r.KeypadTheme = KeypadTheme;
        r.AgentKeypadThemes = AgentKeypadThemes;
        return r;
    }

    /// One session tile into a new 0xRRGGBB buffer.
    public int[] Render(SessionTile? tile, RenderTheme? theme, int[]? orb, int width, int height, long hostNow)
    {
        var o = new int[width * height];
        Render(tile, theme, orb, width, height, hostNow, o);
        return o;
    }

    /// <summary>One session tile into a caller-provided buffer. Without a character ground, a 118×118 orb frame is
    /// drawn at quarter size over the agent background, lifted and upscaled; otherwise the card colour fills the tile.
    /// The text layer follows unless the theme hides text.</summary>
    public void Render(SessionTile? tile, RenderTheme? theme, int[]? orb, int width, int height, long hostNow, int[] o)
    {
        // Non-positive sizes leave the buffer untouched. Otherwise the buffer must hold at least
        // width*height entries.
        if (width <= 0 || height <= 0) return;
        if (tile == null) { Array.Fill(o, Card, 0, width * height); return; }
        // Quarter-size working canvas, rounded up and at least 1, for example 72 to 18 and 5 to 2.
        var movingWidth = Math.Max(1, (int)Math.Ceiling(width / 4.0));
        var movingHeight = Math.Max(1, (int)Math.Ceiling(height / 4.0));
        var text = TextRenderer(width, height);
        if (!text.PaintCharacterGround(o, tile, theme, width, height, hostNow))
        {
            // Any other orb length falls back to the flat card colour.
            if (orb != null && orb.Length == 118 * 118)
            {
            var bg = AgentPalettes.Of(theme, tile.Agent).Bg;
            using var image = Image(orb, 118, 118);
            using var low = new SKBitmap(new SKImageInfo(movingWidth, movingHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(low)) {
                canvas.Clear(new SKColor((byte)(bg >> 16), (byte)(bg >> 8), (byte)bg));
                // Draws in full tile coordinates; the scale maps them onto the quarter-size
                // bitmap.
                canvas.Scale((float)movingWidth / width, (float)movingHeight / height);
                using var paint = new SKPaint { FilterQuality = SKFilterQuality.Low, IsAntialias = true };
                // The orb is drawn as a width-by-width square flush with the bottom edge; taller
                // tiles show background above it.
                canvas.DrawImage(image, SKRect.Create(0, height - width, width, width), paint);
            }
            byte[] b = new byte[movingWidth * movingHeight * 4];
            // Bgra8888 is assumed to be packed with no row padding, which matches the b.Length
            // copied here.
            Marshal.Copy(low.GetPixels(), b, 0, b.Length);
            LiftBackdrop(b);
            UpscaleLow(b, movingWidth, movingHeight, o, width, height);
            }
            else Array.Fill(o, Card, 0, width * height);
        }
        if (theme?.TextHidden != true) text.PaintTextLayer(o, tile, theme, hostNow);
    }

    /// Farther-tap weight in sixteenths, by round(8 * min(frac, 1−frac)).
    static readonly int[] FarWeight = [0, 1, 2, 4, 8];

    /// Destination column/row → the nearer and farther source taps and the farther tap's weight.
    /// `frac < 0.5` selects floor as the nearer tap, else floor + 1.
    static (int A, int B, int Wb) Tap(int x, int dn, int sn)
    {
        // Pixel-centre mapping, for example dn 72, sn 18 and x 0 give s = -0.375, so fl -1, frac
        // 0.625, nearer 0 and farther -1, clamped to 0.
        double s = (x + 0.5) * sn / dn - 0.5;
        int fl = (int)Math.Floor(s);
        double frac = s - fl;
        int nearer = frac < 0.5 ? fl : fl + 1, farther = frac < 0.5 ? fl + 1 : fl;
        // min(frac, 1-frac) is at most 0.5, so s16 falls in 0..4; the table weights the farther
        // tap at most 8/16.
        int s16 = (int)Math.Round(8 * Math.Min(frac, 1 - frac), MidpointRounding.AwayFromZero);
        return (Math.Clamp(nearer, 0, sn - 1), Math.Clamp(farther, 0, sn - 1), FarWeight[Math.Min(s16, 4)]);
    }

    internal static void UpscaleLow(byte[] src, int sw, int sh, int[] o, int dw, int dh)
    {
        var xt = new (int A, int B, int Wb)[dw];
        for (int x = 0; x < dw; x++) xt[x] = Tap(x, dw, sw);
        for (int y = 0; y < dh; y++)
        {
            // Rows are tapped in mirrored order and mapped back.
            var (nearerRawRow, fartherRawRow, wNegB) = Tap(dh - 1 - y, dh, sh);
            // Mapping back to row indices gives the same rows as direct tapping, but the midpoint
            // tie on frac 0.5 is resolved from the other edge.
            int ra = sh - 1 - nearerRawRow, rb = sh - 1 - fartherRawRow, wTall = wNegB;
            for (int x = 0; x < dw; x++)
            {
                var (ca, cb, wWide) = xt[x];
                // The four weights always sum to 256, which the shift below divides back out.
                int q00 = (16 - wWide) * (16 - wTall), q01 = wWide * (16 - wTall),
                    q10 = (16 - wWide) * wTall, q11 = wWide * wTall;
                int k00 = (ra * sw + ca) * 4, k01 = (ra * sw + cb) * 4,
                    k10 = (rb * sw + ca) * 4, k11 = (rb * sw + cb) * 4;
                int pix = 0;
                // bytes 0,1,2 = B,G,R, packed as 0xRRGGBB.
                for (int ch = 0; ch < 3; ch++)
                {
                    int v = (src[k00 + ch] * q00 + src[k01 + ch] * q01
                           + src[k10 + ch] * q10 + src[k11 + ch] * q11) >> 8;
                    pix |= v << (8 * ch);
                }
                o[y * dw + x] = pix;
            }
        }
    }

    /// Packs 0xRRGGBB pixels as opaque BGRA bytes.
    static SKImage Image(int[] rgb, int width, int height)
    {
        var bytes = new byte[width * height * 4];
        for (int i = 0, j = 0; i < width * height; i++, j += 4)
        {
            int c = rgb[i];
            bytes[j] = (byte)c; bytes[j + 1] = (byte)(c >> 8); bytes[j + 2] = (byte)(c >> 16); bytes[j + 3] = 255;
        }
        return SKImage.FromPixelCopy(new SKImageInfo(width, height,
            SKColorType.Bgra8888, SKAlphaType.Opaque), bytes);
    }

    /// Lifts near-black BGRA pixels (brightest channel below 32) by up to 9 in red and green
    /// and 8 in blue, fading out smoothly between 11 and 32.
    public static void LiftBackdrop(Span<byte> bgra)
    {
        // A trailing partial pixel is left unchanged.
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            byte b = bgra[i], g = bgra[i + 1], r = bgra[i + 2];
            int m = Math.Max(r, Math.Max(g, b));
            if (m < 32)
            {
                // Smoothstep, with k 1 at m 11 or below and 0 at m 32; m 20 gives t about 0.43, k
                // about 0.61, and lifts of 5 and 5.
                double t = (m < 11 ? 0 : m - 11) / 21.0, k = 1 - t * t * (3 - 2 * t);
                int lr = (int)Math.Round(9 * k, MidpointRounding.AwayFromZero),
                    lb = (int)Math.Round(8 * k, MidpointRounding.AwayFromZero);
                bgra[i + 2] = (byte)Math.Min(255, r + lr);
                bgra[i + 1] = (byte)Math.Min(255, g + lr);
                bgra[i]     = (byte)Math.Min(255, b + lb);
            }
        }
    }

    /// <summary>
    /// Disposes every cached renderer and empties the cache, so a later TextRenderer call builds
    /// new ones.
    /// </summary>
    public void Dispose() { foreach (var r in renderers.Values) r.Dispose(); renderers.Clear(); }
}

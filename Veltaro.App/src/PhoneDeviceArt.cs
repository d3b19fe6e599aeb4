/*
 * Draws a phone mockup with SkiaSharp and returns it as raw premultiplied BGRA pixels. Render is
 * the entry point. It caches the body, buttons and shadow as one image per size, scale and theme.
 * On every call it copies that image into a fresh bitmap and paints the screen contents and island
 * over it. Screen and Continuous supply the shared geometry, so the bezel cut-out and the clipped
 * screen line up. All drawing uses unscaled phone units shifted by PadX and PadTop, and Room
 * widens the output beyond w and h.
 */
using SkiaSharp;
using Windows.UI;

namespace Veltaro.App;

internal static class PhoneDeviceArt
{
    public const double Aspect = 2.0606520090978013;
    public const double Share = 0.5702078734363503;

    public const float PadX = 20f;
    public const float PadTop = 8f;
    public const float Room = 40f;

    /// <summary>
    /// The screen rectangle as fractions of the body size; DrawScreen clips to it, and DrawHardware
    /// derives the body corner radius from its left inset and width.
    /// </summary>
    public static SKRect Screen(float w, float h) => SKRect.Create(0.04246f * w, 0.01766f * h, 0.9143f * w, 0.9647f * h);

    /// <summary>
    /// Builds a rounded rectangle whose corners are each three cubic segments rather than one arc.
    /// Each corner spans K times the radius along both adjoining sides, and the other constants
    /// place the control points as multiples of that radius.
    /// </summary>
    public static SKPath Continuous(SKRect r, float radius)
    {
        const float K = 1.5286648f, S = 1.0884932f, C = 0.8684069f, J = 0.6314936f, P = 0.37282392f, Q = 0.169059f, T = 0.07491139f;
        // Clamps the radius so the two corners on one side never overlap: for a 100 by 200 rect
        // and radius 40, the limit is 100 / 2 / 1.5287 ≈ 32.7, so each corner takes 50 units and
        // they meet at the middle of the short side.
        radius = Math.Min(radius, Math.Min(r.Width, r.Height) / 2 / K);
        float cr = radius;
        float s = S * cr, c = C * cr, j = J * cr, p = P * cr, q = Q * cr, t = T * cr;
        float left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom;
        var path = new SKPath();
        // Starts where the top-left corner ends and walks clockwise (top edge, top-right corner,
        // right edge and so on) back to the start point.
        path.MoveTo(left + K * cr, top);
        path.LineTo(right - K * cr, top);
        path.CubicTo(right - s, top, right - c, top, right - j, top + t);
        path.CubicTo(right - p, top + q, right - q, top + p, right - t, top + j);
        path.CubicTo(right, top + c, right, top + s, right, top + K * cr);
        path.LineTo(right, bottom - K * cr);
        path.CubicTo(right, bottom - s, right, bottom - c, right - t, bottom - j);
        path.CubicTo(right - q, bottom - p, right - p, bottom - q, right - j, bottom - t);
        path.CubicTo(right - c, bottom, right - s, bottom, right - K * cr, bottom);
        path.LineTo(left + K * cr, bottom);
        path.CubicTo(left + s, bottom, left + c, bottom, left + j, bottom - t);
        path.CubicTo(left + p, bottom - q, left + q, bottom - p, left + t, bottom - j);
        path.CubicTo(left, bottom - c, left, bottom - s, left, bottom - K * cr);
        path.LineTo(left, top + K * cr);
        path.CubicTo(left, top + s, left, top + c, left + t, top + j);
        path.CubicTo(left + q, top + p, left + p, top + q, left + j, top + t);
        path.CubicTo(left + c, top, left + s, top, left + K * cr, top);
        path.Close();
        return path;
    }

    /// <summary>
    /// Packs a 24-bit RGB value and a 0–1 alpha into an SKColor; alpha is rounded, so .22 becomes
    /// 56 and the default 1 becomes 255.
    /// </summary>
    private static SKColor Hex(uint rgb, double alpha = 1) =>
        new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, (byte)Math.Round(alpha * 255));

    private static SKColor White(double alpha) => Hex(0xFFFFFF, alpha);

    /// <summary>
    /// Guards the static hardware cache, so concurrent Render calls neither rebuild it twice nor
    /// dispose an image another call is still drawing.
    /// </summary>
    private static readonly object gate = new();

    /// <summary>
    /// Returns bytes for outWidth × outHeight pixels. When screen's length matches screenWidth ×
    /// screenHeight it holds one packed pixel per int; otherwise the screen is painted black.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height) Render(
        float w, float h, float scale, bool dark,
        int[]? screen, int screenWidth, int screenHeight)
    {
        // Output size in device pixels, rounded up: w 300, h 600 and scale 2 give 680 × 1280.
        int outWidth = (int)Math.Ceiling((w + Room) * scale);
        int outHeight = (int)Math.Ceiling((h + Room) * scale);

        lock (gate)
        {
            // The hardware itself is static for a given size and theme, so render
            // that once and reuse it. Only the screen contents change;
            // drawing them has to stay cheap.
            if (hardware is not { } cached || cached.W != w || cached.H != h || cached.Scale != scale || cached.Dark != dark)
            {
                // Only one configuration is kept, so the old snapshot is disposed before it is
                // replaced.
                hardware?.Image.Dispose();
                using var surface = SKSurface.Create(new SKImageInfo(outWidth, outHeight, SKColorType.Bgra8888, SKAlphaType.Premul))!;
                surface.Canvas.Clear(SKColors.Transparent);
                surface.Canvas.Scale(scale);
                surface.Canvas.Translate(PadX, PadTop);
                DrawHardware(surface.Canvas, w, h, dark);
                // The snapshot is taken before the using releases the surface.
                hardware = (w, h, scale, dark, surface.Snapshot());
            }

            var image = hardware.Value.Image;
            using var bitmap = new SKBitmap(new SKImageInfo(outWidth, outHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);
            // The cached image is already in device pixels, so it is drawn before the scale and
            // translate. The screen is then drawn on top of it, in the same phone units
            // DrawHardware used.
            canvas.DrawImage(image, 0, 0);
            canvas.Scale(scale);
            canvas.Translate(PadX, PadTop);
            DrawScreen(canvas, w, h, screen, screenWidth, screenHeight);

            // The pixel bytes are read while the bitmap is still alive; the using releases it
            // after the return value is built.
            return (bitmap.Bytes, outWidth, outHeight);
        }
    }

    private static (float W, float H, float Scale, bool Dark, SKImage Image)? hardware;

    /// <summary>The phone's screen: the mirrored frame when one is given, otherwise a plain black panel.</summary>
    private static void DrawScreen(SKCanvas c, float w, float h, int[]? screen, int sw, int sh)
    {
        var r = Screen(w, h);

        // The screen corner radius uses the same width-based formula as DrawHardware, so the clip
        // matches the bezel.
        using (var path = Continuous(r, .1493f * r.Width))
        {
            c.Save();
            c.ClipPath(path, antialias: true);
            if (screen != null && screen.Length == sw * sh)
            {
                // Each int is copied as its four in-memory bytes and read as one BGRA pixel. The
                // image is declared opaque, so the alpha byte plays no part in blending.
                var pixels = new byte[sw * sh * 4];
                Buffer.BlockCopy(screen, 0, pixels, 0, pixels.Length);
                using var image = SKImage.FromPixelCopy(new SKImageInfo(sw, sh, SKColorType.Bgra8888, SKAlphaType.Opaque), pixels);
                using var sample = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
                // Scales the frame to fill r whatever its own size, stretching it if the aspect
                // ratios differ.
                c.DrawImage(image, r, sample);
            }
            else
            {
                using var dark = new SKPaint { Color = SKColors.Black };
                c.DrawRect(r, dark);
            }
            c.Restore();
        }

        // The island: a plain capsule with no outer glow, the camera at its right end.
        var islandWidth = .2146f * w;
        var islandHeight = .0392f * h;
        // Centred horizontally; a corner radius of half the height makes both ends semicircles.
        var islandLeft = (w - islandWidth) / 2;
        var islandTop = .0331f * h;
        using (var island = new SKPaint { IsAntialias = true, Color = SKColors.Black })
            c.DrawRoundRect(SKRect.Create(islandLeft, islandTop, islandWidth, islandHeight), islandHeight / 2, islandHeight / 2, island);
        var cameraDiameter = .026f * w;
        using var camera = new SKPaint { IsAntialias = true, Color = Hex(0x10182A) };
        // The camera sits .03 w inside the island's right end and is vertically centred in it.
        c.DrawOval(SKRect.Create(islandLeft + islandWidth - .03f * w - cameraDiameter, islandTop + (islandHeight - cameraDiameter) / 2, cameraDiameter, cameraDiameter), camera);
    }

    private static void DrawHardware(SKCanvas c, float w, float h, bool dark)
    {
        var screen = Screen(w, h);
        var deviceRadius = .1493f * screen.Width;
        var body = SKRect.Create(.008f * w, 0, .984f * w, h);
        // The body radius grows by the gap between the body and screen edges, so the two outlines
        // stay roughly concentric. At w 300 the screen radius is about 40.9 and the gap about
        // 10.3, giving about 51.3.
        var bodyRadius = deviceRadius + (screen.Left - body.Left);

        using var bodyPath = Continuous(body, bodyRadius);

        using (var shadowPath = new SKPath(bodyPath))
        using (var shadow = new SKPaint { IsAntialias = true, Color = dark ? Hex(0x000000, .6) : Hex(0x281E14, .22), ImageFilter = SKImageFilter.CreateBlur(.05f * w, .05f * w) })
        {
            // The shadow is the body outline moved down by .045 w and blurred. It is drawn first
            // so everything else covers it.
            shadowPath.Offset(0, .045f * w);
            c.DrawPath(shadowPath, shadow);
        }

        using (var outer = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(
            new SKPoint(0, 0), new SKPoint(w, 0), new[] { Hex(0x3A3A3D), Hex(0x1D1D20) }, new[] { 0f, 1f }, SKShaderTileMode.Clamp) })
        {
            // Buttons are drawn before the body, so only the parts outside its outline show. The
            // three on the left start at x 0, .008 w left of the body, and the right one ends at
            // w, .008 w past it.
            foreach (var (x0, y0, y1) in new[] { (0f, .208f, .251f), (0f, .288f, .355f), (0f, .38f, .453f), (.976f, .312f, .429f) })
            using (var button = Continuous(SKRect.Create(x0 * w, y0 * h, .024f * w, (y1 - y0) * h), .008f * w))
                c.DrawPath(button, outer);
        }

        using (var surface = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(
            new SKPoint(0, 0), new SKPoint(0, h),
            new[] { Hex(0x4A4A4E), Hex(0x2A2A2D), Hex(0x1E1E21), Hex(0x2C2C2F) },
            new[] { 0f, .04f, .5f, 1f }, SKShaderTileMode.Clamp) })
            c.DrawPath(bodyPath, surface);

        using (var edge = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(.75f, .006f * w),
            Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, h),
                new[] { White(.28), White(.06), White(.14) }, new[] { 0f, .5f, 1f }, SKShaderTileMode.Clamp) })
            c.DrawPath(bodyPath, edge);

        var insetBody = body;
        // Shrinking the rect and the radius by the same .016 w keeps the dark inner outline
        // parallel to the body edge.
        insetBody.Inflate(-.016f * w, -.016f * w);
        using var insetPath = Continuous(insetBody, bodyRadius - .016f * w);
        using (var inset = new SKPaint { IsAntialias = true, Color = Hex(0x050506) })
            c.DrawPath(insetPath, inset);
        using (var rim = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = .75f, Color = White(.06) })
            c.DrawPath(insetPath, rim);
    }

}

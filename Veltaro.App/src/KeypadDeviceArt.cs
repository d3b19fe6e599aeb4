using SkiaSharp;

namespace Veltaro.App;

/// Art for the phone-keypad device: a raised slab with a recessed keywell per key, a
/// transparent window through each key and the two record pills, painted to a BGRA bitmap.
internal static class KeypadDeviceArt
{
    /// The device art's height:width.
    public const double Aspect = 1175.0 / 1000.0;
    public const double Basis = 299.49210555371536;
    /// The horizontal margin on each side of the 1000-wide art in the 1160-wide bitmap.
    public const float Margin = 80f;
    /// The distance between neighbouring keys.
    public const float Pitch = 263.78f;

    /// A key's window: left, top and side length; three keys per row.
    public static (float, float, float) KeyWindow(int index) =>
        (139.5f + (index % 3) * Pitch, 134f + (index / 3) * Pitch, 197f);

    /// The key grid's left, top and extent.
    public static (float, float, float) Well => (129.5f, 124f, 744.56f);

    /// Renders the art at `unit` pixels per design unit into a 1160 × 1335 design-unit
    /// bitmap, with the art shifted right by Margin.
    public static (byte[] bgra, int width, int height) Render(float unit, bool dark)
    {
        // Sizes round up so no art is clipped; for example, unit 0.5 gives 580 × 668, because 1335
        // × 0.5 = 667.5 rounds up.
        int width = (int)Math.Ceiling(1160f * unit);
        int height = (int)Math.Ceiling(1335f * unit);
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        // The translation comes before Scale, so Margin is multiplied by unit here. All later
        // drawing then uses unscaled design units.
        canvas.Translate(Margin * unit, 0f);
        canvas.Scale(unit);
        Draw(canvas, dark);
        // Bytes is read while the bitmap is still alive; both the bitmap and the canvas are
        // disposed when the method returns.
        return (bitmap.Bytes, width, height);
    }

    /// <summary>
    /// Alpha goes from 0..1 to a rounded byte, so 0.5 gives 128 and 0.09 gives 23.
    /// </summary>
    private static SKColor Hex(uint rgb, double alpha = 1d) => new(
        (byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF),
        (byte)Math.Round(alpha * 255));
    private static SKColor White(double alpha) => Hex(0xFFFFFF, alpha);
    private static SKColor Black(double alpha) => Hex(0x000000, alpha);

    private static SKShader Vertical(float top, float bottom, params (SKColor, float)[] stops) => SKShader.CreateLinearGradient(
        new SKPoint(0f, top), new SKPoint(0f, bottom),
        stops.Select(s => s.Item1).ToArray(), stops.Select(s => s.Item2).ToArray(),
        SKShaderTileMode.Clamp);

    /// A rect with all four corners rounded by cubic arcs.
    private static SKPath Slab(SKRect r, float radius)
    {
        // The control handles sit at half the radius, so the corners are softer than a circular
        // arc of the same radius.
        float k = radius / 2f;
        var p = new SKPath();
        p.MoveTo(r.Left + radius, r.Top);
        p.LineTo(r.Right - radius, r.Top);
        p.CubicTo(r.Right - k, r.Top, r.Right, r.Top + k, r.Right, r.Top + radius);
        p.LineTo(r.Right, r.Bottom - radius);
        p.CubicTo(r.Right, r.Bottom - k, r.Right - k, r.Bottom, r.Right - radius, r.Bottom);
        p.LineTo(r.Left + radius, r.Bottom);
        p.CubicTo(r.Left + k, r.Bottom, r.Left, r.Bottom - k, r.Left, r.Bottom - radius);
        p.LineTo(r.Left, r.Top + radius);
        p.CubicTo(r.Left, r.Top + k, r.Left + k, r.Top, r.Left + radius, r.Top);
        p.Close();
        return p;
    }

    private static SKPath Rounded(SKRect r, float radius)
    {
        var p = new SKPath();
        p.AddRoundRect(r, radius, radius);
        return p;
    }

    /// A rounded rect with its own radius per corner (the record pills).
    private static SKPath Uneven(SKRect r, float tl, float tr, float br, float bl)
    {
        var rr = new SKRoundRect();
        rr.SetRectRadii(r, [new SKPoint(tl, tl), new SKPoint(tr, tr), new SKPoint(br, br), new SKPoint(bl, bl)]);
        var p = new SKPath();
        p.AddRoundRect(rr);
        return p;
    }

    private static void Blurred(SKCanvas c, SKPath path, SKColor color, float sigma)
    {
        using var p = new SKPaint { IsAntialias = true, Color = color, ImageFilter = SKImageFilter.CreateBlur(sigma, sigma) };
        c.DrawPath(path, p);
    }

    private static void Draw(SKCanvas c, bool dark)
    {
        // Soft contact shadows under the device: a wide ambient one and a tighter one.
        using (var ambient = new SKPath())
        {
            ambient.AddOval(new SKRect(-20f, 1155f, 1020f, 1247f));
            Blurred(c, ambient, dark ? Black(55d / 100) : Hex(0x281E14, 9d / 100), 34f);
        }

        using (var ao = new SKPath())
        {
            ao.AddOval(new SKRect(50f, 1165f, 950f, 1197f));
            Blurred(c, ao, dark ? Black(70d / 100) : Hex(0x281E14, 20d / 100), 12f);
        }

        var viewBox = new SKRect(0f, 0f, 1000f, 1175f);
        var frame = new SKRect(13f, 13f, 987f, 1162f);
        using var outer = Slab(viewBox, 118f);
        using var inner = Slab(frame, 106f);
        var wellCentres = Enumerable.Range(0, 9)
            .Select(i => SKRect.Create(123.5f + (i % 3) * Pitch, 118f + (i / 3) * Pitch, 229f, 229f)).ToArray();
        var windows = Enumerable.Range(0, 9).Select(i =>
        {
            var (x, t, r) = KeyWindow(i);
            return SKRect.Create(x, t, r, r);
        }).ToArray();

        // The device is drawn into its own layer so that the destination-out windows below only
        // clear device pixels. The contact shadows drawn before the layer stay intact.
        c.SaveLayer();
        using (var p = new SKPaint { IsAntialias = true, Shader = Vertical(0, 1175,
            (Hex(0x6A6A6E), 0f), (Hex(0x4A4A4E), 0.08f), (Hex(0x333336), 0.6f), (Hex(0x18181A), 1f)) })
            c.DrawPath(outer, p);
        using (var p = new SKPaint { IsAntialias = true, Shader = Vertical(13f, 1162f,
            (Hex(0x4D4D51), 0f), (Hex(0x3F3F42), 0.55f), (Hex(0x303033), 1f)) })
            c.DrawPath(inner, p);
        c.Save();
        c.ClipPath(inner, antialias: true);
        // A soft radial wash from the upper left over the inner face.
        var stencilMatrix = SKMatrix.CreateScale(frame.Width, frame.Height)
            .PostConcat(SKMatrix.CreateTranslation(frame.Left, frame.Top));
        using (var wash = new SKPaint { IsAntialias = true, Shader = SKShader.CreateRadialGradient(
            new SKPoint(0.28f, 0.02f), 0.9f, [White(0.09), White(0.02), White(0)], [0f, 0.6f, 1f], SKShaderTileMode.Clamp, stencilMatrix) })
            c.DrawRect(frame, wash);
        c.Restore();
        using (var inset = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 4f,
            Shader = Vertical(13f, 1162f, (White(0.16), 0f), (White(0), 0.06f), (Black(0), 0.94f), (Black(0.35), 1f)) })
            c.DrawPath(inner, inset);
        // The dark groove is stroked over the outer slab's edge after the inset highlight.
        using (var groove = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3f, Color = Black(0.6) })
            c.DrawPath(outer, groove);
        // The recessed keywells, each over a soft drop shadow.
        foreach (var well in wellCentres)
        {
            // The shadow is the well shifted 5 units down and blurred, so it shows mostly under
            // the bottom edge.
            using (var shadow = Rounded(new SKRect(well.Left, well.Top + 5f, well.Right, well.Bottom + 5f), 27f))
                Blurred(c, shadow, Black(0.5), 7f);
            using (var bed = Rounded(well, 27f))
            using (var floor = new SKPaint { IsAntialias = true, Color = Hex(0x0A0A0C) })
                c.DrawPath(bed, floor);
        }
        // Each key's window is punched out of the device layer with destination-out.
        using (var via = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.DstOut, Color = SKColors.Black })
        foreach (var w in windows)
        using (var way = Rounded(w, 9f))
            c.DrawPath(way, via);
        // This pops the device layer and composites it with the windows already cut through.
        // Anything drawn after this point lands over the transparent holes.
        c.Restore();

        // Windows and wellCentres share an index, so index i pairs each window with its own
        // keywell.
        for (int i = 0; i < 9; i++)
        {
            var w = windows[i];
            using (var way = Rounded(w, 9f))
            {
                // The window's shaded top edge, a faint upper-left sheen and the well's rim light.
                using (var wall = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(
                    new SKPoint(w.Left, w.Top), new SKPoint(w.Left, w.Bottom), [Black(0.62), Black(0)], [0f, 0.08f], SKShaderTileMode.Clamp) })
                    c.DrawPath(way, wall);
                // Stops at 0.22 and 0.23 give a near-hard edge where the sheen ends.
                using (var plastic = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(
                    new SKPoint(w.Left, w.Top), new SKPoint(w.Left + 0.7f * w.Width, w.Bottom), [White(0.16), White(0.03), White(0)],
                    [0f, 0.22f, 0.23f], SKShaderTileMode.Clamp) })
                    c.DrawPath(way, plastic);
                var core = wellCentres[i];
                // The rim is pulled 1.5 units inside the well, and its radius drops from 27 to
                // 25.5 to match.
                core.Inflate(-1.5f, -1.5f);
                using (var wellEdge = Rounded(core, 25.5f))
                using (var rim = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3.5f,
                    Shader = SKShader.CreateLinearGradient(new SKPoint(core.Left, core.Top), new SKPoint(core.Left + 0.35f * core.Width, core.Bottom),
                        [White(0.62), White(0.08), White(0), White(0.16)], [0f, 0.12f, 0.85f, 1f], SKShaderTileMode.Clamp) })
                    c.DrawPath(wellEdge, rim);
            }
        }
        // The two record pills, each with a drop shadow, a bezel, a top sheen and an arrow glyph.
        foreach (var (bar, body, tri) in new (SKRect Bar, SKPath Body, SKPoint[] Tri)[]{
            (SKRect.Create(123.5f, 908f, 231f, 147f), Uneven(SKRect.Create(123.5f, 908f, 231f, 147f), 16f, 16f, 16f, 56f), [new(250f, 962f), new(230f, 982f), new(250f, 1002f)]),
            (SKRect.Create(387.28f, 908f, 231f, 147f), Uneven(SKRect.Create(387.28f, 908f, 231f, 147f), 16f, 16f, 56f, 16f), [new(493.28f, 962f), new(513.28f, 982f), new(493.28f, 1002f)])})
        {
            using (var drop = new SKPath(body))
            {
                // The shadow copy is shifted 6 units down before blurring; the body itself is not
                // moved.
                drop.Offset(0, 6);
                Blurred(c, drop, Black(0.5), 7f);
            }
            using (var plate = new SKPaint { IsAntialias = true,
                Shader = Vertical(908, 1055, (Hex(0x3D3D41), 0f), (Hex(0x2C2C2F), 1f)) })
                c.DrawPath(body, plate);
            using (var bezel = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3f, Color = Black(0.65) })
                c.DrawPath(body, bezel);
            using (var edge = new SKPath(body))
            using (var sheen = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2.5f,
                Shader = Vertical(909, 1056, (White(0.17), 0f), (White(0), 0.25f)) })
            {
                // The sheen is stroked 1 unit lower than the bezel so it reads as a top highlight
                // just inside it.
                edge.Offset(0, 1);
                c.DrawPath(edge, sheen);
            }
            using var arrow = new SKPath();
            arrow.MoveTo(tri[0]); arrow.LineTo(tri[1]); arrow.LineTo(tri[2]);
            using var glyph = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 4.5f,
                StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round, Color = Hex(0x9A9AA0) };
            c.DrawPath(arrow, glyph);
            // The body paths are built inline in the tuple array, so each one is disposed here
            // after its pill is drawn.
            body.Dispose();
        }
    }
}

/*
 * Draws the focus-view surfaces with SkiaSharp and returns each one as a packed 0xRRGGBB int
 * array: a header with a glow, an agent character or orb and title text, a back key, a scrollable
 * request card, and confirm, deny or option cells. Every public surface method first resolves the
 * palette through SetAgent, then draws into an opaque BGRA bitmap, copies it out with Pixels and
 * disposes the bitmap and canvas. Text goes through Shape, and Truncated, Wrap and Overflows sit
 * on top of it; Wrap and Overflows use the same break rules, so a line count from one matches the
 * lines drawn by the other. Request leaves its scroll and fade results in the LastRequest
 * properties, and RequestScrollMax repeats the same layout to get the scroll limit without
 * drawing. The palette field and the monospace typeface cache are shared by every call, and
 * Dispose releases the cached typefaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Veltaro.Render;

/// <summary>
/// Split-flap surfaces rendered into 0xRRGGBB pixel arrays: the header with the agent figure,
/// the back key, the request card and the target/option cells.
/// </summary>
public sealed class SplitFocusRenderer : IDisposable
{
    /// <summary>
    /// Side of the square figure rect in points before scaling; Header multiplies it by s and caps
    /// it at the cell height, so with s = 2 and a 72 px cell the side is min(88, 72) = 72.
    /// </summary>
    public const double HeaderFigurePoints = 44d;
    /// <summary>
    /// Left gap of the figure rect in points, scaled by s in Header.
    /// </summary>
    public const double HeaderInsetPoints = 4d;

    /// <summary>
    /// Fixed green used by send and allow cells, the same for every agent palette.
    /// </summary>
    private const uint ConfirmGreen = 0x2EB85C;

    // Resolved colours for the current agent, set by every surface method (agent defaults to
    // claude-code).
    private AgentPalette palette = AgentPalettes.Reference;

    /// <summary>
    /// A null agent falls back to "claude-code". The surface methods call this with a null theme
    /// and overwrite the palette field, so after a call it holds that call's agent colours.
    /// </summary>
    public void SetAgent(string? agent, RenderTheme theme)
    {
        palette = AgentPalettes.Of(theme, agent ?? "claude-code");
    }

    /// <summary>Clipping and scroll metadata for the last request draw.</summary>
    public bool LastRequestClipped { get; private set; }
    /// <summary>
    /// Set by each Request draw: the full wrapped body height minus the viewport height, never
    /// negative; an unscrolled question draw sets it to 0.
    /// </summary>
    public double LastRequestMaxScroll { get; private set; }
    /// <summary>
    /// True only when Request was given a positive scroll, however much of it could be applied.
    /// </summary>
    public bool LastRequestTopFade { get; private set; }
    /// <summary>
    /// Mirrors LastRequestClipped: true when body text stays hidden below the viewport.
    /// </summary>
    public bool LastRequestBottomFade { get; private set; }

    /// <summary>
    /// Supplies the proportional faces used by Shape and the directory the monospace files load
    /// from.
    /// </summary>
    private readonly FlexFonts fonts;
    /// <summary>
    /// One typeface per requested weight value, loaded on first use by Mono; weights 500 and 510
    /// load code-500.ttf as two separate entries. Dispose releases every entry.
    /// </summary>
    private readonly Dictionary<int, SKTypeface> monoFaces = new();
    private readonly int[] characterScratch = Array.Empty<int>();

    /// <summary>
    /// A null font set falls back to FlexFonts.Default.
    /// </summary>
    public SplitFocusRenderer(FlexFonts? fonts = null)
    {
        this.fonts = fonts ?? FlexFonts.Default;
    }

    // Monospace face for a weight, loaded once from the font directory.
    private SKTypeface Mono(int weight) =>
        monoFaces.TryGetValue(weight, out var f)
            ? f
            : (monoFaces[weight] = SKTypeface.FromFile(
                System.IO.Path.Combine(fonts.FontDirectory,
                    weight <= 450 ? "code-400.ttf" : weight <= 550 ? "code-500.ttf" : "code-600.ttf"))
               ?? SKTypeface.Default);
    /// <summary>
    /// Builds an outline path at the baseline origin plus the advance width. Monospace text is
    /// measured and outlined through an SKPaint with the cached face; other text goes through the
    /// FlexFonts face. Ascent and descent are fixed fractions of the size instead of font metrics,
    /// so every run at one size has the same line box: size 10 gives 9.66 + 2.86 = 12.52.
    /// </summary>
    private Shaped Shape(string text, double size, int weight, bool mono)
    {
        if (mono)
        {
            using var paint = new SKPaint();
            paint.Typeface = Mono(weight);
            paint.TextSize = (float)size;
            paint.IsAntialias = true;
            paint.SubpixelText = true;
            var width = paint.MeasureText(text);
            // GetTextPath can return null, which is replaced by an empty path so the empty check
            // below still runs.
            var path = paint.GetTextPath(text, 0, 0) ?? new SKPath();
            if (path.IsEmpty)
            {
                // Empty run: keep a box of the measured size so callers get a usable path.
                path.AddRect(SKRect.Create(0, 0, (float)width, (float)size));
            }
            // The same fixed ascent and descent ratios are used on both branches, so mono and
            // proportional lines of one size stack alike.
            return new Shaped(path, width, size * 0.9660, size * 0.2860);
        }
        var metricFace = fonts.Get(weight, size);
        return new Shaped(metricFace.Outline(text, 0, 0), metricFace.Width(text), size * 0.9660, size * 0.2860);
    }

    /// <summary>
    /// Unpacks 0xRRGGBB into bytes. Alpha is scaled to 0–255, clamped and cast, which truncates:
    /// 0.34 gives 86.7 and becomes 86.
    /// </summary>
    private static SKColor Colour(uint hex, double alpha = 1)
        => new((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex,
               (byte)Math.Clamp(alpha * 255, 0, 255));

    private static SKPaint Fill(uint hex, double alpha = 1)
        => new() { Color = Colour(hex, alpha), IsAntialias = true, Style = SKPaintStyle.Fill };

    private static SKPaint StrokePaint(uint hex, double alpha, float width) => new()
    {
        Color = Colour(hex, alpha), IsAntialias = true, Style = SKPaintStyle.Stroke,
        StrokeWidth = width, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round
    };

    /// <summary>
    /// The bitmap is opaque BGRA and is cleared to the fill colour, so any area the drawing leaves
    /// untouched shows that colour. The caller owns and disposes both results.
    /// </summary>
    private static (SKBitmap Bitmap, SKCanvas Canvas) New(int width, int height, uint fill)
    {
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        var canvas = new SKCanvas(bitmap);
        canvas.Clear(Colour(fill));
        return (bitmap, canvas);
    }

    /// <summary>
    /// Copies the bitmap memory one int per pixel. On a little-endian host the B, G, R, A bytes of
    /// Bgra8888 read as 0xAARRGGBB, so masking off the top byte leaves 0xRRGGBB.
    /// </summary>
    private static int[] Pixels(SKBitmap bitmap)
    {
        var pixels = new int[bitmap.Width * bitmap.Height];
        System.Runtime.InteropServices.Marshal.Copy(bitmap.GetPixels(), pixels, 0, pixels.Length);
        for (int i = 0; i < pixels.Length; i++) pixels[i] &= 0xFFFFFF;
        return pixels;
    }

    /// <summary>
    /// The Orb behind the split title: samples the square orb image into the header figure rect,
    /// fading out towards a disc edge and relit by each pixel's distance from the dark ground.
    /// </summary>
    private static void DrawHeaderOrb(int[] target, int width, int height, int[] orb, double ox, double oy, double side)
    {
        // The orb array is read as a square: its side is the rounded square root of its length, so
        // 4096 entries give 64, and at least 1.
        int n = Math.Max(1, (int)Math.Round(Math.Sqrt(orb.Length)));
        int x0 = (int)Math.Round(ox), y0 = (int)Math.Round(oy);
        int size = Math.Max(1, (int)Math.Round(side));
        // Ground colour as R, G, B; the orb is measured against it and blended from it.
        var bg = new[] { 11d, 9d, 8d }; // dark ground the orb is relit against
        for (int oy2 = 0; oy2 < size; oy2++)
        {
            int y = y0 + oy2;
            if (y < 0 || y >= height) continue;
            // joy is the pixel centre's 0–1 position down the figure rect.
            double joy = (oy2 + 0.5) / size;
            // The source row runs from 0.42·n at the top and bottom edges to 0.84·n at the centre,
            // mirrored about the middle, and is clamped into 0..n-1. With n = 64 the centre row is
            // 53 and the edge rows are 26.
            int row = Math.Min(n - 1, Math.Max(0, (int)((0.84 - Math.Abs(joy - 0.5) * 2 * 0.42) * n)));
            for (int ox2 = 0; ox2 < size; ox2++)
            {
                int x = x0 + ox2;
                if (x < 0 || x >= width) continue;
                double jox = (ox2 + 0.5) / size;
                // The column takes the central 84% of the orb width: jox 0 maps to 0.08·n and jox
                // 1 maps to 0.92·n, clamped into range.
                int col = Math.Min(n - 1, Math.Max(0, (int)((0.5 + (jox - 0.5) * 2 * 0.42) * n)));
                int argb = orb[row * n + col] & 0xFFFFFF;
                double d = Math.Sqrt((jox - 0.5) * (jox - 0.5) + (joy - 0.5) * (joy - 0.5));
                // d is the distance from the rect centre in unit-square terms. Fade is 1 inside d
                // = 0.38, falls linearly to 0 at d = 0.5, and is 0.5 at d = 0.44.
                double fade = Math.Min(1, Math.Max(0, (0.5 - d) / 0.12)); // the disc edge
                // Composite alpha follows how far the orb pixel stands out from the ground.
                double chroma = 0;
                // Largest per-channel distance from the ground; channel k is read from bits 16, 8
                // and 0 for R, G and B.
                for (int k = 0; k < 3; k++) chroma = Math.Max(chroma, Math.Abs(((argb >> (16 - 8 * k)) & 0xFF) - bg[k]));
                // Pixels close to the ground are mostly transparent: (23, 9, 8) differs by 12 on
                // red, so relight is 0.5, and any difference of 24 or more is fully opaque.
                double relight = Math.Min(1, chroma / 24);
                // Final coverage: the disc-edge fade times how much the pixel stands out from the
                // ground.
                double ascl = fade * relight;
                int index = y * width + x;
                int p = target[index];
                // The source colour is the orb pixel pulled toward the ground by the fade, then
                // composited over the existing target channel with coverage ascl.
                double Blend(int ch, int shift)
                    => (bg[ch] + (((argb >> (16 - 8 * ch)) & 0xFF) - bg[ch]) * fade) * ascl + ((p >> shift) & 0xFF) * (1 - ascl);
                // Rounds and clamps each blended channel to a byte.
                int Ch(int ch, int shift) => Math.Min(0xFF, Math.Max(0, (int)Math.Round(Blend(ch, shift))));
                // Zero coverage leaves the target pixel untouched.
                if (ascl <= 0) continue;
                target[index] = (Ch(0, 16) << 16) | (Ch(1, 8) << 8) | Ch(2, 0);
            }
        }
    }

    private static SKPath Rounded(SKRect rect, float radius)
    {
        var path = new SKPath();
        path.AddRoundRect(rect, radius, radius);
        return path;
    }

    /// <summary>
    /// Paint and path are disposed here; the canvas stays with the caller.
    /// </summary>
    private static void FillRounded(SKCanvas canvas, SKRect rect, float radius, uint hex, double alpha = 1)
    {
        using var paint = Fill(hex, alpha);
        using var path = Rounded(rect, radius);
        canvas.DrawPath(path, paint);
    }

    private static void StrokeRounded(SKCanvas canvas, SKRect rect, float radius, uint hex, double alpha, float width)
    {
        using var paint = StrokePaint(hex, alpha, width);
        using var path = Rounded(rect, radius);
        canvas.DrawPath(path, paint);
    }

    // Two-stop vertical gradient filled into a rounded path (card fills).
    private static void Gradient(SKCanvas canvas, SKRect rect, float radius, uint top, uint bottom)
    {
        // The shader runs from the rect's top to its bottom edge, and Clamp keeps the end colours
        // beyond them.
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Shader = SKShader.CreateLinearGradient(new(rect.MidX, rect.Top), new(rect.MidX, rect.Bottom),
                new[] { Colour(top), Colour(bottom) }, null, SKShaderTileMode.Clamp)
        };
        using var path = Rounded(rect, radius);
        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Returns the full run when it fits. Otherwise it drops one character at a time from the end,
    /// adds an ellipsis and reshapes each candidate until one fits, so a long string costs one
    /// shape per removed character.
    /// </summary>
    private Shaped Truncated(string text, double size, int weight, bool mono, double maxW)
    {
        var shaped = Shape(text, size, weight, mono);
        if (shaped.Width <= maxW) return shaped;
        for (int end = text.Length - 1; end >= 0; end--)
        {
            // When the next character would be a low surrogate, cutting here would keep its high
            // surrogate alone, so this cut point is skipped.
            if (end > 0 && char.IsLowSurrogate(text[end])) continue;
            var candidate = Shape(text[..end] + "…", size, weight, mono);
            if (candidate.Width <= maxW) return candidate;
        }
        // When nothing fits, the lone ellipsis is returned even if it is wider than maxW.
        return Shape("…", size, weight, mono);
    }

    // Greedy wrap per paragraph; the last allowed line is truncated with an ellipsis.
    private List<Shaped> Wrap(string text, double size, int weight, bool mono, double width, int maxLines)
    {
        // Each '\n' paragraph starts a new line. Empty paragraphs are skipped, so blank lines in
        // the text add no vertical space.
        var lines = new List<Shaped>();
        foreach (var source in text.Split('\n'))
        {
            if (source.Length == 0) continue;
            int start = 0;
            while (start < source.Length && lines.Count < maxLines)
            {
                // The last allowed line takes the whole remaining paragraph. If the plain
                // remainder fits it is kept; otherwise the ellipsized one is used. Returning here
                // drops any later paragraphs.
                if (lines.Count == maxLines - 1)
                {
                    lines.Add(Truncated(source[start..], size, weight, mono, width));
                    var tail = Shape(source[start..], size, weight, mono);
                    lines[^1] = tail.Width <= width ? tail : lines[^1];
                    return lines;
                }
                int end = start;
                // Extends the run one character at a time, keeping surrogate pairs together, until
                // the shaped prefix is wider than the limit.
                while (end < source.Length)
                {
                    int next = end + 1;
                    if (next < source.Length && char.IsHighSurrogate(source[end]) && char.IsLowSurrogate(source[next])) next++;
                    if (Shape(source[start..next], size, weight, mono).Width > width) break;
                    end = next;
                }
                // Every line takes at least one character, so a glyph wider than the limit still
                // gets its own line and the loop always moves forward.
                end = Math.Max(start + 1, end);
                // Looks backward for a space between start and end-1. For "abc defgh" where six
                // characters fit, end is 6 and the space is at 3, so the line becomes "abc " and
                // "defgh" starts the next one.
                int space = source.LastIndexOf(' ', Math.Min(source.Length - 1, end - 1), end - start);
                // No move back when the space would be the first character, when it is already the
                // last fitted character, or when the run reaches the end of the paragraph.
                if (space > start && space < end - 1 && end < source.Length) end = space + 1;
                lines.Add(Shape(source[start..end], size, weight, mono));
                start = end;
                while (start < source.Length && source[start] == ' ') start++;
            }
            // Stops reading paragraphs once the line limit is reached.
            if (lines.Count >= maxLines) break;
        }
        return lines;
    }

    /// <summary>
    /// Counts lines with the same width and space-breaking rules as Wrap, and
    /// returns true as soon as one more line is needed after maxLines.
    /// </summary>
    private bool Overflows(string text, double size, int weight, bool mono, double width, int maxLines)
    {
        // Empty text, or text made only of newlines, never overflows. With maxLines 2 and text
        // that needs three lines, count is already 2 when the third line would start, so the
        // result is true.
        int count = 0;
        foreach (var source in text.Split('\n'))
        {
            if (source.Length == 0) continue;
            int start = 0;
            while (start < source.Length)
            {
                // Checked before a line is measured, so a paragraph that ends exactly on the limit
                // counts as fitting.
                if (count == maxLines) return true;
                int end = start;
                while (end < source.Length)
                {
                    int next = end + 1;
                    if (next < source.Length && char.IsHighSurrogate(source[end]) && char.IsLowSurrogate(source[next])) next++;
                    if (Shape(source[start..next], size, weight, mono).Width > width) break;
                    end = next;
                }
                end = Math.Max(start + 1, end);
                int space = source.LastIndexOf(' ', Math.Min(source.Length - 1, end - 1), end - start);
                // Same space back-off as Wrap, so both count the same lines for the same input.
                if (space > start && space < end - 1 && end < source.Length) end = space + 1;
                start = end;
                while (start < source.Length && source[start] == ' ') start++;
                count++;
            }
        }
        return false;
    }

    /// <summary>
    /// Run paths have their baseline at y = 0. Translating by top plus the fixed ascent puts the
    /// top of the line box at top, and Save and Restore keep the translation local to this run.
    /// </summary>
    private static void Draw(SKCanvas canvas, Shaped run, double x, double top, SKPaint paint)
    {
        canvas.Save();
        canvas.Translate((float)x, (float)(top + run.Ascent));
        canvas.DrawPath(run.Path, paint);
        canvas.Restore();
    }

    /// <summary>
    /// The split header: a radial glow in this agent's ink behind the figure rect, the agent
    /// character (or, without one, the <paramref name="orb"/> image) in that rect, then the title,
    /// the provider/state line, the waiting badge and the timer. <paramref name="wash"/> supplies
    /// the ground; without it the palette ground is used.
    /// </summary>
    /// <param name="keyStyle">The active keypad theme: its character supplies the figure.</param>
    public int[] Header(SplitHeaderContent c, int width, int height, double s, SKImage? wash, Veltaro.Sessions.KeypadTheme keyStyle,
        double time, int[]? orb = null, Veltaro.Sessions.DemoLoopClock? demoClock = null)
    {
        // The theme is passed as null, so only the agent picks the palette here.
        SetAgent(c.Agent, null);
        var pal = SplitPalette.Of(palette);
        var pixels = new int[width * height];
        // With a wash, FocusGround fills the pixel array; without one, every pixel gets the
        // palette ground with its top byte masked off.
        if (wash != null) FocusGround.KeyWash(wash, palette, width, height, pixels);
        else Array.Fill(pixels, (int)pal.Ground & 0xFFFFFF);
        // The prepared ground is copied into the bitmap before any canvas drawing, so the glow and
        // text draw over it.
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        using var canvas = new SKCanvas(bitmap);
        double W = width, H = height;
        // The figure is a square that never exceeds the cell height.
        var side = Math.Min(HeaderFigurePoints * s, H);   // fitted to the cell height
        var figLeft = HeaderInsetPoints * s;
        // Centres the figure vertically; cx and cy are its centre, which the glow and the
        // character placement use.
        var figTop = (H - side) / 2;
        double cx = figLeft + side / 2, cy = figTop + side / 2;
        // The sheet behind the type: a modest radial lift in this agent's ink.
        var sheet = c.Activity is "waitingPermission" or "waitingQuestion" ? pal.Accent : pal.Ink;
        // The radial glow fades from 34% alpha at the figure centre to transparent at 1.3 sides
        // away, and Clamp keeps the rest of the header clear.
        using (var glow = new SKPaint
        {
            IsAntialias = true,
            Shader = SKShader.CreateRadialGradient(new((float)cx, (float)cy), (float)(side * 1.3),
                new[] { Colour(sheet, 0.34), Colour(sheet, 0) }, null, SKShaderTileMode.Clamp)
        })
        {
            canvas.DrawRect(SKRect.Create(0, 0, (float)W, (float)H), glow);
        }
        // Left edge the title starts from, before padding; widened below when a character's ink is
        // wider than the rect.
        var splitPanelRight = figLeft + side;
        // The character is drawn only when every check in this chain holds: the theme has a
        // character, the renderer has it, a ramp exists for the activity, the activity is not
        // "empty", and the ink bounds have height. Otherwise the orb is drawn if one was given,
        // and if not, no figure is drawn.
        if (Veltaro.Sessions.KeypadThemes.CharacterId(keyStyle) is { } characterId
            && Characters.CharacterRenderer.Shared.HasCharacter(characterId)
            && Characters.CharacterRamp.For(palette, c.Activity) is { } ramp
            && c.Activity != "empty"
            && Characters.CharacterRenderer.Shared.FixedInkBounds(characterId) is { } inkBox
            && inkBox.Height > 0)
        {
            // The character's fixed ink bounds are scaled to the figure height and centred on the rect.
            int artSize = Math.Max(1, (int)Math.Round(side * 120 / inkBox.Height));
            // The character is rendered in a 120-unit space. artSize scales its ink height to the
            // figure side: side 44 and ink height 88 give artSize 60 and scale 0.5, so the ink is
            // 44 px tall.
            double artScale = artSize / 120d;
            // Puts the ink's left edge at figLeft and the centre of its height on cy.
            double artLeft = figLeft - inkBox.X * artScale, artTop = cy - (inkBox.Y + inkBox.Height / 2.0) * artScale;
            // The result is read as four bytes per pixel, with R, G and B at offsets 0–2 and alpha
            // at offset 3.
            var artPixels = Characters.CharacterRenderer.Shared.ImageForTest(characterId,
                c.Activity, ramp, time, artSize, Array.Empty<Characters.RectD>(), c.Uid, demoClock);
            if (artPixels is not null)
            {
                // Flush makes the glow drawn so far visible in the bitmap memory before it is read
                // back as ints.
                canvas.Flush();
                var artTarget = Pixels(bitmap);
                int originX = (int)Math.Round(artLeft), originY = (int)Math.Round(artTop);
                for (int row = 0; row < artSize; row++)
                {
                    int ty = originY + row;
                    if (ty < 0 || ty >= height) continue;
                    for (int col = 0; col < artSize; col++)
                    {
                        int tx = originX + col;
                        if (tx < 0 || tx >= width) continue;
                        // Source-over of the premultiplied character pixel onto the header.
                        int artOffset = (row * artSize + col) * 4;
                        int alpha = artPixels[artOffset + 3];
                        if (alpha == 0) continue;
                        int index = ty * width + tx;
                        int dst = artTarget[index];
                        // Premultiplied source-over with rounding: source 100, alpha 128 and
                        // destination 200 give 100 + (200·127 + 127) / 255 = 200.
                        int inv = 255 - alpha;
                        int Ch(int ch, int shift) => Math.Min(0xFF,
                            artPixels[artOffset + ch] + (((dst >> shift) & 0xFF) * inv + 127) / 255);
                        artTarget[index] = (Ch(0, 16) << 16) | (Ch(1, 8) << 8) | Ch(2, 0);
                    }
                }
                // Writes the composited pixels back so the text drawn next lands on top of the
                // character.
                System.Runtime.InteropServices.Marshal.Copy(artTarget, 0, bitmap.GetPixels(), artTarget.Length);
            }
            // The text starts after whichever is wider, the figure rect or the scaled ink box.
            splitPanelRight = Math.Max(figLeft + side, figLeft + inkBox.Width * artScale);
        }
        else if (orb is not null)
        {
            // The orb path uses the same read-modify-write round trip through the pixel array as
            // the character path.
            canvas.Flush();
            var t = Pixels(bitmap);
            DrawHeaderOrb(t, width, height, orb, figLeft, figTop, side);
            System.Runtime.InteropServices.Marshal.Copy(t, 0, bitmap.GetPixels(), t.Length);
        }
        try
        {
        const double LeftPad = 10;        // gap between the figure and the title
        double textLeft = splitPanelRight + LeftPad * s;
        const double RightInset = 4;
        // Space on the right is reserved only for elements that will be drawn.
        double rightReserve = c.Waiting > 0 ? 88 * s : 0;
        double timerReserve = c.Timer.Length > 0 ? 34 * s : 0;
        // The title width never drops below 10 px. For W = 400, s = 1, text from 58, a badge and a
        // timer: 400 − 58 − 8 − 88 − 34 − 8 = 204.
        double maxW = Math.Max(10, W - textLeft - 8 * s - rightReserve - timerReserve - 8 * s);
        var title = Truncated(c.Title, 14 * s, 650, false, maxW);
        // Empty parts are dropped before joining, so one present part shows without a separator
        // and two empty parts give an empty line.
        var sub = Truncated(string.Join(" · ", new[] { c.Provider, c.State }.Where(x => x.Length > 0)), 10 * s, 450, false, maxW);
        // Title box, a 3·s gap and the sub-line box, centred together on the header height.
        double blockH = title.Ascent + title.Descent + 3 * s + sub.Ascent + sub.Descent;
        double blockTop = (H - blockH) / 2;   // vertically centred
        using var ink = Fill(pal.Ink);
        using var dim = Fill(pal.Dim);
        Draw(canvas, title, textLeft, blockTop, ink);
        Draw(canvas, sub, textLeft, blockTop + title.Ascent + title.Descent + 3 * s, dim);
        // right first (waiting badge), the timer before it, toward left
        double rightEdge = W - RightInset * s;
        if (c.Waiting > 0)
        {
            // The waiting badge: an accent-tinted pill with the count.
            double bh = 22 * s, bw = rightReserve - 4 * s;
            // The badge is 84·s wide (the reserve minus 4·s), right-aligned at rightEdge and
            // centred vertically.
            var badge = SKRect.Create((float)(rightEdge - bw), (float)((H - bh) / 2), (float)bw, (float)bh);
            FillRounded(canvas, badge, (float)(bh / 2), pal.Accent, 0.15);
            StrokeRounded(canvas, badge, (float)(bh / 2), pal.Accent, 0.45, (float)Math.Max(1, s));
            var waiting = Shape($"{c.Waiting} waiting  ›", 10.5 * s, 550, false);
            using var accent = Fill(pal.Accent);
            Draw(canvas, waiting, badge.MidX - waiting.Width / 2, (H - (waiting.Ascent + waiting.Descent)) / 2, accent);
            // Moves the right edge past the badge and an 8·s gap so the timer sits to its left.
            rightEdge -= bw + 8 * s;
        }
        if (c.Timer.Length > 0)
        {
            // The timer uses the monospace face, so its width is fixed for a fixed number of
            // characters.
            var timer = Shape(c.Timer, 11 * s, 500, true);
            using var accent = Fill(pal.Accent);
            Draw(canvas, timer, rightEdge - timer.Width, (H - (timer.Ascent + timer.Descent)) / 2, accent);
        }
        return Pixels(bitmap);
        }
        finally
        {
            canvas.Dispose();
            bitmap.Dispose();
        }
    }

    /// <summary>
    /// Back key: a rounded card with a hairline edge and a two-stroke left chevron in the dim ink.
    /// </summary>
    public int[] Back(string? agent, int width, int height, double s)
    {
        SetAgent(agent, null);
        var pal = SplitPalette.Of(palette);
        // Cleared to the card colour, so the corners outside the rounded card match the card
        // rather than the ground.
        var (bitmap, canvas) = New(width, height, pal.CardTop);
        try
        {
        double W = width, H = height;
        var card = SKRect.Create(0, 0, (float)W, (float)H);
        FillRounded(canvas, card, (float)(7 * s), pal.CardTop);
        // Hairline never thinner than 1 px at small scales.
        StrokeRounded(canvas, card, (float)(7 * s), pal.Hair, 1, (float)Math.Max(1, s));
        using var chev = StrokePaint(pal.Dim, 1, (float)(1.6 * s));
        // The two strokes meet at (W/2 − 1.8·s, H/2) and reach 3.4·s up and down to the right,
        // forming a left-pointing chevron.
        canvas.DrawLine((float)(W / 2 + 1.5 * s), (float)(H / 2 + 3.4 * s), (float)(W / 2 - 1.8 * s), (float)(H / 2), chev);
        canvas.DrawLine((float)(W / 2 - 1.8 * s), (float)(H / 2), (float)(W / 2 + 1.5 * s), (float)(H / 2 - 3.4 * s), chev);
        return Pixels(bitmap);
        }
        finally
        {
            canvas.Dispose();
            bitmap.Dispose();
        }
    }

    /// <summary>
    /// Request card: tag and tail on top, the body (scrollable when <paramref name="scroll"/> is
    /// positive), then the meta line and the hint at the bottom.
    /// </summary>
    public int[] Request(SplitRequestContent c, int width, int height, double s, double scroll = 0)
    {
        SetAgent(c.Agent, null);
        var pal = SplitPalette.Of(palette);
        var (bitmap, canvas) = New(width, height, pal.CardTop);
        try
        {
        double W = width, H = height;
        const double RadiusPt = 14;
        var card = SKRect.Create(0, 0, (float)W, (float)H);
        // Vertical card gradient + hairline edge; the accent left border is traced as one path
        // with the same corner radius so it follows the corners.
        Gradient(canvas, card, (float)(14 * s), pal.CardTop, pal.CardBottom);
        StrokeRounded(canvas, card, (float)(14 * s), pal.Hair, 1, (float)Math.Max(1, s));
        // cornerR matches the 14 pt card radius; half is half the accent stroke width, so the
        // stroke is 6·s wide.
        double cornerR = RadiusPt * s, half = 3 * s;
        using (var shaft = new SKPath())
        {
            // The shaft starts on the top edge at the corner radius, arcs round the top-left
            // corner, runs down the left edge and arcs onto the bottom edge.
            shaft.MoveTo((float)cornerR, 0);
            shaft.ArcTo(new SKPoint(0, 0), new SKPoint(0, (float)cornerR), (float)cornerR);
            shaft.LineTo(0, (float)(H - cornerR));
            shaft.ArcTo(new SKPoint(0, (float)H), new SKPoint((float)cornerR, (float)H), (float)cornerR);
            using var strip = new SKPath();
            using var path = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = (float)(2 * half), StrokeCap = SKStrokeCap.Butt, StrokeJoin = SKStrokeJoin.Round, IsAntialias = true };
            // Turns the stroked shaft into a filled outline so it can serve as a clip.
            path.GetFillPath(shaft, strip);
            using var accent = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateLinearGradient(new(0, 0), new(0, (float)H),
                    new[] { Colour(pal.Accent, 0.95), Colour(pal.Accent, 0.6) },
                    null, SKShaderTileMode.Clamp)
            };
            // Clip the stroke to the card's rounded shape so the border follows the curve.
            using var cardClip = Rounded(card, (float)(14 * s));
            canvas.Save();
            // Both clips are anti-aliased. Only the part of the 6·s stroke inside the card shows,
            // a band about 3·s wide that bends with the rounded corners.
            canvas.ClipPath(cardClip, SKClipOperation.Intersect, true);
            canvas.ClipPath(strip, SKClipOperation.Intersect, true);
            // A full-card rect with the accent gradient (95% to 60% alpha, top to bottom) shows
            // only through the two clips.
            canvas.DrawRect(card, accent);
            canvas.Restore();
        }
        // Body sizes and line-height factors in points before s; RequestScrollMax repeats these
        // values, so both need changing together.
        const double BodyPhoneSize = 26, BodyPhoneLine = 1.24;
        const double BodyBigSize = 22, BodyBigMin = 16, BodyBigLine = 1.26;
        const double BodyBigSizes = 20, BodyBigSizem = 18;
        const double BodyPreSize = 12, BodyPreLine = 1.45;
        const double BodyHintGap = 2, BodyMetaSize = 10, ScrollFade = 34, HintGap = 4;
        // The body and footer text width is W − 38·s: 20·s on the left and 18·s on the right.
        double padX = 20 * s, capTop = 11 * s, footInset = 10 * s, maxW = W - padX - 18 * s;
        var kind = c.Tag.ToUpperInvariant();
        // The uppercase tag may take up to 62% of the text width and the tail up to 36%, so both
        // fit on one row.
        var tagRun = Truncated(kind, 9.5 * s, 650, false, maxW * 0.62);
        using var badge = Fill(pal.Accent, 0.95);
        using var tagInk = Fill(pal.Dim);
        using var bodyInk = Fill(pal.Faint);
        using var ink = Fill(pal.Ink);
        Draw(canvas, tagRun, padX, capTop, badge);
        if (c.Tail.Length > 0)
        {
            var tail = Truncated(c.Tail, 9 * s, 450, false, maxW * 0.36);
            Draw(canvas, tail, W - 18 * s - tail.Width, capTop + 0.5 * s, tagInk);
        }
        double bodyTop = capTop + tagRun.Ascent + tagRun.Descent + 10 * s;
        // Footer space is reserved only for a meta line and for a non-question hint; question
        // hints follow the body text instead.
        double idsH = c.Meta.Length > 0 ? 18 * s : 0, hintAreaH = c.Hint.Length > 0 && c.Kind != SplitRequestContent.BodyKind.Question ? 22 * s : 0;
        // bodyMax is kept at least 1 so the line-count divisions below stay positive.
        double bodyBottom = H - footInset - idsH - hintAreaH, bodyMax = Math.Max(1, bodyBottom - bodyTop);
        double hintTop = 0; bool cut = false;
        // A negative scroll is treated as no scroll.
        double wantedScroll = Math.Max(0, scroll);
        // Fade flags are cleared for each draw and set again below.
        LastRequestTopFade = LastRequestBottomFade = false;
        // draws one precomputed wrapped body viewport (offset by the applied
        // scroll)
        void DrawBody(List<Shaped> bodyLines, double top0, double advance, bool clipToViewport)
        {
            // Clipping to the viewport happens only when scrolled; unscrolled lists are already
            // limited by Wrap's maxLines.
            canvas.Save();
            if (clipToViewport)
                canvas.ClipRect(SKRect.Create(0, (float)bodyTop, (float)W, (float)(bodyBottom - bodyTop)), SKClipOperation.Intersect, true);
            double y = top0;
            foreach (var l in bodyLines)
            {
                Draw(canvas, l, padX, y, ink);
                y += advance;
            }
            canvas.Restore();
        }
        // Command bodies use a large monospace face.
        if (c.Kind == SplitRequestContent.BodyKind.Command)
        {
            // Monospace message, wrapped on spaces; two centred lines unless scrolled.
            var allLines = Wrap(c.Body, BodyPhoneSize * s, 500, true, maxW, int.MaxValue);
            // Because Shape's ascent and descent are fixed ratios, every line has the first line's
            // height: at s = 1 it is 26 × 1.252 × 1.24 ≈ 40.4 px.
            double lineH = allLines.Count == 0 ? 0 : (allLines[0].Ascent + allLines[0].Descent) * BodyPhoneLine;
            // The limit is set on both paths, including the unscrolled one.
            LastRequestMaxScroll = Math.Max(0, lineH * allLines.Count - bodyMax);
            if (wantedScroll > 0)
            {
                // The scroll is clamped to the limit; the bottom fade stays while text remains
                // below.
                double applied = Math.Min(wantedScroll, LastRequestMaxScroll);
                DrawBody(allLines, bodyTop - applied, lineH, true);
                cut = applied < LastRequestMaxScroll;
            }
            else
            {
                // Unscrolled, at most two lines are shown, centred in the body; Overflows reports
                // whether more would be needed.
                var lines = Wrap(c.Body, BodyPhoneSize * s, 500, true, maxW, 2);
                cut = Overflows(c.Body, BodyPhoneSize * s, 500, true, maxW, 2);
                DrawBody(lines, bodyTop + Math.Max(0, (bodyMax - lineH * lines.Count) / 2), lineH, false);
            }
        }
        else if (c.Kind == SplitRequestContent.BodyKind.Question)
        {
            // Large question text: the first size in the descending stack that fits the body wins.
            List<Shaped> lines = new();
            // Tracks the size that ends the loop, so the scrolled path rewraps with the same size.
            double candidateSize = 22;
            bool overflow = true;
            // Tries 22, 20, 18 and 16 pt in order. If even 16 pt overflows, the loop ends at 16
            // with overflow still true.
            foreach (double size in new[] { BodyBigSize, BodyBigSizes, BodyBigSizem, BodyBigMin })
            {
                // Lines that fit at this size, at least 1: with bodyMax 120 and s = 1, 22 pt gives
                // 120 / 27.72 → 4 lines.
                int maxLines = Math.Max(1, (int)(bodyMax / (size * s * BodyBigLine)));
                lines = Wrap(c.Body, size * s, 650, false, maxW, maxLines);
                overflow = Overflows(c.Body, size * s, 650, false, maxW, maxLines);
                candidateSize = size;
                // A size is accepted only when nothing is cut and the stacked line heights fit the
                // body.
                if (!overflow && lines.Sum(l => (l.Ascent + l.Descent) * BodyBigLine) <= bodyMax) break;
            }
            // With no lines, the line height falls back to 22 pt times the line factor.
            double lineH = lines.Count == 0 ? BodyBigSize * s * BodyBigLine : (lines[0].Ascent + lines[0].Descent) * BodyBigLine;
            // The hint follows directly below the wrapped question text.
            if (wantedScroll > 0)
            {
                // Scrolling rewraps the full text at the chosen size with no line limit.
                var allCandidateLines = Wrap(c.Body, candidateSize * s, 650, false, maxW, int.MaxValue);
                LastRequestMaxScroll = Math.Max(0, lineH * allCandidateLines.Count - bodyMax);
                double applied = Math.Min(wantedScroll, LastRequestMaxScroll);
                DrawBody(allCandidateLines, bodyTop + BodyHintGap * s - applied, lineH, true);
                cut = applied < LastRequestMaxScroll;
                // The hint moves with the scrolled text, one HintGap below its last line.
                if (c.Hint.Length > 0) hintTop = bodyTop + BodyHintGap * s - applied + lineH * allCandidateLines.Count + HintGap * s;
            }
            else
            {
                // An unscrolled question always reports a scroll limit of 0 here.
                LastRequestMaxScroll = 0;
                cut = overflow;
                // Lines stack from just below bodyTop without a clip, each advanced by its own
                // height times the line factor.
                double baselineY = bodyTop + BodyHintGap * s;
                foreach (var l in lines)
                {
                    Draw(canvas, l, padX, baselineY, ink);
                    baselineY += (l.Ascent + l.Descent) * BodyBigLine;
                }
                if (c.Hint.Length > 0) hintTop = baselineY + HintGap * s;
            }
        }
        else
        {
            // Dense text stream, optionally scrolled.
            double lineAdvance = BodyPreSize * s * BodyPreLine;
            // Dense text advances by a fixed 12 pt × 1.45 per line rather than by shaped heights.
            var allLines = Wrap(c.Body, BodyPreSize * s, 450, false, maxW, int.MaxValue);
            LastRequestMaxScroll = Math.Max(0, lineAdvance * allLines.Count - bodyMax);
            if (wantedScroll > 0)
            {
                double applied = Math.Min(wantedScroll, LastRequestMaxScroll);
                DrawBody(allLines, bodyTop - applied, lineAdvance, true);
                cut = applied < LastRequestMaxScroll;
            }
            else
            {
                // At least one line: bodyMax 100 at s = 1 gives 100 / 17.4 → 5 lines.
                int lines = Math.Max(1, (int)(bodyMax / lineAdvance));
                var wrapped = Wrap(c.Body, BodyPreSize * s, 450, false, maxW, lines);
                cut = Overflows(c.Body, BodyPreSize * s, 450, false, maxW, lines);
                DrawBody(wrapped, bodyTop, lineAdvance, false);
            }
        }
        // Drawn whenever a positive scroll was passed, even if the clamped amount is 0.
        if (wantedScroll > 0)
        {
            LastRequestTopFade = true;
            using var topFade = new SKPaint
            {
                IsAntialias = true,
                Shader = SKShader.CreateLinearGradient(new(0, (float)bodyTop), new(0, (float)(bodyTop + Math.Min(ScrollFade * s, bodyMax))), new[] { Colour(pal.CardBottom, .92), Colour(pal.CardBottom, 0) }, null, SKShaderTileMode.Clamp)
            };
            using var radius = Rounded(card, (float)(14 * s));
            canvas.Save();
            // Clipping to the card shape keeps the fade inside the rounded edges.
            canvas.ClipPath(radius, SKClipOperation.Intersect, true);
            canvas.DrawRect(SKRect.Create(0, (float)bodyTop, (float)W, (float)Math.Min(ScrollFade * s, bodyMax)), topFade);
            canvas.Restore();
        }
        LastRequestClipped = cut;
        LastRequestBottomFade = cut;
        if (cut)
        {
            // A 34·s band above bodyBottom, fading from clear to 92% card-bottom colour, marks
            // text cut off below.
            using var fade = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(new(0, (float)(bodyBottom - ScrollFade * s)), new(0, (float)bodyBottom), new[] { Colour(pal.CardBottom, 0), Colour(pal.CardBottom, .92) }, null, SKShaderTileMode.Clamp) };
            using var radius = Rounded(card, (float)(14 * s));
            canvas.Save();
            canvas.ClipPath(radius, SKClipOperation.Intersect, true);
            canvas.DrawRect(SKRect.Create(0, (float)(bodyBottom - ScrollFade * s), (float)W, (float)(ScrollFade * s)), fade);
            canvas.Restore();
        }
        // Footer: the meta line on the bottom inset, the hint above it (questions place it below the text).
        double footTop = H - footInset;
        if (c.Meta.Length > 0)
        {
            var ids = Truncated(c.Meta, BodyMetaSize * s, 450, false, maxW);
            Draw(canvas, ids, padX, footTop - (ids.Ascent + ids.Descent), tagInk);
            // Moves the footer line up past the meta line so a non-question hint sits above it.
            footTop -= idsH;
        }
        // Question hints use the position worked out after the body text; other hints sit on the
        // footer line.
        if (c.Hint.Length > 0 && c.Kind == SplitRequestContent.BodyKind.Question)
        {
            var hint = Truncated(c.Hint, 10.5 * s, 450, false, maxW);
            Draw(canvas, hint, padX, hintTop, bodyInk);
        }
        else if (c.Hint.Length > 0)
        {
            var hint = Truncated(c.Hint, 10.5 * s, 450, false, maxW);
            Draw(canvas, hint, padX, footTop - (hint.Ascent + hint.Descent), bodyInk);
        }
        return Pixels(bitmap);
        }
        finally
        {
            canvas.Dispose();
            bitmap.Dispose();
        }
    }

    /// <summary>
    /// Target/focus cell. Option cells are drawn by <see cref="Option"/>; confirm cells get a green
    /// tinted surface with a check glyph, deny cells a hairline edge with a cross; an optional key
    /// badge sits top-right.
    /// </summary>
    public int[] Target(SplitTargetContent t, string? agent, int width, int height, double s)
    {
        SetAgent(agent, null);
        var pal = SplitPalette.Of(palette);
        // Cleared to the ground colour, which shows outside the rounded card corners.
        var (bitmap, canvas) = New(width, height, pal.Ground);
        try
        {
        var W = (double)width;
        var H = (double)height;
        if (t.Kind == SplitTargetContent.TargetKind.Option)
        {
            // Option cells go through Option with this canvas; it returns the pixels, and the
            // finally below still disposes the bitmap and canvas.
            return Option(t, pal, canvas, bitmap, W, H, s);
        }
        var card = SKRect.Create(0, 0, (float)W, (float)H);
        // Only send cells switch to the stacked layout, and only when narrower than 160·s: at s =
        // 1, a 150 px send cell stacks.
        bool grid = W < 160 * s && t.Kind == SplitTargetContent.TargetKind.Send;   // narrow send cells stack vertically
        bool emphasized = t.Enabled || t.Picked;
        // Send and allow cells share the green confirm look; every other non-option kind gets the
        // deny-style ring and cross.
        bool textSurface = t.Kind is SplitTargetContent.TargetKind.Send or SplitTargetContent.TargetKind.Allow;
        // Any state flag (chosen, dimmed, enabled or picked) counts as tinted for the green
        // surface.
        bool tint = t.Chosen || t.Dimmed || emphasized;
        Gradient(canvas, card, (float)(14 * s), pal.CardTop, pal.CardBottom);
        if (textSurface)
        {
            using var path = Rounded(card, (float)(14 * s));
            if (tint)
            {
                // Blurred green halo drawn outside the card shape.
                using var halo = new SKPaint
                {
                    IsAntialias = true,
                    Color = Colour(ConfirmGreen, 0.28),
                    Style = SKPaintStyle.Fill,
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(16 * s * 0.5))
                };
                canvas.Save();
                // Clipping with Difference keeps the blurred halo off the card shape itself, so
                // only the spill outside its edge is painted.
                canvas.ClipPath(path, SKClipOperation.Difference, true);
                canvas.DrawPath(path, halo);
                canvas.Restore();
            }
            // Green tinted fill behind the label.
            using var fill = Fill(ConfirmGreen, ApproveTint.FillAlphaFor(tint));
            canvas.DrawPath(path, fill);
            StrokeRounded(canvas, card, (float)(14 * s), ConfirmGreen, ApproveTint.BorderAlphaFor(tint),
                (float)Math.Max(1, 1 * s));
        }
        else
        {
            // Deny cells get the deny colour at 40%; other kinds get a full hairline.
            StrokeRounded(canvas, card, (float)(14 * s), t.Kind == SplitTargetContent.TargetKind.Deny ? pal.Deny : pal.Hair, t.Kind == SplitTargetContent.TargetKind.Deny ? 0.4 : 1, (float)Math.Max(1, s));
        }
        double labelAlpha = t.Dimmed ? 0.35 : 1;
        // Idle cells draw the label in a fixed muted colour; dimmed, emphasized and chosen cells
        // use the palette ink.
        uint labelColour = t.Dimmed ? pal.Ink : emphasized || t.Chosen ? pal.Ink : 0x9C8F80;
        // Glyph and accent alpha: 1 for any state flag, 0.45 for idle, then scaled by the label
        // alpha, so a dimmed cell ends at 0.35.
        double tintAlpha = (t.Dimmed || t.Chosen || emphasized ? 1 : 0.45) * labelAlpha;
        if (t.Dimmed)
        {
            using var path = Rounded(card, (float)(14 * s));
            // Dimmed cell — ground wash over the card.
            using var wash = Fill(pal.Ground, 0.6);
            // A 60% ground wash over the whole card mutes everything drawn before it.
            canvas.DrawPath(path, wash);
        }
        // The glyph is smaller and horizontally centred in the stacked layout; in a row it sits
        // 20·s from the left.
        double glyphR = (grid ? 15 : 20) * s;
        double glyphCx = grid ? W / 2 : 20 * s + glyphR;

        double padY = 0;
        Shaped? label = null, countLine = null, detail = null;  // grid stack: glyph, label, count line, detail
        // The stacked layout sums glyph, label and the optional count and detail lines with their
        // gaps, then centres the whole block vertically.
        if (grid)
        {
            label = Truncated(t.Label, 19 * s, 700, false, W - 8 * s);
            double totalH = 2 * glyphR + 7 * s + label.Value.Ascent + label.Value.Descent;
            if (t.CountLine.Length > 0)
            {
                countLine = Truncated(t.CountLine, 9.5 * s, 650, false, W - 8 * s);
                totalH += 3 * s + countLine.Value.Ascent + countLine.Value.Descent;
            }
            if (t.Detail.Length > 0)
            {
                detail = Truncated(t.Detail, 9 * s, 450, false, W - 8 * s);
                totalH += 3 * s + detail.Value.Ascent + detail.Value.Descent;
            }
            // A block taller than the cell starts at the top rather than above it.
            padY = Math.Max(0, (H - totalH) / 2);
        }
        double glyphCy = grid ? padY + glyphR : H / 2;
        // A chosen cell draws a blurred disc under a solid one, so the glow shows only past the
        // edge.
        if (t.Chosen)
        {
            // Settled press: a soft glow and a solid disc.
            using var wash = new SKPaint { IsAntialias = true };
            wash.Color = Colour(textSurface ? ConfirmGreen : pal.Deny, 0.6);
            wash.Style = SKPaintStyle.Fill;
            wash.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(3 * s));
            canvas.DrawCircle((float)glyphCx, (float)glyphCy, (float)glyphR, wash);
            using var solid = Fill(textSurface ? ConfirmGreen : pal.Deny);
            canvas.DrawCircle((float)glyphCx, (float)glyphCy, (float)glyphR, solid);
        }
        else
        {
            using var ring = textSurface
                ? StrokePaint(ConfirmGreen, 0.28 * tintAlpha, (float)(2 * s))
                : StrokePaint(pal.Deny, 0.3 * tintAlpha, (float)(1.4 * s));
            canvas.DrawCircle((float)glyphCx, (float)glyphCy, (float)glyphR, ring);      // idle glyph ring
        }
        // A chosen glyph is drawn in a near-black ink on its solid disc; otherwise it uses the
        // green or deny colour.
        uint glyphInk = t.Chosen ? 0x0B0908
            : textSurface ? ConfirmGreen
            : pal.Deny;
        if (textSurface)
        {
            // The progress arc is drawn only before the press is chosen.
            if (t.Progress > 0 && !t.Chosen)
            {
                // Progress track sweeping around the glyph ring.
                using var track = textSurface ? StrokePaint(ConfirmGreen, tintAlpha, (float)(3 * s))
                    : StrokePaint(pal.Deny, tintAlpha, (float)(4 * s));
                using var path = new SKPath();
                // The arc starts at 12 o'clock (−90°), and a negative sweep runs
                // counter-clockwise: progress 0.25 sweeps −90°. Progress is clamped to 0–1.
                float sweep = (float)(-360 * Math.Clamp(t.Progress, 0, 1));
                var rect = SKRect.Create((float)(glyphCx - glyphR), (float)(glyphCy - glyphR), (float)(2 * glyphR), (float)(2 * glyphR));
                path.AddArc(rect, -90, sweep);
                canvas.DrawPath(path, track);
            }
            // Check mark inside a box of 52% of the glyph diameter.
            double checkSize = 2 * glyphR * 0.52;
            // The check is placed in a square of 52% of the glyph diameter centred on the glyph.
            double checkLeft = glyphCx - checkSize / 2, checkTop = glyphCy - checkSize / 2;
            // A chosen check is drawn thicker (5·s against 2.2·s) and fully opaque.
            using var glyph = StrokePaint(glyphInk, t.Chosen ? 1 : tintAlpha, (float)((t.Chosen ? 5 : 2.2) * s));
            using var check = new SKPath();
            // The check's three points sit at fractions of its box: left point, bottom vertex and
            // upper right end.
            check.MoveTo((float)(checkLeft + 0.2 * checkSize), (float)(checkTop + 0.52 * checkSize));
            check.LineTo((float)(checkLeft + 0.42 * checkSize), (float)(checkTop + 0.74 * checkSize));
            check.LineTo((float)(checkLeft + 0.82 * checkSize), (float)(checkTop + 0.24 * checkSize));
            canvas.DrawPath(check, glyph);
        }
        else
        {
            using var deny = StrokePaint(glyphInk, t.Chosen ? 1 : tintAlpha, (float)((t.Chosen ? 5 : 2.3) * s));
            // Cross arms in a 24-unit glyph space: half is glyphR / 3, so a radius of 20 gives
            // arms reaching 6.67 px from the centre on each axis.
            double half = 8 * (glyphR / 24);     // cross in a 24pt glyph space
            canvas.DrawLine((float)(glyphCx - half), (float)(glyphCy - half), (float)(glyphCx + half), (float)(glyphCy + half), deny);
            canvas.DrawLine((float)(glyphCx + half), (float)(glyphCy - half), (float)(glyphCx - half), (float)(glyphCy + half), deny);
        }
        using var labelInk = Fill(labelColour, labelAlpha);
        // Detail text follows the same state rules as the label, with dim ink in place of ink.
        using var detailInk = Fill(t.Dimmed ? pal.Dim : emphasized || t.Chosen ? pal.Dim : 0x9C8F80, labelAlpha);
        if (grid)
        {
            // The stacked text starts 7·s below the glyph disc and each line is centred
            // horizontally.
            double lineY = padY + 2 * glyphR + 7 * s;
            if (label is { } stackLabel)
            {
                Draw(canvas, stackLabel, (W - stackLabel.Width) / 2, lineY, labelInk);
                lineY += stackLabel.Ascent + stackLabel.Descent;
            }
            if (countLine is { } stackCount)
            {
                lineY += 3 * s;
                Draw(canvas, stackCount, (W - stackCount.Width) / 2, lineY, labelInk);
                lineY += stackCount.Ascent + stackCount.Descent;
            }
            if (detail is { } stackDetail)
            {
                lineY += 3 * s;
                Draw(canvas, stackDetail, (W - stackDetail.Width) / 2, lineY, detailInk);
            }
        }
        else
        {
            // In a row, the text starts 14·s right of the glyph and keeps 16·s clear on the right,
            // at least 10 px wide.
            double textLeft = glyphCx + glyphR + 14 * s;
            double textWidth = Math.Max(10, W - textLeft - 16 * s);
            var headline = Truncated(t.Label, 25 * s, 700, false, textWidth);
            Shaped? detailLine = t.Detail.Length > 0 ? Truncated(t.Detail, 10.5 * s, 450, false, textWidth) : null;
            double blockHeight = headline.Ascent + headline.Descent;
            if (detailLine != null) blockHeight += 5 * s + detailLine.Value.Ascent + detailLine.Value.Descent;
            // Headline and optional detail are centred together vertically.
            double top = (H - blockHeight) / 2;   // vertically centred
            Draw(canvas, headline, textLeft, top, labelInk);
            if (detailLine != null) Draw(canvas, detailLine.Value, textLeft, top + headline.Ascent + headline.Descent + 5 * s, detailInk);
        }
        if (t.KeyLabel.Length > 0)
        {
            // Key badge: a rounded square in the top-right corner with the key's label.
            double boxSize = (grid ? 17 : 19) * s, inset = (grid ? 8 : 9) * s;
            // Square badge inset from the top-right corner, smaller in the stacked layout.
            var box = SKRect.Create((float)(W - inset - boxSize), (float)inset, (float)boxSize, (float)boxSize);
            StrokeRounded(canvas, box, (float)(5.5 * s), textSurface ? ConfirmGreen : pal.Deny, 0.5 * tintAlpha, (float)Math.Max(1, s));
            var keyText = Shape(t.KeyLabel, (grid ? 9 : 10) * s, 500, true);
            using var keyPaint = textSurface ? Fill(ConfirmGreen, 0.72 * tintAlpha) : Fill(pal.Dim, labelAlpha);
            // The key label is centred horizontally on the box and vertically inside it using the
            // fixed line box.
            Draw(canvas, keyText, box.MidX - keyText.Width / 2, inset + (boxSize - (keyText.Ascent + keyText.Descent)) / 2, keyPaint);
        }
        if (textSurface)
        {
            // Foot track along the bottom edge, filled by the progress.
            double footH = 4 * s;
            // A faint 4·s track along the bottom edge, under the progress fill.
            using (var foot = textSurface ? Fill(ConfirmGreen, 0.16 * tintAlpha) : Fill(pal.Hair))
                canvas.DrawRect(SKRect.Create(0, (float)(H - footH), (float)W, (float)footH), foot);
            // The fill width is rounded to whole pixels: W = 200 and progress 0.333 give 67 px.
            if (t.Progress > 0) using (var foot = textSurface ? Fill(ConfirmGreen, 0.85 * tintAlpha) : Fill(pal.Deny, tintAlpha))
                canvas.DrawRect(SKRect.Create(0, (float)(H - footH), (float)Math.Round(W * Math.Clamp(t.Progress, 0, 1)), (float)footH), foot);
        }
        return Pixels(bitmap);
        }
        finally
        {
            canvas.Dispose();
            bitmap.Dispose();
        }
    }

    /// <summary>
    /// The maximum body scroll <see cref="Request"/> allows for this content and size, using the
    /// same layout; a body that fits returns 0.
    /// </summary>
    public double RequestScrollMax(SplitRequestContent c, int width, int height, double s)
    {
        // Repeats Request's layout values so the limit matches what Request draws; they must
        // change together.
        double W = width, H = height, padX = 20 * s, capTop = 11 * s, footInset = 10 * s;
        double BodyPhoneSize = 26, BodyPhoneLine = 1.24;
        double BodyBigSize = 22, BodyBigMin = 16, BodyBigLine = 1.26;
        double BodyBigSizes = 20, BodyBigSizem = 18;
        double BodyPreSize = 12, BodyPreLine = 1.45;
        double maxW = W - padX - 18 * s;
        // The tag is not truncated here, but Shape's box height depends only on size, so bodyTop
        // comes out the same as in Request.
        var tagRun = Shape(c.Tag.ToUpperInvariant(), 9.5 * s, 650, false);
        double bodyTop = capTop + tagRun.Ascent + tagRun.Descent + 10 * s;
        double idsH = c.Meta.Length > 0 ? 18 * s : 0, hintAreaH = c.Hint.Length > 0 && c.Kind != SplitRequestContent.BodyKind.Question ? 22 * s : 0;
        // The same body height as Request, at least 1.
        double bodyMax = Math.Max(1, H - footInset - idsH - hintAreaH - bodyTop);
        if (c.Kind == SplitRequestContent.BodyKind.Command)
        {
            var lines = Wrap(c.Body, BodyPhoneSize * s, 500, true, maxW, int.MaxValue);
            double lineH = lines.Count == 0 ? 0 : (lines[0].Ascent + lines[0].Descent) * BodyPhoneLine;
            // Matches Request's command limit: all wrapped lines times the first line's height,
            // minus the viewport.
            return Math.Max(0, lineH * lines.Count - bodyMax);
        }
        if (c.Kind == SplitRequestContent.BodyKind.Question)
        {
            // Same descending size stack as Request.
            List<Shaped> lines = new();
            double candidateSize = 22;
            foreach (double size in new[] { BodyBigSize, BodyBigSizes, BodyBigSizem, BodyBigMin })
            {
                int maxLines = Math.Max(1, (int)(bodyMax / (size * s * BodyBigLine)));
                lines = Wrap(c.Body, size * s, 650, false, maxW, maxLines);
                bool overflow = Overflows(c.Body, size * s, 650, false, maxW, maxLines);
                candidateSize = size;
                if (!overflow && lines.Sum(l => (l.Ascent + l.Descent) * BodyBigLine) <= bodyMax) break;
            }
            double lineH = lines.Count == 0 ? 22 * s * BodyBigLine : (lines[0].Ascent + lines[0].Descent) * BodyBigLine;
            // Rewraps at the size the stack settled on with no line limit, as Request's scrolled
            // question path does, so a body that fits gives 0.
            return Math.Max(0, lineH * Wrap(c.Body, candidateSize * s, 650, false, maxW, int.MaxValue).Count - bodyMax);
        }
        else
        {
            var lineCount = Wrap(c.Body, BodyPreSize * s, 450, false, maxW, int.MaxValue).Count;
            // Dense text uses the fixed line advance, as in Request.
            return Math.Max(0, BodyPreSize * s * BodyPreLine * lineCount - bodyMax);
        }
    }

    // Option cell: a card with a numbered badge, the label, and a check (picked) or an empty box
    // (multi-select); the grid layout stacks the badge above a wrapped label.
    private int[] Option(SplitTargetContent t, SplitPalette pal,
        SKCanvas canvas, SKBitmap bitmap, double W, double H, double s)
    {
        var card = SKRect.Create(0, 0, (float)W, (float)H);
        // A picked cell's top stop is the picked colour blended with 0xFFFFFF by SplitPalette.Mix
        // at 0.14, and its border uses 0.3.
        Gradient(canvas, card, (float)(12 * s),
            t.Picked ? SplitPalette.Mix(pal.Picked, 0xFFFFFF, 0.14) : pal.CardTop,
            t.Picked ? pal.Picked : pal.CardBottom);
        StrokeRounded(canvas, card, (float)(12 * s), t.Picked ? SplitPalette.Mix(pal.Picked, 0xFFFFFF, 0.3) : pal.Hair, 1, (float)Math.Max(1, s));

        // Label ink: on-fill when picked, dim when read-only, ink otherwise; dimmed cells drop to
        // 35% alpha.
        using var badgeInk = Fill(t.Picked ? pal.OnFill : t.ReadOnly ? pal.Dim : pal.Ink,
            t.Dimmed ? 0.35 : 1);
        using var markInk = Fill(t.Picked ? pal.OnFill : pal.Dim, t.Dimmed ? 0.35 : 1);
        // Invariant culture keeps the badge numeral free of culture-specific formatting.
        var numeral = t.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);

        if (t.Grid)
        {
            // Grid cell: badge top-left, check or box top-right, label wrapped below.
            double d = 18 * s;
            // The 18·s badge sits at (11·s, 8·s); the numeral is centred inside it with the fixed
            // line box.
            DrawBadge(canvas, pal, SKRect.Create((float)(11 * s), (float)(8 * s), (float)d, (float)d),
                t.Multi, t.Picked, s);
            var num = Shape(numeral, 9.5 * s, 700, false);
            Draw(canvas, num, 11 * s + (d - num.Width) / 2, 8 * s + (d - (num.Ascent + num.Descent)) / 2, markInk);
            // Read-only cells get neither the check nor the empty box.
            if (t.Picked && !t.ReadOnly) DrawCheck(canvas, W - 17 * s, 17 * s, 1.1, s, pal.OnFill);
            else if (t.Multi && !t.ReadOnly) DrawBox(canvas, W - 11 * s - 14 * s, 10 * s, s, pal.Dim);

            // Cells at least 58·s tall allow two label lines, and from 74·s the label grows to
            // 12.5 pt.
            bool twoLines = H >= 58 * s;    // taller cells allow a second label line
            var lineList = Wrap(t.Label, (H >= 74 * s ? 12.5 : 12) * s, 600, false,
                Math.Max(10, W - 22 * s), twoLines ? 2 : 1);
            double ty = 8 * s + d + 5 * s;
            foreach (var line in lineList)
            {
                Draw(canvas, line, 11 * s, ty, badgeInk);
                // Label lines advance by 1.28 times their box height.
                ty += (line.Ascent + line.Descent) * 1.28;
            }
            return Pixels(bitmap);
        }
        else
        {
        double badgeSize = 26 * s;
        // A 26·s badge, 13·s from the left and centred vertically.
        var badge = SKRect.Create((float)(13 * s), (float)((H - badgeSize) / 2), (float)badgeSize, (float)badgeSize);
        DrawBadge(canvas, pal, badge, t.Multi, t.Picked, s);
        var num = Shape(numeral, 11 * s, 700, false);
        Draw(canvas, num, badge.MidX - num.Width / 2, (H - (num.Ascent + num.Descent)) / 2, markInk);

        // Room for the trailing mark: checkmark (picked) or multi-select box.
        double markW = (t.Multi || t.Picked) ? 24 * s : 0;
        double textLeft = badge.Right + 10 * s;
        // The label leaves room for the badge, a 10·s gap, the trailing mark when one is shown,
        // and a 13·s right margin, and is at least 10 px wide.
        double textWidth = Math.Max(10, W - textLeft - markW - 13 * s);
        var headline = Truncated(t.Label, 15 * s, 600, false, textWidth);
        double top = (H - (headline.Ascent + headline.Descent)) / 2;   // vertically centred
        Draw(canvas, headline, textLeft, top, badgeInk);
        // The check is centred on the cell's mid-height and the empty box is offset up by half its
        // 14·s size, so both line up with the label.
        if (t.Picked && !t.ReadOnly) DrawCheck(canvas, W - 18 * s, H / 2, 1.2, s, pal.OnFill);
        else if (t.Multi && !t.ReadOnly) DrawBox(canvas, W - 13 * s - 14 * s, H / 2 - 7 * s, s, pal.Dim);
        return Pixels(bitmap);
        }
    }

    /// <summary>
    /// Multi-select badges are rounded squares and single-select badges are circles; a picked badge
    /// gets a translucent on-fill look, an idle one the card fill with a dim edge.
    /// </summary>
    private static void DrawBadge(SKCanvas canvas, SplitPalette pal, SKRect box, bool multi, bool picked, double s)
    {
        using var path = new SKPath();
        if (multi) path.AddRoundRect(box, (float)(7 * s), (float)(7 * s));      // multi-select badges are rounded squares
        else path.AddOval(box);
        if (picked)
        {
            // Picked badge: translucent on-fill disc with a faint border.
            using var fill = Fill(pal.OnFill, 0.18);
            canvas.DrawPath(path, fill);
            using var border = StrokePaint(pal.OnFill, 0.32, (float)Math.Max(1, s));
            canvas.DrawPath(path, border);
        }
        else
        {
            // Idle badge: card fill with a dim hairline.
            using var fill = Fill(pal.CardTop, 1);
            canvas.DrawPath(path, fill);
            using var border = StrokePaint(pal.Dim, 0.55, (float)Math.Max(1, s));
            canvas.DrawPath(path, border);
        }
    }

    // Check mark at a size scale.
    private static void DrawCheck(SKCanvas canvas, double x, double y, double scale, double s, uint hex)
    {
        // The check is laid out in units of scale·s around (x, y), from a left point down to a
        // vertex and up to the right.
        double u = scale * s;
        using var paint = StrokePaint(hex, 1, (float)(2.1 * u));
        using var path = new SKPath();
        path.MoveTo((float)(x - 6.8 * u), (float)(y + 0.7 * u));
        path.LineTo((float)(x - 3.7 * u), (float)(y + 5.3 * u));
        path.LineTo((float)(x + 2.7 * u), (float)(y - 4.7 * u));
        canvas.DrawPath(path, paint);
    }

    // The multi-select off-box (1.5pt hairline, radius 3.5pt).
    private static void DrawBox(SKCanvas canvas, double x, double y, double s, uint hex)
    {
        using var paint = StrokePaint(hex, 1, (float)(1.5 * s));
        // A 14·s square with its top-left corner at (x, y).
        using var path = Rounded(SKRect.Create((float)x, (float)y, (float)(14 * s), (float)(14 * s)), (float)(3.5 * s));
        canvas.DrawPath(path, paint);
    }

    public void Dispose()
    {
        // Disposes each typeface held in the monospace cache.
        foreach (var face in monoFaces.Values) face.Dispose();
    }

    /// <summary>
    /// Path at the baseline origin, advance width, and the fixed size-based ascent and descent from
    /// Shape.
    /// </summary>
    private readonly record struct Shaped(SKPath Path, double Width, double Ascent, double Descent);
}

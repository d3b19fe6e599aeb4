/*
 * Shapes strings with HarfBuzz at a given size and variation settings, then turns shaped runs into
 * Skia outline paths. Shape caches glyph ids, pen x positions and total width per string; Width
 * and PathOf both read through that cache, and PathOf also caches the combined path. The HarfBuzz
 * font and the Skia font are used only under one shared lock.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SkiaSharp;
using HarfBuzzSharp;

namespace Veltaro.Render.Keypad;

/// <summary>A shaped text face. Shaped runs and glyph paths are cached per string and shared.</summary>
public sealed class KFont
{
    public readonly FlexFace Face;
    public readonly double Size;
    public readonly string Name;
    private readonly Font hbFont;
    private readonly SKFont skFont;
    private readonly double scale;
    public readonly double Ascent, Descent;
    private readonly object gate = new();
    private readonly ConcurrentDictionary<string, (ushort[] Glyph, double[] X, double Width)> shaped = new();
    private readonly ConcurrentDictionary<string, SKPath> paths = new();
    internal KFont(SKTypeface tf, HarfBuzzSharp.Face face, (string tag, float value)[] variations, double size, string name)
    {
        Face = new(tf, size); Size = size; Name = name;
        hbFont = new(face); hbFont.SetFunctionsOpenType();
        var vars = variations.Select(v => new Variation { Tag = (uint)Tag.Parse(v.tag), Value = v.value }).ToArray();
        // Variation axes are applied to the HarfBuzz font by a direct native call.
        hb_font_set_variations(hbFont.Handle, vars, (uint)vars.Length);
        var upem = face.UnitsPerEm;
        hbFont.SetScale(upem << 16, upem << 16);
        // The 16.16 scale makes HarfBuzz positions font units times 65536; scale maps them to
        // pixels, so a 500-unit advance at size 20 with 1000 units per em gives 10.
        scale = size / upem / 65536.0;
        skFont = new(tf, (float)size) { Hinting = SKFontHinting.None, Subpixel = true, Edging = SKFontEdging.Antialias, LinearMetrics = true };
        // Skia reports ascent as negative, so it is negated into a positive height above the
        // baseline.
        var met = skFont.Metrics; Ascent = -met.Ascent; Descent = met.Descent;
    }
    [DllImport("libHarfBuzzSharp", CallingConvention = CallingConvention.Cdecl)]
    private static extern void hb_font_set_variations(IntPtr font, Variation[] variations, uint length);
    private (ushort[] Glyph, double[] X, double Width) Shape(string s)
    {
        // Cache hits skip the lock; only the shaping itself is serialized.
        if (shaped.TryGetValue(s, out var cached)) return cached;
        (ushort[] Glyph, double[] X, double Width) result;
        lock (gate)
        {
            using var buf = new HarfBuzzSharp.Buffer();
            buf.AddUtf16(s); buf.GuessSegmentProperties();
            hbFont.Shape(buf, []);
            var infos = buf.GlyphInfos; var pos = buf.GlyphPositions;
            var glyph = new ushort[infos.Length]; var x = new double[infos.Length]; var width = 0.0;
            for (var i = 0; i < infos.Length; i++)
            {
                glyph[i] = (ushort)infos[i].Codepoint; x[i] = width + pos[i].XOffset * scale; width += pos[i].XAdvance * scale;
            }
            result = (glyph, x, width);
        }
        // Past 4096 entries the whole cache is dropped rather than trimmed entry by entry.
        if (shaped.Count > 4096) shaped.Clear();
        return shaped[s] = result;
    }
    public double Width(string s) => s.Length == 0 ? 0 : Shape(s).Width;
    public SKPath PathOf(string s)
    {
        if (paths.TryGetValue(s, out var cached)) return cached;
        if (paths.Count > 2048) paths.Clear();
        var run = Shape(s);
        var path = new SKPath();
        lock (gate)
            for (var i = 0; i < run.Glyph.Length; i++)
            {
                using var glyph = skFont.GetGlyphPath(run.Glyph[i]);
                if (glyph == null || glyph.IsEmpty) continue;
                glyph.Transform(SKMatrix.CreateTranslation((float)run.X[i], 0));
                path.AddPath(glyph);
            }
        // If another thread stored a path for s first, that stored path is returned; callers share
        // the cached instances.
        return paths.GetOrAdd(s, path);
    }
    public override string ToString() => Name;
}

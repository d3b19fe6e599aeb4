/*
 * Builds the keypad's fonts from one directory: a fixed set made in the constructor, plus Flex and
 * Code fonts made on demand and cached by size and weight. Each KFont pairs a static per-size cut,
 * opened as an SKTypeface, with the family's variable HarfBuzz face and the axis values to shape
 * with. One lock guards every dictionary, so a cut or variable file is opened once however many
 * fonts share it. A missing file throws FileNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SkiaSharp;

namespace Veltaro.Render.Keypad;

/// <summary>The face families the keypad renders with, opened once and shared.</summary>
public sealed class FontSet
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode builds the shared set exactly once, on the first read of
    /// Default, from a Fonts folder beside the application.
    /// </summary>
    static readonly Lazy<FontSet> shared = new(() => new FontSet(
        Path.Combine(AppContext.BaseDirectory, "Fonts")));
    public static FontSet Default => shared.Value;
    readonly Dictionary<string, SKTypeface> typefaces = new();
    /// <summary>
    /// Load and At both take this lock, and At calls Load while holding it; that works because
    /// Monitor locks are reentrant.
    /// </summary>
    readonly object fontGate = new();
    readonly Dictionary<string, HarfBuzzSharp.Face> faces = new();
    readonly Dictionary<(double Size, int Weight), KFont> flexAt = new();
    readonly Dictionary<(double Size, int Weight), KFont> codeAt = new();

    /// <summary>Text faces load their per-size cut (Fonts/README.md).</summary>
    public readonly KFont Name, Head, Mono, MonoMed, Stream;
    public readonly KFont HubBig, HubSmall, HubTight, HubCount;
    public readonly KFont FocusName, FocusBig, FocusHead, FocusTimer, FocusStream;
    public readonly KFont Glyph;
    /// <summary>The ? overlay digit.</summary>
    public readonly KFont QuestionDigit;
    /// <summary>The badge (17pt bold) and its read-out (22pt bold).</summary>
    public readonly KFont QuestionBadge, QuestionBadgeRO;
    public readonly KFont HubFloor;
    public readonly double MonoAdvance;
    public readonly double StreamAdvance;
    public readonly double FocusStreamAdvance;
    public readonly string Directory;

    /// <summary>Faces are cut per size; each variable family is one .ttf.</summary>
    public const string FlexVariable = "GoogleSansFlex-Variable.ttf";
    public const string CodeVariable = "GoogleSansCode-Variable.ttf";

    public FontSet(string dir)
    {
        // The optical-size axis is clamped to 6..144, so a 10.5pt font passes 10.5 and a 200pt
        // font would pass 144.
        KFont F(double s, int w) => Load(FlexFonts.CutName(w, s), FlexVariable,
            new[] { ("wght", (float)w), ("opsz", (float)Math.Max(6, Math.Min(144, s))) }, s,
            $"Flex {s}/{w}");
        // Code cuts exist per weight only, so every size of one weight shares a typeface and
        // differs only by the size given to KFont.
        KFont C(double s, int w) => Load($"code-{w}.ttf", CodeVariable, new[] { ("wght", (float)w) },
            s, $"Code {s}/{w}");
        // Directory must be set before the first F or C call, because Load builds every path from
        // it.
        Directory = dir;
        Name = F(15, 600); Head = F(14.5, 600);
        Mono = C(12, 400); MonoMed = C(13, 500); Stream = C(13.5, 400);
        HubBig = F(36, 500); HubSmall = F(13, 500); HubTight = F(12, 500);
        HubCount = F(11, 500); HubFloor = F(10.5, 500);
        FocusName = F(19, 600); FocusBig = C(24, 500); FocusHead = F(19, 600);
        FocusTimer = C(20, 500); FocusStream = C(14.5, 400);
        Glyph = F(12, 700);
        QuestionDigit = C(12, 600); QuestionBadge = F(17, 700); QuestionBadgeRO = F(22, 700);
        // One digit's advance, measured as the width of ten zeros divided by ten.
        MonoAdvance = Mono.Width("0000000000") / 10;
        StreamAdvance = Stream.Width("0000000000") / 10;
        FocusStreamAdvance = FocusStream.Width("0000000000") / 10;
    }

    KFont Load(string file, string variable, (string Tag, float Value)[] variations,
        double size, string name)
    {
        lock (fontGate)
        {
            var path = Path.Combine(Directory, file);
            // Typefaces are keyed by full path; code-500.ttf, for example, serves MonoMed,
            // FocusBig and FocusTimer and is opened once.
            if (!typefaces.TryGetValue(path, out var cut))
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException("keypad font cut missing (Fonts/README.md): " + path);
                cut = SKTypeface.FromFile(path) ?? throw new InvalidDataException("unreadable font " + path);
                typefaces[path] = cut;
            }
            // The shaping path needs the variable face itself (cuts have no axes); opened once.
            var axis = Path.Combine(Directory, variable);
            if (!faces.TryGetValue(axis, out var face))
            {
                if (!File.Exists(axis))
                    throw new FileNotFoundException("keypad variable font missing (Fonts/README.md): " + axis);
                face = new HarfBuzzSharp.Face(HarfBuzzSharp.Blob.FromFile(axis), 0);
                faces[axis] = face;
            }
            return new KFont(cut, face, variations, size, name);
        }
    }

    /// <summary>The exact cut for this size, else the nearest one on disk.</summary>
    public KFont Flex(double size, int weight) =>
        At(flexAt, size, weight, NearestCut("flex-", weight, size), FlexVariable, weight);

    public KFont Code(double size, int weight) =>
        At(codeAt, size, weight, $"code-{weight}.ttf", CodeVariable, weight);

    /// <summary>
    /// Entries are keyed by the exact double size, so 12 and 12.0001 are separate fonts; both
    /// families pass the opsz axis here.
    /// </summary>
    KFont At(Dictionary<(double, int), KFont> cache, double size, int weight,
             string cut, string variable, int w)
    {
        lock (fontGate)
        {
            if (cache.TryGetValue((size, weight), out var hit)) return hit;
            var f = Load(cut, variable,
                new[] { ("wght", (float)w), ("opsz", (float)Math.Max(6, Math.Min(144, size))) }, size,
                $"{(variable == FlexVariable ? "Flex" : "Code")} {size}/{w}");
            cache[(size, weight)] = f;
            return f;
        }
    }

    /// <summary>
    /// For prefix "flex-", weight 600 and size 15, the exact name is flex-600-15.00.ttf. If that
    /// file is missing, every flex-600-*.ttf is scanned and the one with the smallest size
    /// difference wins, with a tie keeping the first found. If none match, the exact name is
    /// returned, and Load then throws. This runs on every Flex call, even when the cache already
    /// holds the font.
    /// </summary>
    string NearestCut(string prefix, int weight, double size)
    {
        // Cut filenames carry the size to two decimals.
        string key = $"{prefix}{weight}-{size.ToString("F2", CultureInfo.InvariantCulture)}.ttf";
        if (File.Exists(Path.Combine(Directory, key))) return key;
        // Nearest available cut.
        string best = key;
        double bestDelta = double.MaxValue;
        foreach (var f in System.IO.Directory.GetFiles(Directory, prefix + weight + "-*.ttf"))
        {
            var stem = Path.GetFileNameWithoutExtension(f);
            int tag = (prefix + weight + "-").Length;
            // Files whose suffix after the weight does not parse as a number are skipped.
            if (!double.TryParse(stem[tag..], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)) continue;
            double d = Math.Abs(s - size);
            if (d < bestDelta) { bestDelta = d; best = Path.GetFileName(f); }
        }
        return best;
    }
}

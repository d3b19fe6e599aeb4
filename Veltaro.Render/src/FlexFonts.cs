using System.Globalization;
using SkiaSharp;

namespace Veltaro.Render;

/// <summary>
/// The static Flex cuts the phone and split renderers draw with, read from <c>Fonts/</c> beside
/// the executable. A size with no cut of its own takes the nearest cut of that weight, as
/// FontSet.NearestCut does for the keypad.
/// </summary>
public sealed class FlexFonts
{
    static readonly Lazy<FlexFonts> shared = new(() => new FlexFonts(Path.Combine(AppContext.BaseDirectory, "Fonts")));
    public static FlexFonts Default => shared.Value;

    public string FontDirectory { get; }
    readonly object gate = new();
    readonly Dictionary<string, SKTypeface> typefaces = new();
    readonly Dictionary<(int, double), FlexFace> faces = new();

    public FlexFonts(string directory) => FontDirectory = directory;

    /// <summary>The cut file name for a weight and size, sizes to two decimals.</summary>
    public static string CutName(int weight, double size) =>
        $"flex-{weight}-{size.ToString("F2", CultureInfo.InvariantCulture)}.ttf";

    public FlexFace Get(int weight, double size)
    {
        lock (gate)
        {
            if (faces.TryGetValue((weight, size), out var hit)) return hit;
            var file = Nearest(weight, size);
            if (!typefaces.TryGetValue(file, out var tf))
            {
                var path = Path.Combine(FontDirectory, file);
                if (!File.Exists(path)) throw new FileNotFoundException("flex font cut missing (Fonts/README.md): " + path);
                typefaces[file] = tf = SKTypeface.FromFile(path) ?? throw new InvalidDataException("unreadable font " + path);
            }
            return faces[(weight, size)] = new FlexFace(tf, size);
        }
    }

    /// <summary>The exact cut, else the nearest on disk: the closest weight first (a weight with
    /// no cuts of its own borrows its neighbour's), then the closest size.</summary>
    string Nearest(int weight, double size)
    {
        string key = CutName(weight, size);
        if (File.Exists(Path.Combine(FontDirectory, key)) || !Directory.Exists(FontDirectory)) return key;
        string best = key;
        (int W, double S) bestDelta = (int.MaxValue, double.MaxValue);
        foreach (var f in Directory.GetFiles(FontDirectory, "flex-*.ttf"))
        {
            // flex-{weight}-{size}.ttf; names that do not parse are skipped.
            var parts = Path.GetFileNameWithoutExtension(f).Split('-');
            if (parts.Length != 3 || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var w) ||
                !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)) continue;
            var d = (Math.Abs(w - weight), Math.Abs(s - size));
            if (d.Item1 < bestDelta.W || d.Item1 == bestDelta.W && d.Item2 < bestDelta.S) { bestDelta = d; best = Path.GetFileName(f); }
        }
        return best;
    }
}

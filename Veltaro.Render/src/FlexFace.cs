using SkiaSharp;

namespace Veltaro.Render;

/// <summary>One Flex cut at one size: measures text and gives its outline.</summary>
public sealed class FlexFace
{
    readonly SKFont font;
    readonly object gate = new();

    public SKTypeface Typeface { get; }
    public double Size { get; }

    public FlexFace(SKTypeface typeface, double size)
    {
        Typeface = typeface; Size = size;
        // Unhinted, subpixel and linear metrics, like KFont, so widths scale with the size.
        font = new SKFont(typeface, (float)size) { Hinting = SKFontHinting.None, Subpixel = true, Edging = SKFontEdging.Antialias, LinearMetrics = true };
    }

    public double Width(string text)
    {
        if (text.Length == 0) return 0;
        lock (gate) return font.MeasureText(text);
    }

    /// <summary>The text's outline with its baseline origin at (x, y).</summary>
    public SKPath Outline(string text, double x, double y)
    {
        lock (gate) return font.GetTextPath(text, new SKPoint((float)x, (float)y)) ?? new SKPath();
    }
}

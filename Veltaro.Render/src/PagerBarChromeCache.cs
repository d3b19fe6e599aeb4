using SkiaSharp;

namespace Veltaro.Render;

// The pager bar paints identically every frame while the bar's inputs hold. This interns
// that paint as one bitmap under the bar's key, so the frames between a change reuse it.
public sealed class PagerBarChromeCache : IDisposable
{
    private string? key;
    private SKBitmap? chrome;

    /// <summary>
    /// Returns the bitmap cached for this key, or draws a new one when the key differs or nothing
    /// is cached yet.
    /// </summary>
    internal SKBitmap For(string key, Func<SKBitmap> draw)
    {
        if (chrome != null && key == this.key)
            return chrome;
        // The previous bitmap is disposed here, so callers must not keep a returned bitmap once
        // they ask for a different key.
        chrome?.Dispose();
        chrome = draw();
        this.key = key;
        return chrome;
    }

    public void Dispose()
    {
        chrome?.Dispose();
        chrome = null;
        key = null;
    }
}

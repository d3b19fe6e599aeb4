using System.Globalization;

namespace Veltaro.App;

/// <summary>The keypad's performance readouts under the hero preview and on the Developer tab.</summary>
public sealed record HeroReadouts(long Committed, long Superseded, double KeypadFps, double? PreviewFps,
    double? RenderP50Seconds, double? AckLatencySeconds)
{
    public static HeroReadouts FromWriterStats(
        (long cycles, long takes, long writes, long superseded, long committed) stats,
        double committedFps, double? previewFps, double? renderP50, double? ackLatency) =>
        new(stats.committed, stats.superseded, committedFps, previewFps, renderP50, ackLatency);

    /// <summary>(label, value, detail) per readout, the Developer tab's rows plus the preview rate.</summary>
    public IEnumerable<(string, string, string)> Lines()
    {
        foreach (var r in DeveloperTabModel.KeypadReadouts(this))
            yield return (r.Label + "  ", r.Value, " " + r.Unit);
        if (PreviewFps is { } preview)
            yield return ("Preview  ", preview.ToString("0", CultureInfo.InvariantCulture) + " fps", " in this window");
    }
}

/// <summary>One preview frame of the hero keys.</summary>
public sealed record HeroPreviewFrame(IReadOnlyList<(int Key, int Width, int Height, int[] Pixels)> Keys);

/// <summary>The caption under the live-keys preview.</summary>
public static class HeroPreviewSource
{
    public static string Caption(bool published) => published
        ? "Live: the keys as the keypad shows them"
        : "Waiting for the first keys…";
}

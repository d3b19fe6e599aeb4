namespace Veltaro.Sessions;

/// <summary>
/// The Veltaro effect library: one curated orb for every state the
/// notch shows, and for keypad regions a motion family per panel
/// kind — agent identity, audit feedback, hint, document, transcript,
/// action, hub, the invariant Back, and abstention. Visual agents
/// outside the
/// curated set, and compute-only agents, are composed from the nearest
/// family with agent/activity colour, and the wordmark covers the
/// count.
/// </summary>
public static class Media
{
    /// <summary>
    /// At this rate BlendFrames spans 18 / 30 = 0.6 s. PadSide already includes Scale: 434 × 2 =
    /// 868.
    /// </summary>
    public const double Fps = 30.0;
    /// <summary>
    /// Supersampling factor. Every exported frame is rendered at Scale×
    /// its nominal size and downsampled.
    /// </summary>
    public const int Scale = 2;

    /// <summary>A keypad partition's face inside its gutters.</summary>
    public const int KeySide = 236;
    /// <summary>Gutter width between keypad faces and at the deck rim.</summary>
    public const int Gap = 80;

    /// <summary>The AOD back image's square side, fixed so the authored
    /// 12pt ring lands at the same panel fraction on every stock.</summary>
    public const int PadSide = 434 * Scale;

    /// <summary>Center-crop factor to the notch window.</summary>
    public const int OrbScale = 3;
    /// <summary>
    /// Already scaled: 144 × 2 = 288. KeySide and Gap are not multiplied by Scale.
    /// </summary>
    public const int CropSide = 144 * Scale;

    /// <summary>Frames blended at an inexact idle seam.</summary>
    public const int BlendFrames = 18;
    public const double Epoch = 7.8644016e8;
}

namespace Veltaro.Render;

/// <summary>The split view's palette: ground, two card tones, three ink tones, the hairline, the accent, the allow and deny pair, the picked tone and the ink on filled surfaces. Every field is an opaque 0xRRGGBB value; <see cref="Of" /> derives them from one agent's palette.</summary>
public readonly record struct SplitPalette(uint Ground, uint CardTop, uint CardBottom, uint Ink, uint Dim, uint Faint, uint Hair, uint Accent, uint Allow, uint Deny, uint Picked, uint OnFill)
{
    /// <summary>The faint ink tone, kept as its own literal.</summary>
    public const uint FaintInk = 0x6B_5F_52;

    /// <summary>The hairline between a pane's rows, kept as its own literal.</summary>
    public const uint HairLine = 0x23_1D_18;

    /// <summary>Derives the full render surface from one agent's palette: the ground, the two card tones mixed from ground toward text, the text tones, the accent, the allow and deny pair, the picked tone and the ink on fills. Faint and the hairline stay as their own literals.</summary>
    public static SplitPalette Of(AgentPalette palette) => new(
        palette.Bg,
        Mix(palette.Bg, palette.Text, 6.5 / 100),
        Mix(palette.Bg, palette.Text, 3.0 / 100),
        palette.Text,
        palette.TextDim,
        FaintInk,
        HairLine,
        palette.Accent("waitingQuestion"),
        0x2E_B8_5C,
        palette.Accent("error"),
        palette.Accent("waitingQuestion"),
        palette.Bg
    );

    /// <summary>Blends colour <paramref name="a" /> toward <paramref name="b" /> by <paramref name="k" />, channel by channel, rounding and clamping each channel.</summary>
    public static uint Mix(uint a, uint b, double k) => Channel(a, b, k, 16) | Channel(a, b, k, 8) | Channel(a, b, k, 0);

    /// <summary>
    /// Returns one channel of the blend already shifted back into place, so Mix can OR the three
    /// results; the alpha byte is never read, so the output is always opaque. Example: k = 0.065
    /// from 0x10 toward 0xF0 gives 16 + 224 × 0.065 = 30.56, rounded to 31 (0x1F).
    /// </summary>
    private static uint Channel(uint a, uint b, double k, int shift)
    {
        double from = (a >> shift) & 0xFFu;
        double to = (b >> shift) & 0xFFu;
        // Math.Round uses banker's rounding, so a midpoint like 30.5 becomes 30; the clamp keeps
        // any k outside 0 to 1 within one byte.
        return (uint)Math.Clamp(Math.Round(from + (to - from) * k), 0, 0xFF) << shift;
    }
}

namespace Veltaro.Render.Keypad;

/// <summary>Key layout constants shared by the key faces.</summary>
public static class Border
{
    /// <summary>The left text margin of a 118-point key (QuestionLook's PadX, the badge x).</summary>
    public const double Position = 9;
}

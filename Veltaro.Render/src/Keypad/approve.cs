/*
 * Groups approval colour and opacity constants, a hint caption, and a nullable static byte-array
 * observer.
 */
namespace Veltaro.Render.Keypad;

public enum Align { Left, Right }

public static class ApproveInk
{
    public const uint Allow = 0x2EB85C;
    public const double DimVeil = 0.6;
    public const double DimAlpha = 0.35;
}

public static class ApproveHint
{
    public const string Text = "hold in focus to allow";
}

public static class KeyJpegOutput
{
    /// <summary>
    /// Stays null until some code assigns it.
    /// </summary>
    public static Action<byte[]>? Observer;
}

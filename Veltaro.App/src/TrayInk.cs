namespace Veltaro.App;

/// <summary>
/// Mirrors taskbar personalization values: light theme is 1, any non-zero ColorPrevalence means the
/// accent colour is shown, and AccentColor may be absent.
/// </summary>
public readonly record struct TaskbarSettings(
    int SystemUsesLightTheme,
    int ColorPrevalence,
    int? AccentColor);

public static class TrayInk
{
    // Taskbar backgrounds for the light and dark themes.
    public static readonly (byte R, byte G, byte B) LightThemeTaskbar = (0xF3, 0xF3, 0xF3);
    public static readonly (byte R, byte G, byte B) DarkThemeTaskbar = (0x20, 0x20, 0x20);
    public const byte NormalAlpha = 255;
    /// <summary>
    /// Released modes draw at about 73% opacity (185/255) to look dimmed.
    /// </summary>
    public const byte ReleasedAlpha = 185;

    public static (byte R, byte G, byte B) Background(TaskbarSettings settings) =>
        settings.ColorPrevalence != 0 && settings.AccentColor is { } accent
            ? AccentRgb(accent)
            : settings.SystemUsesLightTheme == 1 ? LightThemeTaskbar : DarkThemeTaskbar;

    public static (byte R, byte G, byte B) AccentRgb(int accentAbgr) =>
        ((byte)(accentAbgr & 0xFF), (byte)((accentAbgr >> 8) & 0xFF), (byte)((accentAbgr >> 16) & 0xFF));

    /// <summary>
    /// Sqrt(1.05 · 0.05) − 0.05, the luminance at which white and black text give the same
    /// contrast. A background at or above it reads black text better than white; below, white
    /// beats black.
    /// </summary>
    public static double LightTaskbarLuminance => Math.Sqrt(1.05 * 0.05) - 0.05;

    /// <summary>True when black ink reads better than white over the taskbar background.</summary>
    public static bool LightTaskbar(TaskbarSettings settings)
    {
        var (r, g, b) = Background(settings);
        // The threshold is about 0.179; the light theme grey (F3) is well above it, so it gets
        // black ink, and the dark grey (20) is below it, so it gets white.
        return RelativeLuminance(r, g, b) >= LightTaskbarLuminance;
    }

    public static (byte A, byte R, byte G, byte B) Ink(TaskbarSettings settings, TrayGlyphMode mode)
    {
        var alpha = mode is TrayGlyphMode.Released or TrayGlyphMode.WaitingReleased
            ? ReleasedAlpha : NormalAlpha;
        return LightTaskbar(settings) ? (alpha, (byte)0, (byte)0, (byte)0) : (alpha, (byte)255, (byte)255, (byte)255);
    }

    /// <summary>WCAG 2.x relative luminance, the definition the contrast ratios below use.</summary>
    public static double RelativeLuminance(byte r, byte g, byte b)
    {
        static double Channel(byte value)
        {
            double c = value / 255.0;
            // Inverse sRGB transfer; the 0.03928 cut-over is the WCAG value.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(r) + 0.7152 * Channel(g) + 0.0722 * Channel(b);
    }

    public static double ContrastRatio((byte R, byte G, byte B) first, (byte R, byte G, byte B) second)
    {
        double a = RelativeLuminance(first.R, first.G, first.B);
        double b = RelativeLuminance(second.R, second.G, second.B);
        // Always at least 1, whatever the argument order: black on white gives (1.05)/(0.05) = 21.
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    /// <summary>Src-over of the ink onto the taskbar. Alpha 255 returns the foreground exactly.</summary>
    public static (byte R, byte G, byte B) Composite(
        (byte A, byte R, byte G, byte B) ink,
        (byte R, byte G, byte B) background)
    {
        // Rounding, not truncation, keeps full alpha exact, e.g. ink 255 over 0 stays 255.
        double t = ink.A / 255.0;
        return ((byte)Math.Round(t * ink.R + (1 - t) * background.R),
                (byte)Math.Round(t * ink.G + (1 - t) * background.G),
                (byte)Math.Round(t * ink.B + (1 - t) * background.B));
    }
}

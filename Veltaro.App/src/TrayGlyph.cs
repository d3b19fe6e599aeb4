namespace Veltaro.App;

public static class TrayGlyph
{
    /// <summary>The brand terracotta, identical on every theme.</summary>
    public static readonly (byte R, byte G, byte B) Terracotta = (0xE0, 0x70, 0x3F);

    /// <summary>
    /// A waiting state shows only when there is at least one waiting session and the dot option is
    /// on; otherwise the mode depends only on control.
    /// </summary>
    public static TrayGlyphMode Mode(int waiting, bool waitingDotShown, bool inControl) =>
        waiting > 0 && waitingDotShown
            ? (inControl ? TrayGlyphMode.Waiting : TrayGlyphMode.WaitingReleased)
            : (inControl ? TrayGlyphMode.Normal : TrayGlyphMode.Released);

    /// <summary>The accessible text for each glyph mode.</summary>
    public static string Describe(TrayGlyphMode mode) => mode switch
    {
        TrayGlyphMode.Normal => "Veltaro: in control",
        TrayGlyphMode.Waiting or TrayGlyphMode.WaitingReleased => "Veltaro: a session needs you",
        _ => "Veltaro: keypad released",
    };

    /// <summary>
    /// The icon's own caption: DEV in Developer mode, then the waiting count when it is shown.
    /// </summary>
    public static string DisplayTitle(
        int waiting,
        bool showWaitingCount,
        bool developerMode,
        bool enterprise = false)
    {
        // Zero waiting, or the count hidden, adds no number; the enterprise flag has no effect on
        // the caption.
        var count = showWaitingCount && waiting > 0 ? waiting.ToString() : "";
        // Empty parts are dropped so no stray space appears, e.g. "DEV 2", "DEV", "2" or "".
        return string.Join(" ", new[] { developerMode ? "DEV" : "", count }
            .Where(part => part.Length > 0));
    }

    /// <summary>The caption, when there is one, precedes the keypad line.</summary>
    public static string Tooltip(string title, string keypadLine) =>
        title.Length > 0 ? title + " · " + keypadLine : keypadLine;

    public static string AccessibilityDescription(TrayGlyphMode mode, bool developerMode) =>
        Describe(mode) + (developerMode ? ", Developer mode" : "");
}

using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Veltaro.PhonePad;

/// <summary>
/// Pure copy/sanitization helpers for the phone approval card. Label text is
/// peer-controlled and is cleaned here before display.
/// </summary>
public static class PhoneApprovalPrompt
{
    /// <summary>Rune budget for the label row.</summary>
    public const int DefaultMaxLabelRunes = 40;

    /// <summary>
    /// Stable display label for a peer-supplied claimed name.
    /// Returns <c>"Phone"</c> after sanitization is empty (missing,
    /// whitespace-only, or control-character-only input).
    /// Does not change the enrolled <c>phoneID</c> or stored label string.
    /// </summary>
    public static string SanitizeLabel(string label, int maxRunes = DefaultMaxLabelRunes)
    {
        // maxRunes counts kept runes, not UTF-16 chars; surrogate pairs count once.
        if (maxRunes <= 0 || string.IsNullOrEmpty(label)) return "Phone";
        var sb = new StringBuilder(Math.Min(label.Length, maxRunes));
        var written = 0;
        var combiningRun = 0;
        foreach (var rune in label.EnumerateRunes())
        {
            // Disallowed runes are dropped before the combining count, so they cannot split a mark
            // run.
            if (IsDisallowed(rune)) continue;
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark)
            {
                // Cap combining-mark fan-out so "a" + thousands of U+0300 never renders.
                if (combiningRun >= 2) continue;
                combiningRun++;
            }
            else
            {
                combiningRun = 0;
            }
            // Leading whitespace is skipped without counting toward maxRunes; trailing whitespace
            // is trimmed after truncation.
            if (written == 0 && Rune.IsWhiteSpace(rune)) continue;
            sb.Append(rune.ToString());
            if (++written >= maxRunes) break;
        }
        var trimmed = sb.ToString().TrimEnd();
        return trimmed.Length > 0 ? trimmed : "Phone";
    }

    /// <summary>
    /// Bounded platform attribution from a claimed platform string.
    /// Unknown/missing strings yield <c>"Phone"</c> (no invented hardware model).
    /// </summary>
    public static string PlatformName(string raw) => (raw?.Trim().ToLowerInvariant()) switch
    {
        "ios" => "iPhone",
        "android" => "Android",
        _ => "Phone",
    };

    /// <summary>
    /// Code-line fallback: short platform word plus the last four cleaned
    /// phoneId characters.
    /// </summary>
    public static string PlatformAndIdLine(string platform, string phoneId)
    {
        var kind = PlatformName(platform);
        var id = CleanId(phoneId);
        // Short ids are shown whole; an id that cleans to empty shows "????". E.g. "ab12cd" gives
        // "12cd".
        var suffix = id.Length <= 4 ? id.Length > 0 ? id : "????" : id[^4..];
        return $"{kind} · phone …{suffix}";
    }

    private static string CleanId(string phoneId)
    {
        if (string.IsNullOrEmpty(phoneId)) return string.Empty;
        var sb = new StringBuilder(phoneId.Length);
        foreach (var rune in phoneId.EnumerateRunes())
        {
            if (IsDisallowed(rune) || Rune.IsWhiteSpace(rune)) continue;
            sb.Append(rune.ToString());
        }
        return sb.ToString();
    }

    /// <summary>
    /// Disallow controls, line/paragraph separators, format characters and
    /// invisible filler runes so a peer cannot spoof the displayed label.
    /// </summary>
    private static bool IsDisallowed(Rune rune)
    {
        // The category check below also covers Format characters such as zero-width joiners and
        // bidi overrides.
        if (Rune.IsControl(rune)) return true;
        switch (rune.Value)
        {
            case 0x115F:  // Hangul Choseong Filler
            case 0x1160:  // Hangul Jungseong Filler
            case 0x2800:  // Braille Pattern Blank
            case 0x3164:  // Hangul Filler
            case 0xFFA0:  // Halfwidth Hangul Filler
                return true;
        }
        var cat = Rune.GetUnicodeCategory(rune);
        return cat is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Control or UnicodeCategory.Format;
    }
}

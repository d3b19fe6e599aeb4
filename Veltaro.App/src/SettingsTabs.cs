using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Veltaro.App;

/// <summary>
/// The pure model behind the segmented picker: which segment represents a
/// stored value. Kept free of controls so the mapping is testable.
/// </summary>
internal static class Segments
{
    /// <summary>
    /// The segment whose stored choice matches this value, or the first
    /// segment when none matches.
    /// </summary>
    public static int IndexOf(IReadOnlyList<string> values, string stored)
    {
        // When a value appears more than once, the first match wins.
        for (var index = 0; index < values.Count; index++)
        {
            if (values[index] == stored)
            {
                return index;
            }
        }

        // No match returns 0, the first segment. An empty list also returns 0, although there is
        // no segment there.
        return 0;
    }
}

/// <summary>
/// The abbreviated form of a culture's long date pattern: the spelled-out
/// day-of-week name and its separator come off and long month names cut
/// to three letters, optionally followed by " at " and the short time.
/// </summary>
internal static class SettingsDates
{
    public static string Abbreviated(DateTimeOffset when, System.Globalization.CultureInfo culture, bool time = true)
    {
        // The pattern is rebuilt on every call from the culture passed in, so the same moment
        // prints differently per culture.
        var date = when.ToString(AbbreviatedPattern(culture), culture);
        return time
            ? date + " at " + when.ToString(culture.DateTimeFormat.ShortTimePattern, culture)
            : date;
    }

    /// <summary>
    /// The culture's long date pattern with its spelled-out day-of-week
    /// name and that name's separator removed, long month names cut to
    /// three letters and a two-digit day shortened to one, trimmed of
    /// leftover spaces and commas.
    /// </summary>
    public static string AbbreviatedPattern(System.Globalization.CultureInfo culture)
    {
        // The day-of-week is removed first, together with a comma or period and spaces after it,
        // or a comma and spaces before it. Then month names are shortened and a lone "dd" becomes
        // "d". For example, "dddd, MMMM d, yyyy" becomes "MMM d, yyyy".
        var pattern = System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(
                culture.DateTimeFormat.LongDatePattern, @"dddd[,.]?\s*|,?\s*dddd", "")
                .Replace("MMMM", "MMM"),
            @"(?<!d)dd(?!d)",
            "d");
        // This trims spaces and commas left at either end once the day-of-week is gone.
        return pattern.Trim().Trim(',').Trim();
    }
}

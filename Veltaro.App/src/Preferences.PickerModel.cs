/*
 * Connects a picker control to stored settings by turning a selected index into a preference write
 * and a stored value back into an index. Each model holds a read delegate, a write delegate and
 * its option strings. Refresh reads the stored value and hands its index to the picker's select
 * callback. A flag is set during that call so the picker's own change event, routed to Selected,
 * is not written back. The static factories map three-way choices onto two boolean keys, or plain
 * string and whole-minute preferences onto a single key.
 */
using System;
using System.Text.Json.Nodes;

namespace Veltaro.App;

/// <summary>Maps one picker to a settings preference.</summary>
public sealed class PrefsPickerModel
{
    private readonly Func<string> _read;
    private readonly Action<string> _write;
    /// <summary>
    /// True only while Refresh is inside the select callback, so Selected ignores indexes the model
    /// set itself.
    /// </summary>
    private bool _refreshing;

    public PrefsPickerModel(string[] options, Func<string> read, Action<string> write)
    {
        _read = read;
        _write = write;
        Options = options;
    }

    /// <summary>
    /// Refresh and Selected look up this array on each call, so replacing it changes which index
    /// maps to which value.
    /// </summary>
    public string[] Options { get; set; }

    /// <summary>Refreshes without echoing back into a setter.</summary>
    public int Refresh(Action<int> select)
    {
        // A stored value not in Options gives IndexOf -1, which becomes 0, so the first option is
        // shown.
        var index = Math.Max(0, Array.IndexOf(Options, _read()));
        // Reset in finally so a throwing select callback cannot leave every later selection
        // ignored.
        _refreshing = true;
        try
        {
            select(index);
        }
        finally
        {
            _refreshing = false;
        }

        return index;
    }

    public void Selected(int index)
    {
        // Out-of-range indexes such as -1, which pickers commonly report for no selection, write
        // nothing.
        if (_refreshing || index < 0 || index >= Options.Length)
        {
            return;
        }

        _write(Options[index]);
    }

    public static PrefsPickerModel TrayWaiting(AppSettingsStore prefs) =>
        new(
            ["off", "dot", "dot-and-count"],
            () =>
            {
                var dot = prefs.GetBoolean("veltaro.app.menuBarWaitingDot");
                // The count key wins: a stored count of true with a dot of false still reads as
                // "dot-and-count".
                return prefs.GetBoolean("veltaro.app.menuBarWaitingCount") ? "dot-and-count"
                    : dot ? "dot" : "off";
            },
            value =>
            {
                // Writing keeps the pair consistent: "dot-and-count" sets both true, "dot" sets
                // only the dot, "off" clears both.
                prefs.Set("veltaro.app.menuBarWaitingDot", JsonValue.Create(value != "off"));
                prefs.Set("veltaro.app.menuBarWaitingCount", JsonValue.Create(value == "dot-and-count"));
            }
        );

    /// <summary>None, provider initials, or app icons.</summary>
    public static PrefsPickerModel KeyGlyphs(AppSettingsStore prefs) =>
        new(
            ["none", "initials", "app-icons"],
            () => !prefs.GetBoolean("keyGlyphs") ? "none" :
                prefs.GetBoolean("providerAppIcons") ? "app-icons" : "initials",
            value =>
            {
                // As with the tray picker, "app-icons" stores true in both keys, while "none"
                // stores false in both.
                prefs.Set("keyGlyphs", JsonValue.Create(value != "none"));
                prefs.Set("providerAppIcons", JsonValue.Create(value == "app-icons"));
            }
        );

    /// <summary>A plain string preference with a fixed set of choices.</summary>
    public static PrefsPickerModel Choice(AppSettingsStore prefs, string key, string[] options) =>
        new(options, () => prefs.GetString(key), value => prefs.Set(key, JsonValue.Create(value)));

    /// <summary>A number of minutes, where 0 means off.</summary>
    public static PrefsPickerModel Minutes(AppSettingsStore prefs, string key, string[] options) =>
        new(
            options,
            () => ((int)prefs.GetNumber(key)).ToString(System.Globalization.CultureInfo.InvariantCulture),
            value => prefs.Set(key, JsonValue.Create(int.Parse(
                value,
                System.Globalization.CultureInfo.InvariantCulture)))
        );
}

using System.Text.Json.Nodes;
using Veltaro.Host;
using Veltaro.Sessions;

namespace Veltaro.App;

/// One editable row of the state table. `Key` is done/working/waiting/idle; the declaration order of
/// ColourKeySettings.Rows is the visible order.
public sealed record StateColourRow(string Key, string Name, string? Detail, string Accessibility);

/// The key-colour settings, testable without WinUI: the colourKeysBy and stateColours preferences two-way,
/// plus the legend spec, the reset gate, the alarm caption and the glyph hint.
/// Exact-copy strings stay here, not in the XAML, so they can be checked without a window handle.
public sealed class ColourKeySettings
{
    public const string Title = "Colour keys by";
    public const string Caption = "Agent gives each agent its own colour. State gives every agent the same colour for each state; the agent glyph on each key shows which agent it is.";
    public const string ErrorNote = "Error always stays red.";
    public const string ResetTitle = "Reset to default";
    public const string StateAlarmCaption = "With Colour keys by State, waiting keys use your Waiting for you colour.";
    public const string AgentAlarmCaption = "A session that waits for you glows the same colour, whichever agent runs it.";
    public const string NoneGlyphHint = "With Agent glyph on keys set to None, keys don't show which agent they belong to. Choose Initials or App icons.";

    /// Read and written directly on every access.
    private AppSettingsStore prefs;

    public ColourKeySettings(AppSettingsStore prefs) => this.prefs = prefs;

    public ColourKeysBy Mode => ColourKeysByCodec.Read(prefs.GetString("colourKeysBy"));

    /// The stored overrides. A non-string or unrecognised entry contributes nothing, so lookup falls back.
    public StateColours Colours
    {
        get
        {
            var stored = new Dictionary<string, string?>();
            if (prefs.Get("stateColours") is JsonObject obj)
                foreach (var key in StateColours.Keys)
                    stored[key] = obj[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
            return StateColours.FromStored(stored);
        }
    }

    public bool StateMode => Mode == ColourKeysBy.State;

    /// The legend spec: Agent mode uses the shared Claude adapter; State mode uses the state colours.
    public AdapterPaletteSpec LegendSpec =>
        StateMode ? AdapterPaletteSpec.StateMode(Colours) : AdapterPaletteSpec.Claude;

    /// The one-alarm option applies in Agent mode; the caption says how waiting keys look in each mode.
    public bool OneAlarmEnabled => !StateMode;
    public string OneAlarmCaption => StateMode ? StateAlarmCaption : AgentAlarmCaption;

    /// Enabled only while an override exists.
    public bool ResetEnabled => Colours != StateColours.Defaults;

    /// Only in State mode while agent glyphs are off, when nothing on a key shows which agent it belongs to.
    public string? GlyphHint => StateMode && !prefs.GetBoolean("keyGlyphs") ? NoneGlyphHint : null;

    public static readonly StateColourRow[] Rows = [
        new("done", "Done", null, "Key colour when done"),
        new("working", "Working", "Thinking, Tool, Writing, Starting and Compacting", "Key colour when working"),
        new("waiting", "Waiting for you", "Waiting for approval and Question", "Key colour when waiting for you"),
        new("idle", "Idle", "Idle and Offline", "Key colour when idle"),
    ];

    public void SetMode(ColourKeysBy mode) => prefs.Set("colourKeysBy", ColourKeysByCodec.Wire(mode)!);

    /// Rewrites the stored colours as a whole record with one state changed; an unchanged colour writes nothing.
    public void SetColour(string key, uint colour)
    {
        if (!StateColours.Keys.Contains(key)) return;
        // Only the low 24 RGB bits are compared, so a change in the top byte alone writes nothing.
        if (Colours[key] == (colour & 0xFFFFFFu)) return;
        var c = Colours;
        // Any key other than done, working or waiting maps to Idle; the guard above keeps this to
        // valid keys.
        var updated = key switch
        {
            "done" => c with { Done = colour },
            "working" => c with { Working = colour },
            "waiting" => c with { Waiting = colour },
            _ => c with { Idle = colour },
        };
        var node = new JsonObject();
        // Only the stored overrides are written, so states still at default stay absent and keep
        // following the default.
        foreach (var (k, v) in updated.Stored) node[k] = v;
        prefs.Set("stateColours", node);
    }

    /// Clears every override in one write.
    public void Reset() => prefs.Set("stateColours", null);
}

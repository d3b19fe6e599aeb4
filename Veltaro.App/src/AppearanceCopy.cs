using Veltaro.Host;
using Veltaro.Sessions;

namespace Veltaro.App;

/// <summary>One state's swatch on Appearance, its name and how it moves, straight from the state table.</summary>
public static class AppearanceCopy
{
    public const string StatesSection = "States";
    public const string StatesTrailing = "as the keys light up";
    public const string MotionSection = "Brightness and motion";
    public const string ProviderIconsCaption =
        "Shows app icons, or an adapter's own icon, instead of two-letter badges on the keys, in the Veltaro menu and on phones.";
    public const string ReduceMotionCaption =
        "Veltaro's windows follow Animation effects in Settings › Accessibility › Visual effects. "
        + "Streamed text types out at 18 characters per second.";

    public static string Label(SessionActivity state) => state switch
    {
        SessionActivity.Empty => "Empty",
        SessionActivity.Starting => "Starting",
        SessionActivity.Idle => "Idle",
        SessionActivity.Thinking => "Thinking",
        SessionActivity.Tool => "Tool",
        SessionActivity.Streaming => "Writing",
        SessionActivity.WaitingPermission => "Waiting for approval",
        SessionActivity.WaitingQuestion => "Question",
        SessionActivity.Done => "Done",
        SessionActivity.Error => "Error",
        SessionActivity.Compacting => "Compacting",
        SessionActivity.Offline => "Offline",
        _ => state.ToString(),
    };

    public static string Motion(SessionActivity state) => state switch
    {
        SessionActivity.Thinking => "slow drift",
        SessionActivity.Tool => "spark orbit 2.4 s",
        SessionActivity.Streaming => "rising light",
        SessionActivity.WaitingPermission => "sonar ring 1.6 s",
        SessionActivity.WaitingQuestion => "double knock 2.4 s",
        SessionActivity.Done => "glint every 5 s",
        SessionActivity.Error => "uneven flicker",
        SessionActivity.Compacting => "drain spiral 2.2 s",
        SessionActivity.Idle => "slow breath 6 s",
        SessionActivity.Offline => "static, dimmed",
        SessionActivity.Starting => "fade in",
        SessionActivity.Empty => "hairline, static",
        _ => "",
    };

    public static uint LegendColour(SessionActivity state, AdapterPaletteSpec spec)
    {
        var palette = OrbPalette.Make(spec);
        // The empty state is drawn as the background colour.
        if (state == SessionActivity.Empty) return palette.Bg;
        uint[] reversed;
        uint[] referenceRamp = Array.Empty<uint>();
        // Falls back to the reference palette's ramp when this palette lacks the state or has an
        // empty ramp. If both are missing or empty, the background colour is used.
        if (!palette.Ramps.TryGetValue(state, out reversed!) || reversed.Length == 0)
        {
            if (!OrbPalette.Reference.Ramps.TryGetValue(state, out referenceRamp!) || referenceRamp.Length == 0) return palette.Bg;
            reversed = referenceRamp;
        }
        // Uses ramp index 2, clamped for short ramps: a two-entry ramp gives index 1, and a
        // one-entry ramp gives index 0.
        return reversed[Math.Min(2, reversed.Length - 1)];
    }

    /// <summary>Every drawn state, in state-table order, for the Appearance swatch row.</summary>
    public static readonly SessionActivity[] LegendStates =
    [
        SessionActivity.Thinking, SessionActivity.Tool, SessionActivity.Streaming,
        SessionActivity.WaitingPermission, SessionActivity.WaitingQuestion,
        SessionActivity.Done, SessionActivity.Error, SessionActivity.Compacting,
        SessionActivity.Idle, SessionActivity.Starting, SessionActivity.Offline,
        SessionActivity.Empty,
    ];
}

/// <summary>
/// State of Appearance's usage-summary row. Pure state plus an optional persistence callback
/// that receives the telemetryDisabled value, so it works without WinUI.
/// </summary>
public sealed class UsageSummarySettings
{
    private readonly Action<bool>? _write;

    /// <summary>The Privacy section's header title above the row, like StatesSection's "States".</summary>
    public const string Section = "Privacy";

    /// <summary>The row's title.</summary>
    public const string Title = "Send usage summary";

    public const string UserCaption =
        "Daily counts and settings under a pseudonymous ID. No prompts, code, file paths or names. "
        + "Turning it off deletes what was sent.";

    public const string ManagedCaption = "Managed by your organisation";

    public UsageSummarySettings(bool disabled, bool isManaged, Action<bool>? writeDisabled = null)
    {
        _write = writeDisabled;
        IsManaged = isManaged;
        Disabled = disabled;
    }

    /// <summary>True when the usage-summary boolean is under organisation control and must not be overridden locally.</summary>
    public bool IsManaged { get; }

    /// <summary>The boolean stored under telemetryDisabled.</summary>
    public bool Disabled { get; private set; }

    /// <summary>The caption under the title: the fixed honest description when editable, or the managed reason.</summary>
    public string Caption => IsManaged ? ManagedCaption : UserCaption;

    /// <summary>The switch's reading: on while not telemetry-disabled.</summary>
    public bool Enabled => !Disabled;

    /// <summary>
    /// The switch change: a no-op while managed, otherwise flips Disabled and hands it to the
    /// injected write. Returns whether it was accepted.
    /// </summary>
    public bool TrySet(bool on)
    {
        // A managed preference is never changed or written locally.
        if (IsManaged) return false;
        // The switch shows "on" and stores disabled, so the value is inverted before it is saved.
        Disabled = !on;
        _write?.Invoke(Disabled);
        return true;
    }

    /// <summary>
    /// Whether the telemetryDisabled preference is organisation-managed, asked of the given check.
    /// Null means unmanaged.
    /// </summary>
    public static bool PreferenceIsManaged(Func<string, bool>? forced = null)
        => forced?.Invoke("veltaro.app.telemetryDisabled") ?? false;
}

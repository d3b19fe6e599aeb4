using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>The keypad-relevant slice of the composed operator settings.</summary>
public sealed record KeypadSettings
{
    /// <summary>Shipped defaults, used when no profile composition is available.</summary>
    public KeypadSettings()
    {
        KeyActionsEnabled = true;
        PressAction = "openSession";
        HoldAction = "focus";
        // Matches the upper bound Read clamps a managed frame rate to.
        TargetFps = 30;
        IdleDimMinutes = 10;
        TextSpeed = 18;
        OrbBrightness = 1.0;
        KeyGlyphs = true;
        ProviderAppIcons = true;
        EmptyKeyUrl = "";
        LockedMode = "all";
        // Starts empty, so every agent follows KeypadTheme until overrides are read.
        AgentKeypadThemes = new Dictionary<AgentKind, KeypadTheme>();
        // Sits inside the 0.3–1 range Read clamps brightness to.
        Brightness = 0.8;
        HandoverOnSleep = true;
        // Read keeps this when topicPreferences is absent or not a string.
        TopicPreferences = new TopicPreferences(
            TopicGrouping.None, TopicOrderPolicy.WaitingFirst, "all");
    }

    public bool KeyActionsEnabled { get; init; }
    public string PressAction { get; init; }
    public string HoldAction { get; init; }
    public int TargetFps { get; init; }
    public int IdleDimMinutes { get; init; }
    public double TextSpeed { get; init; }
    public double OrbBrightness { get; init; }
    public bool KeyGlyphs { get; init; }
    public bool ProviderAppIcons { get; init; }
    public string EmptyKeyUrl { get; init; }
    public string LockedMode { get; init; }
    /// <summary>
    /// Not set here, so it defaults to false, the same fallback Read uses when no managed value is
    /// given.
    /// </summary>
    public bool OneAlarmColour { get; init; }

    /// <summary>The Keypad orb/chrome colour theme, resolved from the
    /// <c>keypadTheme</c> operator value.</summary>
    public KeypadTheme KeypadTheme { get; init; }

    /// <summary>The per-agent Keypad colour overrides.
    /// Empty — every agent follows <see cref="KeypadTheme"/> — until the operator sets any.</summary>
    public IReadOnlyDictionary<AgentKind, KeypadTheme> AgentKeypadThemes { get; init; }

    /// <summary>0.3–1 display fraction from <c>ManagedDisplayOptions.Brightness</c>.</summary>
    public double Brightness { get; init; }

    /// <summary>Whether sleep hands active agents over to the host (default on).</summary>
    public bool HandoverOnSleep { get; init; }

    /// <summary>The operator's topic-organisation preferences (Keypad settings).
    /// Parsed from the <c>topicPreferences</c> operator value
    /// (<see cref="TopicPreferencesCodec"/>); absent means the defaults.</summary>
    public TopicPreferences TopicPreferences { get; init; }

    /// <summary>Builds the policy from composed values; out-of-range or missing values fall
    /// back to the shipped defaults.</summary>
    /// <param name="value">Operator-setting value by key; any key may be unreadable.</param>
    public static KeypadSettings Read(Func<string, object?> value, ManagedDisplayOptions managed)
    {
        // Only a boxed int counts, so a long, a double or a numeric string reads as missing and
        // the default applies.
        int? Int(string key)
            => value(key) is int number ? number : null;

        // A value of any other type reads as missing, just like an absent key.
        string? Text(string key)
            => value(key) as string;

        // Every fallback is taken from the constructor, so changing a shipped default there
        // changes what Read falls back to.
        var defaults = new KeypadSettings();
        // Managed options, when present, win over operator values. Text settings must match an
        // allowed name exactly. Flags are on for any nonzero int. Frame rate is clamped to 1–30,
        // so a managed 60 gives 30. Brightness is clamped to 0.3–1 even when it comes from a
        // managed option, so an operator value of 20 gives 0.3. An orb brightness of 75 gives
        // 0.75, and a value outside 50–100 keeps 1.0.
        return defaults with
        {
            KeyActionsEnabled = managed.KeyActionsEnabled ?? (Int("keyActionsEnabled") is { } actions
                ? actions != 0
                : defaults.KeyActionsEnabled),
            PressAction = Text("pressAction") is "openSession" or "markRead" or "nothing"
                ? Text("pressAction")!
                : defaults.PressAction,
            HoldAction = Text("holdAction") is "focus" or "nothing"
                ? Text("holdAction")!
                : defaults.HoldAction,
            TargetFps = managed.TargetFPS is > 0 and var fps
                ? (int)Math.Clamp(fps, 1, 30)
                : defaults.TargetFps,
            IdleDimMinutes = managed.IdleDimMinutes is >= 0 and var minutes
                ? (int)minutes
                : defaults.IdleDimMinutes,
            TextSpeed = Int("textSpeed") is >= 5 and <= 200 and var speed
                ? speed
                : defaults.TextSpeed,
            Brightness = Math.Clamp(
                managed.Brightness ?? (Int("brightness") is >= 0 and <= 100 and var limit ? limit / 100.0 : defaults.Brightness),
                0.3,
                1.0),
            OrbBrightness = Int("orbBrightness") is >= 50 and <= 100 and var orbBrightness
                ? orbBrightness / 100.0
                : defaults.OrbBrightness,
            KeyGlyphs = Int("keyGlyphs") is { } glyphs ? glyphs != 0 : defaults.KeyGlyphs,
            ProviderAppIcons = Int("providerAppIcons") is { } icons ? icons != 0 : defaults.ProviderAppIcons,
            EmptyKeyUrl = Text("emptyKeyURL") ?? defaults.EmptyKeyUrl,
            LockedMode = managed.LockedMode is "all" or "orbs" or "off" && value("lockedMode") is string
                ? managed.LockedMode!
                : defaults.LockedMode,
            OneAlarmColour = managed.OneAlarmColour ?? false,
            KeypadTheme = KeypadThemes.Resolve(Text("keypadTheme")),
            AgentKeypadThemes = value("agentKeypadThemes") is IReadOnlyDictionary<string, string> overrides
                ? KeypadThemes.Overrides(overrides)
                : new Dictionary<AgentKind, KeypadTheme>(),
            HandoverOnSleep = Int("handoverOnSleep") is { } handover ? handover != 0 : defaults.HandoverOnSleep,
            TopicPreferences = value("topicPreferences") is string topics
                ? TopicPreferencesCodec.Read(topics)
                : defaults.TopicPreferences,
        };
    }
}

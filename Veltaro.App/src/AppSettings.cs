using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Storage;
using Veltaro.Sessions;

namespace Veltaro.App;

/// The keypad's style setting: how a stored value is read and written, and
/// which styles the picker offers.
public static class KeypadThemeSettings
{
    public const string Caption = "Frosted shows a glowing orb on each key. The others show a small character that changes with each session's state.";

    public static KeypadTheme Resolve(string? raw) => KeypadThemes.Resolve(raw);
    public static string Store(KeypadTheme theme) => KeypadThemes.Raw(theme);

    /// Whether a stored character is an explicit pick.
    public static bool IsStoredCharacter(string? raw) => KeypadThemes.IsStoredCharacter(raw);

    /// <summary>
    /// Builds a new array on each read, so callers may change it without touching the source list.
    /// Frosted always comes first, then the characters in their own order; with three characters
    /// the array holds four entries.
    /// </summary>
    public static KeypadTheme[] Options
    {
        get
        {
            var characters = KeypadThemes.Characters;
            var all = new KeypadTheme[1 + characters.Length];
            all[0] = KeypadTheme.Frosted;
            characters.CopyTo(all.AsSpan(1));
            return all;
        }
    }
}

/// Per-agent appearance: a key/tile style per agent, layered over the global
/// keypadTheme through KeypadThemes.Overrides. An agent with no entry follows
/// the global style.
public static class AgentKeyStyleSettings
{
    public const string Caption = "This agent's keys and tiles use this style. Same as Appearance follows Settings, Appearance.";

    /// The raw value a menu entry stores for "no override".
    public const string SameAsAppearance = "same-as-appearance";

    /// The picker's menu entries: same-as-appearance first, then the
    /// Appearance choices in the order Appearance uses.
    public static (string Title, string Raw)[] PickerOptions =>
        [("Same as Appearance", SameAsAppearance), .. KeypadThemeSettings.Options.Select(t => (KeypadThemes.Title(t), KeypadThemes.Raw(t)))];

    /// The stored map: absent agents follow the global style.
    public static Dictionary<AgentKind, KeypadTheme> Read(IReadOnlyDictionary<string, JsonNode?> values)
    {
        // Ordinal, so agent ids differing only in case stay separate entries.
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        if (values.TryGetValue(AppSettingsKeys.AgentKeypadThemes, out var node) && node is JsonObject obj)
            foreach (var (id, value) in obj)
                if (value is JsonValue v && v.TryGetValue<string>(out var style))
                    raw[id] = style;
        return KeypadThemes.Overrides(raw);
    }

    /// The agent's own choice, if it has one.
    public static KeypadTheme? Stored(IReadOnlyDictionary<string, JsonNode?> values, string agentId)
    {
        if (values.TryGetValue(AppSettingsKeys.AgentKeypadThemes, out var node) && node is JsonObject obj
            && obj[agentId] is JsonValue v && v.TryGetValue<string>(out var raw))
            return KeypadThemes.TryParse(raw);
        return null;
    }

    /// The map with one agent's style set, or cleared to follow the global.
    public static JsonObject With(JsonObject? raw, string agentId, KeypadTheme? theme)
    {
        // Copies the map so the caller's node is left alone, and so the result can be attached to
        // a new parent; a JsonNode may have only one parent.
        var map = raw == null ? new JsonObject() : (JsonObject)raw.DeepClone();
        // A null theme removes the agent's entry, so it follows the global keypadTheme.
        // SameAsAppearance is never written as a value.
        if (theme is { } t)
            map[agentId] = JsonValue.Create(KeypadThemes.Raw(t));
        else
            map.Remove(agentId);
        return map;
    }
}

/// The app tier's settings keys, one constant per key, with the defaults the
/// read path uses.
public static class AppSettingsKeys
{
    /// true / false — launch at login. Default off.
    public const string LaunchAtLogin = "launchAtLogin";
    /// true / false — whether a launch takes a connected pad over.
    /// A missing value reads as true.
    public const string AutoTakeOverOnLaunch = "autoTakeOverOnLaunch";
    /// true / false — restore the pad's original image when Veltaro exits.
    public const string RestoreOnQuit = "restoreOnQuit";

    // Render and host settings.
    public const string TargetFPS = "targetFPS";
    public const string Brightness = "brightness";
    public const string TextSpeed = "textSpeed";

    /// String array. The fleet's remote machines.
    public const string RemoteHosts = "remoteHosts";
    /// boolean, default off. Includes this-device sessions older than the
    /// recency window in the pad's chains.
    public const string ShowBackgroundSessions = "showBackgroundSessions";
    /// Minutes of inactivity before the orb dims; 0 turns dimming off.
    public const string IdleDimMinutes = "idleDimMinutes";

    // Veltaro app tier.
    /// bool — keys act as buttons. Off, no key acts.
    public const string KeyActionsEnabled = "keyActionsEnabled";
    /// object agentId → hex. Hue plates; computed defaults fill anything unset.
    public const string AgentHues = "agentHues";
    /// string array of agent ids hidden from the list.
    public const string DisabledAgents = "disabledAgents";
    /// minutes — a session silent this long reads Closed.
    public const string RecencyMinutes = "recencyMinutes";
    /// "turns" | "waiting" | "never" — what reorders the list's auto order.
    public const string ReorderOn = "reorderOn";
    /// "all" | "recreation" | "clock" | "off" — the key's wrong-key mark.
    public const string LockedMode = "lockedMode";
    /// bool — per-key state colours use one alarm colour.
    public const string OneAlarmColour = "oneAlarmColour";
    /// "state" | "agent" — what a key's colour shows: its agent's hue, or its
    /// session's state colour.
    public const string ColourKeysBy = "colourKeysBy";
    /// object SessionState-name → hex — state colour presets; an absent entry
    /// falls back to the default.
    public const string StateColours = "stateColours";
    /// bool — provider marks render inside keys.
    public const string KeyGlyphs = "keyGlyphs";
    /// bool — keys use each agent's app icon where one can be found.
    public const string ProviderAppIcons = "providerAppIcons";
    /// string — an optional URL for empty keys. Empty means absent.
    public const string EmptyKeyUrl = "emptyKeyURL";
    /// string — the keypad's style.
    public const string KeypadTheme = "keypadTheme";
    /// object AgentKind raw → style — per-agent key/tile styles. An agent with
    /// no entry follows keypadTheme.
    public const string AgentKeypadThemes = "agentKeypadThemes";

    /// bool — an open popover closes when focus moves elsewhere.
    public const string HideOnClickElsewhere = "hideOnClickElsewhere";
    /// string — "automatic" | "custom".
    public const string PopoverLayout = "veltaro.app.popoverLayout";
    /// string — the custom layout's tile style.
    public const string PopoverTileStyle = "veltaro.app.popoverTileStyle";
    /// bool — the first-open orb detail has been seen.
    public const string OnboardingDone = "veltaro.app.onboardingDone";
    /// bool — the first-launch one-time install has been attempted.
    public const string ClaudeAutoInstallAttempted = "claudeAutoInstallAttempted";
    /// bool — the offload card was dismissed.
    public const string PadOffloadDismissed = "padOffloadDismissed";
    /// bool — waiting glow on the tray icon.
    public const string MenuBarWaitingDot = "veltaro.app.menuBarWaitingDot";
    /// bool — number beside the tray icon.
    public const string MenuBarWaitingCount = "veltaro.app.menuBarWaitingCount";
    /// bool — hand the pad over on sleep.
    public const string HandoverOnSleep = "veltaro.app.handoverOnSleep";
    /// bool — the background-sessions prompt has been shown.
    public const string BackgroundSessionsPromptShown = "veltaro.app.backgroundSessionsPromptShown";
    /// string — "openSession" (default) | "focus" | "nothing".
    public const string PressAction = "veltaro.app.pressAction";
    /// string — default "focus".
    public const string HoldAction = "veltaro.app.holdAction";
    /// bool — Toggle orb hotkey armed.
    public const string ToggleHotKey = "veltaro.app.toggleHotKey";
    /// bool — Open Settings hotkey armed.
    public const string MenuHotKey = "veltaro.app.menuHotKey";
    /// double 0–1 — orb brightness.
    public const string OrbBrightness = "veltaro.app.orbBrightness";
    /// string — per-topic delivery preferences, stored as one JSON value.
    public const string TopicPreferences = "veltaro.app.topicPreferences";
    /// bool — freeze the orb's animation while Windows' animations are off.
    /// Default on.
    public const string FollowReduceMotion = "veltaro.app.followReduceMotion";
    /// bool — automatic updates.
    public const string AutomaticUpdates = "veltaro.updates.automatic";
    /// bool, default false — turns telemetry off.
    public const string TelemetryDisabled = "veltaro.app.telemetryDisabled";
    /// bool, hidden — the demo-capture scene.
    public const string DemoScene = "veltaro.app.demoScene";
    /// int — the demo scene's focus index.
    public const string DemoFocus = "veltaro.app.demoFocus";
    /// bool — the primary phone pad's render in the popover.
    public const string PopoverPrimaryPhone = "veltaro.app.popoverPrimaryPhone";
    /// bool — phone pad orientations in the popover.
    public const string PopoverPhoneOrientations = "veltaro.app.popoverPhoneOrientations";
    /// string — the version this install last ran.
    public const string LastRunVersion = "veltaro.updates.lastRunVersion";
    /// string — the highest version whose What's New note has been shown.
    public const string WhatsNewShownVersion = "veltaro.updates.whatsNewShownVersion";
    /// object — per phone-pad render mode for inactive pads.
    public const string PhoneRenderModes = "veltaro.app.phoneRenderModes";

    // Away.
    /// bool, default false. The feature's own switch.
    public const string AwayEnabled = "veltaro.away.enabled";
    /// bool, default true, hidden. Whether this device may start Away.
    public const string AwayAllowedOnThisPc = "veltaro.away.allowedOnThisPc";
    /// int seconds, default 600, hidden. The longest hold Away lasts.
    public const string AwayHoldCeilingSeconds = "veltaro.away.holdCeilingSeconds";
    /// string[], hidden. The enabled agents.
    public const string AwayEnabledAgents = "veltaro.away.enabledAgents";

    /// <summary>
    /// Examples: "acme.tool" passes; "acme" fails with no dot; "a.b" passes at exactly 3
    /// characters; "acme..tool" fails on its empty label; "Acme.tool" fails on the capital letter.
    /// </summary>
    public static bool IsValidExternalAgentId(string id)
    {
        // A DNS-style lowercase id: at least two dot-separated labels of
        // lowercase alphanumerics with interior hyphens, 3-64 characters total,
        // not using the reserved built-in namespace.
        if (id.Length is < 3 or > 64 || id.StartsWith("com.veltaro.", StringComparison.Ordinal))
            return false;
        foreach (var label in id.Split('.'))
        {
            // An empty label passes this check, since All is true on an empty sequence; the length
            // test below rejects it.
            if (!label.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-'))
                return false;
            if (label.Length == 0 || label.StartsWith('-') || label.EndsWith('-'))
                return false;
        }
        // A single label with no dot satisfies the loop, so this last test is what demands two
        // labels.
        return id.Contains('.');
    }

    /// <summary>
    /// These ids have no dot, so IsValidExternalAgentId rejects every one of them.
    /// </summary>
    public static readonly string[] BuiltInAgents = ["claude-code", "codex", "zcode", "antigravity", "kimi-code"];

    /// <summary>
    /// Read-path fallbacks. Keys with no entry here, such as RemoteHosts, PopoverTileStyle and
    /// TopicPreferences, have no default in this table.
    /// </summary>
    public static IReadOnlyDictionary<string, JsonNode?> Defaults { get; } = new Dictionary<string, JsonNode?>
    {
        [LaunchAtLogin] = false,
        [AutoTakeOverOnLaunch] = true,
        [RestoreOnQuit] = true,
        [TargetFPS] = 30,
        [Brightness] = 0.8,
        [TextSpeed] = 18.0,
        [ShowBackgroundSessions] = false,
        [IdleDimMinutes] = 10,
        [KeyActionsEnabled] = true,
        [AgentHues] = new JsonObject(),
        [DisabledAgents] = new JsonArray(),
        [RecencyMinutes] = 2 * 60,
        [ReorderOn] = "turns",
        [LockedMode] = "all",
        [OneAlarmColour] = false,
        [ColourKeysBy] = "agent",
        [StateColours] = new JsonObject(),
        [KeyGlyphs] = true,
        [ProviderAppIcons] = true,
        [EmptyKeyUrl] = "",
        [KeypadTheme] = "frosted",
        [AgentKeypadThemes] = new JsonObject(),
        [HideOnClickElsewhere] = true,
        [PopoverLayout] = "automatic",
        [OnboardingDone] = false,
        [ClaudeAutoInstallAttempted] = false,
        [PadOffloadDismissed] = false,
        [MenuBarWaitingDot] = true,
        [MenuBarWaitingCount] = false,
        [HandoverOnSleep] = true,
        [BackgroundSessionsPromptShown] = false,
        [PressAction] = "openSession",
        [HoldAction] = "focus",
        [ToggleHotKey] = true,
        [MenuHotKey] = true,
        [OrbBrightness] = 1.0,
        [FollowReduceMotion] = true,
        [AutomaticUpdates] = true,
        [TelemetryDisabled] = false,
        [AwayEnabled] = false,
        [AwayAllowedOnThisPc] = true,
        [AwayHoldCeilingSeconds] = 600,
        [AwayEnabledAgents] = new JsonArray("claude-code", "zcode", "codex"),
    };
}

/// One Settings file rule. The Wire key is the one users and the settings file
/// spell; the Store key is Veltaro's own settings key.
public sealed record SettingsFileRule(
    SettingsFileCategory Category,
    string WireKey,
    string StoreKey,
    SettingsFileRuleKind Kind,
    double Minimum = double.MinValue,
    double Maximum = double.MaxValue,
    string[]? Choices = null)
{
    /// <summary>
    /// Never null, so callers can enumerate it even for rules that are not Choice.
    /// </summary>
    public string[] ChoiceSet => Choices ?? [];
    internal static SettingsFileRule Boolean(SettingsFileCategory c, string wire, string? store = null) =>
        new(c, wire, store ?? wire, SettingsFileRuleKind.Boolean);
    internal static SettingsFileRule Number(SettingsFileCategory c, string wire, double min, double max, string? store = null) =>
        new(c, wire, store ?? wire, SettingsFileRuleKind.Number, min, max);
    /// <summary>
    /// The long bounds become doubles, so limits beyond 2^53 lose precision.
    /// </summary>
    internal static SettingsFileRule Integer(SettingsFileCategory c, string wire, long min, long max, string? store = null) =>
        new(c, wire, store ?? wire, SettingsFileRuleKind.Integer, min, max);
    internal static SettingsFileRule Choice(SettingsFileCategory c, string wire, string[] choices, string? store = null) =>
        new(c, wire, store ?? wire, SettingsFileRuleKind.Choice, Choices: choices);
    /// <summary>
    /// Uses the default bounds, double.MinValue to double.MaxValue, and no choices.
    /// </summary>
    internal static SettingsFileRule OfKind(SettingsFileCategory c, string wire, SettingsFileRuleKind kind, string? store = null) =>
        new(c, wire, store ?? wire, kind);
}

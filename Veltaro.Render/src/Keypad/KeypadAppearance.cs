using Veltaro.Sessions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.Render.Keypad;

/// <summary>The Hardware-tab settings a keypad render needs. The host
/// decodes stored values into one.</summary>
public sealed class KeypadAppearance
{
    /// <summary>Characters per second for the left-to-right text
    /// reveal.</summary>
    public double TextSpeed { get; set; } = 40;

    /// <summary>Key image brightness.</summary>
    public double Brightness { get; set; } = 1.0;

    /// <summary>Per-provider animation palette. A missing agent falls back to
    /// the built-in defaults via <see cref="PaletteSpec"/>.</summary>
    public Dictionary<AgentKind, AgentSpec> AgentPalettes { get; set; } = new();

    /// <summary>Draw built-in status glyphs on key images.</summary>
    public bool KeyGlyphs { get; set; } = true;

    /// <summary>Use provider artwork where the host has it.</summary>
    public bool ProviderAppIcons { get; set; } = true;

    /// <summary>Pre-rendered provider artwork PNG, by agent.</summary>
    public Dictionary<AgentKind, byte[]> ProviderIconPNGs { get; set; } = new();

    /// <summary>Agents whose sessions are surfaced to the keypad answer
    /// list.</summary>
    public HashSet<AgentKind> KeypadAnswerAgents { get; set; } = new();

    /// <summary>Global skin override.</summary>
    public KeypadTheme KeypadTheme { get; set; } = KeypadTheme.Frosted;

    /// <summary>Optional provider-specific skin overrides.</summary>
    public Dictionary<AgentKind, KeypadTheme> AgentKeypadThemes { get; set; } = new();

    /// <summary>Mask conversation text on the keypad.</summary>
    public bool TextHidden { get; set; }

    /// <summary>The animation spec for one provider: the user's palette if it
    /// exists, else the built-in default. Total — every provider has one.</summary>
    public AgentSpec PaletteSpec(AgentKind agent) =>
        AgentPalettes.TryGetValue(agent, out var s) ? s : Veltaro.Render.AgentPalettes.DefaultSpec(agent.RawValue);

    /// <summary>
    /// The per-agent skin the keypad draws with, resolved from the global theme and the per-agent
    /// overrides; a null agent is passed through as is.
    /// </summary>
    public KeypadTheme KeyStyleFor(AgentKind? agent) =>
        KeypadThemes.For(KeypadTheme, AgentKeypadThemes, agent);

    /// <summary>
    /// Every collection is copied into a new instance so later edits to the clone's dictionaries or
    /// set do not reach this one; the PNG byte arrays and palette specs themselves are shared.
    /// </summary>
    public KeypadAppearance Clone() => new()
    {
        TextSpeed = TextSpeed,
        Brightness = Brightness,
        AgentPalettes = new(AgentPalettes),
        TextHidden = TextHidden,
        KeyGlyphs = KeyGlyphs,
        ProviderAppIcons = ProviderAppIcons,
        ProviderIconPNGs = new(ProviderIconPNGs),
        KeypadAnswerAgents = new(KeypadAnswerAgents),
        KeypadTheme = KeypadTheme,
        AgentKeypadThemes = new(AgentKeypadThemes),
    };
    /// <summary>
    /// Value comparison used to tell whether settings moved; dictionaries match by count plus
    /// per-key lookup, so key order never matters, and icon PNGs compare byte by byte rather than
    /// by array reference.
    /// </summary>
    public bool SameAs(KeypadAppearance o) =>
        TextSpeed == o.TextSpeed && Brightness == o.Brightness && TextHidden == o.TextHidden &&
        KeyGlyphs == o.KeyGlyphs && ProviderAppIcons == o.ProviderAppIcons &&
        KeypadAnswerAgents.SetEquals(o.KeypadAnswerAgents) &&
        KeypadTheme == o.KeypadTheme &&
        AgentKeypadThemes.Count == o.AgentKeypadThemes.Count &&
        AgentKeypadThemes.All(kv => o.AgentKeypadThemes.TryGetValue(kv.Key, out var v) && v == kv.Value) &&
        AgentPalettes.Count == o.AgentPalettes.Count &&
        AgentPalettes.All(kv => o.AgentPalettes.TryGetValue(kv.Key, out var v) && v == kv.Value) &&
        ProviderIconPNGs.Count == o.ProviderIconPNGs.Count &&
        ProviderIconPNGs.All(kv => o.ProviderIconPNGs.TryGetValue(kv.Key, out var v) && kv.Value.AsSpan().SequenceEqual(v));
}

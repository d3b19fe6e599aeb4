namespace Veltaro.Sessions;

/// <summary>
/// Everything the rest of the code is allowed to ask of an agent adapter: identity, visual
/// identity and capability flags. Adding an adapter means one new <see cref="BuiltIns"/> entry — no
/// provider, pipeline source, setting, model property or view per agent — and a future external
/// adapter is just another entry (registry, drawing resources by <see cref="Palette"/>) rather than
/// another consumer rewrite.
/// </summary>
public sealed record AgentDescriptor
{
    /// <summary>
    /// The five built-ins. Display names lead with the product (Claude, Codex).
    /// </summary>
    public static readonly List<AgentDescriptor> BuiltIns =
    [
        new() { Id = AgentKind.ClaudeCode, DisplayName = "Claude Code", ShortName = "Claude", Palette = AdapterPaletteSpec.Claude },
        new() { Id = AgentKind.Codex, DisplayName = "Codex", ShortName = "Codex", Palette = AdapterPaletteSpec.Codex },
        new() { Id = AgentKind.ZCode, DisplayName = "ZCode", ShortName = "ZCode", Palette = AdapterPaletteSpec.ZCode },
        new() { Id = AgentKind.Antigravity, DisplayName = "Antigravity", ShortName = "Antigravity", Palette = AdapterPaletteSpec.Antigravity },
        new()
        {
            Id = AgentKind.KimiCode,
            DisplayName = "Kimi Code",
            ShortName = "Kimi",
            Palette = AdapterPaletteSpec.KimiCode,
            Glyph = new AgentGlyph(Symbol: null, Monogram: "Km"),
            Capabilities = AgentCapabilities.LiveText |
                           AgentCapabilities.PermissionState |
                           AgentCapabilities.HostAppActivation |
                           AgentCapabilities.Installable |
                           AgentCapabilities.ZeroInstallMode
        }
    ];

    /// <summary>Authoritative identity; never derived from the display name.</summary>
    public required AgentKind Id { get; init; }
    /// <summary>Long user-visible name ("Claude Code", "Codex").</summary>
    public required string DisplayName { get; init; }
    /// <summary>Compact label for chips, decks, filters and toggles ("Claude", "Codex", "CC").</summary>
    public required string ShortName { get; init; }
    /// <summary>
    /// Palette source for every consumer; PaletteSpec re-hues it when the user has chosen a hue for
    /// this kind.
    /// </summary>
    public required AdapterPaletteSpec Palette { get; init; }
    /// <summary>
    /// Art/letter shorthand for the glyph; absent means a built-in that resolves by its Id.
    /// </summary>
    public AgentGlyph? Glyph { get; init; }
    /// <summary>
    /// Empty for the built-ins, which never set it.
    /// </summary>
    public string Version { get; init; } = "";
    /// <summary>
    /// Left at the enum default on every built-in shown here.
    /// </summary>
    public AgentOrigin Origin { get; init; }
    /// <summary>
    /// Only Kimi Code sets flags here; the other built-ins carry the enum default, so no flag tests
    /// true for them.
    /// </summary>
    public AgentCapabilities Capabilities { get; init; }
    /// <summary>
    /// Informational extension metadata; absent on built-ins.
    /// </summary>
    public string? Homepage { get; init; }

    /// <summary>
    /// Project the descriptor's palette through the effective user hue (the
    /// <c>agent-identity-colors</c> slice-3 seam): a non-null hue re-hues the adapter's family
    /// while keeping its saturation/value; ring/label stay derived behind the lightness clamp, and
    /// the authored <see cref="AdapterPaletteSpec.States"/> table is dropped so the reset truly
    /// wins (it was tuned for the native hue). null = palette unchanged — exactly today's look.
    /// </summary>
    public AdapterPaletteSpec PaletteSpec(double? userHue) =>
        userHue is { } h ? Palette with { BaseHue = h, States = null } : Palette;
}

namespace Veltaro.Render;

/// <summary>The theme inside a <see cref="RenderState"/>: its id, palette overrides, brightness,
/// whether key text is hidden, whether key glyphs show, and the per-agent palette specs.</summary>
public sealed record RenderTheme(string Id, Dictionary<string, uint> Palette, double Brightness, bool TextHidden, bool KeyGlyphs,
    Dictionary<string, AgentSpec> Agents);

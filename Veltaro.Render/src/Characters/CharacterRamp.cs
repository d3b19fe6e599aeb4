namespace Veltaro.Render.Characters;

/// <summary>
/// A character's colour ramp for one state: deep, dark, mid, light and highlight,
/// plus the state's accent colour.
/// </summary>
public readonly record struct CharacterRamp(
    uint Deep,
    uint Dark,
    uint Mid,
    uint Light,
    uint Hi,
    uint Accent)
{
    /// <summary>
    /// Any index outside 0 to 4, negative ones included, gives the accent.
    /// </summary>
    public uint Slot(int index) => index switch
    {
        0 => Deep,
        1 => Dark,
        2 => Mid,
        3 => Light,
        4 => Hi,
        _ => Accent,
    };

    /// <summary>
    /// The ramp for a status, or null when the palette has fewer than four stops
    /// for it; a missing fifth stop repeats the fourth, and a missing accent falls
    /// back to the palette's accent for the status.
    /// </summary>
    public static CharacterRamp? For(AgentPalette palette, string status)
    {
        // Fewer than four stops means the ramp is unusable, so the caller gets null rather than a
        // partial ramp.
        if (!palette.Ramps.TryGetValue(status, out var stops) || stops.Length < 4) return null;
        if (!palette.Accents.TryGetValue(status, out uint accent))
            accent = palette.Accent(status);
        return new CharacterRamp(stops[0], stops[1], stops[2], stops[3],
            stops.Length >= 5 ? stops[4] : stops[3],
            accent);
    }
}

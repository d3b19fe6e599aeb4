using System.Linq;
namespace Veltaro.Sessions;

/// <summary>
/// Descriptor-driven palette factory (the migration seam): every renderer consumer gets its
/// adapter palettes from here rather than from the
/// retired static dictionary. A future external adapter is one more descriptor entry — its
/// palette flows through the same map — instead of another consumer rewrite.
/// </summary>
public static class AgentPalettes
{
    /// <summary>
    /// Project <see cref="AgentDescriptor.BuiltIns"/>'s palettes through the effective user
    /// hues (one <see cref="AgentDescriptor.PaletteSpec"/> call per kind), plus any external
    /// (<c>local:</c>) descriptors — each projected through the same per-kind override maps so
    /// a custom hue applies to external adapters exactly like built-ins. The one-alarm outline
    /// projection ("one alarm colour") still applies to every kind.
    /// </summary>
    public static Dictionary<AgentKind, AdapterPaletteSpec> Make(
        IReadOnlyDictionary<AgentKind, double> hues, bool oneAlarmColour = false,
        IEnumerable<AgentDescriptor>? external = null)
    {
        // Built-ins fill the map first, so they always win an id collision with an external
        // descriptor.
        var map = new Dictionary<AgentKind, AdapterPaletteSpec>();
        foreach (var d in AgentDescriptor.BuiltIns)
        {
            // A kind missing from hues gets a null hue and keeps its authored palette and States
            // table.
            var spec = d.PaletteSpec(hues.TryGetValue(d.Id, out var h) ? h : null);
            // The alarm projection is applied after the hue, so a re-hued palette still gets
            // AnchorAttention.
            map[d.Id] = oneAlarmColour ? spec with { AnchorAttention = true } : spec;
        }

        // External ids draw with their own registered palettes; one colliding with a
        // built-in is skipped.
        foreach (var d in external ?? [])
        {
            // Skips duplicates among the externals too: the first descriptor with a given id is
            // kept.
            if (map.ContainsKey(d.Id)) continue;
            var spec = d.PaletteSpec(hues.TryGetValue(d.Id, out var h) ? h : null);
            map[d.Id] = oneAlarmColour ? spec with { AnchorAttention = true } : spec;
        }

        // A new dictionary on every call; changing it does not touch BuiltIns.
        return map;
    }

    /// <summary>
    /// <see cref="Make"/> plus the colour-keys-by-state projection: in
    /// <see cref="ColourKeysBy.State"/> mode every kind keys off the one state palette,
    /// so colour alone encodes state.
    /// </summary>
    public static Dictionary<AgentKind, AdapterPaletteSpec> KeyPalettes(
        ColourKeysBy colourKeysBy, StateColours stateColours,
        IReadOnlyDictionary<AgentKind, double> hues, bool oneAlarmColour = false,
        IEnumerable<AgentDescriptor>? external = null)
    {
        // Make runs even in state mode so the key set (built-ins plus non-colliding externals)
        // stays the same in both modes.
        var palettes = Make(hues, oneAlarmColour, external);
        if (colourKeysBy != ColourKeysBy.State)
        {
            // Kind mode returns the per-kind palettes unchanged.
            return palettes;
        }

        // Built once and shared by every key; the hues and the alarm flag from Make no longer
        // affect the palettes.
        var state = AdapterPaletteSpec.StateMode(stateColours);
        return palettes.ToDictionary(pair => pair.Key, _ => state);
    }

    /// <summary>
    /// The descriptors of every registered + allowed external adapter — the kinds the UI
    /// surfaces (filter, settings rows, mixed-layer legend) draw besides the built-ins.
    /// </summary>
    public static IEnumerable<AgentDescriptor> Drawable(IEnumerable<ExternalAdapterInfo> adapters) =>
        adapters.Where(a => a.IsRegistered && a.Access == ExternalAdapterAccess.Allowed)
                .Select(a => a.Descriptor);
}

using Veltaro.Sessions;

namespace Veltaro.Render;

/// <summary>
/// The renderer's copy of <see cref="AdapterPaletteSpec"/>, its states keyed by wire activity
/// name. It keys palette caches, so equality compares <see cref="States"/> by content.
/// </summary>
public sealed record AgentSpec(double BaseHue, double Chroma, double Lightness, bool AnchorAttention, double? AttentionHue,
    Dictionary<string, uint>? States = null)
{
    public bool Equals(AgentSpec? other) =>
        other is not null && BaseHue.Equals(other.BaseHue) && Chroma.Equals(other.Chroma) &&
        Lightness.Equals(other.Lightness) && AnchorAttention == other.AnchorAttention && AttentionHue.Equals(other.AttentionHue) &&
        ((States is null && other.States is null) ||
         (States is not null && other.States is not null && States.Count == other.States.Count &&
          States.All(kv => other.States.TryGetValue(kv.Key, out uint c) && c == kv.Value)));

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(BaseHue); hash.Add(Chroma); hash.Add(Lightness); hash.Add(AnchorAttention); hash.Add(AttentionHue);
        // Ordered so that equal maps built in different orders hash alike.
        if (States is not null) foreach (var kv in States.OrderBy(kv => kv.Key, StringComparer.Ordinal)) { hash.Add(kv.Key); hash.Add(kv.Value); }
        return hash.ToHashCode();
    }

    /// <summary>The accent this palette gives an activity, or null when it has none.</summary>
    public (byte R, byte G, byte B)? StateBaseRgb(SessionActivity activity)
    {
        if (ExternalAdapterSource.ActivityName(activity) is not { } name ||
            !AgentPalettes.Make(this).Accents.TryGetValue(name, out uint rgb)) return null;
        return ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }
}

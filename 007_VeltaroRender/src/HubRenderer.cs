using Veltaro.Sessions;

namespace Veltaro.Render;

/// <summary>One hub cell&apos;s preview: the same nine-bucket mapping as
/// <see cref="KeypadPainter.StatusBucket"/>
/// plus the session&apos;s own palette and a stable per-session seed.</summary>
public sealed class HubPip
{
    public string Status { get; }

    public double Seed { get; }

    public AgentPalette Palette { get; }

    /// <summary>A bare preview: the nine buckets repeat
    /// <see cref="KeypadPainter.StatusBucket"/>&apos;s mapping
    /// so hub pips reuse the same orb vocabulary without
    /// reaching into render-only state.</summary>
    public HubPip(string status, double seed, AgentPalette palette)
    {
        Status = status;
        Seed = seed;
        Palette = palette;
    }
}

/// <summary>The hub face&apos;s pips: one per slot, from the live
/// session in that slot or the compact status summary. Stateless.</summary>
public static class HubPips
{
    /// <summary>One pip per slot for the first eight grid keys that
    /// name a live session; slots without one stay empty. With no
    /// readable session the compact status summary renders instead.</summary>
    public static HubPip[] Of(RenderState state)
    {
        var hub = state.Hub;
        if (hub is null) return None;
        // Slots beyond the grid's key count are treated as empty.
        var keys = state.Grid?.Keys ?? [];
        var pips = new HubPip[8];
        var readable = false;
        // Fixed at eight slots; keys past the eighth are ignored.
        for (var i = 0; i < 8; i++)
        {
            var k = i < keys.Count ? keys[i] : null;
            // Only keys of kind "session" whose uid has a live tile count; anything else falls
            // back to that slot's empty pip.
            var tile = k?.Kind == "session" && state.Sessions.TryGetValue(k.Uid, out var st) ? st : null;
            if (tile is not null)
            {
                readable = true;
                pips[i] = new HubPip(tile.Status, OrbSeeds.OfUid(k!.Uid),
                    AgentPalettes.Of(state.Theme, tile.Agent));
            }
            else pips[i] = None[i];
        }
        // A readable row (any live tile) is the source of truth; with
        // no readable tiles the compact summary still renders the
        // summary-wide status pips.
        return readable ? pips : Summary(state.Theme, hub);
    }

    /// <summary>The compact compatibility view: one orb per status
    /// bucket, no page numbers, no fabricated swarm members.</summary>
    public static HubPip[] Summary(RenderTheme theme, HubState hub) =>
        Enumerable.Range(0, 8).Select(i =>
        {
            // Summary slots with a null or empty status render as empty pips.
            var status = i < hub.PageStatuses.Count ? hub.PageStatuses[i] : null;
            return string.IsNullOrEmpty(status)
                ? None[i]
                : new HubPip(status, 0.3 + i * 1.2,
                    AgentPalettes.Of(theme, i < hub.PageAgents.Count ? hub.PageAgents[i] : ""));
        }).ToArray();

    /// <summary>
    /// Shared static instances; callers must not mutate the array they get back.
    /// </summary>
    public static readonly HubPip[] None = Enumerable.Range(0, 8)
        .Select(_ => new HubPip("empty", 0, AgentPalettes.Reference))
        .ToArray();
}

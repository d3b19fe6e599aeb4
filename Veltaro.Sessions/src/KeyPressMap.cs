using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.Sessions;

/// <summary>
/// Keeps each key pressed inside the handover window assigned to the agent behind it when the lane re-sorts.
/// The visible lane order still follows the sort; only the key that was pressed stays with its agent
/// for the handover window while the new lane order catches up.
/// </summary>
public sealed class KeyPressMap
{
    /// <summary>
    /// Call after every rescan. Rebuilds the key map from the new sort, expires old handovers, then
    /// records a handover for each key whose agent changed.
    /// </summary>
    public void Update(System.Collections.Generic.IReadOnlyList<SessionSnapshot> sessions, System.DateTimeOffset now, TopicPlacement? placement = null)
    {
        // Key to UID map built from the incoming sort, deduped first-match-wins
        System.Collections.Generic.Dictionary<int, SessionSnapshot> next = new();
        // The per session fixed key when pinned else the sort slot
        foreach (SessionSnapshot session in sessions.OrderBy(s => (s.Slot, s.Host, s.Id)))
        {
            // A placement that lacks this session's UID yields -1, so the session gets no key;
            // without a placement the sort slot is the key.
            int key = placement?.Slots.TryGetValue(session.Uid, out int pinned) == true ? pinned : placement is null ? session.Slot : -1;
            if (key >= 0 && !next.ContainsKey(key))
                next[key] = session;
        }
        // Expired handovers are dropped before new ones are recorded, so chaining only reuses a
        // Previous that is still inside the window.
        handovers = handovers
            .Where(kv => now - kv.Value.At < HandoverWindow)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // The union covers keys that emptied as well as keys that filled, so both get a handover.
        foreach (int key in current.Keys.Union(next.Keys))
        {
            SessionSnapshot? wasOnKey = current.GetValueOrDefault(key);
            // An unchanged UID, including empty on both sides, starts no handover and leaves any
            // running window untouched.
            if (wasOnKey?.Uid == next.GetValueOrDefault(key)?.Uid) continue;
            // A handover chains by keeping the first recorded previous (if any in the window)
            SessionSnapshot? keep = handovers.GetValueOrDefault(key)?.Previous ?? wasOnKey;
            // The timestamp restarts at now while Previous stays the first holder, so chained
            // changes extend the window.
            handovers[key] = new Handover(keep, now);
        }
        current = next;
    }

    /// <summary>
    /// Which agent the key is showing right now: inside its handover window that is the agent it was pressed with (null when the key was empty, or when that agent is no longer live); outside it that is the live lane's agent.
    /// When a topic placement is in play this reads the pinned assignment instead: the key is the agent and the lane is checked only for liveness.
    /// </summary>
    public SessionSnapshot? SessionAtKey(int key, int page, System.Collections.Generic.IReadOnlyList<SessionSnapshot> sessions, System.DateTimeOffset now, TopicPlacement? placement = null)
    {
        // Keys outside 0..7 have no slot; eight keys per page also sets the slot arithmetic below.
        if (key < 0 || key >= 8) return null;
        // Handovers are stored by absolute slot, e.g. page 2, key 3 is slot 19.
        int slot = page * 8 + key;
        if (handovers.TryGetValue(slot, out Handover? handover) && now - handover.At < HandoverWindow)
        {
            if (handover.Previous is null) return null;
            // The pressed agent is looked up in the live list, so one that has left returns null
            // rather than a stale snapshot.
            return sessions.FirstOrDefault(s => s.Uid == handover.Previous.Uid);
        }
        if (placement is not null)
        {
            string? pinned = placement.UidAt(key, page);
            return pinned is null ? null : sessions.FirstOrDefault(s => s.Uid == pinned);
        }
        return PadLayoutPlanner.SessionAtKey(key, page, sessions);
    }

    private Dictionary<int, SessionSnapshot> current = new();
    // A per-slot handover {Previous, At}. A new handover keeps the previous of an unfinished window
    // so a quick three-agent reshuffle still shows the slot's original holder.
    private Dictionary<int, Handover> handovers = new();
    /// <summary>
    /// Shared with key travel timing so the hold lasts as long as the lane animation.
    /// </summary>
    private static readonly TimeSpan HandoverWindow = TimeSpan.FromSeconds(KeyTravelTiming.Handover);

    private sealed record Handover(SessionSnapshot? Previous, System.DateTimeOffset At);
}

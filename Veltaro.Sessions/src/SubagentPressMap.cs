using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.Sessions;

/// <summary>
/// Same as <see cref="KeyPressMap"/> one level down: keeps each helper chip pressed
/// inside the handover window assigned to the helper behind it when a rescan re-sorts one parent's helpers.
/// One map per parent, discarded when the parent leaves the live snapshot.
/// </summary>
public sealed class SubagentPressMap
{
    /// <summary>Call after every rescan with the live sessions; drops helpers whose parent left.</summary>
    public void Update(IReadOnlyList<SessionSnapshot> sessions, DateTimeOffset now)
    {
        // Maps for parents missing from the live list are discarded before updating, so a
        // returning parent starts fresh.
        parents = parents
            .Where(kv => sessions.Any(s => s.Uid == kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        foreach (SessionSnapshot parent in sessions)
        {
            // An existing map is reused so its handovers survive across rescans.
            KeyPressMap map = parents.GetValueOrDefault(parent.Uid) ?? new KeyPressMap();
            // Helpers are turned into session snapshots so KeyPressMap can sort and key them like
            // top-level agents.
            map.Update(parent.Subagents.Select(s => PadLayoutPlanner.HelperSnapshot(s, parent)).ToList(), now);
            parents[parent.Uid] = map;
        }
    }

    /// <summary>Which helper the chip shows right now: inside its window that is the helper it was pressed with, else the live page's.</summary>
    public SubagentSnapshot? SubagentAtKey(int key, int page, SessionSnapshot parent, DateTimeOffset now)
    {
        // A parent not seen by Update yet has no map and shows no helper.
        if (!parents.TryGetValue(parent.Uid, out KeyPressMap? map)) return null;
        List<SessionSnapshot> live = parent.Subagents.Select(s => PadLayoutPlanner.HelperSnapshot(s, parent)).ToList();
        SessionSnapshot? pressed = map.SessionAtKey(key, page, live, now);
        // The chosen snapshot is mapped back to the helper record by comparing derived UIDs.
        return pressed is null ? null : parent.Subagents.FirstOrDefault(s => PadLayoutPlanner.HelperSnapshot(s, parent).Uid == pressed.Uid);
    }

    private Dictionary<string, KeyPressMap> parents = new();
}

namespace Veltaro.Sessions;

/// <summary>
/// Focus navigation over the hub's session order: next/prev steps stop at the ends of
/// the order, and first-waiting defers to the hub summary.
/// </summary>
public static class FocusNavigator
{
    /// <summary>Position of the agents part among the pad layout's focus parts.</summary>
    public static readonly int? AgentsKey = Array.IndexOf(PadLayoutPlanner.FocusParts, new FocusPart.Agents());

    /// <summary>The first session asking for attention, as the hub summary picks it.</summary>
    public static SessionSnapshot? FirstWaiting(IReadOnlyList<SessionSnapshot> sessions) =>
        HubSummary.FirstWaiting(sessions);

    /// <summary>Sort by slot, host and id, then walk one step from uid as StepInOrder does.</summary>
    public static SessionSnapshot? Step(string? uid, int delta, IReadOnlyList<SessionSnapshot> sessions)
    {
        // Slot, then host, then id gives a fixed order even when slots tie.
        var ordered = sessions.OrderBy(s => s.Slot).ThenBy(s => s.Host).ThenBy(s => s.Id).ToList();
        return StepInOrder(uid, delta, ordered);
    }

    /// <summary>Walk an ALREADY SORTED order one step, stopping at either end; an uid off the
    /// board (or none) falls to the natural end.</summary>
    public static SessionSnapshot? StepInOrder(string? uid, int delta, IReadOnlyList<SessionSnapshot> ordered)
    {
        if (ordered.Count == 0)
        {
            return null;
        }
        // Uid is compared by exact equality, so a null uid only matches a session whose Uid is
        // null.
        var index = -1;
        for (var i = 0; i < ordered.Count; i++)
        {
            if (ordered[i].Uid == uid)
            {
                index = i;
                break;
            }
        }
        if (index < 0)
        {
            // With no match, stepping forward or by zero starts at the first session and stepping
            // back starts at the last.
            return delta >= 0 ? ordered[0] : ordered[^1];
        }
        // Clamped, not wrapped: stepping past either end stays on the end session, e.g. index 2 of
        // 3 with delta +1 stays at 2.
        return ordered[Math.Max(0, Math.Min(ordered.Count - 1, index + delta))];
    }
}

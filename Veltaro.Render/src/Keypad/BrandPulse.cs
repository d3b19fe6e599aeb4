using System.Linq;
using Veltaro.Sessions;

namespace Veltaro.Render.Keypad;

public readonly record struct HubAgentTotal(AgentKind Agent, int Count, uint Ink);

/// <summary>
/// Hub card: session counts by phase, the first waiting session's name and
/// per-agent totals. AgentCells shows up to four agents, or three plus a
/// combined "+N" cell. Equality ignores Study and compares Agents item by item.
/// </summary>
public sealed record HubText(int Waiting, int Working, int Errors, int Done, string FirstWaitingName,
    IReadOnlyList<HubAgentTotal> Agents, HubDesignStudy? Study = null)
{
    public List<(string, uint, bool)> AgentCells
    {
        get
        {
            // Five or more agents leave room for only three cells plus the combined one; exactly
            // four fit without one.
            int shown = Agents.Count > 4 ? 3 : 4;
            List<(string, uint, bool)> cells = Agents.Take(shown).Select(a => (Capped(a.Count), a.Ink, true)).ToList();
            if (Agents.Count > 4)
                cells.Add(("+" + Capped(Agents.Skip(3).Sum(a => a.Count)), 0xA39482u, false));
            return cells;
        }
    }

    public bool Equals(HubText? o) =>
        o is not null && Waiting == o.Waiting && Working == o.Working && Errors == o.Errors && Done == o.Done
        && FirstWaitingName == o.FirstWaitingName && Agents.SequenceEqual(o.Agents);

    /// <summary>
    /// Hashes only Agents.Count, which keeps equal values hashing alike because equality compares
    /// the items in sequence.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Waiting, Working, Errors, Done, FirstWaitingName, Agents.Count);

    /// <summary>
    /// Counts above 99 show as "99+" to fit the cell.
    /// </summary>
    internal static string Capped(int n) => n <= 99 ? n.ToString() : "99+";
}

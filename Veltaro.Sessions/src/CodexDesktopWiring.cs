using System.Text;

namespace Veltaro.Sessions;

/// <summary>Joins Codex Desktop SSH bus discovery with hook-capable remote rows.</summary>
public static class CodexDesktopWiring
{
    /// <summary>Percent-encodes the alias (UTF-8, unreserved characters kept) into a stable discovered-host ID.</summary>
    public static string RemoteHostID(string alias)
    {
        // Every ID carries this prefix, so a discovered-host ID can be told from other host IDs by
        // its start alone.
        var sb = new StringBuilder("remote-ssh-discovered:");
        // Encoding works on UTF-8 bytes, so a non-ASCII character becomes several escapes; "a b"
        // maps to "remote-ssh-discovered:a%20b".
        foreach (var b in Encoding.UTF8.GetBytes(alias))
            sb.Append(b < 128 && "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_.!~*'()".IndexOf((char)b) >= 0 ? ((char)b).ToString() : $"%{b:X2}");
        return sb.ToString();
    }

    /// <summary>
    /// Flattened candidate row: the remote path builds these without holding a full thread state.
    /// </summary>
    public sealed record RemoteCandidate(string Alias, string Id, CodexThreadKind Kind, string Originator, DateTimeOffset LastActivityAt, bool LooksBusy);

    public static RemoteCandidate Candidate(string alias, CodexThreadState t)
        => new(alias, t.Id, t.Meta?.Kind ?? t.DbKind, t.Originator, t.LastActivityAt, t.LooksBusy);

    /// <summary>A thread needs a bus entry when it's already non-idle, or was
    /// active within the expanded recency window. Local idle Desktop threads
    /// whose hook update is old must still be probed — otherwise the lazy
    /// prime would never engage, the UI would rank them by raw staleness, and
    /// the orb/toast would show a long-gone thread as if it were newly
    /// busy/waiting (the product failure this whole pipeline exists to fix).
    /// The window is the caller-supplied recency: the builder decision-gate
    /// window, enlarged exactly as it is for rank.</summary>
    public static List<CodexDesktopBusSource.ThreadTarget> Targets(
        IEnumerable<CodexThreadState> local, IEnumerable<(string Alias, CodexThreadState Thread)> remote,
        IReadOnlySet<string> waiting, DateTimeOffset now, double recency)
        => Targets(local,
            remote.Select(r => Candidate(r.Alias, r.Thread)),
            waiting, now, recency);

    /// <summary>Testable form: primitive candidates, no SSH reads needed.</summary>
    public static List<CodexDesktopBusSource.ThreadTarget> Targets(
        IEnumerable<CodexThreadState> local, IEnumerable<RemoteCandidate> remote,
        IReadOnlySet<string> waiting, DateTimeOffset now, double recency)
    {
        // A candidate survives only if it is a user session from the Desktop originator and is
        // waiting, busy, or active within recency seconds; a null kind counts as not user.
        var all = local.Select(t => ("local", Candidate("local", t)))
            .Concat(remote.Select(r => (RemoteHostID(r.Alias), r))).ToList()
            .Where(x => (x.Item2.Kind?.IsUser ?? false) && x.Item2.Originator == "Codex Desktop" && (waiting.Contains(x.Item2.Id) || x.Item2.LooksBusy || (now - x.Item2.LastActivityAt).TotalSeconds <= recency))
            .ToList();
        // Ids are globally unique (their file names would collide otherwise)
        // and targets carry no host, so a duplicate id reachable on two hosts
        // must be excluded entirely — a blind pick could reopen the same file
        // the discovery map dropped on the other host.
        var counts = all.GroupBy(x => x.Item2.Id)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        // A duplicated id drops every copy, not all but one, so an id seen on both local and a
        // remote host gets no target at all.
        return all.Where(x => counts[x.Item2.Id] == 1)
            // Recency order, waiting first, hard cap: this list must be
            // bounded on its own — appended caller-side it would land past a
            // consumer cap that truncated an unordered input, and the brand
            // new waiting thread (the only one that may block a turn) would
            // be the one that never gets a bus entry.
            .OrderByDescending(x => waiting.Contains(x.Item2.Id)).ThenByDescending(x => x.Item2.LastActivityAt)
            .Take(64)
            .Select(x => new CodexDesktopBusSource.ThreadTarget(x.Item2.Id, x.Item1, x.Item2.LastActivityAt)).ToList();
    }
}

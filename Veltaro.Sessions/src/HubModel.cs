namespace Veltaro.Sessions;

/// The accessible view of the Host hub: counts of sessions by activity, the
/// page being viewed and its paging mode. Built from the same state the
/// renderer and the accessibility server read, so the structure announced to
/// a screen reader always matches what is on screen.
public sealed record HubSummary
{
    public IReadOnlyDictionary<SessionActivity, int> Counts { get; init; }
    public IReadOnlyDictionary<AgentKind, int> AgentCounts { get; init; }
    public IReadOnlyList<SessionActivity> PageActivities { get; init; }
    public int Page { get; init; }
    public int PageCount { get; init; }
    public string ModeLabel { get; init; }
    public IReadOnlyList<AgentKind> PageAgents { get; init; }
    public AgentKind? LeadAgent { get; init; }
    public string FirstWaitingName { get; init; }

    /// A waiting session's home slot is where keyboard focus moves when the
    /// user jumps to it; the jump target only exists while something is waiting.
    public HubWaitingTarget WaitingTarget { get; init; }
    public HubNavigationTarget GlobalTarget { get; init; }
    public string ActiveTopicID { get; init; }
    public string ActiveTopicName { get; init; }
    public bool ActiveTopicEmpty { get; init; }
    public IReadOnlyList<string> NavigationUIDs { get; init; } = Array.Empty<string>();

    public HubSummary(
        IReadOnlyDictionary<SessionActivity, int> counts,
        IReadOnlyList<SessionActivity> pageActivities,
        int page,
        int pageCount,
        string modeLabel,
        IReadOnlyList<AgentKind> pageAgents = null,
        AgentKind? leadAgent = null,
        IReadOnlyDictionary<AgentKind, int> agentCounts = null,
        string firstWaitingName = null)
    {
        Counts = counts;
        PageActivities = pageActivities;
        Page = page;
        PageCount = pageCount;
        ModeLabel = modeLabel;
        PageAgents = pageAgents ?? Array.Empty<AgentKind>();
        LeadAgent = leadAgent;
        AgentCounts = agentCounts ?? new Dictionary<AgentKind, int>();
        FirstWaitingName = firstWaitingName;
    }

    public HubSummary(IReadOnlyList<SessionSnapshot> sessions, int page, string modeLabel)
    {
        // Counts each Uid once, keeping its first snapshot, so a session listed twice is not
        // counted twice. Page lists below are not deduplicated.
        Counts = sessions.GroupBy(s => s.Uid).Select(g => g.First())
            .GroupBy(s => s.Activity).ToDictionary(g => g.Key, g => g.Count());
        AgentCounts = sessions.GroupBy(s => s.Uid).Select(g => g.First()).GroupBy(s => s.Agent)
            .ToDictionary(g => g.Key, g => g.Count());
        ModeLabel = modeLabel;
        const int perPage = 8;
        // With no sessions, maxSlot is -1. -1 / 8 is 0 in integer division, so pageCount becomes 1
        // and clamped stays 0.
        var maxSlot = sessions.Count == 0 ? -1 : sessions.Max(s => s.Slot);
        // Pages come from the highest slot, not the number of sessions. With slots 0 and 17,
        // maxSlot / 8 + 1 gives 3 pages even though page 1 is empty.
        var pageCount = Math.Max(1, maxSlot / perPage + 1);
        // An out-of-range page request lands on the nearest real page, so Page is always in
        // 0..PageCount-1.
        var clamped = Math.Clamp(page, 0, pageCount - 1);
        var onPage = sessions.Where(s => s.Slot / perPage == clamped).OrderBy(s => s.Slot).ToArray();
        PageActivities = onPage.Select(s => s.Activity).ToArray();
        Page = clamped;
        PageCount = pageCount;
        PageAgents = onPage.Select(s => s.Agent).ToArray();
        LeadAgent = Lead(sessions)?.Agent;
        // This is the first waiting session on the shown page only. WaitingTarget below is
        // fleet-wide and may point to another page.
        FirstWaitingName = onPage.FirstOrDefault(s => s.Activity.IsWaiting())?.Title;
        NavigationUIDs = OrderedNavigationUIDs(sessions);
        if (FirstWaiting(sessions) is { } waiting)
            WaitingTarget = new HubWaitingTarget(waiting.Uid, waiting.Title, waiting.Agent, waiting.Host, waiting.Slot / perPage, pageCount);
    }

    static IReadOnlyList<string> OrderedNavigationUIDs(IReadOnlyList<SessionSnapshot> sessions)
    {
        var seen = new HashSet<string>();
        var ordered = new List<string>();
        // Ordering by slot, then host, then id keeps navigation stable when several sessions share
        // a slot. The first occurrence of each Uid wins.
        foreach (var session in sessions.OrderBy(s => (s.Slot, s.Host, s.Id)))
            if (seen.Add(session.Uid))
                ordered.Add(session.Uid);
        return ordered;
    }

    /// The earliest waiting: fleet-wide, deterministic, not the filtered view.
    public static SessionSnapshot FirstWaiting(IReadOnlyList<SessionSnapshot> sessions) =>
        sessions.Where(s => s.Activity.IsWaiting()).MinBy(s => (s.Slot, s.Host, s.Id));

    /// The hub's lead session: earliest waiting; else error > working >
    /// finished > other online; null only when nothing runs. One pure rule.
    public static SessionSnapshot Lead(IReadOnlyList<SessionSnapshot> sessions)
    {
        var waiting = FirstWaiting(sessions);
        if (waiting is not null) return waiting;
        // Ties within a slot are also broken by agent before host and id. This lets Lead pick a
        // different session than FirstWaiting would within the same slot.
        var ordered = sessions.OrderBy(s => (s.Slot, s.Agent.RawValue, s.Host, s.Id)).ToArray();
        SessionActivity[] workingTiers = [SessionActivity.Starting, SessionActivity.Thinking, SessionActivity.Tool,
            SessionActivity.Streaming, SessionActivity.Compacting];
        return ordered.FirstOrDefault(s => s.Activity == SessionActivity.Error)
            ?? ordered.FirstOrDefault(s => workingTiers.Contains(s.Activity))
            ?? ordered.FirstOrDefault(s => s.Activity == SessionActivity.Done)
            ?? ordered.FirstOrDefault(s => s.Activity != SessionActivity.Offline && s.Activity != SessionActivity.Empty);
    }

    /// <summary>
    /// Sums every activity for which IsWaiting is true. Zero when nothing waits.
    /// </summary>
    public int WaitingCount => Counts.Where(kv => kv.Key.IsWaiting()).Sum(kv => kv.Value);

    /// Value equality including the dictionary and sequence members, for change detection.
    public bool Equals(HubSummary other) => other is not null
        && Page == other.Page && PageCount == other.PageCount && ModeLabel == other.ModeLabel
        && LeadAgent == other.LeadAgent && FirstWaitingName == other.FirstWaitingName
        && ActiveTopicID == other.ActiveTopicID && ActiveTopicName == other.ActiveTopicName && ActiveTopicEmpty == other.ActiveTopicEmpty
        && Counts.Count == other.Counts.Count && Counts.All(kv => other.Counts.TryGetValue(kv.Key, out var v) && v == kv.Value)
        && AgentCounts.Count == other.AgentCounts.Count && AgentCounts.All(kv => other.AgentCounts.TryGetValue(kv.Key, out var v) && v == kv.Value)
        && PageActivities.SequenceEqual(other.PageActivities) && PageAgents.SequenceEqual(other.PageAgents)
        && NavigationUIDs.SequenceEqual(other.NavigationUIDs)
        && Equals(WaitingTarget, other.WaitingTarget) && Equals(GlobalTarget, other.GlobalTarget);

    /// <summary>
    /// Hashes only fields that Equals also compares, so equal summaries always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Page, PageCount, ModeLabel);
}

public sealed record HubWaitingTarget(string Uid, string Name, AgentKind Agent, string Host, int Page, int PageCount)
{
    /// Empty for a single page, so the announcement speaks only when paging exists.
    public string Destination => PageCount <= 1 ? "" : $"Page {Page + 1} of {PageCount}";
    /// <summary>
    /// Only the exact string "local" counts as local. A null host counts as remote.
    /// </summary>
    public bool IsRemote => Host != "local";
}

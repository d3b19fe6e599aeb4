namespace Veltaro.Render;

/// <summary>One session as the tile UI sees it.</summary>
public sealed record SessionTile(
    string Uid,
    string Title,
    string Agent,
    string Provider,
    string Status,     // wire status: starting/thinking/tool/streaming/compacting/done/waitingPermission/waitingQuestion/error
    string State,
    long SinceMs,
    bool TimerActive,
    string Tool,
    string ToolKind,
    IReadOnlyList<string> Lines,
    int Subagents,
    string Host,
    string Model,
    long Seed)
{
    /// <summary>The tile's timer as of hostNowMs, in whole seconds.</summary>
    public string TimerLabel(long hostNowMs) =>
        SessionTimers.Elapsed((hostNowMs - SinceMs) / 1000L, TimerActive);

    /// <summary>
    /// Records compare list members by reference, so Lines is compared element by element here; two
    /// tiles built with equal but distinct line lists count as equal.
    /// </summary>
    public bool Equals(SessionTile? o) =>
        o is not null
        && Uid == o.Uid
        && Title == o.Title
        && Agent == o.Agent
        && Provider == o.Provider
        && Status == o.Status
        && State == o.State
        && SinceMs == o.SinceMs
        && TimerActive == o.TimerActive
        && Tool == o.Tool
        && ToolKind == o.ToolKind
        && Lines.SequenceEqual(o.Lines)
        && Subagents == o.Subagents
        && Host == o.Host
        && Model == o.Model
        && Seed == o.Seed;

    /// <summary>
    /// Hashes only a subset of the fields Equals checks, which keeps equal tiles hashing alike;
    /// tiles differing only in the other fields share a hash.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Uid, Title, Status, State, SinceMs, Tool);
}

/// <summary>The hub face's aggregates.</summary>
public sealed record HubState(
    string Title,
    string State,
    string Status,
    int Page,
    int PageCount,
    string PageLabel,
    IReadOnlyDictionary<string, int> Counts,
    IReadOnlyList<string> PageStatuses,
    IReadOnlyList<string> PageAgents,
    string LeadAgent,
    IReadOnlyList<string> Lines,
    string ExitLine,
    IReadOnlyList<string> WaitingNames,
    string? WaitingTargetName = null,
    bool TopicActive = false)
{
    /// <summary>
    /// A status absent from Counts counts as zero, so partial or empty count maps are fine.
    /// </summary>
    private int C(string k) => Counts.TryGetValue(k, out int v) ? v : 0;
    public int Waiting => C("waitingPermission") + C("waitingQuestion");
    public int Errors => C("error");
    /// <summary>
    /// Every wire status except done, error and the two waiting states counts as working.
    /// </summary>
    public int Working => C("starting") + C("thinking") + C("tool") + C("streaming") + C("compacting");
    public int Done => C("done");
}

/// <summary>The grid's identity for one tile.</summary>
public sealed record GridKey(string Kind, string Uid);

/// <summary>The resolved grid: its mode, which page is showing, the page
/// count, and every slot's content.</summary>
public sealed record GridState(string Mode, int Page, int PageCount, IReadOnlyList<GridKey?> Keys);

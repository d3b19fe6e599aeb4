namespace Veltaro.Sessions;

/// <summary>
/// Read-only view of one subagent, surfaced to consumers.
///
/// A subagent belongs to a parent pane: <see cref="ParentUID"/> is the pane's UID. Subagent UIDs
/// nest under that, as <c>"{ParentUID}/{Id}"</c>, so the UID prefix already records the hierarchy.
/// </summary>
public sealed record SubagentSnapshot
{
    /// <summary>
    /// How long a finished subagent stays visible.
    /// </summary>
    public static readonly TimeSpan DoneDecay = TimeSpan.FromSeconds(30);
    /// <summary>Parent-unique.</summary>
    public required string Id { get; init; }

    /// <summary>
    /// The owning pane's UID.
    /// </summary>
    public required string ParentUID { get; init; }

    /// <summary>
    /// Globally unique: <c>"{ParentUID}/{Id}"</c>.
    /// </summary>
    public string Uid => $"{ParentUID}/{Id}";

    /// <summary>Human-readable name (e.g. `Explore`, `Plan`, `researcher`).</summary>
    public required string Name { get; init; }

    /// <summary>Agent type, one of the built-in types or a custom one.</summary>
    public string? AgentType { get; init; }

    /// <summary>Current activity of the subagent.</summary>
    public SessionActivity Activity { get; init; }

    /// <summary>Originating instant of the current <see cref="Activity"/>.</summary>
    public DateTimeOffset ActivitySince { get; init; }

    /// <summary>Instant the subagent started.</summary>
    public DateTimeOffset StartedAt { get; init; }

    /// <summary>Raw identifier of the tool currently in flight (e.g. `Bash`, `Read`), verbatim as the source emitted it.</summary>
    public string? ToolLabel { get; init; }

    /// <summary>Kind of the tool currently in flight.</summary>
    public ToolKind? ToolKind { get; init; }


    /// <summary>Most recent message text of this agent.</summary>
    public string? MessageText { get; init; }

    /// <summary>Concise derived status.</summary>
    public string? StatusDetail { get; init; }

    /// <summary>
    /// Instant of the most recent activity.
    /// </summary>
    public required DateTimeOffset LastActivityAt { get; init; }

    /// <summary>Instant the subagent finished; null while it is still live.</summary>
    public DateTimeOffset? DoneAt { get; init; }

    /// <summary>Zero-based display position.</summary>
    public int Slot { get; init; }

    /// <summary>True when the subagent runs in the background.</summary>
    public bool IsBackground { get; init; }

    /// <summary>Human-readable detail text.</summary>
    public string? Detail { get; init; }
}

/*
 * Pairs a topic definition with member UIDs, placement and status counts; Total derives from
 * membership, and equality compares sets and placement by content.
 */
namespace Veltaro.Sessions;

public sealed record TopicSnapshot
{
    public required TopicDefinition Definition { get; init; }

    public IReadOnlySet<string> MemberUIDs { get; init; } = new HashSet<string>();

    public TopicPlacement Placement { get; init; } = new();

    public int Waiting { get; set; }

    public int Working { get; set; }

    public int Remote { get; set; }

    public int Total => MemberUIDs.Count;

    /// <summary>
    /// False for an empty topic, so zero remote among zero members never counts as remote-only.
    /// </summary>
    public bool RemoteOnly => Total > 0 && Remote == Total;

    public bool Equals(TopicSnapshot? other) =>
        other is not null && Definition.Equals(other.Definition)
        && Waiting == other.Waiting && Working == other.Working && Remote == other.Remote
        && MemberUIDs.SetEquals(other.MemberUIDs) && Placement.Equals(other.Placement);

    public override int GetHashCode() => HashCode.Combine(Definition, Waiting, Working, Remote);
}

/*
 * Topic description with init-only properties and required id, selector and name; All builds the
 * catch-all topic.
 */
namespace Veltaro.Sessions;

public sealed record TopicDefinition
{
    public required string Id { get; init; }

    public TopicGrouping Grouping { get; init; } = TopicGrouping.None;

    public required string Selector { get; init; }

    public required string Name { get; init; }

    public VeltaroColor Color { get; init; }

    public int Rank { get; init; }

    /// <summary>
    /// Each access builds a new record and reads Name from TopicCopy.Text again.
    /// </summary>
    public static TopicDefinition All => new()
    {
        Id = "all", Grouping = TopicGrouping.None, Selector = "all",
        Name = TopicCopy.Text("topics.all"), Color = new VeltaroColor(0x9C_8F_80),
    };
}

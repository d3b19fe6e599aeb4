namespace Veltaro.Sessions;

/// <summary>
/// One planned pad page: the nine key faces with the mode they are drawn in, the grid page
/// the plan sits on (clamped, so returning to the grid lands on a page that exists), how many
/// grid pages there are, and the topic view when topics are shown.
/// </summary>
public sealed record PadPlan
{
    public required PadLayout Layout { get; init; }
    public int Page { get; init; }
    public int PageCount { get; init; } = 1;
    public TopicPresentation? Topics { get; init; }

    /// <summary>The mode the layout is drawn in.</summary>
    public PadMode Mode => Layout.Mode;
}

/// <summary>
/// Session slots per grid page: keys 0..7 carry sessions, key 8 is the hub.
/// </summary>
public static class GridSlots
{
    public const int Count = 8;
}

namespace Veltaro.Sessions;

/// <summary>
/// The count of subagents: how many this page shows out of the total, and the paging.
/// </summary>
/// <param name="Shown">The children on this page.</param>
/// <param name="Total">The children in all.</param>
/// <param name="Page">This page's 0-based index.</param>
/// <param name="PageCount">The number of pages.</param>
public sealed record SubagentsSummary(int Shown, int Total, int Page, int PageCount)
{
    /// <summary>
    /// The count as <c>"Shown of Total"</c>, e.g. <c>"2 of 9"</c>.
    /// </summary>
    public string CountText => $"{Shown} of {Total}";

    /// <summary>
    /// The page indicator, <c>"Page N of M"</c> with <c>N</c> 1-based, or
    /// <see langword="null"/> when there is only one page.
    /// </summary>
    public string? PageText => PageCount <= 1 ? null : $"Page {Page + 1} of {PageCount}";
}

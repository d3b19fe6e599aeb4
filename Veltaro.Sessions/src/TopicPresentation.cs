/*
 * Immutable record holding the grouping, active topic, picker paging state, revision counters and
 * entries the topic display shows.
 */
namespace Veltaro.Sessions;

public sealed record TopicPresentation(
    TopicGrouping Grouping,
    TopicSnapshot Active,
    ulong NavigationRevision,
    bool PickerOpen,
    ulong PickerEpoch,
    int PickerPage,
    int PickerPageCount,
    ulong CatalogRevision,
    IReadOnlyList<TopicSnapshot> Entries,
    HubNavigationTarget GlobalTarget);

namespace Veltaro.Sessions;

/// Exact navigation request for one known session.
public sealed record HubNavigationTarget(
    string SessionUID, string? DisplayName, AgentKind Agent, string? RemoteHost,
    string DestinationTopicID, string DestinationTopicName,
    int DestinationPage, int DestinationPageCount, ulong PresentationRevision);

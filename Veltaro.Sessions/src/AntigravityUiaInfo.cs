namespace Veltaro.Sessions;

/// The input for Antigravity identity: the UI automation element's control
/// type and, when it is a link, its URL, plus whether it sits in a
/// conversation row.
public sealed record AntigravityUiaInfo(
	AntigravityUiaControl Control,
	string? Url = null,
	bool InRow = false);

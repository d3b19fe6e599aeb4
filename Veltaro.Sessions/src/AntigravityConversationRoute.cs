namespace Veltaro.Sessions;

/// One Antigravity conversation route, produced by
/// <see cref="AntigravityConversationRoute.Make"/> from a validated
/// conversation id; <see cref="Path"/> is the app's `/c/{cascade}` path.
public sealed record AntigravityConversationRoute(string CascadeID)
{
	public string Path => "/c/" + CascadeID;

	public static AntigravityConversationRoute? Make(AgentKind agent, string sessionID)
	{
		// Other agents never get a route.
		if (agent != AgentKind.Antigravity) return null;
		// Only a 36-character hyphenated GUID of hex digits passes, so Path never carries slashes
		// or query text.
		if (sessionID is not { Length: 36 }
			|| !System.Guid.TryParseExact(sessionID, "D", out var guid)
			|| !sessionID.All(c => c == '-' || Uri.IsHexDigit(c)))
		{
			return null;
		}
		return new AntigravityConversationRoute(sessionID);
	}
}

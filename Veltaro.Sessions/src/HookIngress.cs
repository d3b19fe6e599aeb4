namespace Veltaro.Sessions;

/// <summary>
/// Loopback hook endpoints. Path is matched exactly; hosts vary by
/// agent (Claude Code, the Veltaro shim) so no host check—the
/// server binds loopback and the token gates the events.
/// </summary>
public enum HookRouteKind
{
    /// <summary>
    /// Paths are compared exactly, so any difference in case or a trailing slash misses the route.
    /// </summary>
    Respond,
    Hook,
    Hold,
}

/// <summary>
/// A hook body must be a JSON object with a session id and an event name.
/// </summary>
public enum HookDecodeError
{
    NotJSONObject,
    MissingSessionID,
    MissingEventName,
}

public static class HookServerConstants
{
    /// <summary>
    /// Claude 2.1.118 names this tool `AskUserQuestion`. The
    /// `PermissionRequest` hook never fires for it (the native prompt is
    /// the answer surface), so the gateway treats a `PreToolUse` carrying
    /// it as the question event — and never as an approval.
    /// </summary>
    public const string QuestionTool = "AskUserQuestion";

    /// <summary>
    /// Parked decisions with no reply inside these windows are
    /// released (host falls back to its native prompt).
    /// </summary>
    public const double ApprovalMaxAge = 120;
    /// <summary>
    /// Questions wait five times longer than approvals, 600 against 120.
    /// </summary>
    public const double QuestionMaxAge = 600;
}

using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>The platform identity used to bring a local session's terminal forward.</summary>
/// <remarks>A session without a usable identity gets no request. For Codex without a process ID, the session ID
/// serves as a fallback search key.</remarks>
public sealed record TerminalFocusRequest(int? Pid, string? CodexSessionID)
{
    public static TerminalFocusRequest? Make(SessionSnapshot session, bool enabled)
    {
        // Only local sessions of the two supported agents can produce a focus request.
        if (!enabled || session.Host != "local") return null;
        if (session.Agent != AgentKind.ClaudeCode && session.Agent != AgentKind.Codex) return null;
        // A PID of 0 or 1 names no usable process, so such a session gets no request at all, not
        // even the Codex fallback.
        if (session.Pid is { } pid) return pid > 1 ? new TerminalFocusRequest(pid, null) : null;
        // A Codex event without its wrapper's actual PID may still identify the terminal if a later same-session
        // wrapper event lets the app connect that recorded wrapper's process ancestry. Any other missing-PID snapshot
        // has no correlation enough to warrant focus.
        return session.Agent == AgentKind.Codex ? new TerminalFocusRequest(null, session.Id) : null;
    }
}

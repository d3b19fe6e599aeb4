/*
 * Events for a held approval: it is held with its details, released by request and session ID, or
 * its session ends.
 */
namespace Veltaro.Sessions;

public abstract record AwayApprovalLifecycleEvent
{
    public sealed record Held(HeldApproval Info) : AwayApprovalLifecycleEvent;
    public sealed record Released(string RequestID, string SessionUID) : AwayApprovalLifecycleEvent;
    public sealed record SessionEnded(string SessionUID) : AwayApprovalLifecycleEvent;
}

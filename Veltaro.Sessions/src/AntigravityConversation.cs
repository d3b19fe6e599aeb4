/*
 * Holds one conversation's state and turns a raw run status, plus the not-fully-idle flag, into a
 * SessionActivity.
 */
namespace Veltaro.Sessions;

public sealed record AntigravityConversation
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public string? Cwd { get; init; }
    public required string Status { get; init; }
    public required DateTimeOffset UpdatedAt { get; init; }
    public DateTimeOffset? LastUserInputAt { get; init; }
    public bool NotFullyIdle { get; init; }
    public bool WaitingForUser { get; init; }
    /// <summary>
    /// Starts as true whenever an initializer leaves it out.
    /// </summary>
    public bool MetadataValid { get; init; } = true;
    public AntigravityQuestion? Question { get; init; }
    public int? StepCount { get; init; }
    public int? LastUserInputStepIndex { get; init; }
    public static bool IsRunningStatus(string status) => status is "CASCADE_RUN_STATUS_RUNNING" or "CASCADE_RUN_STATUS_BUSY" or "CASCADE_RUN_STATUS_CANCELING";
    /// <summary>
    /// Running, busy or canceling give Thinking; idle gives Thinking when notFullyIdle is set and
    /// Idle otherwise; any other status, including an unknown one, gives Offline.
    /// </summary>
    public static SessionActivity Activity(string status, bool notFullyIdle) =>
        IsRunningStatus(status) ? SessionActivity.Thinking :
        status == "CASCADE_RUN_STATUS_IDLE" ? (notFullyIdle ? SessionActivity.Thinking : SessionActivity.Idle) :
        SessionActivity.Offline;
}

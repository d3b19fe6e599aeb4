/*
 * Represents a licence activation state as one value: a Kind tag plus payload fields. Each static
 * factory sets Kind and at most one payload field, and every other field keeps its default, so
 * read only the field that matches Kind.
 */
namespace Veltaro.Host.Licensing;

public readonly record struct ActivationStatus
{
    public ActivationStatusKind Kind { get; init; }
    public long LastChecked { get; init; }
    public int DaysLeft { get; init; }
    public long? RemovedAt { get; init; }
    /// <summary>
    /// Null for every kind except Failure, since no other factory assigns it.
    /// </summary>
    public string Message { get; init; }
    public int Seats { get; init; }

    public static ActivationStatus Trial() => new() { Kind = ActivationStatusKind.Trial };
    public static ActivationStatus Activating() => new() { Kind = ActivationStatusKind.Activating };
    public static ActivationStatus PurchasePending() => new() { Kind = ActivationStatusKind.PurchasePending };
    public static ActivationStatus Licensed(long lastChecked) => new() { Kind = ActivationStatusKind.Licensed, LastChecked = lastChecked };
    public static ActivationStatus DueIn(int daysLeft) => new() { Kind = ActivationStatusKind.CheckInDue, DaysLeft = daysLeft };
    public static ActivationStatus NeedsConnection() => new() { Kind = ActivationStatusKind.NeedsConnection };
    /// <summary>
    /// Seats stays 0 when the caller omits the count, which is also its default for other kinds.
    /// </summary>
    public static ActivationStatus SeatLimit(int seats = 0) => new() { Kind = ActivationStatusKind.SeatLimit, Seats = seats };
    public static ActivationStatus Removed(long? at) => new() { Kind = ActivationStatusKind.Removed, RemovedAt = at };
    public static ActivationStatus Refunded() => new() { Kind = ActivationStatusKind.Refunded };
    public static ActivationStatus Failure(string message) => new() { Kind = ActivationStatusKind.Failure, Message = message };
}

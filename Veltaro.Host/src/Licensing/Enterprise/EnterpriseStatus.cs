namespace Veltaro.Host.Licensing.Enterprise;

/// <summary>
/// The states an enterprise licence can show, from NoKey to WrongKey.
/// </summary>
public enum EnterpriseStatusKind { NoKey, SetupGrace, Activating, Active, OfflineGrace, Expired, SeatLimit, Removed, Revoked, WrongKey }

/// <summary>Says why a redeemed key is the wrong kind.</summary>
public enum EnterpriseWrongKeyReason { InvalidKey, NotEnterpriseKey, CouldNotReachServer }

/// <summary>
/// One enterprise licence state. Built only through the factories, which set Kind and the fields
/// that kind carries; value equality tells a real change from a repeat.
/// </summary>
public sealed record EnterpriseStatus(
    EnterpriseStatusKind Kind,
    int DaysLeft = 0,
    long IssuedAt = 0,
    int SeatsUsed = 0,
    int SeatLimit = 0,
    long? RemovedAt = null,
    EnterpriseWrongKeyReason? Reason = null)
{
    public static EnterpriseStatus NoKey() => new(EnterpriseStatusKind.NoKey);
    public static EnterpriseStatus SetupGrace(int daysLeft) => new(EnterpriseStatusKind.SetupGrace, DaysLeft: daysLeft);
    public static EnterpriseStatus Activating() => new(EnterpriseStatusKind.Activating);
    public static EnterpriseStatus Active(long issuedAt, int used, int limit) => new(EnterpriseStatusKind.Active, IssuedAt: issuedAt, SeatsUsed: used, SeatLimit: limit);
    public static EnterpriseStatus OfflineGrace(int daysLeft) => new(EnterpriseStatusKind.OfflineGrace, DaysLeft: daysLeft);
    public static EnterpriseStatus Expired() => new(EnterpriseStatusKind.Expired);
    public static EnterpriseStatus SeatLimited(int used, int limit) => new(EnterpriseStatusKind.SeatLimit, SeatsUsed: used, SeatLimit: limit);
    public static EnterpriseStatus Removed(long at) => new(EnterpriseStatusKind.Removed, RemovedAt: at);
    public static EnterpriseStatus Revoked() => new(EnterpriseStatusKind.Revoked);
    public static EnterpriseStatus WrongKey(EnterpriseWrongKeyReason reason) => new(EnterpriseStatusKind.WrongKey, Reason: reason);
}

namespace Veltaro.Host.Licensing.Enterprise;

/// <summary>
/// The states an enterprise licence can show, from NoKey to WrongKey.
/// </summary>
public enum EnterpriseStatusKind { NoKey, SetupGrace, Activating, Active, OfflineGrace, Expired, SeatLimit, Removed, Revoked, WrongKey }

/// <summary>Says why a redeemed key is the wrong kind.</summary>
public enum EnterpriseWrongKeyReason { InvalidKey, NotEnterpriseKey, CouldNotReachServer }

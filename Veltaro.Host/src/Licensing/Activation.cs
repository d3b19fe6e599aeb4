/*
 * Declares the licensing vocabulary: enums for activation status, token and key failures, offers
 * and claims. It also declares three seams: posting to an activation server, and reading or
 * writing licence values by slot.
 */
namespace Veltaro.Host.Licensing;

public enum ActivationStatusKind { Trial, Activating, PurchasePending, Licensed, CheckInDue, NeedsConnection, SeatLimit, Removed, Refunded, Failure }

/// <summary>Why an activation token was refused.</summary>
public enum ActivationTokenFailure { Malformed, Signature, Binding, Expired }

/// <summary>Why a trial token was refused.</summary>
public enum TrialTokenFailure { Malformed, Signature, Binding }

public enum BetaLicenceNote { Deactivated, DeactivateUnreachable }

public interface IActivationServer
{
    /// <summary>
    /// Returns the HTTP status code together with the parsed answer, so a caller can branch on
    /// either.
    /// </summary>
    Task<(int StatusCode, ActivationResponse Answer)> Post(string path, IReadOnlyDictionary<string, string> body);
}

/// <summary>
/// Keyed by a plain string slot name; ILicenseStore below has the same shape but is keyed by
/// LicenseSlot.
/// </summary>
public interface ILicenseSlotStore
{
    string? Read(string slot);
    bool Write(string slot, string value);
}

public interface ILicenseStore
{
    string? Read(LicenseSlot slot);
    bool Write(LicenseSlot slot, string value);
}

public enum InstallClaimOutcome { Claimed, Forgotten }

public enum InvalidCause { Other, NotConfirmed, RefundedOrRevoked, Removed, SeatLimit, SwapLimit, KeyUnknown }

/// <summary>Why a licence key could not be read.</summary>
public enum LicenseKeyError { Malformed, BadSignature, UnsupportedVersion, MissingField, InvalidPublicKey }

public enum OfferBanner { Day5, Day10, Tomorrow, Today }

public enum OfferPhase { None, Trial30, Post25, PostBuy, Hidden, KeyFailed }

public enum OfferResultKind { Open, Offline, Failed }

/*
 * Models the visible states of an online licence as a closed set of records and supplies every
 * string the licence section displays. StatusText turns a status into its status-line text by
 * pattern matching, taking some values from the record (grace days, seat count, failure message)
 * and others from its parameters (trial days left, a pre-formatted last-checked date). None shows
 * the trial message only while trialDaysLeft is above zero, and any unmatched status falls back to
 * the same connect prompt. The seat-limit wording comes from LicenceStateCopy rather than from
 * this class.
 */
using Veltaro.Host;
using Veltaro.Host.Licensing;

namespace Veltaro.App;

/// <summary>The visible state of an online licence.</summary>
public abstract record OnlineActivationStatus
{
    public sealed record Activating() : OnlineActivationStatus;

    public sealed record PurchasePending() : OnlineActivationStatus;

    /// <summary>
    /// StatusText does not read LastCheckedUnix; the caller must format that time and pass it as
    /// formattedLastChecked, or the line ends after "last checked ".
    /// </summary>
    public sealed record Licensed(long LastCheckedUnix) : OnlineActivationStatus;

    /// <summary>
    /// DaysLeft is printed unchanged, so a value of 4 gives "Check-in due — 4 days of offline grace
    /// left".
    /// </summary>
    public sealed record CheckInDue(int DaysLeft) : OnlineActivationStatus;

    public sealed record NeedsConnection() : OnlineActivationStatus;

    /// <summary>
    /// Seats defaults to 0 and is passed straight to LicenceStateCopy.SeatLimitReason, which builds
    /// the whole status text.
    /// </summary>
    public sealed record SeatLimit(int Seats = 0) : OnlineActivationStatus;

    public sealed record Removed(long? WhenUnix) : OnlineActivationStatus;

    public sealed record Refunded() : OnlineActivationStatus;

    /// <summary>
    /// Message becomes the entire status line, with nothing added before or after it.
    /// </summary>
    public sealed record Failure(string Message) : OnlineActivationStatus;

    /// No activation yet; the status text shows the trial while one runs.
    public sealed record None() : OnlineActivationStatus;
}

/// <summary>The strings of the licence section: field placeholders, buttons,
/// the computers heading and the status line.</summary>
public static class OnlineLicenseCopy
{
    public const string Heading = "Licence";
    public const string ClaimPlaceholder = "Claim code or VELTARO-… licence key";
    public const string DevicePlaceholder = "Name of this computer";
    public const string ActivateButton = "Activate";
    public const string CheckNowButton = "Check now";
    public const string ActivateAgainButton = "Activate again";
    public const string DeactivateButton = "Deactivate";
    public const string DeactivateThisComputerButton = "Deactivate this computer";
    public const string ThisComputerSuffix = " (this computer)";

    /// The count alone when no limit is given.
    public static string SeatsHeading(int count, int? limit = 3) =>
        "Computers using this licence (" + count + (limit is { } cap ? "/" + cap : "") + ")";

    /// <summary>
    /// No formatting happens here: the caller supplies the date already as text, and it is appended
    /// after "Last seen ".
    /// </summary>
    public static string LastSeen(string date) => "Last seen " + date;

    /// <summary>The status line's text for each activation status; None shows
    /// the trial days left while a trial runs.</summary>
    public static string StatusText(
        OnlineActivationStatus status,
        int trialDaysLeft = 0,
        string formattedLastChecked = "",
        string formattedRemovedOn = "") => status switch
        {
            OnlineActivationStatus.Activating => "Activating…",
            OnlineActivationStatus.PurchasePending =>
                "Purchase confirmed. Activation finishes automatically.",
            OnlineActivationStatus.Licensed => "Licensed — last checked " + formattedLastChecked,
            OnlineActivationStatus.CheckInDue(var daysLeft) =>
                "Check-in due — " + daysLeft + " days of offline grace left",
            OnlineActivationStatus.SeatLimit(var seats) => LicenceStateCopy.SeatLimitReason(seats),
            OnlineActivationStatus.NeedsConnection =>
                "Veltaro couldn't confirm this computer's licence and keeps trying. If you are offline, connect to the internet.",
            OnlineActivationStatus.Removed =>
                "This computer was removed from your licence. Activate it again to use Veltaro.",
            OnlineActivationStatus.Refunded => "This licence was refunded or revoked.",
            OnlineActivationStatus.Failure(var message) => message,
            OnlineActivationStatus.None => trialDaysLeft > 0
                ? TrialCopy.OnlineTrialStatus(trialDaysLeft)
                : "Connect to activate this computer.",
            _ => "Connect to activate this computer.",
        };
}

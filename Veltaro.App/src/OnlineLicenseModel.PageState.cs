/*
 * Keeps the online licence page's view state: activation status, seat list, seat label, a
 * transient message and an in-flight flag that gates CanActivate and CanClick. An activation is
 * bracketed by BeginActivate and then CompleteActivation, which applies the result, or
 * EndActivate, which applies nothing. Other actions use BeginWork and EndWork. Feed maps the
 * host's status and seats through From into Apply, and the text properties pass this state to
 * OnlineLicenseCopy.
 */
namespace Veltaro.App;

using Veltaro.Host.Licensing;

/// <summary>
/// Holds the online licence page's text state, working flag and status application.
/// </summary>
public sealed class OnlineLicenseModel
{
    public const string DeactivateUnreachableMessage = "Could not reach veltaro.com: this computer's seat stays in use until you free it from another computer.";

    public OnlineActivationStatus Status { get; private set; } = new OnlineActivationStatus.None();
    public IReadOnlyList<OnlineSeat> Seats { get; private set; } = [];

    private string label = "";

    public string? ActivationMessage { get; private set; }

    /// <summary>The seat's label, cut to 40 characters.</summary>
    public string Label
    {
        get => label;
        // A null value becomes empty because null compared with 40 is false. A 45-character value
        // keeps its first 40 characters, and a 40-character value is kept whole.
        set => label = value?.Length > 40 ? value[..40] : value ?? "";
    }

    /// <summary>Seat count shown in the seats heading.</summary>
    public int? SeatCap { get; set; } = 3;

    public bool Working { get; private set; }

    /// <summary>Hidden where the beta applies; shown only when a trial exists.</summary>
    public static bool IsVisible(bool betaApplies, bool trialExists) => !betaApplies && trialExists;

    public string StatusText(int trialDaysLeft = 0, string formattedLastChecked = "", string formattedRemovedOn = "")
        => OnlineLicenseCopy.StatusText(Status, trialDaysLeft, formattedLastChecked, formattedRemovedOn);

    public string SeatsHeadingText => OnlineLicenseCopy.SeatsHeading(Seats.Count, SeatCap);

    public string SeatTitle(OnlineSeat seat) => seat.Label + (seat.ThisComputer ? " (this computer)" : "");

    /// <summary>
    /// Falls back to "computer" when the label is empty.
    /// </summary>
    public string InitialDeviceName => Label.Length > 0 ? Label : "computer";

    public bool ShowsActivateAgain => Status is OnlineActivationStatus.Removed;

    /// <summary>Activation is allowed for a nonblank key while nothing is in flight.</summary>
    public bool CanActivate(string input) => input.Trim().Length > 0 && !Working;

    /// <summary>Other actions are live while nothing is in flight.</summary>
    public bool CanClick => !Working;

    public void BeginActivate()
    {
        Working = true;
        ActivationMessage = "Activating…";
        // Status switches to Activating at once, before any result, so ShowsActivateAgain is false
        // during the request.
        Status = new OnlineActivationStatus.Activating();
    }

    public void CompleteActivation(OnlineActivationStatus status, IReadOnlyList<OnlineSeat> seats)
    {
        Working = false;
        ActivationMessage = null;
        // The flag and message are cleared before Apply, so the page is clickable again with the
        // new status.
        Apply(status, seats);
    }

    /// <summary>
    /// Clears the flag and message but leaves Status and Seats untouched.
    /// </summary>
    public void EndActivate()
    {
        Working = false;
        ActivationMessage = null;
    }

    public void BeginWork() => Working = true;

    public void EndWork() => Working = false;

    public void ReportDeactivateUnreachable() => ActivationMessage = DeactivateUnreachableMessage;

    /// <summary>
    /// A reached server clears any earlier unreachable message, and an unreachable one sets it.
    /// </summary>
    public void ReportDeactivateResult(bool reached) => ActivationMessage = reached ? null : DeactivateUnreachableMessage;

    public void Apply(OnlineActivationStatus status, IReadOnlyList<OnlineSeat>? seats = null)
    {
        Status = status;
        // A null seat list keeps the previous seats, so status-only updates do not empty the list.
        if (seats is not null) Seats = seats;
    }

    /// <summary>Map the host's flat ActivationStatus plus its seat list into status + seats. A null status maps to None.</summary>
    public void Feed(ActivationStatus? status, IReadOnlyList<ActivationSeat> seats)
    {
        var mapped = From(status);
        List<OnlineSeat> viewSeats = [];
        // Each host seat is copied field by field into the page's own seat type.
        viewSeats.AddRange(seats.Select(seat => new OnlineSeat(seat.Id, seat.Label, seat.ThisComputer, seat.LastSeenAt)));
        // The spread copies the list into a new collection that becomes Seats.
        Apply(mapped, [.. viewSeats]);
    }

    /// <summary>
    /// A null status gives a null Kind, which falls to None, as does any kind not listed.
    /// Status.Value is read only in arms where Kind matched, so the status is non-null there. A
    /// Failure with no message gets an empty string.
    /// </summary>
    public static OnlineActivationStatus From(ActivationStatus? status) => status?.Kind switch
    {
        ActivationStatusKind.Activating => new OnlineActivationStatus.Activating(),
        ActivationStatusKind.PurchasePending => new OnlineActivationStatus.PurchasePending(),
        ActivationStatusKind.Licensed => new OnlineActivationStatus.Licensed(status.Value.LastChecked),
        ActivationStatusKind.CheckInDue => new OnlineActivationStatus.CheckInDue(status.Value.DaysLeft),
        ActivationStatusKind.NeedsConnection => new OnlineActivationStatus.NeedsConnection(),
        ActivationStatusKind.SeatLimit => new OnlineActivationStatus.SeatLimit(status.Value.Seats),
        ActivationStatusKind.Removed => new OnlineActivationStatus.Removed(status.Value.RemovedAt),
        ActivationStatusKind.Refunded => new OnlineActivationStatus.Refunded(),
        ActivationStatusKind.Failure => new OnlineActivationStatus.Failure(status.Value.Message ?? ""),
        _ => new OnlineActivationStatus.None(),
    };
}

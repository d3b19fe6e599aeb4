using System;
using System.Collections.Generic;
using Veltaro.Host.Licensing;

namespace Veltaro.App;

/// <summary>
/// What the beta licence card shows. One state at a time, mirroring
/// <see cref="OnlineActivationStatus"/>. Pure data in, view out: every change in
/// the licence reaches the card as one of these, and the card draws it.
/// </summary>
public abstract record BetaLicenceCard
{
    /// <summary>Activation messages the helpers can return. An unlisted one falls through to the generic error.</summary>
    public const string ActivatorNotGenuine = "This licence key is not genuine or was changed.";
    public const string ActivatorRedeemFailed = "Could not redeem this code.";
    public const string ActivatorChurnPrefix = "Too many computers changed";

    /// <summary>
    /// Not installed and not working: the key box, its error, Buy a Licence.
    /// <see cref="Error"/> is null when there is nothing to say.
    /// </summary>
    public sealed record Entry(string? Error) : BetaLicenceCard;

    /// <summary>The activation service is answering. The key box hides while this shows.</summary>
    public sealed record Activating : BetaLicenceCard;

    /// <summary>The purchase is confirmed but activation has not finished; the entry box is replaced by this copy.</summary>
    public sealed record PurchasePending : BetaLicenceCard;

    /// <summary>
    /// Working now and known: installed, or checked in recently. Also shown in
    /// the 60-day grace: <see cref="Renewal"/> is the sentence then.
    /// </summary>
    public sealed record Licensed(string Status, string Seats, string? Renewal) : BetaLicenceCard;

    /// <summary>
    /// The card offers the key entry again. The refund sentence takes the place of the intro copy,
    /// with no separate error part.
    /// </summary>
    public sealed record Refunded : BetaLicenceCard;

    /// <summary>Removed elsewhere: the key box and Buy come back so the same key can reactivate here.</summary>
    public sealed record Removed : BetaLicenceCard;

    /// <summary>
    /// Map an engine status to what the section shows. <paramref name="installed"/>
    /// is the installed licence (null when there is none); <paramref name="seatsUsed"/>
    /// counts the computers on the licence, this one included. <paramref name="now"/>
    /// only feeds the grace-end date the overdue sentence quotes.
    /// </summary>
    public static BetaLicenceCard Make(OnlineActivationStatus status, LicensePayload? installed,
        int seatsUsed, DateTimeOffset now, Func<DateTimeOffset, string>? formatDate = null)
    {
        // Tests can pass their own formatter; otherwise dates use the invariant "d MMM yyyy" local
        // form.
        formatDate ??= LicenseBetaCopy.FormatDate;
        return status switch
        {
            OnlineActivationStatus.Activating => new Activating(),
            OnlineActivationStatus.PurchasePending => new PurchasePending(),
            OnlineActivationStatus.Licensed => Working(installed, seatsUsed, renewal: null),
            OnlineActivationStatus.CheckInDue due =>
                Working(installed, seatsUsed, LicenseBetaCopy.RenewalOverdue(formatDate(now.AddSeconds(due.DaysLeft * 86400.0)))),
            OnlineActivationStatus.NeedsConnection => installed is null
                ? new Entry(LicenseBetaCopy.ErrorOffline)
                : Working(installed, seatsUsed, LicenseBetaCopy.RenewalExpired),
            OnlineActivationStatus.SeatLimit =>
                Check(LicenseBetaCopy.ErrorSeatLimit, installed, seatsUsed),
            OnlineActivationStatus.Removed => new Removed(),
            OnlineActivationStatus.Refunded => new Refunded(),
            OnlineActivationStatus.Failure failure => FromFailure(failure.Message, installed, seatsUsed),
            _ => new Entry(null),
        };
    }

    /// <summary>
    /// The first two messages must match exactly, with ordinal, case-sensitive comparison. Churn is
    /// matched by prefix only, because the activator text can go on past it. Anything else shows
    /// the generic error.
    /// </summary>
    private static BetaLicenceCard FromFailure(string message, LicensePayload? installed, int seatsUsed) =>
        message switch
        {
            ActivatorNotGenuine or ActivatorRedeemFailed =>
                Check(LicenseBetaCopy.ErrorInvalidKey, installed, seatsUsed),
            _ when message.StartsWith(ActivatorChurnPrefix, StringComparison.Ordinal) =>
                Check(LicenseBetaCopy.Churn, installed, seatsUsed),
            _ => Check(LicenseBetaCopy.ErrorUnexpected, installed, seatsUsed),
        };

    // An error read while a licence is installed (a failed Check now) keeps the
    // licence in view with the message, rather than hiding it behind the entry.
    private static BetaLicenceCard Check(string error, LicensePayload? installed, int seatsUsed) =>
        installed is null ? new Entry(error) : Working(installed, seatsUsed, error);

    /// <summary>
    /// A state that expects a licence but has none falls back to an empty entry instead of a blank
    /// summary.
    /// </summary>
    private static BetaLicenceCard Working(LicensePayload? installed, int seatsUsed, string? renewal) =>
        installed is null
            ? new Entry(null)
            : new Licensed(
                LicenseBetaCopy.LicensedStatus(installed.Name, LicenseBetaCopy.EditionName(installed.Edition)),
                LicenseBetaCopy.SeatsLine(Math.Max(1, seatsUsed)),
                renewal);

    /// <summary>
    /// Whether this state shows the key entry.
    /// </summary>
    public bool OffersEntry => this is Entry or Refunded or Removed;

    /// <summary>
    /// What to draw in this state, top to bottom. The account copy rides last,
    /// after the note, and never replaces the state's own part.
    /// </summary>
    public IReadOnlyList<BetaLicencePart> Layout(bool hasSeats, bool hasNote,
        bool accountAction = false, string? accountNotice = null)
    {
        // Parts are drawn in list order, so the order of the Add calls below is the on-screen
        // order.
        var parts = new List<BetaLicencePart>();
        switch (this)
        {
            case Entry entry:
                parts.AddRange([BetaLicencePart.Intro, BetaLicencePart.KeyRow]);
                // Entry(null) shows no error row at all, rather than an empty one.
                if (entry.Error is not null) parts.Add(BetaLicencePart.Error);
                parts.Add(BetaLicencePart.Buy);
                break;
            case Refunded:
                parts.AddRange([BetaLicencePart.Intro, BetaLicencePart.KeyRow, BetaLicencePart.Buy]);
                break;
            case Removed:
                // Reactivate comes after Buy, so the same key can be used again here without
                // buying.
                parts.AddRange([BetaLicencePart.Intro, BetaLicencePart.KeyRow, BetaLicencePart.Buy,
                    BetaLicencePart.ActivateAgain]);
                break;
            // Both waiting states show only the progress line; ProgressText picks which sentence
            // it carries.
            case Activating or PurchasePending:
                parts.Add(BetaLicencePart.Progress);
                break;
            case Licensed:
                parts.Add(BetaLicencePart.Summary);
                // The seat list appears only when the caller has seats to draw, while the Seats
                // line in the summary is always set.
                if (hasSeats) parts.Add(BetaLicencePart.Seats);
                parts.Add(BetaLicencePart.Actions);
                break;
        }
        // The note, the account notice and then the account action always follow the state's own
        // parts. They are added for every state, so the account copy never replaces them.
        if (hasNote) parts.Add(BetaLicencePart.Note);
        // A non-null notice adds its part even when the text is empty; the caller decides what
        // text goes there.
        if (accountNotice is not null) parts.Add(BetaLicencePart.AccountNotice);
        if (accountAction) parts.Add(BetaLicencePart.AccountAction);
        return parts;
    }

    /// <summary>The copy above the key field. Not shown when installed or activating.</summary>
    public string? IntroText => this switch
    {
        Entry => LicenseBetaCopy.Intro,
        Refunded => LicenseBetaCopy.ErrorRefunded,
        Removed => LicenseBetaCopy.Removed,
        _ => null,
    };

    /// <summary>The line beside the progress mark.</summary>
    public string? ProgressText => this switch
    {
        Activating => LicenseBetaCopy.Activating,
        PurchasePending => LicenseBetaCopy.PurchasePending,
        _ => null,
    };
}

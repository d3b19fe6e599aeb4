/*
 * Holds the constant strings and small pure helpers that give the licence card its words.
 * BetaLicenceCard.Make picks a state and fills it from these: LicensedStatus with EditionName,
 * SeatsLine, and RenewalOverdue with a date from FormatDate. IntroText and ProgressText read the
 * constants directly. Nothing here keeps state, but the date helpers depend on the machine's local
 * time zone.
 */
using System;
using System.Globalization;
using Veltaro.Host;
using Veltaro.Host.Licensing;

namespace Veltaro.App;

/// <summary>
/// Words for the beta licence card.
/// </summary>
public static class LicenseBetaCopy
{
    public const string SectionTitle = "Licence";
    /// <summary>
    /// IntroText returns this for a plain Entry state. Refunded and Removed states show their own
    /// sentences in its place.
    /// </summary>
    public const string Intro = "A licence key keeps Veltaro running on this computer after the trial.";
    public const string FieldLabel = "Licence key";
    public const string FieldPlaceholder = "Paste your licence key";
    public const string Activate = "Activate";
    /// <summary>
    /// Shared by the button's busy label and ProgressText for the Activating state.
    /// </summary>
    public const string Activating = "Activating…";
    public const string Buy = "Buy a Licence";

    public const string EditionFounder = "Founder licence";
    public const string EditionStandard = "Veltaro 1.x licence";

    public const string Deactivate = "Deactivate this computer";
    public const string DeactivateConfirmTitle = "Deactivate this computer?";
    /// <summary>
    /// The limit of three computers is written into this string, ErrorSeatLimit, Removed and
    /// SeatsLine. Changing the limit means editing all of them.
    /// </summary>
    public const string DeactivateConfirmBody =
        "It frees one of your 3 places. You can activate this computer again later with the same key.";
    public const string DeactivateConfirm = "Deactivate";
    public const string DeactivateCancel = "Cancel";
    public const string Deactivated = "This computer is no longer activated.";

    /// <summary>
    /// Make uses this for two activator failures: the not-genuine message and the redeem-failed
    /// message.
    /// </summary>
    public const string ErrorInvalidKey =
        "That licence key isn't valid. Check it for typos, or copy it again from your email.";
    /// <summary>
    /// Shown as the intro above the key row, not as an error line.
    /// </summary>
    public const string ErrorRefunded = "This licence was refunded, so it no longer activates computers.";
    /// <summary>
    /// With a licence installed, this appears as the renewal line under the licence summary.
    /// Otherwise it appears as the Entry error.
    /// </summary>
    public const string ErrorSeatLimit =
        "This licence is already active on 3 computers. Deactivate one, in Veltaro on that computer or on your account page, then try again.";
    public const string ErrorOffline =
        "Veltaro can't reach licensing.example right now. Check your connection and try again.";
    public const string ErrorUnexpected =
        "Something went wrong while activating. Try again in a minute; if it keeps happening, write to hello@licensing.example.";
    /// <summary>
    /// Used only when a connection is needed and a licence is installed. With no licence,
    /// ErrorOffline is shown instead.
    /// </summary>
    public const string RenewalExpired =
        "Veltaro couldn't check your licence for 60 days. Connect to the internet so it can renew.";
    public const string PurchasePending =
        "Purchase confirmed. Veltaro finishes activating this computer by itself; you don't need to do anything.";
    /// <summary>
    /// Layout follows this with the ActivateAgain button, so the sentence names that label.
    /// </summary>
    public const string Removed =
        "This computer was deactivated from another computer or your account page. To use your licence here again, click Reactivate this computer. It takes one of your 3 places.";
    public const string ActivateAgain = "Reactivate this computer";
    public const string CheckNow = "Check now";
    public const string SeatsHeader = "Computers using this licence";
    public const string ThisMacSuffix = " (this computer)";
    public const string DeactivateSeat = "Deactivate";
    public const string DeactivateUnreachable =
        "This computer is no longer activated, but Veltaro couldn't reach licensing.example to free its place. Deactivate it from another computer or your account page.";

    /// <summary>
    /// Chosen when a failure message starts with the churn prefix, compared ordinally.
    /// </summary>
    public const string Churn =
        "This licence was activated on too many new computers in the last 30 days. To reset the limit, write to hello@licensing.example.";

    // Account-licence surface.
    public const string AccountChecking = "Checking your Veltaro account for a licence…";
    public const string AccountActivated = "Licence activated from your Veltaro account.";
    public const string AccountNoLicence =
        "No licence is linked to your Veltaro account. Paste your key, or sign in with the email address your licence was sent to.";
    public const string AccountUnavailable =
        "Veltaro couldn't check your account for a licence. Check your connection and try again.";
    public const string AccountRateLimited = "Too many activation attempts. Try again later.";
    public const string AccountReconnect =
        "Connect this computer to your Veltaro account again to activate it automatically.";
    public const string ActivateFromAccount = "Activate from account";
    public const string AccountAutomaticOff =
        "Automatic activation is off on this computer because it was deactivated here. Click Activate from account to turn it back on.";

    public static string LicensedStatus(string name, string edition) =>
        $"Licensed to {name} · {edition}";

    /// <summary>
    /// Make clamps the count with Math.Max(1, seatsUsed), so a count of 0 still reads "Active on 1
    /// of 3 computers".
    /// </summary>
    public static string SeatsLine(int used) =>
        $"Active on {used} of 3 computers, including this one.";

    /// <summary>
    /// Only "founder", in any letter case, maps to the founder edition. Every other value, null
    /// included, falls to the standard edition.
    /// </summary>
    public static string EditionName(string edition) =>
        string.Equals(edition, "founder", StringComparison.OrdinalIgnoreCase) ? EditionFounder : EditionStandard;

    /// <summary>
    /// The caller formats the date. Make passes now plus DaysLeft days, so DaysLeft 5 quotes the
    /// date five days from now in FormatDate's form.
    /// </summary>
    public static string RenewalOverdue(string until) =>
        $"Veltaro couldn't check your licence recently. It keeps working offline until {until}; connect to the internet before then.";

    public static string LastSeen(string date) => $"Last check-in {date}";

    /// <summary>
    /// An unlisted notice yields an empty string, not null.
    /// </summary>
    public static string AccountNoticeText(AccountLicenceNotice notice) => notice switch
    {
        AccountLicenceNotice.Checking => AccountChecking,
        AccountLicenceNotice.Activated => AccountActivated,
        AccountLicenceNotice.NoLicence => AccountNoLicence,
        AccountLicenceNotice.Unavailable => AccountUnavailable,
        AccountLicenceNotice.RateLimited => AccountRateLimited,
        AccountLicenceNotice.Reconnect => AccountReconnect,
        AccountLicenceNotice.AutomaticOff => AccountAutomaticOff,
        _ => "",
    };

    /// <summary>
    /// Only the enum's default value gets the plain deactivated sentence. Every other value gets
    /// the unreachable text.
    /// </summary>
    public static string NoteText(BetaLicenceNote note) =>
        note == default ? Deactivated : DeactivateUnreachable;

    /// <summary>
    /// Converts to local time first. The invariant culture keeps English month abbreviations,
    /// giving a form like "3 Mar 2025" whatever the user's locale.
    /// </summary>
    public static string FormatDate(DateTimeOffset date) =>
        date.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Takes Unix seconds. H gives a 24-hour clock without a leading zero, and 'at' is quoted so it
    /// prints literally.
    /// </summary>
    public static string FormatDateTime(long unix) =>
        DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime()
            .ToString("d MMM yyyy 'at' H:mm", CultureInfo.InvariantCulture);
}

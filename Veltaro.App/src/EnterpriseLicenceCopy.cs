/*
 * Supplies the fixed English wording for the Enterprise licence parts of Settings and the tray,
 * and turns an EnterpriseStatus into those words. EnterpriseLicenceCopy holds the strings and the
 * small count-dependent formatters, and EnterpriseLicenceLines picks among them by status kind.
 * Reason reuses StateLine for kinds that have no short reason, and TrayLine wraps Reason in the
 * released-keypad balloon. DeactivateDialog packs the confirmation texts as a value, and
 * EnterpriseLicenceMessage keeps the one extra message shown after a deactivation attempt, set
 * from whether the server was reached.
 */
using System;
using System.Threading.Tasks;
using Veltaro.Host.Licensing.Enterprise;

namespace Veltaro.App;

/// <summary>
/// The copy for the Settings licence section and the tray. Kept apart from the UI so
/// the wording is checkable without rendering a window.
/// </summary>
internal static class EnterpriseLicenceCopy
{
    public static string Title => "Enterprise licence";

    public static string OrgLine(string org) => $"Licensed to {org} · Veltaro Enterprise";

    /// <summary>
    /// Picks the sentence by limit alone: with a limit of 1 the used count is not shown, so
    /// SeatsLine(0, 1) and SeatsLine(1, 1) read the same, while SeatsLine(3, 10) gives "Active on 3
    /// of 10 computers".
    /// </summary>
    public static string SeatsLine(int used, int limit) => limit == 1
        ? "Active on this computer, the only one this licence covers"
        : $"Active on {used} of {limit} computers";

    /// <summary>
    /// Both dates arrive as already formatted strings and are inserted as given; no date formatting
    /// happens here.
    /// </summary>
    public static string DeviceLine(string activatedOn, string lastValidated) =>
        $"This computer: activated {activatedOn}, last checked {lastValidated}";

    /// <summary>
    /// ManagedLine starts every policy line with this text.
    /// </summary>
    public static string ManagedByPolicy => "Managed by your organisation";

    public static string KeyFieldPlaceholder => "Paste your licence key";
    public static string ActivateButton => "Activate";

    public static string ValidateNowButton => "Check now";
    public static string DeactivateButton => "Deactivate this computer";

    public static string DeactivateConfirm => "Deactivate this computer?";
    /// <summary>
    /// Also reused by ManagedLine under a NoKey status, so editing this text changes the policy
    /// line too.
    /// </summary>
    public static string DeactivateConfirmBody =>
        "This frees its place on your organisation's licence, and Veltaro lets go of the keypad. " +
        "Veltaro won't activate this computer again, even with a managed key, until someone clicks Check now here.";
    public static string DeactivateConfirmButton => "Deactivate";
    public static string DeactivateCancelButton => "Cancel";

    public static string Active =>
        "Your organisation's licence is active on this computer.";

    /// <summary>
    /// Only a days value of exactly 1 takes the singular sentence; 0 or a negative value falls into
    /// the plural form, for example "for 0 more days".
    /// </summary>
    public static string OfflineGrace(int days) => days == 1
        ? "Veltaro can't check the licence right now. The keypad keeps working for 1 more day; connect this computer to the internet before then. If it keeps happening, contact your IT administrator."
        : $"Veltaro can't check the licence right now. The keypad keeps working for {days} more days; connect this computer to the internet before then. If it keeps happening, contact your IT administrator.";

    /// <summary>
    /// The 14 days here, and the 30 days in SeatLimit, are fixed text and not read from any status
    /// value.
    /// </summary>
    public static string Expired =>
        "Veltaro couldn't check the licence for 14 days, so it has let go of the keypad. Check this computer's internet connection, then click Check now; the tray keeps working.";

    /// <summary>
    /// Same singular rule as OfflineGrace: SetupGrace(1) says "1 day left", SetupGrace(5) says "5
    /// days left".
    /// </summary>
    public static string SetupGrace(int days) => days == 1
        ? "Enter your organisation's licence key: 1 day left. Everything works until then; after that, Veltaro lets go of the keypad until a key is entered. Ask your IT administrator for the key."
        : $"Enter your organisation's licence key: {days} days left. Everything works until then; after that, Veltaro lets go of the keypad until a key is entered. Ask your IT administrator for the key.";

    public static string NoKey =>
        "Enter your organisation's licence key to use the keypad with Veltaro. Until then, Veltaro doesn't drive the keypad and the tray keeps working. Ask your IT administrator for the key.";

    /// <summary>
    /// As in SeatsLine, a limit of 1 drops the used count from the wording.
    /// </summary>
    public static string SeatLimit(int used, int limit) => limit == 1
        ? "Your organisation's licence covers one computer, and it's already active on another one, so this one can't be activated. A computer frees its place when it's deactivated in Veltaro, or by itself after 30 days without a licence check. To free one sooner, contact your IT administrator."
        : $"Your organisation's licence is already active on {used} of {limit} computers, so this one can't be activated. A computer frees its place when it's deactivated in Veltaro, or by itself after 30 days without a licence check. To free one sooner, contact your IT administrator.";

    public static string Removed =>
        "This computer was removed from your organisation's licence, so Veltaro has let go of the keypad. To use it here again, contact your IT administrator, then click Check now.";

    public static string Revoked =>
        "Your organisation's licence is no longer active, so Veltaro has let go of the keypad. Contact your IT administrator.";

    public static string WrongKey =>
        "That licence key isn't valid. Check it for typos, or ask your IT administrator for it again.";

    public static string NotEnterpriseKey =>
        "That key is for the standard Veltaro app, not Veltaro Enterprise. Ask your IT administrator for your organisation's Enterprise key.";

    public static string CouldNotReachServer =>
        "Veltaro couldn't reach the licence server. Check this computer's connection and try again; if it keeps happening, contact your IT administrator.";

    /// <summary>The tray's balloon when the keypad is released.</summary>
    public static string KeypadReturnedToOptions(string reason) =>
        $"Keypad released · {reason}";

    /// <summary>
    /// These short reasons are the part after "Keypad released · " in the tray balloon, chosen by
    /// Reason.
    /// </summary>
    public static string ReasonExpired => "licence not checked for 14 days";
    public static string ReasonNoKey => "no licence key";
    public static string ReasonSeatLimit => "all places in use";
    public static string ReasonRemoved => "removed from the licence";
    public static string ReasonRevoked => "licence no longer active";
    public static string ReasonWrongKey => "licence key not valid";
    public static string ReasonNotEnterpriseKey => "not an Enterprise key";
}

/// <summary>The status wording, on this small testable surface.</summary>
internal static class EnterpriseLicenceLines
{
    /// <summary>
    /// Maps each status kind to its full sentence, reading DaysLeft or the seat counts only for the
    /// kinds that show them; WrongKey splits further on Reason, with any reason other than the two
    /// named falling back to the plain wrong-key text, and an unlisted kind yields an empty string.
    /// </summary>
    public static string StateLine(EnterpriseStatus status) => status.Kind switch
    {
        EnterpriseStatusKind.Active => EnterpriseLicenceCopy.Active,
        EnterpriseStatusKind.OfflineGrace => EnterpriseLicenceCopy.OfflineGrace(status.DaysLeft),
        EnterpriseStatusKind.Expired => EnterpriseLicenceCopy.Expired,
        EnterpriseStatusKind.SetupGrace => EnterpriseLicenceCopy.SetupGrace(status.DaysLeft),
        EnterpriseStatusKind.NoKey => EnterpriseLicenceCopy.NoKey,
        EnterpriseStatusKind.SeatLimit => EnterpriseLicenceCopy.SeatLimit(status.SeatsUsed, status.SeatLimit),
        EnterpriseStatusKind.Removed => EnterpriseLicenceCopy.Removed,
        EnterpriseStatusKind.Revoked => EnterpriseLicenceCopy.Revoked,
        EnterpriseStatusKind.WrongKey => status.Reason switch
        {
            EnterpriseWrongKeyReason.NotEnterpriseKey => EnterpriseLicenceCopy.NotEnterpriseKey,
            EnterpriseWrongKeyReason.CouldNotReachServer => EnterpriseLicenceCopy.CouldNotReachServer,
            _ => EnterpriseLicenceCopy.WrongKey,
        },
        _ => string.Empty,
    };

    /// <summary>
    /// The line shown under a policy. With no key, it also says why a managed key does
    /// not activate this computer again.
    /// </summary>
    public static string ManagedLine(EnterpriseStatus status) =>
        EnterpriseLicenceCopy.ManagedByPolicy +
        (status.Kind == EnterpriseStatusKind.NoKey ? "\n" + EnterpriseLicenceCopy.DeactivateConfirmBody : "");

    /// <summary>
    /// Gives the short reason for kinds that release the keypad and otherwise falls back to
    /// StateLine's full sentence: WrongKey with CouldNotReachServer returns the whole
    /// could-not-reach sentence, Active returns the active sentence, and an unlisted kind returns
    /// an empty string.
    /// </summary>
    public static string Reason(EnterpriseStatus status) => status.Kind switch
    {
        EnterpriseStatusKind.Expired => EnterpriseLicenceCopy.ReasonExpired,
        EnterpriseStatusKind.NoKey => EnterpriseLicenceCopy.ReasonNoKey,
        EnterpriseStatusKind.SeatLimit => EnterpriseLicenceCopy.ReasonSeatLimit,
        EnterpriseStatusKind.Removed => EnterpriseLicenceCopy.ReasonRemoved,
        EnterpriseStatusKind.Revoked => EnterpriseLicenceCopy.ReasonRevoked,
        EnterpriseStatusKind.WrongKey => status.Reason switch
        {
            EnterpriseWrongKeyReason.NotEnterpriseKey => EnterpriseLicenceCopy.ReasonNotEnterpriseKey,
            EnterpriseWrongKeyReason.CouldNotReachServer => StateLine(status),
            _ => EnterpriseLicenceCopy.ReasonWrongKey,
        },
        _ => StateLine(status),
    };

    /// <summary>
    /// The one balloon the tray is allowed, or null when there is nothing to tell.
    /// </summary>
    public static string? TrayLine(EnterpriseStatus status) => status.Kind switch
    {
        EnterpriseStatusKind.SetupGrace => EnterpriseLicenceCopy.SetupGrace(status.DaysLeft),
        EnterpriseStatusKind.OfflineGrace or EnterpriseStatusKind.Active => null,
        _ => EnterpriseLicenceCopy.KeypadReturnedToOptions(Reason(status)),
    };

    /// <summary>
    /// A getter, so each read builds a new DeactivateDialog from the four confirmation strings.
    /// </summary>
    public static DeactivateDialog DeactivateDialog => new(
        EnterpriseLicenceCopy.DeactivateConfirm,
        EnterpriseLicenceCopy.DeactivateConfirmBody,
        EnterpriseLicenceCopy.DeactivateConfirmButton,
        EnterpriseLicenceCopy.DeactivateCancelButton);
}

/// <summary>The confirmation a deactivate press asks first, as data.</summary>
internal readonly record struct DeactivateDialog(string Title, string Body, string Confirm, string Cancel);

/// <summary>What the settings page shows above the Enterprise row, apart from the
/// verdict's own words.</summary>
internal sealed class EnterpriseLicenceMessage
{
    /// <summary>
    /// Null means there is nothing to show; Deactivated and Clear are the only setters.
    /// </summary>
    public string? Text { get; private set; }

    /// <summary>
    /// Reaching the server clears the message; failing to reach it shows the could-not-reach
    /// sentence.
    /// </summary>
    public void Deactivated(bool reached) => this.Text = reached ? null : EnterpriseLicenceCopy.CouldNotReachServer;

    public void Clear() => this.Text = null;

    /// <summary>One confirmed press of the deactivate affordance.</summary>
    public async Task DeactivateAsync(EnterpriseLicence licence)
    {
        bool reached;
        // Any exception from the deactivation call is treated as not reaching the server, so a
        // failed call shows the same message as an unreachable one instead of propagating.
        try { reached = await licence.DeactivateThisDeviceAsync(); }
        catch (Exception) { reached = false; }
        this.Deactivated(reached);
    }
}

using Veltaro.Host;

namespace Veltaro.App;

// ---------------------------------------------------------------------------
// LicenseCard. The licence surface of the app, as pure text. No layout, no
// dispatch, and no I/O live here.
// ---------------------------------------------------------------------------

/// <summary>
/// One licence card's copy, everything it shows rather than where. Every field is
/// pure: the live state in, the card out, no network and no dispatch in here.
/// </summary>
/// <param name="Title">The card's lead line.</param>
/// <param name="Tag">A short line beside the title (the trial's days left); null when there is none.</param>
/// <param name="Body">Running text under the title; null when there is none.</param>
/// <param name="Caption">A small line under the title; null when there is none.</param>
/// <param name="PrimaryButton">The card's lead button; null when there is none.</param>
/// <param name="DangerButton">A destructive-looking action, the licensed card's "Deactivate".</param>
/// <param name="SecondaryButton">A low-emphasis button; null for every card that has none.</param>
public sealed record LicenseCardLook(
    string Title,
    string? Tag = null,
    string? Body = null,
    string? Caption = null,
    string? PrimaryButton = null,
    string? DangerButton = null,
    string? SecondaryButton = null);

/// <summary>
/// The copy of <see cref="LicenseCard"/>, worded once. The surfaces build their card
/// from here, so the trial, licensed, seat-limit, swap-limit and confirm prompts read
/// the same everywhere.
/// </summary>
public static class LicenseCardCopy
{
    /// <summary>The activation section's heading.</summary>
    public const string ActivateSectionTitle = "Activate";

    /// <summary>The key box's label, also its accessible name.</summary>
    public const string KeyRowTitle = "Licence key";

    /// <summary>The activation section's caption: where a key comes from.</summary>
    public const string KeyRowCaption = "Sent with your receipt.";

    /// <summary>What the empty key box says.</summary>
    public const string KeyPlaceholder = "VELTARO-…";

    /// <summary>The button that trades a pasted key in.</summary>
    public const string ActivateButton = "Activate";

    /// <summary>What the free-version card's secondary button says.</summary>
    public const string WebsiteButton = "Website";

    /// <summary>
    /// The card for a licence card state.
    /// Licence-server verdicts are split by <see cref="LicenseState.Invalid.Cause"/>: each
    /// cause's action reads as what it is (Licence no longer valid, This computer is not
    /// activated, All seats in use, Too many computer changes, Licence key not recognised,
    /// Licence not confirmed), with "Licence not valid" for the rest.
    /// </summary>
    public static LicenseCardLook For(LicenseCard card) => card.Kind switch
    {
        LicenseCardKind.Beta => new(
            Title: "Free version",
            Caption: "This version of Veltaro is free. Every feature works. When a new version is"
                + " required, Veltaro tells you here and in the menu.",
            SecondaryButton: WebsiteButton),
        LicenseCardKind.UpdateRequired => new(
            Title: "Update required",
            Body: card.Message,
            Caption: "Veltaro has let go of the keypad until you update. The tray keeps working.",
            PrimaryButton: "Download Update"),
        LicenseCardKind.Trial => new(
            Title: TrialCopy.CardTitleFor(card.EffectiveTrialDays),
            Tag: TrialCopy.CardDaysLeft(card.DaysLeft),
            Caption: "Everything works during the trial. Then Veltaro lets go of the keypad and the"
                + " tiles and phone pad stop until you enter a licence key.",
            PrimaryButton: "Buy a Licence"),
        LicenseCardKind.Licensed => new(
            Title: "Licensed",
            Body: $"{card.Name}  ·  {card.Email}",
            DangerButton: "Deactivate"),
        LicenseCardKind.Expired => new(
            Title: "Trial ended",
            Caption: "Veltaro has let go of the keypad; the phone pad, tiles and session tracking"
                + " have stopped. A licence key brings them back.",
            PrimaryButton: "Buy a Licence"),
        LicenseCardKind.Invalid when card.Cause is LicenceCause.NotConfirmed => new(
            Title: "Licence not confirmed",
            Body: "Veltaro couldn't confirm this computer's licence and keeps trying. If"
                + " you are offline, connect to the internet.",
            // Keeps a live button even though the state retries on its own.
            PrimaryButton: card.Checking ? "Checking…" : "Check now"),
        LicenseCardKind.Invalid when card.Cause is LicenceCause.RefundedOrRevoked => new(
            Title: "Licence no longer valid",
            Body: "This licence was refunded or revoked.",
            PrimaryButton: "Enter licence key",
            SecondaryButton: "Buy a licence"),
        LicenseCardKind.Invalid when card.Cause is LicenceCause.Removed => new(
            Title: "This computer is not activated",
            Body: "This computer was removed from your licence. Activate it again to use Veltaro.",
            PrimaryButton: "Activate again",
            SecondaryButton: "Enter licence key"),
        // Manage the licence, not buy again.
        LicenseCardKind.Invalid when card.Cause is LicenceCause.SeatLimit => new(
            Title: "All seats in use",
            Body: card.Message,
            PrimaryButton: card.SeatLimitUnlisted ? "Check now" : "Manage computers"),
        // Contact support rather than self-serve reset.
        LicenseCardKind.Invalid when card.Cause is LicenceCause.SwapLimit => new(
            Title: "Too many computer changes",
            Body: "Too many computers changed on this licence in the last 30 days. Write to"
                + " support@helpdesk.example to have it reset.",
            PrimaryButton: "Write to us",
            SecondaryButton: "Check now"),
        LicenseCardKind.Invalid when card.Cause is LicenceCause.KeyUnknown => new(
            Title: "Licence key not recognised",
            Body: "Veltaro's server has no record of this licence key. Enter another key,"
                + " or write to support@helpdesk.example.",
            PrimaryButton: "Enter licence key",
            SecondaryButton: "Write to us"),
        // The server refused for a reason with no dedicated card; `Message` is shown as it is.
        LicenseCardKind.Invalid => new(
            Title: "Licence not valid",
            Body: card.Message,
            PrimaryButton: "Buy a Licence"),
        _ => new(Title: "Checking licence…"),
    };

    // --- Settings card flyout --------------------------------------------

    /// <summary>The Settings flyout's primary button.</summary>
    public static string? SettingsPrimaryButton(LicenseCard card)
    {
        // With all seats in use, the flyout's button checks again.
        if (card.Kind == LicenseCardKind.Invalid && card.Cause is LicenceCause.SeatLimit)
        {
            // The flyout always offers "Check now" for a seat-limit refusal, even when the card
            // itself would offer "Manage computers". This check has to run before the label is
            // taken from `For`, because `For` picks its seat-limit button from `SeatLimitUnlisted`
            // and the flyout ignores that choice.
            return "Check now";
        }

        // This label is the card's own primary button and passes through unchanged for most cards.
        // It is null for cards that have no primary button, such as the licensed card and the
        // "Checking licence…" fallback, so the flyout shows no primary button for them. The
        // not-confirmed card passes "Checking…" or "Check now" through as it is.
        var label = For(card).PrimaryButton;

        // An update-required card uses its own flyout wording rather than the card's label. `For`
        // words this button "Download Update" in title case, and the final sentence-case rewrite
        // below only handles "Buy a Licence", so this case needs its own return.
        if (card.Kind == LicenseCardKind.UpdateRequired)
        {
            // This is the sentence-case form of the card's "Download Update" button, matching the
            // flyout's other labels such as "Buy a licence".
            return "Download update";
        }

        // `For` words this button "Buy a Licence"; the flyout writes it in sentence case.
        return label == "Buy a Licence" ? "Buy a licence" : label;
    }

    /// <summary>Whether the card shows the activation section (the key box and its
    /// Activate button).</summary>
    public static bool ShowsActivateSection(LicenseCard card) =>
        card.SellsLicense;

    /// <summary>The activation section's result line after a successful paste.</summary>
    public static string ActivatedResult(string name) => $"Activated for {name}.";
}

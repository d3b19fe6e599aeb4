/*
 * Holds the user-visible text for the Away settings section as constants, plus a few builders that
 * put a phone label, route or relay state into a sentence. Labels are passed through
 * PhoneApprovalPrompt.SanitizeLabel before they are interpolated. The status helpers map relay and
 * route enums onto the fixed status strings declared here.
 */
using System;
using Veltaro.PhonePad;
using Veltaro.PhonePad.Relay;

namespace Veltaro.App;

/// <summary>Single source of truth for Away settings copy.</summary>
public static class AwayRelayCopy
{
    public const string SectionTitle = "Veltaro Away";

    /// <summary>Capability-gated subtitle — no internal infra.</summary>
    public const string SectionCaption = "Connect paired phones to this PC over external networks (cellular or remote Wi-Fi).";

    /// <summary>Status pill text when Away is allowed on this PC.</summary>
    public const string ActiveBadgeText = "Active";

    /// <summary>Active state headline.</summary>
    public const string ActiveHeadline = "Veltaro Away is active";

    /// <summary>
    /// Shown with the active state; StatusAutoEnrollReady carries the same connection message as a
    /// per-phone status.
    /// </summary>
    public const string ZeroClickReadyNote =
        "Any paired phone connects automatically over cellular or local Wi-Fi.";

    public const string HoldCeilingLabel = "Hold permissions for";

    /// <summary>
    /// The wording matches AwayHoldCeilingChoice.MaxSeconds of 600 seconds; changing one without
    /// the other makes this note disagree with the picker.
    /// </summary>
    public const string HoldCeilingNote =
        "Permissions can be held for up to 10 minutes while you are away.";

    public const string PerAgentHeading = "Agents";

    public const string CodexNativeNote =
        "OpenAI Codex uses native daemon and desktop channels (0 s hook hold); private --no-daemon CLI sessions stay on this PC.";

    public const string SleepNotice =
        "This PC stays awake only while a request is waiting for your phone.";

    public const string HookRegenNotice =
        "Updating Veltaro Away agent settings updates installed agent hooks; running agents pick up the change on their next hook or restart.";

    public const string SessionGrantsHeading = "Session grants";

    /// <summary>
    /// The label is sanitized before it goes into the button text, as in ConfirmSheetTitle and
    /// ConfirmSheetBody.
    /// </summary>
    public static string AllowButton(string label) =>
        $"Allow {PhoneApprovalPrompt.SanitizeLabel(label)} on external networks";

    public const string SignInToSubscribePrompt = "Sign in to your Veltaro account to use Veltaro Away.";

    public const string SignInButtonLabel = "Sign in on veltaro.com";

    public const string SubscribePrompt =
        "Subscribe to Veltaro Away to connect paired phones over cellular or remote Wi-Fi when you are away from your desk.";

    public const string SubscribeButtonLabel = "Subscribe to Veltaro Away";

    public const string SubscribeButtonBusyLabel = "Opening checkout…";

    public const string CheckStatusButtonLabel = "Check status";

    public const string ManageSubscriptionLabel = "Manage subscription";

    /// <summary>Account fallback URL for subscribing.</summary>
    public const string SubscribeFallbackUrl = "https://veltaro.com/account#away-section";

    /// <summary>
    /// Same destination as SubscribeFallbackUrl.
    /// </summary>
    public const string ManageSubscriptionUrl = "https://veltaro.com/account#away-section";

    public const string NoPairedPhones =
        "No paired phones on this account yet. Pair a phone in the Veltaro mobile app.";

    /// <summary>
    /// When this switch is off, RelayStatusLine returns OffOnThisPcStatus whatever the relay state.
    /// </summary>
    public const string AllowOnThisPcLabel = "Allow Veltaro Away on this PC";

    public const string AllowOnThisPcNote =
        "Turn off on a desk PC that shouldn't accept remote commands or connect to the relay.";

    public const string OffOnThisPcStatus = "Off on this PC";

    public const string AllowedPhonesHeading = "Allowed phones";

    public const string PairedPhonesHeading = "Paired phones";

    public const string RevokeButton = "Revoke";

    public const string CancelButton = "Cancel";

    public const string StatusAllowed = "Allowed";

    /// <summary>
    /// Also the text RouteDetail gives for any route that is not active.
    /// </summary>
    public const string StatusPendingClaim = "Waiting for phone to finish setup";

    public const string StatusConnectedReady = "Connected";

    /// <summary>Zero-click message only — Away lifecycle with the relay (no internal ceremonial label).</summary>
    public const string StatusAutoEnrollReady =
        "Ready — connects automatically over cellular or local Wi-Fi";

    public const string StatusConnectWhenEntitled =
        "Subscribe to Veltaro Away to connect over cellular or remote Wi-Fi";

    public const string StatusUpdatePhoneApp = "Update the phone app";

    public const string StatusWaitingForPhone = "Waiting for phone…";

    public const string StatusEnrollingWithRelay = "Finishing setup…";

    /// <summary>
    /// Question form of AllowButton, used as the heading of the confirmation sheet.
    /// </summary>
    public static string ConfirmSheetTitle(string label) =>
        $"Allow {PhoneApprovalPrompt.SanitizeLabel(label)} on external networks?";

    public static string ConfirmSheetBody(string label) =>
        $"This lets {PhoneApprovalPrompt.SanitizeLabel(label)} connect to this PC over external networks (cellular or remote Wi-Fi) using end-to-end encryption. Any connected phone can answer prompts on local Wi-Fi or external networks. You can revoke external access at any time in Settings.";

    public static string ConfirmSheetPhoneId(string phoneId) => $"Phone ID: {phoneId}";

    /// <summary>
    /// Active routes read as Allowed and any other status as waiting for setup, giving text such as
    /// "&lt;platform&gt; · Allowed".
    /// </summary>
    public static string RouteDetail(EnrolledRelayRoute route)
    {
        var platform = PhoneApprovalPrompt.PlatformName(route.Platform);
        var status = route.Status == RelayRouteStatus.Active ? StatusAllowed : StatusPendingClaim;
        return $"{platform} · {status}";
    }

    /// <summary>Humane wire hints for away-grant load failures (status pill).</summary>
    public static string UnavailableMessage(string reason)
    {
        // A null, empty or whitespace reason gets the generic verification text.
        if (string.IsNullOrWhiteSpace(reason))
            return "Could not verify Away grant. Check your system clock or update Veltaro, then try again.";

        var r = reason.Trim();
        // Example: "Could not verify grant" becomes "Could not verify grant. Check your system
        // clock or update Veltaro, then try again."
        if (r.StartsWith("Could not verify", StringComparison.Ordinal))
            return r + ". Check your system clock or update Veltaro, then try again.";

        // Any other reason is trimmed and shown in parentheses, for example "Could not check
        // Veltaro Away status (timeout)."
        return $"Could not check Veltaro Away status ({r}).";
    }

    public static string RelayStatusLine(RelayConnectionStatus status, bool allowedOnThisPc = true)
    {
        // Turning Away off on this PC overrides every relay state.
        if (!allowedOnThisPc)
            return OffOnThisPcStatus;

        // Unavailable includes the failure count, so 3 failures read "Relay: unavailable (3
        // failures)"; kinds not listed fall back to the disconnected text.
        return status.Kind switch
        {
            RelayConnectionStatusKind.Disconnected => "Relay: disconnected",
            RelayConnectionStatusKind.Connecting => "Relay: connecting…",
            RelayConnectionStatusKind.Connected => "Relay: connected",
            RelayConnectionStatusKind.PollingFallback => "Relay: backup polling (every 20 s)",
            RelayConnectionStatusKind.Unavailable =>
                $"Relay: unavailable ({status.ConsecutiveFailures} failures)",
            RelayConnectionStatusKind.SubscriptionRequired =>
                "Relay: Veltaro Away subscription required",
            _ => "Relay: disconnected"
        };
    }
}

/*
 * Bundles away-mode settings, entitlement, relay connection, enrolment and session state into one
 * immutable value.
 */
namespace Veltaro.Host;

/// <summary>
/// Callers that omit the last three arguments get AllowedOnThisPc as true and null entitlement
/// state and reason; a with-expression copies a snapshot, changing only the named properties.
/// </summary>
public sealed record AwayUiSnapshot(
    bool AwayEnabled,
    bool Entitled,
    double HoldCeilingSeconds,
    IReadOnlySet<string> EnabledAgents,
    PhonePad.Relay.RelayConnectionStatus RelayStatus,
    IReadOnlyList<PhonePad.Relay.EnrolledRelayRoute> Routes,
    IReadOnlyList<PhonePad.Relay.AwaySessionGrant> ActiveGrants,
    global::Veltaro.PhonePad.Relay.RelayEnrolmentCoordinator.EnrolmentPhase EnrolmentPhase,
    IReadOnlySet<string> RelayCapablePhoneIDs,
    bool IsDisplayAway,
    string LastAuditLine,
    string LastError,
    bool AllowedOnThisPc = true,
    AwayEntitlementState? EntitlementState = null,
    string? EntitlementUnavailableReason = null);

/*
 * Immutable records that hold one snapshot of setup state: agents with their integration status,
 * paired and connected phones, away routes, keypad, service and relay status, and away
 * entitlement. Optional collections may be left null; the list properties expose them as empty
 * arrays so readers can enumerate without null checks.
 */
using Veltaro.PhonePad.Relay;

namespace Veltaro.Host;

/// <summary>
/// An agent defaults to enabled, with no review note, no error and no restart needed.
/// </summary>
public sealed record CheckSetupAgentFact(string Id, string DisplayName, IntegrationStatus Status, bool IsEnabled = true, string? NeedsReview = null, string? Error = null, bool NeedsRestart = false);

public sealed record CheckSetupAwayRouteFact(string Id, string PhoneId, string Label, bool Active);

public sealed record CheckSetupFacts(
    IReadOnlyList<CheckSetupAgentFact> Agents,
    bool PhonesEnabled = true,
    IReadOnlyList<string>? PairedPhones = null,
    IReadOnlyList<string>? ConnectedPhones = null,
    bool AwaySupported = false,
    bool SignedIn = false,
    bool AwayEnabled = false,
    bool AwayAllowedOnThisPc = true,
    IReadOnlyList<CheckSetupAwayRouteFact>? AwayRoutes = null,
    string? KeypadName = null,
    string? KeypadProblem = null,
    bool ServiceRunning = false,
    string? ServiceError = null,
    RelayConnectionStatus? RelayConnectionStatus = null,
    bool? AwayEntitled = null,
    string? AwayEntitlementUnavailableReason = null)
{
    /// <summary>
    /// When PairedPhones is null, this returns the shared empty array from Array.Empty, so nothing
    /// is allocated.
    /// </summary>
    public IReadOnlyList<string> PairedPhoneList => PairedPhones ?? Array.Empty<string>();

    public IReadOnlyList<string> ConnectedPhoneList => ConnectedPhones ?? Array.Empty<string>();

    /// <summary>
    /// AwayRoutes falls back to an empty array in the same way.
    /// </summary>
    public IReadOnlyList<CheckSetupAwayRouteFact> AwayRouteList => AwayRoutes ?? Array.Empty<CheckSetupAwayRouteFact>();
}

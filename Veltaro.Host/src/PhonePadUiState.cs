using Veltaro.PhonePad;

namespace Veltaro.Host;

/// <summary>The consent/onboarding state that drives the UI; shown from the Core, never inferred.</summary>
/// <param name="Preference">The user's persisted PhonePad preference (the toggle itself, per-machine).</param>
/// <param name="GateMet">Whether a usable (current, not malformed) paid entitlement is recorded (phone lane only).</param>
/// <param name="Running">Whether PhonePad is running.</param>
/// <param name="Connected">The number of connected phones.</param>
/// <param name="Error">The current error, or null.</param>
/// <param name="PhonesExpired">True when the record exists but its entitlement is expired. Surfaced, not silently idle.</param>
/// <param name="Notice">A one-time gate-passed acknowledgement, cleared after it is shown.</param>
/// <param name="AccountEmail">The email the record is pinned to; shown on the prompt and Settings.</param>
/// <param name="Phones">The authorized phones, with online state, role, deny and approval flags.</param>
/// <param name="PendingApproval">A live approval prompt held pending the user's decision, or null.</param>
/// <param name="NoticePending">True when a newly met gate's one-time acknowledgement must still be shown after that gate is already recorded.</param>
/// <param name="MigratedPhones">Phones authorized under a phone-lane entitlement that has since lapsed.</param>
/// <param name="PhonesLoaded">Whether the phone list itself has been obtained yet. False distinguishes "not fetched" from the genuine empty-state.</param>
/// <param name="ConfirmedStoreUnreadable">The Core/preference store was confirmed unreadable.</param>
/// <param name="ApprovalLimitUntil">End of the bounded window an Approve/Deny choice remains honorable after the prompt closed, or null.</param>
public sealed record PhonePadUiState(
    bool Preference,
    bool GateMet,
    bool Running,
    int Connected,
    string? Error,
    bool PhonesExpired,
    string? Notice,
    string? AccountEmail,
    IReadOnlyList<PhonePadPhoneRow> Phones,
    PhonePadPendingApproval? PendingApproval = null,
    bool NoticePending = false,
    IReadOnlyList<string>? MigratedPhones = null,
    bool PhonesLoaded = false,
    bool ConfirmedStoreUnreadable = false,
    DateTimeOffset? ApprovalLimitUntil = null)
{
    /// <summary>
    /// Every flag is false, counts are zero, and nothing is pending. PhonesLoaded stays false, so
    /// the empty Phones list means "not fetched" rather than the genuine empty-state.
    /// MigratedPhones is an empty array instead of the parameter default of null, so consumers of
    /// this state never meet a null list there. States built through the constructor can still
    /// carry null. Array.Empty returns one shared instance per element type. The record's equality
    /// compares these lists by reference, so two Stopped() results still compare equal.
    /// </summary>
    public static PhonePadUiState Stopped() => new(
        Preference: false,
        GateMet: false,
        Running: false,
        Connected: 0,
        Error: null,
        PhonesExpired: false,
        Notice: null,
        AccountEmail: null,
        Phones: Array.Empty<PhonePadPhoneRow>(),
        PendingApproval: null,
        NoticePending: false,
        MigratedPhones: Array.Empty<string>(),
        PhonesLoaded: false,
        ConfirmedStoreUnreadable: false,
        ApprovalLimitUntil: null);
}

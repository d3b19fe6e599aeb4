using System.Text.Json;

namespace Veltaro.Host.Licensing;

/// <summary>
/// Host-side activation: the verified credential, the online activator, and the
/// licence verdict that the editor sees.
///
/// A licence is a FEATURE FLAG, not part of the OS security boundary.
/// </summary>
public sealed class ActivatedLicense
{
    private readonly LicenseValidator validator;
    private readonly ILicenseStore slots;
    private readonly LicenseActivator activator;
    private readonly TrialFloor trialFloor;

    public ActivatedLicense(LicenseValidator validator, ILicenseStore slots, LicenseActivator activator, TrialFloor? trialFloor = null)
    {
        this.validator = validator;
        this.slots = slots;
        this.activator = activator;
        this.trialFloor = trialFloor;
    }

    public IReadOnlyList<ActivationSeat> Seats => activator.Seats;
    /// <summary>
    /// A persistence error from the validator outranks whatever the activator reports, so a
    /// credential that could not be saved never shows as a healthy activation.
    /// </summary>
    public ActivationStatus ActivationStatus => validator.PersistenceError is { } error ? ActivationStatus.Failure(error) : activator.Status;
    /// <summary>
    /// Labels are cut to 40 characters, and a null assignment becomes the empty string, so the
    /// activator never gets null from here.
    /// </summary>
    public string? Label { get => activator.Label; set => activator.Label = value is { Length: > 40 } label ? label[..40] : value ?? ""; }

    /// <summary>
    /// Whichever key the machine holds, the locked key or one a manual activation
    /// persisted in its place. Managing the thing that IS active manages it.
    /// </summary>
    private string? InstalledKey => validator.InstalledKey;
    /// <summary>
    /// Falls back to the activator's credential key when nothing is installed, so seats can still
    /// be listed and freed while a credential is held but not installed.
    /// </summary>
    private string? ManagementKey => InstalledKey ?? activator.CredentialKey;

    /// <summary>
    /// A stored key is not enough: a paid migration's credential is stored while its
    /// redeem is still pending, and letting the token fall back to check-in offline
    /// grace during that window loses the licence on a failed restart.
    /// </summary>
    public bool HasStoredKeyOrPendingClaim => InstalledKey is not null || activator.HasRedeemGrace;

    public LicenceVerdict State
    {
        get
        {
            // Redeem grace is checked before the installed key, so a pending claim reads as
            // licensed even with no key on disk.
            if (activator.HasRedeemGrace)
                return new LicenceVerdict.Licensed("Purchase confirmed", "Activation finishes automatically");
            var key = InstalledKey;
            // No key at all is the trial, the opening state. A key that will not verify is not.
            if (key is null) return validator.State;
            // A key with no offline payload has no verified token for this machine. It is reported
            // invalid with a cause rather than falling through to the validator's verdict.
            if (activator.OfflinePayload(key) is null)
            {
                var cause = Cause(key);
                // Seats is filled only for the seat-limit cause, the one whose message names the
                // cap.
                return new LicenceVerdict.Invalid(LicenceStateCopy.Reason(cause, activator.SeatLimitSeats)) { Cause = cause, Seats = cause == InvalidCause.SeatLimit ? activator.SeatLimitSeats : null };
            }
            return validator.State;
        }
    }

    /// <summary>
    /// Says why an unverified key fails, in the order the classes are actually checked
    /// (takedown, then seat cap, then migration swap cap), falling through to
    /// "not confirmed" rather than guessing.
    /// </summary>
    private InvalidCause Cause(string key)
    {
        // A lost kind other than the three handled falls through to the seat and swap checks.
        if (activator.LostKindFor(key) is { } lost)
        {
            switch (lost)
            {
                case ActivationStatusKind.Refunded: return InvalidCause.RefundedOrRevoked;
                case ActivationStatusKind.Removed: return InvalidCause.Removed;
                case ActivationStatusKind.Failure: return InvalidCause.KeyUnknown;
            }
        }
        if (activator.SeatLimitedFor(key)) return InvalidCause.SeatLimit;
        if (activator.SwapLimitedFor(key)) return InvalidCause.SwapLimit;
        return InvalidCause.NotConfirmed;
    }

    // Until the server reports a ceiling, every edition but enterprise shows the
    // standard three seats; enterprise shows none.
    public int? SeatCap => activator.SeatLimitSeats > 0
        ? activator.SeatLimitSeats
        : InstalledKey is not { } stored || activator.EditionOf(stored) != "enterprise" ? 3 : null;
    public bool Checking => activator.Busy;

    /// <summary>
    /// Runs the locked-key probe again for the installed key, forcing it even when it
    /// is not due.
    /// </summary>
    public Task RecheckLockedAsync() => InstalledKey is { } key ? activator.RecheckLocked(key, nudge: true) : Task.CompletedTask;

    // Exposed so the editor does not have to re-derive the trial dates itself.
    public DateTimeOffset TrialEnd => validator.TrialEnd;
    public DateTimeOffset EffectiveNow => validator.EffectiveNow;
    public int EffectiveTrialDays => validator.EffectiveTrialDays;

    // The identifier the license server keys seat activations on, exposed
    // so the editor can name this computer in plain language.
    public string MachineID => activator.MachineID;
    public DateTimeOffset TrialStartDate => validator.TrialStartDate;

    /// <summary>
    /// A pasted key is not activated offline. Activation is online-only.
    /// </summary>
    public LicenceVerdict Activate(string key) => new LicenceVerdict.Invalid("Connect to activate this computer.");

    /// <summary>
    /// When the activator stores nothing, the current State comes back unchanged rather than a
    /// fresh error verdict.
    /// </summary>
    public async Task<LicenceVerdict> ActivateOnlineAsync(string input, bool reactivate = false) => await activator.Activate(input, reactivate).ConfigureAwait(false) is { } stored ? validator.Activate(stored) : State;
    public Task<LicenceVerdict> ReactivateThisComputerAsync() => ManagementKey is { } key ? ActivateOnlineAsync(key, true) : Task.FromResult(State);
    /// <summary>
    /// Failures here are silent. Only a stored credential reaches the validator.
    /// </summary>
    public async Task CheckNowAsync() { if (ManagementKey is { } key && await activator.Activate(key).ConfigureAwait(false) is { } stored) validator.Activate(stored); }

    /// <summary>
    /// Syncs the trial floor when one is configured. Runs first in
    /// <see cref="CheckIfDueAsync"/>.
    /// </summary>
    public Task SyncTrialFloorAsync() => trialFloor is { } floor ? floor.SyncIfDueAsync(validator) : Task.CompletedTask;

    public async Task CheckIfDueAsync()
    {
        // The floor is synced before anything else.
        await SyncTrialFloorAsync().ConfigureAwait(false);
        // A recovered claim is applied before the installed key is read, so the due check below
        // sees a key the claim has just produced.
        if (await activator.RetryPendingClaim().ConfigureAwait(false) is { } recovered) validator.Activate(recovered);
        // With no installed key there is nothing to check in. The trial floor sync above has still
        // run.
        if (InstalledKey is not {} key) return;
        await activator.CheckIfDue(key).ConfigureAwait(false);
    }
    public async Task ListSeatsAsync() { if (ManagementKey is { } key) await activator.List(key).ConfigureAwait(false); }
    public async Task DeactivateSeatAsync(string id) { if (ManagementKey is { } key) await activator.Deactivate(key, id).ConfigureAwait(false); }
    /// <summary>
    /// Frees this computer's seat server-side and then clears what this installation
    /// holds. The local clear runs whether or not the server answered. Reports whether
    /// the seat itself freed; a trial has no key to deactivate in the first place.
    /// </summary>
    public async Task<bool> DeactivateOnlineAsync()
    {
        // This short-circuits: with no installed key nothing is sent and the result is true.
        var deactivated = InstalledKey is not {} key || await activator.Deactivate(key).ConfigureAwait(false);
        // Runs even when the server deactivation returned false.
        Deactivate();
        return deactivated;
    }
    public void Deactivate()
    {
        // Everything the install trusts, taken away together: the verified credential,
        // the migration token, and any grace rows still behind it. Clearing the slots and
        // leaving the credential would read as deactivated while IsValid kept admitting
        // the key off the in-memory verification.
        validator.Deactivate();
        slots.Write(LicenseSlot.ActivationToken, null);
        slots.Write(LicenseSlot.RedeemGrace, null);
        slots.Write(LicenseSlot.RedeemRetry, null);
    }
}

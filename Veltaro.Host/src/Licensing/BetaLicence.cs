using System.Text.Json;
using System.Text.Json.Nodes;

namespace Veltaro.Host.Licensing;

/// <summary>
/// The beta's licence: the stored key, its online activation and its seat list, over one store
/// and one activator.
/// </summary>
public sealed class BetaLicence
{
    /// <summary>
    /// Shown by Status in place of the activator's state when the verified key could not be written
    /// to the store.
    /// </summary>
    public const string SaveFailure = "Could not save this licence on this computer.";

    readonly ILicenseStore store;
    readonly LicenseActivator activator;
    readonly string[] licensePublicKeys;
    readonly object gate = new();
    string? storedKey;
    /// <summary>
    /// Set when a store write fails in Install, or by ShowFailure; cleared by a successful install,
    /// by a new online activation and by deactivation.
    /// </summary>
    string? persistenceError;
    (string Key, LicensePayload? Payload)? verified;

    public BetaLicence(ILicenseStore store, LicenseActivator activator, IReadOnlyList<string> licensePublicKeys)
    {
        this.store = store;
        this.activator = activator;
        // Copied so later changes to the caller's list cannot change which keys verify.
        this.licensePublicKeys = [.. licensePublicKeys];
        // Read once here; afterwards storedKey changes only through Install and DeactivateOnline,
        // so a key written to the store by other code is not seen.
        storedKey = store.Read(LicenseSlot.LicenseKey);
    }

    public IReadOnlyList<ActivationSeat> Seats => activator.Seats;

    public ILicenseStore Store => store;

    public LicenseActivator Activator => activator;

    /// <summary>Raised with the newly installed key, or null once the key is removed.</summary>
    public Action<string?>? KeyChanged { get; set; }

    public ActivationStatus Status
    {
        get
        {
            lock (gate)
            {
                // A local save failure outranks whatever the activator reports, so an activation
                // that could not be stored never shows as complete.
                if (persistenceError is { } error)
                {
                    return ActivationStatus.Failure(error);
                }
            }
            return activator.Status;
        }
    }

    public string Label
    {
        get => activator.Label;
        set => activator.Label = value;
    }

    /// <summary>The stored key's verified payload, cached per key; null when none or invalid.</summary>
    public LicensePayload? InstalledLicence
    {
        get
        {
            string? key = InstalledKey;
            if (key is null)
            {
                return null;
            }
            lock (gate)
            {
                // The cache holds one key; a different stored key misses and replaces it. An
                // invalid key is cached as a null payload, so it is not verified again.
                if (verified is { } cached && cached.Key == key)
                {
                    return cached.Payload;
                }
            }
            // Verification runs outside the lock. Two readers may both verify the same key; the
            // last to finish writes the cache, with the same result.
            LicensePayload? payload;
            try
            {
                payload = LicenseKey.Verify(key, licensePublicKeys);
            }
            catch (LicenseKeyException)
            {
                payload = null;
            }
            lock (gate)
            {
                verified = (key, payload);
            }
            return payload;
        }
    }

    string? InstalledKey
    {
        get { lock (gate) return storedKey; }
    }

    /// <summary>
    /// Seat management falls back to the activator's credential key when no key is installed, so
    /// seats can be listed and removed before a key is stored.
    /// </summary>
    string? ManagementKey => InstalledKey ?? activator.CredentialKey;

    void Install(string key)
    {
        // The stripped form is what gets verified, stored and passed to KeyChanged, so all of them
        // see the same string.
        string stripped = LicenseKey.StripWhitespace(key);
        try
        {
            LicenseKey.Verify(stripped, licensePublicKeys);
        }
        catch (LicenseKeyException)
        {
            // A key that fails verification is dropped silently: nothing is stored, no error is
            // set and KeyChanged is not raised.
            return;
        }
        bool saved = store.Write(LicenseSlot.LicenseKey, stripped);
        lock (gate)
        {
            // On a failed write the previous key stays installed and only the error changes;
            // KeyChanged is not raised.
            if (!saved)
            {
                persistenceError = SaveFailure;
                return;
            }
            storedKey = stripped;
            persistenceError = null;
        }
        // Raised outside the lock so handlers can read this licence without deadlocking.
        KeyChanged?.Invoke(stripped);
    }

    /// <summary>Shows a failure from outside the activator (an account step) in place of the status until the next attempt.</summary>
    public void ShowFailure(string message)
    {
        lock (gate)
        {
            persistenceError = message;
        }
    }

    public async Task ActivateOnline(string input, bool reactivate = false, bool accountAutomatic = false, Func<bool>? mayCommit = null)
    {
        lock (gate)
        {
            // Cleared first so a save failure from an earlier attempt does not hide this attempt's
            // status.
            persistenceError = null;
        }
        string? key = await activator.Activate(input, reactivate, accountAutomatic, mayCommit).ConfigureAwait(false);
        // mayCommit is checked again after the await, so a caller that gave up during the request
        // keeps the key from being installed; a null mayCommit always allows it.
        if (key is not null && (mayCommit?.Invoke() ?? true))
        {
            Install(key);
        }
    }

    public async Task ReactivateThisComputer()
    {
        string? key = ManagementKey;
        if (key is null)
        {
            return;
        }
        await ActivateOnline(key, reactivate: true).ConfigureAwait(false);
    }

    public async Task CheckNow()
    {
        string? key = ManagementKey;
        if (key is null)
        {
            return;
        }
        // Runs without reactivation, account automation or a commit check, unlike
        // ReactivateThisComputer.
        string? activated = await activator.Activate(key, false, false, null).ConfigureAwait(false);
        if (activated is not null)
        {
            Install(activated);
        }
    }

    public async Task CheckIfDue()
    {
        // A pending claim is retried before the due check, so a key it yields is installed and
        // becomes the key checked below.
        string? claimed = await activator.RetryPendingClaim().ConfigureAwait(false);
        if (claimed is not null)
        {
            Install(claimed);
        }
        string? key = InstalledKey;
        if (key is null)
        {
            return;
        }
        await activator.CheckIfDue(key).ConfigureAwait(false);
    }

    public async Task ListSeats()
    {
        string? key = ManagementKey;
        if (key is null)
        {
            return;
        }
        await activator.List(key).ConfigureAwait(false);
    }

    public async Task DeactivateSeat(string id)
    {
        string? key = ManagementKey;
        if (key is null)
        {
            return;
        }
        await activator.Deactivate(key, id).ConfigureAwait(false);
    }

    /// <summary>Deactivates this computer online, then forgets the key and its activation state locally.</summary>
    public async Task<bool> DeactivateOnline()
    {
        string? key = InstalledKey;
        // With no installed key there is nothing to deactivate online, and the call counts as
        // success.
        bool result = key is null || await activator.Deactivate(key, null).ConfigureAwait(false);
        // Local state is cleared even when the online deactivation fails, so the computer always
        // ends up without the key; the result only reports the online outcome.
        store.Write(LicenseSlot.LicenseKey, null);
        store.Write(LicenseSlot.ActivationToken, null);
        store.Write(LicenseSlot.RedeemGrace, null);
        store.Write(LicenseSlot.RedeemRetry, null);
        lock (gate)
        {
            storedKey = null;
            persistenceError = null;
        }
        KeyChanged?.Invoke(null);
        return result;
    }
}

/// <summary>The beta's licence store, addressed by slot name.</summary>
public sealed class LicenseStoreSlots : ILicenseSlotStore
{
    readonly ILicenseStore store;

    public LicenseStoreSlots(ILicenseStore store)
    {
        this.store = store;
    }

    public string? Read(string slot) => store.Read(new LicenseSlot(slot));

    public bool Write(string slot, string? value) => store.Write(new LicenseSlot(slot), value);
}

/// <summary>
/// Composes the beta's licence and the Trial app's online licence over the same store, the
/// same activator and one timer.
/// </summary>
public sealed class LicenseBootstrap : IDisposable
{
    public static readonly Uri PricingUrl = new("https://vendor.example/pricing?s=app-licence");

    /// <summary>
    /// A null install code gives the plain pricing address.
    /// </summary>
    public static Uri PricingUrlFor(string? installCode) =>
        installCode is null ? PricingUrl : new Uri(InstallCode.AppendToUrl(PricingUrl.OriginalString, installCode));

    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan ResumeNudgeDelay = TimeSpan.FromSeconds(25);
    static readonly LicenseSlot AccountAutomaticOffSlot = new("accountActivationOff");

    public event Action? Changed, Ready;

    readonly Func<bool> betaApplies;
    readonly Func<BetaLicence> make;
    readonly Func<bool> hasStored;
    readonly bool runTimer;
    readonly Func<BetaLicence, string, LicenseValidator> makeValidator;
    readonly Func<string, TrialFloor?> makeTrialFloor;
    readonly Func<bool> automaticOff;
    readonly Action<bool> setAutomaticOff;
    readonly object gate = new();
    BetaLicence? built;
    ActivatedLicense? trial;
    Timer? tick;
    /// <summary>
    /// 1 while a tick is running, otherwise 0; set by Interlocked.Exchange so overlapping timer
    /// callbacks skip rather than run together.
    /// </summary>
    int ticking;
    BetaLicenceNote? note;
    bool ready;
    // Monotonic milliseconds, <see cref="Environment.TickCount64"/> by default. Timer ticks are
    // skipped until holdTicksUntilMs; a later wake can push it further out.
    readonly Func<long> monotonicMs;
    /// <summary>
    /// long.MinValue means no hold, so the first tick always passes the check.
    /// </summary>
    long holdTicksUntilMs = long.MinValue;

    /// <param name="makeValidator">the online trial's validator, fed the beta's own verified keys</param>
    /// <param name="makeTrialFloor">the trial's own floor for a slot generation</param>
    /// <param name="automaticOff">whether automatic account activation is off</param>
    /// <param name="setAutomaticOff">records whether automatic account activation is off</param>
    public LicenseBootstrap(
        Func<bool> betaApplies,
        Func<BetaLicence> make,
        Func<bool> hasStored,
        bool runTimer = true,
        Func<BetaLicence, string, LicenseValidator>? makeValidator = null,
        Func<string, TrialFloor?>? makeTrialFloor = null,
        Func<bool>? automaticOff = null,
        Action<bool>? setAutomaticOff = null,
        Func<long>? monotonicMs = null)
    {
        this.monotonicMs = monotonicMs ?? (() => Environment.TickCount64);
        this.betaApplies = betaApplies;
        this.make = make;
        this.hasStored = hasStored;
        this.runTimer = runTimer;
        this.makeValidator = makeValidator ?? MakeProductionValidator;
        this.makeTrialFloor = makeTrialFloor ?? MakeProductionTrialFloor;
        this.automaticOff = automaticOff ?? (() => false);
        this.setAutomaticOff = setAutomaticOff ?? (_ => { });
    }

    /// <summary>
    /// The production validator over the beta's current keys, storing through the beta's own store.
    /// </summary>
    public static LicenseValidator MakeProductionValidator(BetaLicence licence, string slotGeneration) =>
        new(
            LicenseKeys.LicensePublicKeyBase64,
            new LicenseStoreSlots(licence.Store),
            new RegistryLicenseStore(),
            () => DateTimeOffset.UtcNow,
            TimeZoneInfo.Local,
            slotGeneration);

    /// <summary>
    /// The beta's own trial floor, under slot generation v0.3; other generations have none.
    /// </summary>
    public static TrialFloor? MakeProductionTrialFloor(string slotGeneration) =>
        slotGeneration == "v0.3"
            ? new TrialFloor(MachineID.Resolve(), "0.3", LicenseKeys.ActivationPublicKeyBase64, new RegistryLicenseStore())
            : null;

    /// <summary>Creates the production bootstrap and adopts any stored key or pending claim in the background.</summary>
    /// <param name="betaGate">Decides whether the beta applies.</param>
    public static LicenseBootstrap Start(BetaGateController betaGate)
    {
        DpapiLicenseStore store = new();
        LicenseBootstrap licence = new(
            () => betaGate.Checker.Applies,
            MakeProduction,
            () => HasStored(store),
            automaticOff: () => store.Read(AccountAutomaticOffSlot) == "1",
            setAutomaticOff: value => store.Write(AccountAutomaticOffSlot, value ? "1" : null));
        // Runs off the calling thread so startup does not wait on store reads or network checks.
        _ = Task.Run(licence.AdoptStored);
        return licence;
    }

    public static BetaLicence MakeProduction()
    {
        DpapiLicenseStore store = new();
        LicenseActivator activator = new(
            MachineID.Resolve(),
            ComputerLabel(Environment.MachineName),
            LicenseKeys.ActivationPublicKeyBase64,
            LicenseKeys.LicensePublicKeyBase64,
            store);
        return new BetaLicence(store, activator, LicenseKeys.LicensePublicKeyBase64);
    }

    /// <summary>The computer's name, trimmed and cut to 40 characters; "Computer" when blank.</summary>
    public static string ComputerLabel(string? name)
    {
        string label = string.IsNullOrWhiteSpace(name) ? "Computer" : name.Trim();
        // Example: a 55-character name keeps its first 40 characters; a name of only spaces
        // becomes "Computer".
        return label.Length <= 40 ? label : label[..40];
    }

    public static bool HasStored(DpapiLicenseStore store) =>
        store.Exists(LicenseSlot.LicenseKey) || store.Exists(LicenseSlot.LicenseClaim);

    public bool IsReady
    {
        get { lock (gate) return ready; }
    }

    public BetaLicence? Current
    {
        get { lock (gate) return built; }
    }

    public BetaLicenceNote? Note
    {
        get { lock (gate) return note; }
    }

    public bool AutomaticActivationOff => automaticOff();

    public void SetAccountAutomaticOff(bool off)
    {
        setAutomaticOff(off);
        Raise();
    }

    /// <summary>The Trial app's licence, once started.</summary>
    public ActivatedLicense? Trial
    {
        get { lock (gate) return trial; }
    }

    /// <summary>
    /// Starts the Trial app's own licence: the online trial's validator and trial file under the
    /// app's own slot generation, behind the beta's proofs and persistence. Idempotent.
    /// </summary>
    public ActivatedLicense StartTrial(string slotGeneration)
    {
        ActivatedLicense started;
        lock (gate)
        {
            if (trial is not null)
            {
                return trial;
            }
            // Reuses the beta licence if Get or ForAccount already built it, so the trial and the
            // beta share one store and activator.
            built ??= make();
            if (runTimer && tick is null)
            {
                tick = new Timer(_ => Tick(), null, TickInterval, TickInterval);
            }
            BetaLicence proofs = built;
            LicenseValidator validator = makeValidator(proofs, slotGeneration);
            // Replaces any earlier handler: the trial's validator follows every key the beta
            // installs or removes. Only one trial is ever started, so one handler is enough.
            proofs.KeyChanged = key =>
            {
                if (key is null)
                {
                    validator.Deactivate();
                }
                else
                {
                    validator.Activate(key);
                }
            };
            trial = started = new ActivatedLicense(validator, proofs.Store, proofs.Activator, makeTrialFloor(slotGeneration));
        }
        // Raised after the lock is released so handlers may read this object's state.
        Raise();
        MarkReady();
        return started;
    }

    public BetaLicence? Get(bool createIfNeeded)
    {
        if (!betaApplies())
        {
            return null;
        }
        lock (gate)
        {
            if (built is not null)
            {
                return built;
            }
            // Without createIfNeeded a licence is built only when a key or a pending claim is
            // already stored, so an unlicensed computer starts no timer.
            if (!createIfNeeded && !hasStored())
            {
                return null;
            }
            built = make();
            if (runTimer && tick is null)
            {
                tick = new Timer(_ => Tick(), null, TickInterval, TickInterval);
            }
            return built;
        }
    }

    public async Task AdoptStored()
    {
        try
        {
            BetaLicence? licence = Get(false);
            if (licence is null)
            {
                return;
            }
            await licence.CheckIfDue().ConfigureAwait(false);
            await licence.ListSeats().ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
        }
        finally
        {
            // Ready is raised only when the beta applies; Changed is always raised so listeners
            // refresh.
            if (betaApplies())
            {
                MarkReady();
            }
            Raise();
        }
    }

    /// <summary>
    /// Unlike Get, this ignores betaApplies and always builds, because the account flow needs a
    /// machine ID and activator either way.
    /// </summary>
    BetaLicence ForAccount()
    {
        lock (gate)
        {
            if (built is not null)
            {
                return built;
            }
            built = make();
            if (runTimer && tick is null)
            {
                tick = new Timer(_ => Tick(), null, TickInterval, TickInterval);
            }
            return built;
        }
    }

    /// <summary>The beta seat's machine ID, for the shared activation-conflict panel.</summary>
    public string AccountMachineID => ForAccount().Activator.MachineID;

    readonly IAccountNetworking accountClient = new AccountClient();
    /// <summary>The key the signed-in account last delivered and this computer activated.</summary>
    string? accountKey;
    AccountLicenceNotice? activationFailed;

    /// <summary>Why the last account activation failed; shown once automatic activation is off.</summary>
    public AccountLicenceNotice? ActivationFailed
    {
        get { lock (gate) return activationFailed; }
    }

    /// <summary>True while the installed key is the one the signed-in account delivered.</summary>
    public bool HasCustomerAccount
    {
        get
        {
            string? key;
            lock (gate) key = accountKey;
            return key is not null && Current?.Store.Read(LicenseSlot.LicenseKey) == key;
        }
    }

    /// <summary>Paid while a genuine key is installed; otherwise this computer runs on the trial.</summary>
    public Tier CurrentTier => Current?.InstalledLicence is not null ? Tier.Paid : Tier.Trial;

    /// <summary>
    /// Fetches the licence key of the signed-in account (the account token authorises it) and
    /// activates it on this computer. Returns true when a key was newly activated and false when
    /// it was already active or the attempt failed; a failure turns automatic activation off and
    /// records why in <see cref="ActivationFailed"/>. Work stops once <paramref name="stillCurrent"/>
    /// says the attempt was superseded.
    /// </summary>
    public async Task<bool> ApplyAccountLicences(string token, Func<bool> stillCurrent)
    {
        BetaLicence licence = Current ?? await Task.Run(ForAccount).ConfigureAwait(false);
        var (data, status) = await accountClient.Request(
            "licence-key", "POST", token, new JsonObject { ["deviceId"] = licence.Activator.MachineID }).ConfigureAwait(false);
        if (!stillCurrent()) return false;
        // No licence on the account, or too many requests: nothing to activate for now.
        if (status is 404 or 429)
        {
            FailAccountActivation(status == 404 ? AccountLicenceNotice.NoLicence : AccountLicenceNotice.RateLimited);
            return false;
        }
        if (status != 200) throw AccountException.Http(status);
        string key = AccountKey(data) ?? throw AccountException.InvalidResponse();
        if (licence.Store.Read(LicenseSlot.LicenseKey) == key
            && licence.Status.Kind is ActivationStatusKind.Licensed or ActivationStatusKind.CheckInDue)
        {
            lock (gate) accountKey = key;
            return false;
        }
        if (await ActivateAccountKey(key, reactivate: false, automatic: true, stillCurrent).ConfigureAwait(false))
        {
            lock (gate)
            {
                accountKey = key;
                activationFailed = null;
            }
            return true;
        }
        if (stillCurrent()) FailAccountActivation(AccountLicenceNotice.Unavailable);
        return false;
    }

    /// <summary>The reply must hold a VELTARO- key with no whitespace, as AccountController.FetchLicenceKey requires.</summary>
    static string? AccountKey(byte[] data)
    {
        try
        {
            return JsonNode.Parse(data) is JsonObject { Count: 1 } node && node["key"]?.GetValue<string>() is { } key
                && key.StartsWith("VELTARO-", StringComparison.Ordinal) && key.Length is > 8 and <= 2048 && !key.Any(char.IsWhiteSpace)
                ? key : null;
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    void FailAccountActivation(AccountLicenceNotice notice)
    {
        lock (gate) activationFailed = notice;
        SetAccountAutomaticOff(true);
    }

    /// <summary>
    /// Forgets this computer's licence: with no seat named, or with this computer's own seat, it
    /// deactivates this computer; otherwise it removes the named seat.
    /// </summary>
    public Task ForgetSoftwareReceipt(string? seatId = null, bool thisComputer = true) =>
        seatId is null || thisComputer ? Deactivate() : DeactivateSeat(seatId);

    /// <summary>Shows a failure on the beta licence card until the next attempt.</summary>
    public void ShowBetaLicenceFailure(string message)
    {
        Current?.ShowFailure(message);
        Raise();
    }

    /// <summary>
    /// True while this computer is in a redeem grace, or holds a stored key that the server
    /// does not report as refunded.
    /// </summary>
    public bool BlocksAccountActivation()
    {
        BetaLicence licence = ForAccount();
        if (licence.Activator.HasRedeemGrace)
        {
            return true;
        }
        string? installed = licence.Store.Read(LicenseSlot.LicenseKey);
        // A stored key blocks account activation unless the server reported it as refunded.
        return installed is not null && licence.Activator.LostKindFor(installed) != ActivationStatusKind.Refunded;
    }

    /// <summary>
    /// Activates from the activation window; building the licence runs off the calling thread.
    /// Deliberate input — re-enables automatic checks.
    /// </summary>
    public async Task Activate(string input)
    {
        if (!betaApplies())
        {
            return;
        }
        // Typed input turns automatic activation back on and clears any earlier note before the
        // attempt.
        SetAccountAutomaticOff(false);
        SetNote(null);
        BetaLicence licence = Current ?? await Task.Run(() => Get(true)).ConfigureAwait(false)!;
        if (licence is null)
        {
            return;
        }
        Raise();
        // Changed is raised once before and once after starting the activation, so listeners can
        // show the in-progress state before the await.
        Task activation = licence.ActivateOnline(input, reactivate: true);
        Raise();
        await activation.ConfigureAwait(false);
        await licence.ListSeats().ConfigureAwait(false);
        Raise();
    }

    public Task<bool> ActivateDeliberate(string input, Func<bool>? mayCommit = null) =>
        ActivateAccountKey(input, reactivate: true, automatic: false, mayCommit);

    public async Task<bool> ActivateAccountKey(string input, bool reactivate, bool automatic, Func<bool>? mayCommit = null)
    {
        if (!automatic)
        {
            SetAccountAutomaticOff(false);
        }
        SetNote(null);
        BetaLicence licence = Current ?? await Task.Run(ForAccount).ConfigureAwait(false)!;
        Raise();
        Task activation = licence.ActivateOnline(input, reactivate, automatic, mayCommit);
        Raise();
        await activation.ConfigureAwait(false);
        // Seats are listed unless the caller withdrew; a null mayCommit counts as allowed.
        if (mayCommit?.Invoke() != false)
        {
            await licence.ListSeats().ConfigureAwait(false);
        }
        Raise();
        // True only when a key is stored and the status counts as active; a recheck-needed status
        // still counts.
        return licence.Store.Read(LicenseSlot.LicenseKey) is not null
            && licence.Status.Kind is ActivationStatusKind.Licensed or ActivationStatusKind.CheckInDue;
    }

    public Task<bool> ActivateOnline(string input) =>
        Trial is null ? Task.FromResult(false) : ActivateDeliberate(input);

    /// <summary>Reactivates this computer from its own activation window: Reactivate, then a list.</summary>
    public async Task Reactivate()
    {
        BetaLicence? licence = Current;
        if (licence is null)
        {
            return;
        }
        SetNote(null);
        await licence.ReactivateThisComputer().ConfigureAwait(false);
        await licence.ListSeats().ConfigureAwait(false);
        Raise();
    }

    /// <summary>Recheck Now: the beta's seat check, then its list.</summary>
    public async Task CheckNow()
    {
        BetaLicence? licence = Current;
        if (licence is null)
        {
            return;
        }
        SetNote(null);
        await licence.CheckNow().ConfigureAwait(false);
        await licence.ListSeats().ConfigureAwait(false);
        Raise();
    }

    /// <summary>The Trial app's on-demand server check.</summary>
    public async Task CheckOnlineNow()
    {
        ActivatedLicense? trial = Trial;
        if (trial is null)
        {
            return;
        }
        SetNote(null);
        Task check = trial.CheckNowAsync();
        Raise();
        await check.ConfigureAwait(false);
        Raise();
    }

    /// <summary>The online trial's seat list, refreshed on entry.</summary>
    public async Task ListTrialSeats()
    {
        ActivatedLicense? trial = Trial;
        if (trial is null)
        {
            return;
        }
        await trial.ListSeatsAsync().ConfigureAwait(false);
        Raise();
    }

    /// <summary>Reactivates this computer on the online trial, then refreshes its own seat list.</summary>
    public async Task ReactivateOnline()
    {
        ActivatedLicense? trial = Trial;
        if (trial is null)
        {
            return;
        }
        SetNote(null);
        await trial.ReactivateThisComputerAsync().ConfigureAwait(false);
        await trial.ListSeatsAsync().ConfigureAwait(false);
        Raise();
    }

    public async Task Deactivate()
    {
        BetaLicence? licence = Current;
        if (licence is not null)
        {
            await DeactivateOnlineCore(licence.DeactivateOnline).ConfigureAwait(false);
        }
    }

    public Task<bool> DeactivateOnline() =>
        Trial is { } trial ? DeactivateOnlineCore(trial.DeactivateOnlineAsync) : Task.FromResult(false);

    async Task<bool> DeactivateOnlineCore(Func<Task<bool>> deactivate)
    {
        // Set before the call so an automatic activation cannot reclaim the seat while it is being
        // released.
        SetAccountAutomaticOff(true);
        bool result = await deactivate().ConfigureAwait(false);
        SetNote(result ? BetaLicenceNote.Deactivated : BetaLicenceNote.DeactivateUnreachable);
        Raise();
        return result;
    }

    /// <summary>Removes a seat on the Manage devices page; removing this computer's own seat turns automatic activation off.</summary>
    public async Task DeactivateSeat(string id)
    {
        BetaLicence? licence = Current;
        if (licence is null)
        {
            return;
        }
        // Checked against the seat list already loaded, before the removal request; a stale list
        // can miss this computer's seat.
        if (licence.Seats.Any(seat => seat.Id == id && seat.ThisComputer))
        {
            SetAccountAutomaticOff(true);
        }
        await licence.DeactivateSeat(id).ConfigureAwait(false);
        Raise();
    }

    public async Task<bool> DeactivateOnlineSeat(string id)
    {
        ActivatedLicense? trial = Trial;
        if (trial is null)
        {
            return false;
        }
        if (trial.Seats.Any(seat => seat.Id == id && seat.ThisComputer))
        {
            // Removing this computer's own seat takes the full deactivation path, which also turns
            // automatic activation off and sets the note.
            return await DeactivateOnline().ConfigureAwait(false);
        }
        await trial.DeactivateSeatAsync(id).ConfigureAwait(false);
        Raise();
        return true;
    }

    /// <summary>
    /// Rechecks a locked trial, raising <see cref="Changed"/> once the check has started and again
    /// when it completes.
    /// </summary>
    public async Task RecheckLocked()
    {
        ActivatedLicense? trial = Trial;
        if (trial is null)
        {
            return;
        }
        Task check = trial.RecheckLockedAsync();
        Raise();
        await check.ConfigureAwait(false);
        Raise();
    }

    /// <summary>
    /// The power-resume entry: holds off timer ticks for <see cref="ResumeNudgeDelay"/>, waits that
    /// long, then rechecks once if the pane is still locked.
    /// </summary>
    public async Task RecheckLockedAfterResume(Func<bool> stillLocked, Func<TimeSpan, Task>? delay = null)
    {
        // Pushes the hold to now plus 25 seconds, for example 1,000,000 ms becomes 1,025,000 ms. A
        // later resume moves it out again, so timer ticks wait until the delayed recheck.
        Interlocked.Exchange(ref holdTicksUntilMs, monotonicMs() + (long)ResumeNudgeDelay.TotalMilliseconds);
        await (delay ?? ((span) => Task.Delay(span))).Invoke(ResumeNudgeDelay).ConfigureAwait(false);
        if (stillLocked())
        {
            await RecheckLocked().ConfigureAwait(false);
        }
    }

    public async Task Tick()
    {
        if (monotonicMs() < Interlocked.Read(ref holdTicksUntilMs))
        {
            return;
        }
        BetaLicence? licence = Current;
        // Exchange sets the flag and tells whether a tick was already running, in one step.
        if (licence is null || Interlocked.Exchange(ref ticking, 1) == 1)
        {
            return;
        }
        try
        {
            Task checkIfDue = licence.CheckIfDue();
            ActivatedLicense? trial = Trial;
            if (trial is not null && trial.Checking)
            {
                // Raised while the beta check runs, only if the trial is mid-check, so its
                // progress shows early.
                Raise();
            }
            await checkIfDue.ConfigureAwait(false);
            // After the beta's own check, the trial floor syncs.
            ActivatedLicense? tickTrial = Trial;
            if (tickTrial is not null)
            {
                await tickTrial.SyncTrialFloorAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            // Cleared in finally so a failed check does not stop every later tick; an exception
            // still skips the closing Raise.
            Interlocked.Exchange(ref ticking, 0);
        }
        Raise();
    }

    void MarkReady()
    {
        lock (gate)
        {
            // Ready fires at most once, however often StartTrial and AdoptStored call this.
            if (ready)
            {
                return;
            }
            ready = true;
        }
        Ready?.Invoke();
    }

    void SetNote(BetaLicenceNote? value)
    {
        lock (gate)
        {
            note = value;
        }
    }

    void Raise() => Changed?.Invoke();

    public void Dispose()
    {
        lock (gate)
        {
            // Taken under the lock, so a later Get or StartTrial may create a new timer after
            // disposal.
            tick?.Dispose();
            tick = null;
        }
    }
}

/*
 * Decides whether this install may run under an enterprise licence. It combines a persisted key, a
 * signed activation token and timing values in a store with verdicts from a server that redeems
 * claims, activates seats and deactivates them. Recompute is the one place that turns stored state
 * and in-memory server verdicts into an EnterpriseStatus; it runs under the gate lock and raises
 * Changed through SetStatus only when the status differs. TickAsync and ActivateNowAsync both go
 * through RunAsync. RunAsync lets one pass run at a time, asks Due whether the server is worth
 * contacting, redeems non-VELTARO- claims into keys, then posts activate and records the outcome.
 * All time comes from Now, a high-water clock persisted in the store so elapsed time cannot shrink
 * when the system clock moves back.
 */
using System.Globalization;

namespace Veltaro.Host.Licensing.Enterprise;

/// <summary>Enterprise activation state: key and seat proof persisted per install.</summary>
public sealed class EnterpriseLicence
{
    /// <summary>
    /// Each slot names one persisted string value; timestamps are written as invariant-culture unix
    /// seconds, seats as "used/limit" and the deactivation mark as "1".
    /// </summary>
    private static readonly LicenseSlot KeySlot = EnterpriseSlots.LicenseKey;
    private static readonly LicenseSlot TokenSlot = EnterpriseSlots.ActivationToken;
    private static readonly LicenseSlot HighWaterSlot = EnterpriseSlots.HighWater;
    private static readonly LicenseSlot FirstLaunchSlot = EnterpriseSlots.FirstLaunch;
    private static readonly LicenseSlot LastSuccessSlot = EnterpriseSlots.LastSuccess;
    private static readonly LicenseSlot SeatsSlot = EnterpriseSlots.Seats;
    private static readonly LicenseSlot UserDeactivatedSlot = EnterpriseSlots.UserDeactivated;
    private static readonly LicenseSlot RemovedAtSlot = EnterpriseSlots.RemovedAt;

    /// <summary>
    /// Fourteen days (1,209,600 s) from the first recorded launch during which an install with no
    /// key, or with a claim still being redeemed, counts as usable, when setupGraceEnabled is set.
    /// </summary>
    private const long SetupGraceSeconds = 14 * 86400;

    /// <summary>How long a usable cached token keeps the device licensed without reaching the server.</summary>
    private const long OfflineGraceSeconds = 14 * 86400;
    /// <summary>
    /// On the first tick of a process a server check is skipped only if the last success is under
    /// this old; a token issued less than ValidationDueSeconds ago counts as Active, which is also
    /// the daily validation cadence and the day unit in DaysLeft; FailureRetrySeconds is the
    /// backoff after a retryable failure and the length of a seat-limit block.
    /// </summary>
    private const long LaunchSkipSeconds = 3600;
    private const long ValidationDueSeconds = 86400;
    private const long FailureRetrySeconds = 3600;

    private readonly ILicenseStore store;
    private readonly IEnterpriseServer server;
    private readonly string deviceID;
    private readonly string appVersion;
    private readonly Func<string?> policyKey;
    private readonly Func<DateTimeOffset> clock;
    private readonly bool setupGraceEnabled;
    private readonly string[] licensePublicKeys;
    private readonly string[] activationPublicKeys;
    /// <summary>
    /// gate guards in-memory state and store access; ticking is a separate Interlocked flag because
    /// a lock cannot be held across the awaits in RunAsync.
    /// </summary>
    private readonly object gate = new();
    private int ticking;

    private EnterpriseStatus status = EnterpriseStatus.NoKey();
    /// <summary>
    /// Largest unix time seen so far, from the clock, the persisted slot or a verified token's
    /// issue time.
    /// </summary>
    private long highWater;
    private string? org;
    private EnterpriseDeviceSeat? deviceSeat;
    /// <summary>
    /// Server verdicts kept only in memory; Recompute consults them only when no verified token
    /// exists, so a new process shows neither until the server answers again.
    /// </summary>
    private bool revokedByServer;
    private (int, int)? seatLimitByServer;
    private bool lastAttemptFailed;
    private long lastAttemptAt;
    private long redeemRetryAfter;
    private bool pendingPolicyActivation;
    private bool attemptedInThisInstance;
    /// <summary>
    /// Due refuses this one key until blockedUntil; long.MaxValue blocks it for the rest of the
    /// process, and a later Block replaces the earlier key.
    /// </summary>
    private string? blockedKey;
    private long blockedUntil;

    /// <summary>Fired when the status changes.</summary>
    public event Action? Changed;

    /// <summary>Production construction: DPAPI store, web server, policy, live clock.</summary>
    public static EnterpriseLicence CreateProduction()
    {
        // The policy delegate reads "licenseKey" from enterprise policy, so any string there
        // overrides a typed key.
        var licence = new EnterpriseLicence(
            new DpapiLicenseStore(EnterpriseStores.SecretsRoot),
            new EnterpriseServer(null),
            EnterpriseDeviceId.Resolve(null, null),
            "1.4.2",
            policyKey: () => EnterprisePolicy.PolicyValue("licenseKey") as string);
        return licence;
    }

    public EnterpriseLicence(
        ILicenseStore store,
        IEnterpriseServer server,
        string deviceID,
        string appVersion,
        Func<string?>? policyKey = null,
        Func<DateTimeOffset>? clock = null,
        bool setupGraceEnabled = true,
        IReadOnlyList<string>? licensePublicKeys = null,
        IReadOnlyList<string>? activationPublicKeys = null)
    {
        this.store = store;
        this.server = server;
        this.deviceID = deviceID;
        this.appVersion = appVersion;
        // Without a policy delegate no managed key ever exists; without a clock, UTC now is used.
        this.policyKey = policyKey ?? (() => null);
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.setupGraceEnabled = setupGraceEnabled;
        // ToArray copies the keys, so later changes to the caller's lists do not affect
        // verification.
        this.licensePublicKeys = (licensePublicKeys ?? LicenseKeys.LicensePublicKeyBase64).ToArray();
        this.activationPublicKeys = (activationPublicKeys ?? LicenseKeys.ActivationPublicKeyBase64).ToArray();
        lock (gate)
        {
            // Running Recompute here gives Status a value from persisted state before any tick; it
            // may also write the FirstLaunch and HighWater slots.
            Recompute();
        }
    }

    public EnterpriseStatus Status { get { lock (gate) return status; } }
    /// <summary>
    /// Only SetupGrace, Active and OfflineGrace permit use; any other kind, such as Expired,
    /// Revoked or WrongKey, does not.
    /// </summary>
    public bool AllowsUse => Status.Kind is EnterpriseStatusKind.SetupGrace or EnterpriseStatusKind.Active or EnterpriseStatusKind.OfflineGrace;

    /// <summary>Org name from the last verified key, displayed without network.</summary>
    public string? Org { get { lock (gate) return org; } }

    /// <summary>
    /// A policy value reports "policy" even when it is blank, although EffectiveKey then yields
    /// null; otherwise "typed" needs a non-blank stored key, else the result is empty.
    /// </summary>
    public string KeySource => policyKey() != null ? "policy" : (EffectiveKey() != null ? "typed" : "");

    /// <summary>Last seats used/limit seen from a server response.</summary>
    public (int Used, int Limit)? Seats
    {
        get
        {
            // Read without the gate lock. "3/10" gives (3, 10); a missing slot, "3" or "a/10"
            // gives null.
            var pair = store.Read(SeatsSlot)?.Split('/') ?? [];
            if (pair.Length != 2 || !int.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var used)
                || !int.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var limit))
            {
                return null;
            }
            return (used, limit);
        }
    }

    /// <summary>Device seat timestamps from the last verified server response (unix seconds).</summary>
    public (long? CreatedAt, long? LastSeenAt) DeviceTimes
    {
        // Set only from a successful activate reply that carries thisDevice, and cleared by
        // DeactivateThisDeviceAsync.
        get { lock (gate) return (deviceSeat?.CreatedAt, deviceSeat?.LastSeenAt); }
    }

    /// <summary>Policy changed: make the next tick activate even before the daily due check.</summary>
    public void PolicyChanged() { lock (gate) pendingPolicyActivation = true; }

    /// <summary>Launch-time validation: runs only when there is something worth asking.</summary>
    public async Task TickAsync() => await RunAsync(false).ConfigureAwait(false);

    /// <summary>User clicked Activate: forgiveness applies.</summary>
    public async Task ActivateNowAsync() => await RunAsync(true).ConfigureAwait(false);

    /// <summary>Store a typed key; false when a policy key owns the install (typing is ignored).</summary>
    public bool Activate(string typedKey)
    {
        lock (gate)
        {
            if (policyKey() != null) return false; // managed installs: policy wins, typing ignored
            // Blank input is rejected before any store write; no server call is made here, so the
            // next tick does the activation.
            var key = typedKey.Trim();
            if (key.Length == 0) return false;
            store.Write(KeySlot, key);
            store.Write(UserDeactivatedSlot, null); // explicit entry is an intent to use
            // Clearing RemovedAt as well makes Recompute and RunAsync stop treating the install as
            // removed by the server.
            store.Write(RemovedAtSlot, null);
            // The key is checked only locally here, so a key that does not verify shows WrongKey
            // at once.
            Recompute();
            return true;
        }
    }

    /// <summary>Tell the server this seat is done (typed install only), then forget locally. Returns whether the server was reached.</summary>
    public async Task<bool> DeactivateThisDeviceAsync()
    {
        string? key;
        // The key is read under the lock, but the server call below runs outside it so the lock is
        // not held across the await.
        lock (gate) key = EffectiveKey();
        var reached = false;
        EnterpriseResponse? reply = null;
        // Only VELTARO- keys hold a seat; claims and other keys skip the server and are just
        // cleared locally.
        if (key is { Length: > 0 } && key.ToUpperInvariant().StartsWith("VELTARO-", StringComparison.Ordinal))
        {
            try
            {
                var (status, response) = await server.Post("deactivate", new Dictionary<string, string> { ["key"] = key, ["mid"] = deviceID }).ConfigureAwait(false);
                // The reply body is kept only on 200, and only to refresh the stored seat counts.
                reached = status == 200;
                if (reached) reply = response;
                if (!reached && status == 409 && response.Error == "refunded_or_revoked")
                {
                    reached = true; // already refunded: nothing left server-side to deactivate
                }
            }
            catch (Exception)
            {
                // Server unreachable: the local deactivation (deliberate) still proceeds.
            }
        }
        // Local state is cleared whether or not the server was reached; the key itself stays
        // stored, but the "1" mark makes Recompute report NoKey and stops automatic ticks.
        lock (gate)
        {
            if (reply?.SeatsUsed is { } used && reply.SeatLimit is { } limit)
            {
                store.Write(SeatsSlot, used.ToString(CultureInfo.InvariantCulture) + "/" + limit.ToString(CultureInfo.InvariantCulture));
            }
            store.Write(TokenSlot, null);
            store.Write(LastSuccessSlot, null);
            store.Write(UserDeactivatedSlot, "1");
            deviceSeat = null;
            lastAttemptFailed = false;
            Recompute();
        }
        return reached;
    }

    /// <summary>Verified current token for authorising downloads, or null.</summary>
    public string? CurrentTokenForDownload()
    {
        lock (gate)
        {
            // A token is returned only when the status is already Active or OfflineGrace, and only
            // if it still verifies against this key's hash, this device and the current time.
            if (status.Kind is not (EnterpriseStatusKind.Active or EnterpriseStatusKind.OfflineGrace))
            {
                return null;
            }
            var key = EffectiveKey();
            var token = key == null ? null : store.Read(TokenSlot);
            if (token == null) return null;
            try
            {
                ActivationToken.Verify(token, activationPublicKeys, ActivationToken.KeyHash(key!), deviceID, Now());
                return token;
            }
            catch (ActivationTokenException)
            {
                return null;
            }
        }
    }

    /// <summary>One validation pass; single-threaded by ticking gate.</summary>
    private async Task RunAsync(bool userInitiated)
    {
        // Exchange returns the previous flag, so a call made while a pass is running returns at
        // once; concurrent ticks are dropped rather than queued.
        if (Interlocked.Exchange(ref ticking, 1) == 1) return;
        try
        {
            string key;
            lock (gate)
            {
                if (userInitiated)
                {
                    // An explicit activation overrides both the user's own deactivation and a
                    // server removal.
                    store.Write(UserDeactivatedSlot, null);
                    store.Write(RemovedAtSlot, null);
                }
                var now = Now();
                Recompute();
                var resolved = EffectiveKey();
                // Automatic ticks stop when there is no key, or when the user deactivated and no
                // stored token still verifies.
                if (resolved == null || (store.Read(UserDeactivatedSlot) == "1" && VerifiedToken(resolved, now) == null && !userInitiated))
                {
                    return;
                }
                key = resolved;
                if (!userInitiated && store.Read(RemovedAtSlot) != null) return; // stay removed until the user acts
                // User-initiated passes skip the cadence check entirely.
                if (!userInitiated && !Due(key, now)) return;
                // Set before the network call: the policy request is consumed, and Due switches
                // from the launch rule to the daily rule for this process.
                pendingPolicyActivation = false;
                attemptedInThisInstance = true;
            }

            // Keys without the VELTARO- prefix are treated as claims and exchanged for a real key
            // first.
            if (!key.ToUpperInvariant().StartsWith("VELTARO-", StringComparison.Ordinal))
            {
                await RedeemAsync(key, userInitiated).ConfigureAwait(false);
                return;
            }
            // A VELTARO- key that fails signature checks, or verifies with a non-enterprise
            // edition, gets WrongKey without contacting the server.
            if (!KeyIsLocallyEnterprise(key))
            {
                SetStatus(EnterpriseStatus.WrongKey(EnterpriseWrongKeyReason.NotEnterpriseKey));
                return;
            }
            await ActivateAsync(key, userInitiated).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Exchange(ref ticking, 0);
        }
    }

    private bool Due(string key, long now)
    {
        // Order matters: a pending policy change overrides the key block and the failure backoff,
        // and claims then wait only for redeemRetryAfter. For keys, with a last success 30 min old
        // the first tick is not due; at 2 h old it is due once, and later ticks wait until 24 h
        // have passed.
        if (pendingPolicyActivation) return true;
        if (blockedKey == key && now < blockedUntil) return false;
        if (lastAttemptFailed && now - lastAttemptAt < FailureRetrySeconds) return false;
        if (!key.ToUpperInvariant().StartsWith("VELTARO-", StringComparison.Ordinal))
        {
            return now >= redeemRetryAfter;
        }
        var lastSuccess = ParseInt64(store.Read(LastSuccessSlot));
        if (!attemptedInThisInstance && (lastSuccess == null || now - lastSuccess >= LaunchSkipSeconds)) return true;
        if (lastSuccess == null || now - lastSuccess >= ValidationDueSeconds) return true;
        // The backoff test above has already passed at this point, so any recorded failure is
        // retried here.
        if (lastAttemptFailed && now - lastAttemptAt >= FailureRetrySeconds) return true; // retry failures on the due cadence
        return false;
    }

    private async Task RedeemAsync(string claim, bool userInitiated)
    {
        // Exchanges a claim for a key via "redeem"; a network exception counts as a retryable
        // failure.
        SetStatus(EnterpriseStatus.Activating());
        (int Status, EnterpriseResponse Body) reply;
        try
        {
            reply = await server.Post("redeem", new Dictionary<string, string> { ["claim"] = claim }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            RecordRetryableFailure();
            return;
        }
        string redeemed;
        lock (gate)
        {
            lastAttemptAt = Now();
            // 202 means pending. With retryAfter 30 at time T the next redeem is due at T+30; a
            // missing or non-positive value gives T+60. No failure is recorded.
            if (reply.Status == 202)
            {
                // Claim pending: poll later with server's cadence.
                redeemRetryAfter = lastAttemptAt + (reply.Body.RetryAfter is > 0 ? reply.Body.RetryAfter.Value : 60);
                Recompute();
                return;
            }
            // A 200 reply is accepted only when the returned key verifies locally as enterprise;
            // anything else falls to the branches below.
            if (reply.Status == 200 && reply.Body.Key is { } key && KeyIsLocallyEnterprise(key))
            {
                store.Write(KeySlot, key); // validate before storing: a bad server cannot plant a key
                redeemed = key;
            }
            else if (reply.Status == 409 && reply.Body.Error == "not_enterprise")
            {
                // Blocked with long.MaxValue, this claim is not retried automatically, though a
                // policy change or a user click still bypasses Due.
                Block(claim, until: long.MaxValue);
                SetStatus(EnterpriseStatus.WrongKey(EnterpriseWrongKeyReason.NotEnterpriseKey));
                return;
            }
            else if (reply.Status >= 500 || reply.Status == 429)
            {
                RecordRetryableFailure();
                return;
            }
            else
            {
                Block(claim, until: long.MaxValue); // this claim will never succeed
                Recompute();
                return;
            }
        }

        // The lock is released first; activation continues straight away with the redeemed key.
        await ActivateAsync(redeemed, userInitiated).ConfigureAwait(false);
    }

    private async Task ActivateAsync(string key, bool userInitiated)
    {
        SetStatus(EnterpriseStatus.Activating());
        var request = new Dictionary<string, string> { ["key"] = key, ["mid"] = deviceID, ["ver"] = appVersion };
        // The reactivate flag is sent only on user-initiated passes.
        if (userInitiated) request["reactivate"] = "true";
        (int Status, EnterpriseResponse Body) reply;
        try
        {
            reply = await server.Post("activate", request).ConfigureAwait(false);
        }
        catch (Exception)
        {
            RecordRetryableFailure();
            return;
        }

        lock (gate)
        {
            lastAttemptAt = Now();
            // Success needs a 200 with a token that verifies for this key hash, device and time.
            // LastSuccess stores the token's own issue time, not the local clock. A token that
            // fails verification only marks the attempt failed before Recompute.
            if (reply.Status == 200 && reply.Body.Token is { } token)
            {
                try
                {
                    var payload = ActivationToken.Verify(token, activationPublicKeys, ActivationToken.KeyHash(key), deviceID, Now());
                    store.Write(TokenSlot, token);
                    store.Write(LastSuccessSlot, payload.IssuedAt.ToString(CultureInfo.InvariantCulture));
                    if (reply.Body.SeatsUsed is { } used && reply.Body.SeatLimit is { } limit)
                    {
                        store.Write(SeatsSlot, used.ToString(CultureInfo.InvariantCulture) + "/" + limit.ToString(CultureInfo.InvariantCulture));
                    }
                    // A reply without thisDevice leaves the previous seat details in place.
                    if (reply.Body.ThisDevice is { } seat) deviceSeat = seat;
                    store.Write(RemovedAtSlot, null);
                    // Success clears every server verdict and any block on the key.
                    revokedByServer = false;
                    seatLimitByServer = null;
                    blockedKey = null;
                    lastAttemptFailed = false;
                }
                catch (ActivationTokenException)
                {
                    lastAttemptFailed = true;
                }
            }
            else if (reply.Status >= 500 || reply.Status == 429)
            {
                RecordRetryableFailure();
                return;
            }
            else if (reply.Body.Error == "removed")
            {
                store.Write(TokenSlot, null);
                store.Write(LastSuccessSlot, null);
                store.Write(RemovedAtSlot, (reply.Body.RemovedAt ?? lastAttemptAt).ToString(CultureInfo.InvariantCulture));
            }
            else if (reply.Body.Error == "refunded_or_revoked")
            {
                store.Write(TokenSlot, null);
                store.Write(LastSuccessSlot, null);
                // Revocation lives in memory only, together with a block for the rest of the
                // process.
                revokedByServer = true;
                Block(key, until: long.MaxValue);
            }
            else if (reply.Body.Error == "seat_limit" && reply.Body.SeatsUsed is { } used2 && reply.Body.SeatLimit is { } limit2)
            {
                // Example: a seat_limit answer at time T makes Due refuse this key until T+3600.
                seatLimitByServer = (used2, limit2);
                Block(key, until: lastAttemptAt + FailureRetrySeconds); // ease off retries for a while
            }
            else if (reply.Body.Error == "not_enterprise")
            {
                Block(key, until: long.MaxValue); // structure issue: same answer forever
                // The status is set directly, and the return skips the Recompute below, which
                // would otherwise show the same WrongKey reason.
                SetStatus(EnterpriseStatus.WrongKey(EnterpriseWrongKeyReason.NotEnterpriseKey));
                return;
            }
            else if (reply.Body.Error == "invalid_key")
            {
                Block(key, until: long.MaxValue);
                SetStatus(EnterpriseStatus.WrongKey(EnterpriseWrongKeyReason.InvalidKey));
                return;
            }
            else
            {
                RecordRetryableFailure(); // unknown business answer: try again later
                return;
            }
            // Reached by the success, removed, revoked and seat_limit outcomes.
            Recompute();
        }
    }

    // MARK: - Time and resolution

    /// <summary>Monotonic: rolling the clock back can only count more days.</summary>
    private long Now()
    {
        var now = clock().ToUnixTimeSeconds();
        var persisted = ParseInt64(store.Read(HighWaterSlot)) ?? 0;
        // Example: persisted 1000 and clock 900 returns 1000; clock 1200 returns 1200 and writes
        // it back.
        if (now > highWater) highWater = now;
        if (persisted > highWater) highWater = persisted;
        // After the two checks above highWater is at least the persisted value, so a difference
        // means it moved forward.
        if (highWater != persisted)
        {
            store.Write(HighWaterSlot, highWater.ToString(CultureInfo.InvariantCulture));
        }
        return highWater;
    }

    private void ObserveSignedTime(long issued)
    {
        // A verified issue time raises the floor, so a clock set before a token's issue time still
        // counts from at least that time.
        if (issued > highWater)
        {
            highWater = issued;
            store.Write(HighWaterSlot, highWater.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Policy key wins when present; empty string counts as "set" (clears governance).</summary>
    private string? EffectiveKey()
    {
        var policy = policyKey()?.Trim();
        // Example: a policy value of "  " trims to empty and yields null, and the typed key is
        // then ignored.
        if (policy != null) return policy.Length > 0 ? policy : null;
        var typed = store.Read(KeySlot)?.Trim();
        return string.IsNullOrEmpty(typed) ? null : typed;
    }

    private bool KeyIsLocallyEnterprise(string key)
    {
        try
        {
            // Any signature or format failure surfaces as LicenseKeyException and means false.
            return LicenseKey.Verify(key, licensePublicKeys).Edition == "enterprise";
        }
        catch (LicenseKeyException)
        {
            return false;
        }
    }

    private ActivationPayload? VerifiedToken(string key, long now)
    {
        var token = store.Read(TokenSlot);
        if (token == null) return null;
        try
        {
            // Verification also raises the high-water clock as a side effect.
            var payload = ActivationToken.Verify(token, activationPublicKeys, ActivationToken.KeyHash(key), deviceID, now);
            ObserveSignedTime(payload.IssuedAt);
            return payload;
        }
        catch (ActivationTokenException)
        {
            return null;
        }
    }

    private void Recompute()
    {
        var now = Now();
        var key = EffectiveKey();
        EnterpriseStatus next;

        // A user deactivation without a server removal shows NoKey even with a key present; with
        // RemovedAt set, it falls through so Removed can show.
        if (store.Read(UserDeactivatedSlot) == "1" && store.Read(RemovedAtSlot) == null)
        {
            next = EnterpriseStatus.NoKey();
        }
        else if (key == null || !key.ToUpperInvariant().StartsWith("VELTARO-", StringComparison.Ordinal))
        {
            // No key, or a claim not yet redeemed, gives setup grace or NoKey.
            next = NoKeyOrGrace(now);
        }
        else
        {
            if (!KeyIsLocallyEnterprise(key))
            {
                // Separates a key that verifies but is not enterprise from one that does not
                // verify at all.
                LicensePayload? payload = null;
                try { payload = LicenseKey.Verify(key, licensePublicKeys); }
                catch (LicenseKeyException) { }
                next = payload != null
                    ? EnterpriseStatus.WrongKey(EnterpriseWrongKeyReason.NotEnterpriseKey)
                    : EnterpriseStatus.WrongKey(EnterpriseWrongKeyReason.InvalidKey);
            }
            else
            {
                org = LicenseKey.Verify(key, licensePublicKeys).Name;
                var token = VerifiedToken(key, now);
                if (token == null)
                {
                    // Without a usable token the precedence is Removed, then Revoked, then
                    // SeatLimited, then CouldNotReachServer.
                    if (ParseInt64(store.Read(RemovedAtSlot)) is { } removedAt)
                    {
                        next = EnterpriseStatus.Removed(removedAt);
                    }
                    else if (revokedByServer)
                    {
                        next = EnterpriseStatus.Revoked();
                    }
                    else if (seatLimitByServer is var (used, limit))
                    {
                        next = EnterpriseStatus.SeatLimited(used, limit);
                    }
                    else
                    {
                        next = EnterpriseStatus.WrongKey(EnterpriseWrongKeyReason.CouldNotReachServer);
                    }
                }
                else if (now >= token.IssuedAt + OfflineGraceSeconds)
                {
                    next = EnterpriseStatus.Expired();
                }
                else if (now < token.IssuedAt + ValidationDueSeconds && !lastAttemptFailed)
                {
                    var (used, limit) = Seats ?? (0, 0);
                    next = EnterpriseStatus.Active(token.IssuedAt, used, limit);
                }
                else
                {
                    // Example: a token issued 3 days ago leaves a deadline 11 days away, so
                    // OfflineGrace(11).
                    var daysLeft = DaysLeft(token.IssuedAt + OfflineGraceSeconds, now);
                    next = EnterpriseStatus.OfflineGrace(daysLeft);
                }
            }
        }

        SetStatus(next);
    }

    private EnterpriseStatus NoKeyOrGrace(long now)
    {
        // The first launch time is recorded the first time this runs with no usable key, and the
        // setup grace counts from it.
        var firstLaunch = ParseInt64(store.Read(FirstLaunchSlot));
        long first;
        if (firstLaunch is { } recorded) { first = recorded; }
        else first = Now();
        if (firstLaunch == null)
        {
            store.Write(FirstLaunchSlot, first.ToString(CultureInfo.InvariantCulture));
        }
        if (setupGraceEnabled && now < first + SetupGraceSeconds)
        {
            return EnterpriseStatus.SetupGrace(DaysLeft(first + SetupGraceSeconds, now));
        }
        return EnterpriseStatus.NoKey();
    }

    private static int DaysLeft(long deadline, long now)
    {
        // Ceiling division clamped at zero: 1 s left gives 1, 86400 s gives 1, 86401 s gives 2,
        // and a passed deadline gives 0.
        return (int)Math.Clamp((deadline - now + ValidationDueSeconds - 1) / ValidationDueSeconds, 0, int.MaxValue);
    }

    private void Block(string key, long until)
    {
        blockedKey = key;
        blockedUntil = until;
    }

    private void RecordRetryableFailure()
    {
        // A failed attempt moves a token under one day old from Active to OfflineGrace on this
        // Recompute.
        lastAttemptFailed = true;
        lastAttemptAt = Now();
        Recompute();
    }

    private void SetStatus(EnterpriseStatus next)
    {
        // Changed fires only when next differs from the current status by ==.
        if (next == status) return;
        status = next;
        Changed?.Invoke();
    }

    private static long? ParseInt64(string? text)
    {
        // Null or non-integer text gives null.
        return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
    }
}

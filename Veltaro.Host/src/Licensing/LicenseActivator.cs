using System.Globalization;

namespace Veltaro.Host.Licensing;

/// <summary>
/// The one component that activates, re-checks, and caches. Owns backoff, the grace rules,
/// and the local clock's high-water mark, so the UI only reacts to what is returned.
/// </summary>
/// The recovery store mirrors the invalidation flags, the recorded loss and the high-water mark,
/// so losing the main store cannot restart the trial or roll the clock back.
public sealed class LicenseActivator {
    private readonly string[] publicKeys;
    private readonly string[] licenseKeys;
    private readonly ILicenseStore store;
    private readonly ILicenseStore? recoveryStore;
    private readonly IActivationServer server;
    private readonly Func<DateTimeOffset> clock;
    private readonly object timeLock = new();
    private long highWater;
    private long persistedHighWater;
    private long uptimeAnchor;
    private long timeAnchor;
    private readonly object operationLock = new();
    private bool cachedTokenInvalidated;
    private bool confirmedPendingClaim;
    private long lastAttempt;
    private ActivationStatus? lostStatus;
    private string? lostKeyHash;
    private string? seatLimitedKeyHash;
    private int seatLimitSeats;
    private string? swapLimitedKeyHash;
    private long rateLimitedInterval;
    private bool activating;
    private bool activeAccountAutomatic;
    private int operation;

    public ActivationStatus Status { get; private set; } = ActivationStatus.Trial();
    private bool redeemGraceInvalidated;
    public string MachineID { get; }
    private string label = "";
    public string Label {
        get => label;
        // Labels are cut to their first 40 characters, and null becomes empty.
        set => label = (value ?? "").Length <= 40 ? value ?? "" : value![..40];
    }

    public LicenseActivator(
        string machineID,
        string label,
        IReadOnlyList<string> publicKeys,
        IReadOnlyList<string> licensePublicKeys,
        ILicenseStore store,
        IActivationServer? server = null,
        Func<DateTimeOffset>? clock = null,
        ILicenseStore? recoveryStore = null
    ) {
        MachineID = machineID;
        Label = label;
        this.publicKeys = publicKeys.ToArray();
        licenseKeys = licensePublicKeys.ToArray();
        this.store = store;
        this.recoveryStore = recoveryStore;
        // Restore the last loss that came from genuine server knowledge, so a licence revoked
        // while Veltaro was closed is not retried as rejected on every launch.
        cachedTokenInvalidated =
            store.Read(LicenseSlot.ActivationInvalidated) == "1"
            || (recoveryStore?.Read(LicenseSlot.ActivationInvalidated) == "1");
        redeemGraceInvalidated =
            store.Read(LicenseSlot.RedeemGraceInvalidated) == "1"
            || (recoveryStore?.Read(LicenseSlot.RedeemGraceInvalidated) == "1");
        // The loss record is read only when the invalidation flag is set, so a loss record on its
        // own never blocks a key.
        var loss = cachedTokenInvalidated
            ? (store.Read(LicenseSlot.ActivationLoss) ?? recoveryStore?.Read(LicenseSlot.ActivationLoss) ?? "").Split(' ')
            : [];
        // The record must be exactly "cause hash" with a non-empty hash. Anything else, or an
        // unknown cause, restores no loss.
        lostStatus = loss is [var cause, var lostHash] && lostHash.Length > 0
            ? cause switch {
                "refunded" => ActivationStatus.Refunded(),
                "removed" => ActivationStatus.Removed(null),
                "invalid" => ActivationStatus.Failure("Veltaro's server has no record of this licence key. Enter another key, or write to support@licensing.example."),
                _ => null
            }
            : null;
        lostKeyHash = lostStatus is not null ? loss[1] : null;
        this.server = server ?? new HttpActivationServer(null);
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Never hand back a time older than the persisted high-water mark.
        persistedHighWater = Math.Max(Math.Max(
            ParseInt64(store.Read(LicenseSlot.ActivationHighWater)) ?? 0,
            ParseInt64(recoveryStore?.Read(LicenseSlot.ActivationHighWater)) ?? 0),
            Math.Max(ParseInt64(store.Read(LicenseSlot.HighWater(1))) ?? 0,
                ParseInt64(recoveryStore?.Read(LicenseSlot.HighWater(1))) ?? 0));
        // When the wall clock is behind the persisted mark, startup begins from the mark.
        highWater = Math.Max(persistedHighWater, this.clock().ToUnixTimeSeconds());
        timeAnchor = highWater;
        uptimeAnchor = System.Diagnostics.Stopwatch.GetTimestamp();
    }

    private static long? ParseInt64(string? text) =>
        long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// The licence key this computer last tried to activate, held only in memory.
    public string? CredentialKey { get; private set; }

    /// The seats on the licence as last reported.
    public IReadOnlyList<ActivationSeat> Seats { get; private set; } = [];

    private long Now() {
        lock (timeLock) {
            // Integer division drops partial seconds, and Max guards against a negative
            // difference. For example, 2.9 seconds of uptime counts as 2.
            var uptimeSeconds = Math.Max(0, (System.Diagnostics.Stopwatch.GetTimestamp() - uptimeAnchor)
                / System.Diagnostics.Stopwatch.Frequency);
            // Time only moves forward: the larger of the wall clock and the anchor plus the
            // monotonic uptime. Setting the clock back two days leaves the anchor-plus-uptime path
            // ahead, so the returned time keeps rising.
            highWater = Math.Max(highWater, Math.Max(clock().ToUnixTimeSeconds(), timeAnchor + uptimeSeconds));
            // The anchor is re-based only when the mark moves forward. Then later uptime is
            // measured from this moment, not counted twice.
            if (highWater > timeAnchor) {
                timeAnchor = highWater;
                uptimeAnchor = System.Diagnostics.Stopwatch.GetTimestamp();
            }
            // The mark is persisted at most about once an hour of progress, so a rollback after a
            // crash can regain at most an hour of unpersisted time.
            if (highWater - persistedHighWater >= 60 * 60) PersistHighWater();
            return highWater;
        }
    }

    private void ObserveSignedTime(long issued) {
        lock (timeLock) {
            // A signed issue time can only raise the mark. An older token never lowers it.
            if (issued <= highWater) return;
            highWater = issued;
            timeAnchor = issued;
            uptimeAnchor = System.Diagnostics.Stopwatch.GetTimestamp();
            // A server-signed time is persisted at once, without waiting for the hourly threshold,
            // because it is the strongest evidence of the present.
            PersistHighWater();
        }
    }

    private void PersistHighWater() {
        store.Write(LicenseSlot.ActivationHighWater, highWater.ToString(CultureInfo.InvariantCulture));
        recoveryStore?.Write(LicenseSlot.ActivationHighWater, highWater.ToString(CultureInfo.InvariantCulture));
        persistedHighWater = highWater;
    }

    private void InvalidateRedeemGrace() {
        redeemGraceInvalidated = true;
        confirmedPendingClaim = false;
        store.Write(LicenseSlot.RedeemGraceInvalidated, "1");
        recoveryStore?.Write(LicenseSlot.RedeemGraceInvalidated, "1");
    }

    private void InvalidateCachedToken() {
        cachedTokenInvalidated = true;
        InvalidateRedeemGrace();
        store.Write(LicenseSlot.ActivationInvalidated, "1");
        recoveryStore?.Write(LicenseSlot.ActivationInvalidated, "1");
    }

    /// Verifies the offline-token entirely on-device. No network. Returns null if there is no
    /// cached token, the token fails verification, or the held key is not the one bound in.
    public ActivationPayload? OfflinePayload(string key) {
        // Never a basis for trial/licensed status once the server has said otherwise.
        if (cachedTokenInvalidated) return null;
        var token = store.Read(LicenseSlot.ActivationToken);
        if (token is null) return null;
        string keyHash;
        try {
            keyHash = ActivationToken.KeyHash(key);
        } catch (ActivationTokenException) {
            return null;
        }
        try {
            var payload = ActivationToken.Verify(token, publicKeys, keyHash, MachineID, Now());
            ObserveSignedTime(payload.IssuedAt);
            return payload;
        } catch (ActivationTokenException) {
            return null;
        }
    }

    /// Startup: sets status from the cached token without touching the network.
    public void RefreshOffline(string key) {
        var payload = OfflinePayload(key);
        if (payload is null) {
            Status = Unconfirmed(key) ?? ActivationStatus.NeedsConnection();
            return;
        }
        var now = Now();
        if (payload.CheckInDue(now)) {
            // Days are rounded up. For example, 90,000 seconds left gives (90,000 + 86,399) /
            // 86,400 = 2 days. Once expiry has passed, the result is clamped to 0.
            var days = (int)Math.Max(0, (payload.ExpiresAt - now + 86399) / 86400);
            Status = ActivationStatus.DueIn(days);
        } else {
            Status = ActivationStatus.Licensed(payload.IssuedAt);
        }
    }

    /// True while the 3 day window since a verified purchase is open.
    public bool HasRedeemGrace {
        get {
            if (redeemGraceInvalidated) return false;
            // After a server loss, grace counts only when a 202 has confirmed the pending claim
            // during this session. That flag lives only in memory, so a restart drops it.
            if (cachedTokenInvalidated && !confirmedPendingClaim) return false;
            return ParseInt64(store.Read(LicenseSlot.RedeemGrace)) is { } started
                && Now() < started + 3 * 24 * 60 * 60;
        }
    }

    /// A verified purchase that could not be exchanged yet is recovered silently once the
    /// connection returns. No-op once the pending claim or its grace is cleared.
    public async Task<string?> RetryPendingClaim() {
        if (store.Read(LicenseSlot.LicenseClaim) is not { } claim
            || store.Read(LicenseSlot.RedeemGrace) is null) {
            return null;
        }
        // Backed off so repeated launches cannot hammer the server.
        if (Now() < (ParseInt64(store.Read(LicenseSlot.RedeemRetry)) ?? 0)) return null;
        return await Run(claim, reactivate: false, automatic: true, mayCommit: null, started: null, background: true)
            .ConfigureAwait(false);
    }

    private static string? HashOf(string key) {
        try {
            return ActivationToken.KeyHash(key);
        } catch (ActivationTokenException) {
            return null;
        }
    }

    /// A loss from a specifically investigated server condition — a refund, removal, or a key
    /// the server has no record of — rather than a generic failure. Only this key is affected
    /// by it; a different key being checked or entered again is unrelated.
    public ActivationStatusKind? LostKindFor(string key) => LostFor(key)?.Kind;

    private ActivationStatus? LostFor(string key) =>
        lostStatus is not null && lostKeyHash is not null && HashOf(key) == lostKeyHash ? lostStatus : null;

    /// <summary>
    /// Keys are compared by hash, so differing formatting of the same key still matches. A key that
    /// cannot be hashed never matches.
    /// </summary>
    private bool IsInstalled(string key) =>
        store.Read(LicenseSlot.LicenseKey) is { } stored && HashOf(stored) is { } storedHash && storedHash == HashOf(key);

    /// This key's last activation was turned away because the seat cap is full.
    public bool SeatLimitedFor(string key) =>
        seatLimitedKeyHash is not null && HashOf(key) == seatLimitedKeyHash;

    /// This key's last activation hit the 30 day computer change limit.
    public bool SwapLimitedFor(string key) =>
        swapLimitedKeyHash is not null && HashOf(key) == swapLimitedKeyHash;

    /// How many seats the licence reported when its cap was reached.
    public int SeatLimitSeats => seatLimitSeats;

    /// The status shown when this computer cannot establish its own licence, or null when
    /// nothing specific is known about this key.
    private ActivationStatus? Unconfirmed(string key) {
        return LostFor(key) is { } lost
            ? lost
            : SeatLimitedFor(key)
                ? ActivationStatus.SeatLimit(seatLimitSeats)
                : SwapLimitedFor(key)
                    ? ActivationStatus.Failure(
                        "Too many computers changed on this licence in the last 30 days. "
                        + "Write to support@licensing.example to have it reset.")
                    : null;
    }

    /// How long a locked computer waits between re-checks — the longer of the regular
    /// schedule and the backoff the last rate limit asked for.
    public long LockedRecheckInterval =>
        Math.Max(rateLimitedInterval, LicenceRecheck.Interval(LongSchedule(), MachineID));

    /// True when the installed key is lost, seat-limited or change-limited.
    private bool LongSchedule() =>
        store.Read(LicenseSlot.LicenseKey) is { } stored && HashOf(stored) is { } storedHash
        && ((lostStatus is not null && lostKeyHash == storedHash)
            || seatLimitedKeyHash == storedHash
            || swapLimitedKeyHash == storedHash);

    private void SetLost(ActivationStatus? status, string? cause, string? key) {
        var keyHash = key is null ? null : HashOf(key);
        // Without a key hash nothing is recorded, so a null key clears the loss in memory and in
        // both stores.
        lostStatus = keyHash is null ? null : status;
        lostKeyHash = lostStatus is not null ? keyHash : null;
        // The stored form is "cause hash" with a single space, which the constructor splits back
        // apart.
        var loss = lostStatus is not null ? $"{cause} {keyHash}" : null;
        store.Write(LicenseSlot.ActivationLoss, loss);
        recoveryStore?.Write(LicenseSlot.ActivationLoss, loss);
    }

    /// The periodic re-check for a key without a valid cached token. `nudge` rechecks at a
    /// short interval; otherwise at `LockedRecheckInterval`.
    public async Task RecheckLocked(string key, bool nudge) {
        // A valid cached token needs no recheck here.
        if (OfflinePayload(key) is not null) return;
        var now = Now();
        // A nudge waits at least 300 seconds, and longer when a rate limit asked for more.
        var interval = nudge ? Math.Max(300L, rateLimitedInterval) : LockedRecheckInterval;
        if (lastAttempt != 0 && now - lastAttempt < interval) return;
        await Run(key, reactivate: false, automatic: true, mayCommit: null,
            started: () => lastAttempt = now, background: true).ConfigureAwait(false);
    }

    /// Background re-check; backed off so repeated launches cannot spam the server.
    public async Task CheckIfDue(string key) {
        // With no valid token, the status is refreshed only when idle, so a running operation's
        // status is not overwritten, and the check goes through the locked schedule.
        if (OfflinePayload(key) is null) { if (!Busy) RefreshOffline(key); await RecheckLocked(key, false).ConfigureAwait(false); return; }
        RefreshOffline(key);
        var now = Now();
        // A token that is not yet due for check-in needs no network. A null token falls through to
        // the 24-hour gate.
        if (OfflinePayload(key)?.CheckInDue(now) == false) return;
        if (lastAttempt != 0 && now - lastAttempt < 24 * 3600) return;
        await Run(key, reactivate: false, automatic: true, mayCommit: null, started: () => lastAttempt = now,
            background: true).ConfigureAwait(false);
    }

    public Task<string?> Activate(string input, bool reactivate = false, bool accountAutomatic = false,
        Func<bool>? mayCommit = null) => Run(input, reactivate, accountAutomatic, mayCommit, started: null, background: false);

    /// True while an activation or background check is mid-flight.
    public bool Busy { get { lock (operationLock) return activating; } }
    /// One operation owns the store: a new operation or a deactivation of this computer
    /// advances `operation`, so a stale result cannot commit. An automatic pass never starts
    /// while another operation runs; a manual one replaces a running automatic pass.
    private async Task<string?> Run(string input, bool reactivate, bool automatic, Func<bool>? mayCommit,
        Action? started, bool background) {
        int ticket;
        // A result commits only while its ticket is still the newest operation and the caller's
        // mayCommit, when given, still agrees; a deactivation or a later manual operation advances
        // the counter and fences out this pass.
        bool Fenced(int ticket) => Volatile.Read(ref operation) == ticket && (mayCommit?.Invoke() ?? true);
        lock (operationLock) {
            // An automatic pass never overlaps a running one. A manual pass is refused only while
            // another manual pass runs, and otherwise it takes over.
            if (activating && (automatic || !activeAccountAutomatic)) return null;
            ticket = ++operation;
            activating = true;
            activeAccountAutomatic = automatic;
            started?.Invoke();
        }
        try {
            if (!background) Status = ActivationStatus.Activating();
            var key = LicenseKey.StripWhitespace(input);
            try {
                // Licence keys carry this prefix; anything else is a purchase claim to redeem first.
                if (!key.ToUpperInvariant().StartsWith("VELTARO-", StringComparison.Ordinal)) {
                    var (code, redeemed) = await server.Post("redeem", new Dictionary<string, string> { ["claim"] = key }).ConfigureAwait(false);
                    if (!Fenced(ticket)) return null;
                    if (code == 202) {
                        confirmedPendingClaim = true;
                        // A confirmed pending claim clears any earlier grace invalidation in both
                        // stores, so the window can open again.
                        redeemGraceInvalidated = false;
                        store.Write(LicenseSlot.RedeemGraceInvalidated, null);
                        recoveryStore?.Write(LicenseSlot.RedeemGraceInvalidated, null);
                        // A different claim restarts the grace window. The same claim keeps its
                        // original start, so repeated 202 answers cannot extend the 3 days.
                        if (store.Read(LicenseSlot.LicenseClaim) != key)
                            store.Write(LicenseSlot.RedeemGrace, null);
                        store.Write(LicenseSlot.LicenseClaim, key);
                        var now = Now();
                        var graceStarted = ParseInt64(store.Read(LicenseSlot.RedeemGrace)) ?? now;
                        store.Write(LicenseSlot.RedeemGrace, graceStarted.ToString(CultureInfo.InvariantCulture));
                        store.Write(LicenseSlot.RedeemRetry,
                            (now + (now - graceStarted < 300 ? 60 : 900)).ToString(CultureInfo.InvariantCulture));
                        Status = HasRedeemGrace ? ActivationStatus.PurchasePending() : ActivationStatus.NeedsConnection();
                        return null;
                    }
                    if (code != 200 || redeemed.Key is null) {
                        if (code == 409) {
                            InvalidateRedeemGrace();
                            store.Write(LicenseSlot.RedeemGrace, null);
                            store.Write(LicenseSlot.RedeemRetry, null);
                        }
                        Status = code == 409 ? ActivationStatus.Refunded() : ActivationStatus.Failure("Could not redeem this code.");
                        return null;
                    }
                    // A redeemed claim ends the grace in both stores. The claim itself is kept, so
                    // RetryPendingClaim still finds it, but with RedeemGrace cleared it does
                    // nothing.
                    InvalidateRedeemGrace();
                    store.Write(LicenseSlot.RedeemGrace, null);
                    store.Write(LicenseSlot.RedeemRetry, null);
                    store.Write(LicenseSlot.LicenseClaim, key);
                    key = redeemed.Key;
                }
                // The await for the redeem step has already passed, so the ticket is checked again
                // before this operation touches any shared state.
                if (!Fenced(ticket)) return null;
                // The key is checked offline against every listed licence public key before it is
                // sent. It is accepted when any one of them verifies it.
                if (!licenseKeys.Any(listed => IsVerifiable(key, listed))) {
                    Status = ActivationStatus.Failure("This licence key is not genuine or was changed.");
                    return null;
                }
                CredentialKey = key;
                var body = new Dictionary<string, string> { ["key"] = key, ["mid"] = MachineID, ["label"] = label };
                if (reactivate) body["reactivate"] = "true";
                var (status, response) = await server.Post("activate", body).ConfigureAwait(false);
                if (!Fenced(ticket)) return null;
                // A rate limit doubles the backoff, up to an hour; any other answer clears it.
                var failureInterval = LicenceRecheck.Interval(LongSchedule(), MachineID);
                // Doubling starts from at least the regular interval and is capped at 3,600
                // seconds. If the regular interval is larger than 3,600, the result is that
                // interval. For example, with a base of 600, successive 429 answers give 1,200,
                // 2,400, 3,600, 3,600.
                rateLimitedInterval = status == 429
                    ? Math.Max(failureInterval, Math.Min(60 * 60L, Math.Max(rateLimitedInterval, failureInterval) * 2))
                    : 0;
                // A response without a seat list keeps the previous list.
                Seats = response.Seats ?? Seats;
                if (status != 200 || response.Token is null) {
                    switch (response.Error) {
                        // Remembered only for a key already installed locally.
                        case "seat_limit":
                            Status = ActivationStatus.SeatLimit(response.Seats?.Count ?? 0);
                            // The seat-limit status is still shown for a key that is not
                            // installed, but it is remembered only for the installed key, so
                            // entering a different key cannot mark the installed one.
                            if (!IsInstalled(key)) break;
                            seatLimitSeats = response.Seats?.Count ?? 0;
                            seatLimitedKeyHash = HashOf(key);
                            swapLimitedKeyHash = null;
                            // A seat limit replaces an earlier terminal loss for this key. Its
                            // different cause should not go on showing.
                            if (LostFor(key) is not null) SetLost(null, null, null);
                            break;
                        // Terminal losses are recorded only for a key already installed locally.
                        case "removed":
                            Status = ActivationStatus.Removed(response.RemovedAt);
                            if (!IsInstalled(key)) break;
                            seatLimitedKeyHash = swapLimitedKeyHash = null;
                            SetLost(Status, "removed", key);
                            // Invalidation is written to both stores before the token is erased,
                            // so a lost main store cannot bring the trial back.
                            InvalidateCachedToken();
                            store.Write(LicenseSlot.ActivationToken, null);
                            break;
                        case "revoked" or "refunded" or "refunded_or_revoked":
                            Status = ActivationStatus.Refunded();
                            if (!IsInstalled(key)) break;
                            seatLimitedKeyHash = swapLimitedKeyHash = null;
                            SetLost(Status, "refunded", key);
                            InvalidateCachedToken();
                            store.Write(LicenseSlot.ActivationToken, null);
                            // A refund also ends any pending purchase grace.
                            store.Write(LicenseSlot.RedeemGrace, null);
                            store.Write(LicenseSlot.RedeemRetry, null);
                            break;
                        case "invalid_key" when status == 401:
                            if (!IsInstalled(key)) {
                                Status = ActivationStatus.Failure("Veltaro's server has no record of this licence key. Enter another key, or write to support@licensing.example.");
                                break;
                            }
                            // Preserve an unexpired cached licence.
                            if (OfflinePayload(key) is not null) {
                                RefreshOffline(key);
                                break;
                            }
                            Status = ActivationStatus.Failure("Veltaro's server has no record of this licence key. Enter another key, or write to support@licensing.example.");
                            seatLimitedKeyHash = swapLimitedKeyHash = null;
                            SetLost(Status, "invalid", key);
                            InvalidateCachedToken();
                            store.Write(LicenseSlot.ActivationToken, null);
                            break;
                        case "churn":
                            Status = ActivationStatus.Failure(
                                "Too many computers changed on this licence in the last 30 days. "
                                + "Write to support@licensing.example to have it reset.");
                            if (!IsInstalled(key)) break;
                            seatLimitedKeyHash = null;
                            swapLimitedKeyHash = HashOf(key);
                            if (LostFor(key) is not null) SetLost(null, null, null);
                            break;
                        // No distinct answer came back — rate limited, rejected, malformed.
                        default:
                            // A generic failure falls back to what is already known about this
                            // key, so a rate limit does not hide a recorded refund or seat limit.
                            Status = Unconfirmed(key) ?? ActivationStatus.Failure("Could not confirm this computer's licence.");
                            break;
                    }
                    return null;
                }
                // The token is verified against this key and machine before it is stored.
                var payload = ActivationToken.Verify(response.Token, publicKeys, ActivationToken.KeyHash(key), MachineID, Now());
                if (!Fenced(ticket)) return null;
                // The mark is raised before the token is written. A failed write still leaves the
                // clock evidence in place.
                ObserveSignedTime(payload.IssuedAt);
                if (!store.Write(LicenseSlot.ActivationToken, response.Token)) {
                    Status = ActivationStatus.Failure("Could not save this computer's activation.");
                    return null;
                }
                // The token was written, but the operation was superseded in between. The token is
                // erased only when the counter still matches, so a failing mayCommit undoes its
                // own write, while a write from a newer operation is left alone.
                if (!Fenced(ticket)) { if (Volatile.Read(ref operation) == ticket) store.Write(LicenseSlot.ActivationToken, null); return null; }
                // Both invalidation flags must clear before the in-memory state follows. Otherwise
                // the next launch would still find a stored "1" and refuse the new token.
                var invalidationCleared = store.Write(LicenseSlot.ActivationInvalidated, null);
                var recoveryInvalidationCleared = recoveryStore?.Write(LicenseSlot.ActivationInvalidated, null) ?? true;
                if (!invalidationCleared || !recoveryInvalidationCleared) {
                    Status = ActivationStatus.Failure("Could not save this computer's activation.");
                    return null;
                }
                if (!Fenced(ticket)) return null;
                cachedTokenInvalidated = false;
                SetLost(null, null, null);
                seatLimitedKeyHash = swapLimitedKeyHash = null;
                RefreshOffline(key);
                // A final fence check makes sure the key is returned only to an operation that
                // still owns the store.
                return Fenced(ticket) ? key : null;
            } catch {
                if (!Fenced(ticket)) return null;
                // Any exception, including network errors and verification failures, falls back to
                // pending purchase or to the cached status, never to a loss.
                if (HasRedeemGrace) Status = ActivationStatus.PurchasePending();
                else RefreshOffline(key);
                return null;
            }
        } finally {
            // Only the current ticket clears the flag. A superseded run must not mark a newer
            // operation as finished.
            lock (operationLock) if (operation == ticket) activating = false;
        }
    }

    /// The edition of a genuinely signed key, or null when the key cannot be verified.
    public string? EditionOf(string key) {
        try {
            return LicenseKey.Verify(LicenseKey.StripWhitespace(key), licenseKeys).Edition;
        } catch (LicenseKeyException) {
            return null;
        }
    }

    /// True when the key verifies against the given public key.
    private static bool IsVerifiable(string key, string publicKeyBase64) {
        try {
            LicenseKey.Verify(key, new[] { publicKeyBase64 });
            return true;
        } catch (LicenseKeyException) {
            return false;
        }
    }

    /// Read-only list of the seats on a key.
    public async Task List(string key) {
        try {
            var (status, response) = await server.Post("activations", new Dictionary<string, string> { ["key"] = key, ["mid"] = MachineID }).ConfigureAwait(false);
            if (status == 200) Seats = response.Seats ?? [];
        } catch {
            // Best-effort: the seat list is a convenience.
        }
    }

    /// Frees a seat — this computer's when no seat is named. Returns true once the server has
    /// confirmed it, or reports the licence as refunded or revoked. Releasing this computer
    /// drops its local activation whether or not the server was reached.
    public async Task<bool> Deactivate(string key, string? seatID = null) {
        var body = seatID is null
            ? new Dictionary<string, string> { ["key"] = key, ["mid"] = MachineID }
            : new Dictionary<string, string> { ["key"] = key, ["id"] = seatID };
        // Releasing this computer supersedes any operation in flight, so its result cannot commit.
        if (seatID is null) lock (operationLock) { operation++; activating = false; }
        var reached = false;
        try {
            var (status, response) = await server.Post("deactivate", body).ConfigureAwait(false);
            if (status == 200) {
                Seats = response.Seats ?? [];
                reached = true;
            } else if (status == 409 && response.Error == "refunded_or_revoked") {
                reached = true;
            }
        } catch {
            // Unreached: this computer still lets go of its own activation below.
        }
        // Local release happens even when the server was unreachable. The recorded loss is cleared
        // so the trial status stands on its own.
        if (seatID is null) {
            InvalidateCachedToken();
            store.Write(LicenseSlot.ActivationToken, null);
            SetLost(null, null, null);
            seatLimitedKeyHash = swapLimitedKeyHash = null;
            CredentialKey = null;
            Status = ActivationStatus.Trial();
        }
        return reached;
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Veltaro.Host.Licensing;

/// <summary>
/// The app's licence: a durable trial start and high-water clock, offline signature checks, and
/// the installed licence key. File storage is primary so normal use does not need registry
/// rights; the registry is a mirror, and a key found only there is migrated to the file store.
/// The high-water clock is a monotone lower floor for the trial. Never touches the network.
/// All public mutations and reads are serialised.
/// </summary>
public sealed class LicenseValidator {
    // The actionable failure a caller shows verbatim when the key cannot be persisted: one
    // wording, no second inline string to drift.
    public const string FileWriteFailure = "Could not save this computer's activation.";

    // The high-water floor's best-effort persist step: the floor is written to the slots at most
    // once per this many seconds of advance.
    public const long HighWaterPersistStepSec = 3600;

    const string LicenseKeySlotName = "licenseKey";

    readonly object gate = new();
    readonly string[] publicKeys;
    readonly ILicenseSlotStore fileStore, registryStore;
    readonly Func<DateTimeOffset> clock;
    readonly TimeZoneInfo zone;
    // The trial slots are per GENERATION, so a relaunch at a new generation starts a fresh trial
    // clock under distinct slot names rather than inheriting (or fighting) the previous one.
    readonly string trialStartSlot, highWaterSlot, trialDaysSlot;
    // In the slots as unix seconds. Only the calendar arithmetic is done on the local zone,
    // because that is what a person counts in. `highWater` is the largest time this process has
    // observed on this machine.
    long trialStart;
    int trialRuleDays;
    DateTimeOffset? cappedTrialEnd;
    long highWater;
    // The highWater value last persisted, so frequent status reads advance the floor in the
    // slots only once per step rather than every time.
    long persistedHighWater;
    string? storedKey;
    // Why the key was dropped at load, shown once in the licence window; cleared by Activate.
    string? storageFailure;
    // Memoise verification by exact key text, success or failure; Deactivate invalidates.
    (string key, LicensePayload? payload, LicenseKeyException? error)? verifiedCache;

    public LicenseValidator(IReadOnlyList<string> licensePublicKeyBase64, ILicenseSlotStore fileStore,
        ILicenseSlotStore registryStore, Func<DateTimeOffset> clock, TimeZoneInfo timeZone, string gen) {
        publicKeys = [.. licensePublicKeyBase64];
        this.fileStore = fileStore;
        this.registryStore = registryStore;
        this.clock = clock;
        zone = timeZone;
        trialStartSlot = "trialStart." + gen;
        highWaterSlot = "highWater." + gen;
        trialDaysSlot = "trialDays." + gen;
        // One clock read seeds both the floor and the default start, so with empty slots the trial
        // starts at the same second the floor is set.
        var now = clock().ToUnixTimeSeconds();
        // The high-water is the largest of the clock and any readable stored value; malformed
        // slots are ignored (Dates).
        var highWater = Math.Max(now, Dates(highWaterSlot).DefaultIfEmpty(now).Max());
        // The trial start is the earliest stored start, but never later than the high-water.
        var anchor = Dates(trialStartSlot).DefaultIfEmpty(now).Min();
        // A stored start later than the floor cannot be real; clamping keeps the start no later
        // than the latest time ever seen.
        if (anchor > highWater) anchor = highWater;
        // The 10-day rule applies when either store recorded it or the calendar assigns it to
        // this start; otherwise the trial is 15 days.
        var trialDays = new[] { fileStore.Read(trialDaysSlot), registryStore.Read(trialDaysSlot) }
            .Any(mirrored => string.Equals(mirrored?.Trim(), 10.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
            || TrialCalendar.TrialDaysForStart(DateTimeOffset.FromUnixTimeSeconds(anchor)) == 10
            ? 10
            : 15;
        // Only the fields are set under the gate; the store writes below run during construction,
        // before any other caller can hold the instance.
        lock (gate) {
            trialStart = anchor;
            trialRuleDays = trialDays;
            this.highWater = highWater;
            // The floor was just read FROM the slots, so the next periodic persist waits a step
            // rather than rewriting an identical value.
            persistedHighWater = highWater;
        }
        var anchorText = FormatDate(anchor);
        var textHighWater = FormatDate(highWater);
        var trialDaysText = 10.ToString(CultureInfo.InvariantCulture);
        // Both stores are rewritten with the reconciled values so the next launch reads the same
        // start and floor from either one; unchanged slots are not rewritten.
        foreach (var store in new[] { fileStore, registryStore }) {
            if (store.Read(trialStartSlot) != anchorText) store.Write(trialStartSlot, anchorText);
            if (store.Read(highWaterSlot) != textHighWater) store.Write(highWaterSlot, textHighWater);
            // The 10-day marker is only ever written, never cleared, so once either store holds it
            // the shorter rule survives later launches.
            if (trialDays == 10 && store.Read(trialDaysSlot) != trialDaysText) {
                store.Write(trialDaysSlot, trialDaysText);
            }
        }
        storedKey = fileStore.Read(LicenseKeySlotName);
        // Migration (one-way): a key only the registry has is carried over to the file store,
        // but only if it verifies and the file write succeeds.
        if (registryStore.Read(LicenseKeySlotName) is string registryKey) {
            // A key already in the file store takes precedence, and the registry copy is then
            // simply cleared.
            if (storedKey is null) {
                try {
                    Verify(registryKey);
                    // Write returns false on failure, leaving no key installed and recording the
                    // fixed message for the licence window.
                    storedKey = fileStore.Write(LicenseKeySlotName, registryKey) ? registryKey : null;
                    if (storedKey is null) storageFailure = FileWriteFailure;
                }
                catch (LicenseKeyException rejected) {
                    storageFailure = rejected.Description;
                }
            }
            // The registry copy has been handled (moved to the file store or rejected), so it is
            // cleared either way.
            registryStore.Write(LicenseKeySlotName, null);
        }
    }

    /// <summary>Set when a saved licence could not be read at load. Shown once in the window.</summary>
    public string? PersistenceError { get { lock (gate) return storageFailure; } }

    public DateTimeOffset TrialStartDate { get { lock (gate) return DateTimeOffset.FromUnixTimeSeconds(trialStart); } }
    public DateTimeOffset TrialEnd { get { lock (gate) return TrialEndInstant(); } }
    /// <summary>
    /// The smaller of the recorded rule and the calendar rule, e.g. a recorded 15 with a calendar
    /// 10 gives 10.
    /// </summary>
    public int EffectiveTrialDays { get { lock (gate) return Math.Min(trialRuleDays, TrialCalendar.TrialDaysForStart(DateTimeOffset.FromUnixTimeSeconds(trialStart))); } }
    public DateTimeOffset EffectiveNow { get { lock (gate) return DateTimeOffset.FromUnixTimeSeconds(highWater); } }
    public string? InstalledKey { get { lock (gate) return storedKey; } }

    public LicenceVerdict State {
        get {
            lock (gate) {
                // An installed key WINS; a bad one is reported as invalid, not a fallback to the
                // trial.
                if (storedKey is { } key) {
                    try {
                        var payload = Verify(key);
                        return new LicenceVerdict.Licensed(payload.Name, payload.Email);
                    }
                    catch (LicenseKeyException rejected) {
                        return new LicenceVerdict.Invalid(rejected.Description);
                    }
                }
                // A load-time failure with no key blocks the trial too, so a rejected migrated key
                // is not silently replaced by trial access.
                if (storageFailure is { } failure) return new LicenceVerdict.Invalid(failure);
                // Reading State advances the floor, so every status read may also write it back to
                // the stores.
                return TrialState(AdvanceHighWater());
            }
        }
    }

    public LicenceVerdict Activate(string key) {
        // The stripped text is what gets verified, stored and cached, so later State reads match
        // the cache exactly.
        var stripped = LicenseKey.StripWhitespace(key);
        lock (gate) {
            LicensePayload payload;
            try { payload = Verify(stripped); }
            catch (LicenseKeyException rejected) { return new LicenceVerdict.Invalid(rejected.Description); }
            // The key is installed in memory only after the file write succeeds; on failure the
            // previous stored key stays as it was.
            if (!fileStore.Write(LicenseKeySlotName, stripped)) {
                storageFailure = FileWriteFailure;
                return new LicenceVerdict.Invalid(FileWriteFailure);
            }
            // One store only, so one storage error cannot leave another copy acceptable.
            registryStore.Write(LicenseKeySlotName, null);
            storageFailure = null;
            storedKey = stripped;
            return new LicenceVerdict.Licensed(payload.Name, payload.Email);
        }
    }

    public void Deactivate() {
        lock (gate) {
            fileStore.Write(LicenseKeySlotName, null);
            registryStore.Write(LicenseKeySlotName, null);
            storedKey = null;
            storageFailure = null;
            // Clearing the cache makes a reactivation with the same text verify again rather than
            // reuse the earlier result.
            verifiedCache = null;
        }
    }

    /// <summary>
    /// Applies an earlier trial start reported by the server: only a positive time before the
    /// current start is taken, and the trial end is capped so it never moves later than it was.
    /// The new start (and a 10-day rule) is written to both stores under the same lock.
    /// </summary>
    public bool ApplyTrialFloor(DateTimeOffset serverStart) {
        lock (gate) {
            var serverSeconds = serverStart.ToUnixTimeSeconds();
            // A start equal to or after the current one is ignored, so the start only ever moves
            // earlier and a zero or negative time is rejected.
            if (serverSeconds <= 0 || serverSeconds >= trialStart) return false;
            // Computed from the PREVIOUS start, before it moves.
            var prevStart = DateTimeOffset.FromUnixTimeSeconds(trialStart);
            // The end is taken before the start moves, and the rule is narrowed to the smaller
            // value, so moving the start cannot lengthen the trial.
            var currentEnd = TrialEndInstant();
            var decodedTrial = Math.Min(trialRuleDays, TrialCalendar.TrialDaysForStart(prevStart));
            trialRuleDays = decodedTrial;
            trialStart = serverSeconds;
            // The cap is needed because an earlier start can fall under the 15-day calendar rule
            // while the old start was under 10; the end then stays the earlier of the two.
            if (TrialCalendar.End(DateTimeOffset.FromUnixTimeSeconds(serverSeconds), zone, decodedTrial) > currentEnd) {
                cappedTrialEnd = currentEnd;
            }
            fileStore.Write(trialStartSlot, FormatDate(serverSeconds));
            registryStore.Write(trialStartSlot, FormatDate(serverSeconds));
            if (decodedTrial == 10) {
                var text = 10.ToString(CultureInfo.InvariantCulture);
                fileStore.Write(trialDaysSlot, text);
                registryStore.Write(trialDaysSlot, text);
            }
            return true;
        }
    }

    // Verifies a key against the public keys, memoised by exact key text. Callers hold the gate.
    LicensePayload Verify(string key) {
        // Failures are cached too, so a bad key rethrows the same exception without running the
        // signature check again.
        if (verifiedCache is { } cached && cached.key == key) {
            if (cached.error is not null) throw cached.error;
            return cached.payload!;
        }
        LicensePayload? payload = null;
        LicenseKeyException? failure = null;
        try { payload = LicenseKey.Verify(key, publicKeys); }
        catch (LicenseKeyException error) { failure = error; }
        verifiedCache = (key, payload, failure);
        if (failure is not null) throw failure;
        return payload!;
    }

    // Callers hold the gate.
    long AdvanceHighWater() {
        var now = clock().ToUnixTimeSeconds();
        // The floor never moves backward, so a clock set back leaves the effective time at the
        // largest value seen.
        if (now > highWater) highWater = now;
        // Best-effort only: the floor is persisted once it has advanced by
        // HighWaterPersistStepSec since the last write.
        if (highWater - persistedHighWater >= HighWaterPersistStepSec) {
            var textHighWater = FormatDate(highWater);
            fileStore.Write(highWaterSlot, textHighWater);
            registryStore.Write(highWaterSlot, textHighWater);
            persistedHighWater = highWater;
        }
        return highWater;
    }

    // Callers hold the gate.
    LicenceVerdict TrialState(long effectiveNowSec) {
        var start = DateTimeOffset.FromUnixTimeSeconds(trialStart);
        var decodedTrial = Math.Min(trialRuleDays, TrialCalendar.TrialDaysForStart(start));
        var end = TrialEndInstant();
        // Expiry is judged on the floor, not the raw clock, so winding the clock back does not
        // reopen an expired trial.
        if (effectiveNowSec >= end.ToUnixTimeSeconds()) return new LicenceVerdict.Expired();
        // The count is clamped to between 0 and the trial length, whatever DaysLeft returns.
        return new LicenceVerdict.Trial(Math.Clamp(
            TrialCalendar.DaysLeft(start, end, DateTimeOffset.FromUnixTimeSeconds(effectiveNowSec), zone, decodedTrial),
            0,
            decodedTrial));
    }

    // Callers hold the gate.
    DateTimeOffset TrialEndInstant() {
        var start = DateTimeOffset.FromUnixTimeSeconds(trialStart);
        var decodedTrial = Math.Min(trialRuleDays, TrialCalendar.TrialDaysForStart(start));
        var end = TrialCalendar.End(start, zone, decodedTrial);
        // The cap is applied only when it is earlier than the computed end, so it can only shorten
        // the trial.
        return cappedTrialEnd is { } capped && capped < end ? capped : end;
    }

    // The numeric values on both stores, malformed or absent ones dropped. Reading BOTH makes
    // reconciliation independent of which store wrote a slot.
    long[] Dates(string slot) {
        var values = new List<long>();
        foreach (var text in new[] { fileStore.Read(slot), registryStore.Read(slot) }) {
            if (ParseDate(text) is { } value) values.Add(value);
        }
        return [.. values];
    }

    static string FormatDate(long seconds) =>
        seconds.ToString(CultureInfo.InvariantCulture);

    // The positive integer encoding FormatDate writes, or null. Anything else in a slot is
    // unreadable rather than repairable.
    static long? ParseDate(string? text) =>
        text is not null
        && long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
        && value > 0
            ? value
            : null;
}

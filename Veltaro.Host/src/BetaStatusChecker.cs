/*
 * Verifies signed status envelopes with the embedded key, keeps the newest one and a high-water
 * time in an IBetaStatusStore, and turns the cached document into a BetaVerdict. The constructor
 * reloads both values, drops a stored envelope issued more than MaxFutureSkew ahead and pulls a
 * far-future high water back. Accept replaces the cache only when the issue time is newer, and
 * then persists it. Verdict checks withdrawal, then the update requirement, then the superseded
 * deadline. All mutable state is read and changed under gate.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Veltaro.Host;

public interface IBetaStatusStore
{
    string? Read(string key);
    void Write(string key, string? value);
}

// Verifies signed beta status documents, caches the newest one and decides whether this build may still be used.
public sealed class BetaStatusChecker
{
    /// <summary>
    /// Verdict writes the advancing high water only after it gains at least this much: if it was
    /// persisted at 10:00, a value of 10:59 stays in memory and 11:00 is written.
    /// </summary>
    static readonly TimeSpan HighWaterPersistStep = TimeSpan.FromHours(1);

    public string AppVersion { get; }
    public bool Applies { get; }

    private readonly byte[]? publicKey;
    private readonly IBetaStatusStore store;
    private readonly Func<DateTimeOffset> clock;
    private readonly object gate = new();
    private BetaStatusDocument? cached;
    /// <summary>
    /// Latest time seen from the clock or an accepted document; EffectiveNow never reports earlier,
    /// so setting the clock back does not push deadlines away.
    /// </summary>
    private DateTimeOffset highWater;
    /// <summary>
    /// Last high water written to the store, kept so Verdict can throttle its writes.
    /// </summary>
    private DateTimeOffset persistedHighWater;

    const string DefaultUpdateMessage = "This version of Veltaro has ended. Download the new version to keep using your keypad.";
    const string WithdrawnMessage = "This Veltaro build was pulled. Download the latest version to keep using your keypad.";
    const string SupersededMessage = "This Veltaro build is more than one release behind. Download the latest version to keep using your keypad.";

    public BetaStatusChecker(string publicKeyBase64, string appVersion, IBetaStatusStore store, Func<DateTimeOffset> clock)
    {
        publicKey = BetaStatus.PublicKey(publicKeyBase64);
        AppVersion = appVersion;
        Applies = BetaStatus.AppliesToVersion(appVersion);
        this.store = store;
        this.clock = clock;

        var storedHighWater = ParseDate(store.Read("highWater"));
        highWater = storedHighWater ?? DateTimeOffset.MinValue;
        persistedHighWater = highWater;

        var now = clock();
        var futureLimit = now + BetaStatus.MaxFutureSkew;
        var envelope = store.Read("envelope");
        if (envelope is not null && publicKey is not null)
        {
            try
            {
                var document = BetaStatusCodec.Verify(Encoding.UTF8.GetBytes(envelope), publicKey);
                if (Issued(document) <= futureLimit)
                {
                    cached = document;
                }
            }
            catch (BetaStatusException)
            {
                // An envelope that fails verification is ignored.
            }
        }
        if (Applies)
        {
            // A stored high water more than MaxFutureSkew ahead is pulled back to the later of
            // futureLimit and the cached superseded deadline: with futureLimit at now plus one
            // day, stored now plus ten days and deadline now plus three days, high water becomes
            // now plus three days.
            if (storedHighWater is { } stored && stored > futureLimit)
            {
                var deadline = SectionSupersededDeadline(cached) is { } d && d > futureLimit ? d : futureLimit;
                highWater = stored < deadline ? stored : deadline;
                store.Write("highWater", FormatDate(highWater));
                persistedHighWater = highWater;
            }
            // firstLaunch is written only by the first construction that finds it missing, and is
            // never overwritten here.
            if (store.Read("firstLaunch") is null)
            {
                store.Write("firstLaunch", FormatDate(EffectiveNow()));
            }
        }
    }

    public static BetaStatusChecker Make(string appVersion, IBetaStatusStore? store = null, Func<DateTimeOffset>? clock = null)
        => new(BetaStatus.EmbeddedPublicKeyBase64, appVersion, store ?? new BetaStatusFileStore(), clock ?? (() => DateTimeOffset.UtcNow));

    public bool HasValidPublicKey => publicKey is not null;

    public BetaStatusDocument? Document
    {
        get
        {
            if (!Applies)
            {
                return null;
            }
            lock (gate)
            {
                return cached;
            }
        }
    }

    /// <summary>
    /// Returns Rejected for an invalid key, a failed verification or an issue time more than
    /// MaxFutureSkew after the raw clock, which here is not EffectiveNow.
    /// </summary>
    public BetaAcceptResult Accept(byte[] envelope)
    {
        if (publicKey is null)
        {
            return BetaAcceptResult.Rejected;
        }
        BetaStatusDocument document;
        try
        {
            document = BetaStatusCodec.Verify(envelope, publicKey);
        }
        catch (BetaStatusException)
        {
            return BetaAcceptResult.Rejected;
        }
        var now = clock();
        if (Issued(document) > now + BetaStatus.MaxFutureSkew)
        {
            return BetaAcceptResult.Rejected;
        }
        lock (gate)
        {
            // Only a strictly newer issue time replaces the cache; an older one gives Rollback and
            // an equal one gives Unchanged, and neither touches the store.
            if (cached is { } current)
            {
                if (document.IssuedAt < current.IssuedAt)
                {
                    return BetaAcceptResult.Rollback;
                }
                if (document.IssuedAt == current.IssuedAt)
                {
                    return BetaAcceptResult.Unchanged;
                }
            }
            // The envelope is stored as UTF-8 text so that the constructor can verify it again on
            // the next start.
            store.Write("envelope", Encoding.UTF8.GetString(envelope));
            cached = document;
            // High water becomes the later of the current clock and the document's issue time, and
            // is persisted at once.
            highWater = now;
            var issued = Issued(document);
            if (issued > highWater)
            {
                highWater = issued;
            }
            store.Write("highWater", FormatDate(highWater));
            persistedHighWater = highWater;
            return BetaAcceptResult.Accepted;
        }
    }

    public BetaVerdict Verdict
    {
        get
        {
            // For versions the policy does not apply to, only the update requirement can block;
            // withdrawal and supersession are not checked, and high water is neither read nor
            // advanced.
            if (!Applies)
            {
                lock (gate)
                {
                    return (cached is { } document ? UpdateRequirement(document) : null) ?? BetaVerdict.ActiveGrace;
                }
            }
            lock (gate)
            {
                // now is the latest of the clock, the high water and the cached issue time, so a
                // clock set backwards cannot move the superseded deadline out of reach.
                var now = EffectiveNow();
                if (now > highWater)
                {
                    highWater = now;
                }
                if (highWater - persistedHighWater >= HighWaterPersistStep)
                {
                    store.Write("highWater", FormatDate(highWater));
                    persistedHighWater = highWater;
                }
                var section = cached?.Windows;
                if (section is null)
                {
                    return BetaVerdict.ActiveGrace;
                }
                // A withdrawn listing blocks before any other check; a section message that is not
                // blank replaces the default text.
                if (section.WithdrawnVersions is { } withdrawn && withdrawn.Contains(AppVersion))
                {
                    return BetaVerdict.Blocked(BetaBlockReason.Withdrawn, NonEmpty(section.Message) ?? WithdrawnMessage);
                }
                var message = section.Message;
                if (UpdateRequirement(cached!) is { } update)
                {
                    return update;
                }
                var superseded = SectionSupersededDeadline(cached);
                // The check uses >=, so use stops at the deadline itself.
                if (superseded is { } deadline && now >= deadline)
                {
                    return BetaVerdict.Blocked(BetaBlockReason.Superseded, NonEmpty(message) ?? SupersededMessage);
                }
                return BetaVerdict.ActiveGrace;
            }
        }
    }

    // A minVersion that is not dotted is ignored.
    private BetaVerdict? UpdateRequirement(BetaStatusDocument document)
    {
        if (document.Windows is not { } section)
        {
            return null;
        }
        // Example: app 0.4.0 with minVersion "1" gives underMin false because "1" has only one
        // label; with minVersion "0.5" it gives true.
        var underMin = section.MinVersion is { } minimum && BetaStatus.IsDottedVersion(minimum) && BetaStatus.CoreVersionIsOlder(AppVersion, minimum);
        var behindLatest = section.LatestVersion is { } latest && BetaStatus.CoreVersionIsOlder(AppVersion, latest);
        // A server UpdateRequired state also blocks builds that are behind latestVersion, reported
        // as Server; without that state only underMin blocks, reported as MinVersion.
        if (document.State == BetaServerState.UpdateRequired && (behindLatest || underMin))
        {
            return BetaVerdict.Blocked(BetaBlockReason.Server, NonEmpty(section.Message) ?? DefaultUpdateMessage);
        }
        if (underMin)
        {
            return BetaVerdict.Blocked(BetaBlockReason.MinVersion, NonEmpty(section.Message) ?? DefaultUpdateMessage);
        }
        return null;
    }

    // A release date later than the document's issue time is ignored.
    private DateTimeOffset? SectionSupersededDeadline(BetaStatusDocument? document)
    {
        if (document?.Windows is not { } section || ParseIso(section.LatestReleasedAt) is not { } parsedReleased)
        {
            return null;
        }
        var releasedAt = parsedReleased;
        // IssuedAt holds Unix seconds, as Issued shows, so the release time is compared in whole
        // seconds.
        if (releasedAt.ToUnixTimeSeconds() > document.IssuedAt)
        {
            return null;
        }
        // Example: app 0.3.0 with previous 0.4.0 and latest 0.5.0 released at R, neither
        // withdrawn, yields R plus five days; app 0.4.0 yields null because it is not older than
        // previous.
        return BetaStatus.SupersededDeadline(AppVersion, section.PreviousVersion, section.LatestVersion, releasedAt, section.WithdrawnVersions);
    }

    // The wall clock may go back, so time never runs behind what has already been seen.
    private DateTimeOffset EffectiveNow()
    {
        var now = clock();
        if (highWater > now)
        {
            now = highWater;
        }
        // The cached issue time counts as a lower bound as well; it was at most MaxFutureSkew
        // ahead of the clock when it was accepted or loaded.
        if (cached is { } document)
        {
            var issued = Issued(document);
            if (issued > now)
            {
                now = issued;
            }
        }
        return now;
    }

    private static DateTimeOffset Issued(BetaStatusDocument document) => DateTimeOffset.FromUnixTimeSeconds(document.IssuedAt);

    private static string? NonEmpty(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Times are stored as Unix seconds in invariant text, so sub-second parts are dropped;
    /// ParseDate reads them back.
    /// </summary>
    public static string FormatDate(DateTimeOffset date) => date.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
    // Null for zero, negative or unparsable values.
    public static DateTimeOffset? ParseDate(string? text) =>
        long.TryParse(text?.Trim(), CultureInfo.InvariantCulture, out var seconds) && seconds > 0
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : null;
    public static DateTimeOffset? ParseIso(string? text) => BetaStatus.ParseIso(text);
}

using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Veltaro.Host.Licensing;

namespace Veltaro.Host;

public sealed class BetaGateController : IDisposable
{
    private readonly HttpMessageHandler? handler;
    private readonly Func<IReadOnlyDictionary<string, string>>? reportHeaders;
    private readonly StatusFetchShare? share;
    private readonly Func<DateTimeOffset> now;
    private Timer? timer;
    private bool fetching;
    private readonly object gate = new();

    private BetaVerdict verdict;
    private BetaUpdateNotice? updateAvailable;
    private DateTimeOffset? lastFetchAt;

    public BetaGateController(
        string appVersion,
        HttpMessageHandler? handler = null,
        Func<IReadOnlyDictionary<string, string>>? reportHeaders = null,
        IBetaStatusStore? store = null,
        Func<DateTimeOffset>? clock = null,
        string? publicKeyBase64 = null,
        TrialSwitch? trialSwitch = null,
        StatusFetchShare? statusShare = null)
    {
        now = clock ?? (() => DateTimeOffset.UtcNow);
        Checker = publicKeyBase64 is null
            ? BetaStatusChecker.Make(appVersion, store, clock)
            : new BetaStatusChecker(
                publicKeyBase64, appVersion, store ?? new BetaStatusFileStore(), clock ?? (() => DateTimeOffset.UtcNow));
        this.handler = handler;
        this.reportHeaders = reportHeaders;
        share = statusShare;
        TrialSwitch = trialSwitch ?? new TrialSwitch(appVersion, []);

        // The stored document is recorded at construction so the trial state matches it before any
        // fetch.
        TrialSwitch.Record(Checker.Document);
        verdict = Checker.Verdict;
        updateAvailable = Notice(verdict);
    }
    public void Dispose()
    {
        timer?.Dispose();
        timer = null;
    }
    public void Start()
    {
        if (timer is not null)
        {
            return;
        }

        // First fetch immediately, then every four hours.
        _ = FetchNow();
        // The timer callback discards the task, so an exception other than UpdateCheckException
        // from a timed fetch goes unobserved.
        timer = new Timer(_ => _ = FetchNow(), null, RefreshInterval, RefreshInterval);
    }
    public Task FetchNowAsync() => FetchNow();

    /// <summary>
    /// A wake check. Fires only for an automatic check, and then when nothing was checked
    /// before at all, or when the later of the last check and the last status fetch is at
    /// least thirty minutes old.
    /// </summary>
    public static bool WakeShouldCheck(
        bool automatic, DateTimeOffset? lastCheckAt, DateTimeOffset? lastStatusFetchAt, DateTimeOffset now)
    {
        if (!automatic)
        {
            return false;
        }

        var last = DateTimeOffset.MinValue;
        if (lastCheckAt is { } checkedAt && checkedAt > last)
        {
            last = checkedAt;
        }

        if (lastStatusFetchAt is { } fetchedAt && fetchedAt > last)
        {
            last = fetchedAt;
        }

        // MinValue means neither time was known, which always checks; otherwise a wake 29 minutes
        // after the last fetch is skipped and one at 30 minutes runs.
        return last == DateTimeOffset.MinValue || now - last >= WakeFloor;
    }

    private async Task FetchNow()
    {
        // This flag is read and set outside the lock, so two callers on different threads can both
        // pass it; it only skips a fetch started while one is already running.
        if (fetching)
        {
            return;
        }

        fetching = true;
        lock (gate)
        {
            lastFetchAt = now();
        }

        var switched = false;
        try
        {
            using var fetcher = new BetaStatusFetcher(Checker.AppVersion, handler: handler, reportHeaders: reportHeaders?.Invoke());

            // When the shared fetch reports a result that blocks use, the status is fetched
            // once more directly and that answer is accepted instead.
            var (envelope, fresh) = share is null
                ? (await fetcher.FetchAsync().ConfigureAwait(false), false)
                : await share.FetchAsync(fetcher).ConfigureAwait(false);
            var outcome = Checker.Accept(envelope);
            // Only a result from the shared fetch is retried, and once; a blocking answer from the
            // direct retry stands.
            if (fresh && !Checker.Verdict.AllowsUse)
            {
                envelope = await fetcher.FetchAsync().ConfigureAwait(false);
                outcome = Checker.Accept(envelope);
            }

            // The trial switch only sees documents that were accepted, so a rejected or failed
            // fetch never turns the trial on.
            if (outcome is BetaAcceptResult.Accepted)
            {
                switched = TrialSwitch.Record(Checker.Document);
            }
        }
        catch (UpdateCheckException)
        {
            FetchFailed?.Invoke();
        }
        finally
        {
            fetching = false;
            // Refresh runs even after a failure or an exception other than UpdateCheckException,
            // so listeners see the checker's current verdict either way.
            Refresh();

            // Raised after Refresh so handlers of TrialSwitchedOn read the updated verdict and
            // notice.
            if (switched)
            {
                TrialSwitchedOn?.Invoke();
            }
        }
    }

    /// <summary>Re-reads the checker's verdict and the update notice, raising <see cref="Changed"/> when either differs from what was held.</summary>
    public void Refresh()
    {
        var fresh = Checker.Verdict;
        var notice = Notice(fresh);

        lock (gate)
        {
            // Only use, message and notice text are compared; a verdict differing in other fields
            // replaces the held one without raising Changed.
            var changed = fresh.AllowsUse != verdict.AllowsUse || fresh.Message != verdict.Message
                || notice?.Text != updateAvailable?.Text;
            verdict = fresh;
            updateAvailable = notice;
            if (changed)
            {
                // Changed is raised while the lock is held, so a handler that blocks delays every
                // property getter.
                Changed?.Invoke();
            }
        }
    }

    /// <summary>
    /// A build the verdict blocks never shows an update notice.
    /// </summary>
    private BetaUpdateNotice? Notice(BetaVerdict verdict) =>
        verdict.AllowsUse ? BetaUpdateNotice.FromDocument(Checker.Document, Checker.AppVersion) : null;

    /// <summary>Fires when a status fetch fails.</summary>
    public event Action? FetchFailed;

    public BetaStatusChecker Checker { get; }

    /// <summary>Fires when the verdict or the update notice text changes.</summary>
    public event Action? Changed;
    public TrialSwitch TrialSwitch { get; }

    /// <summary>
    /// Fires after a fetch whose accepted document turned the trial switch on.
    /// </summary>
    public event Action? TrialSwitchedOn;

    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(4);
    public static readonly TimeSpan WakeFloor = TimeSpan.FromMinutes(30);

    public DateTimeOffset? LastFetchAt
    {
        get { lock (gate) { return lastFetchAt; } }
    }

    public BetaUpdateNotice? UpdateAvailable
    {
        get { lock (gate) { return updateAvailable; } }
    }

    public BetaVerdict Verdict
    {
        get { lock (gate) { return verdict; } }
    }
}

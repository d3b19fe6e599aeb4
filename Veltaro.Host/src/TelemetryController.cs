/*
 * Collects per-day usage counts and exit records in a JSON state file, and posts them as reports
 * to a telemetry endpoint. Start calls Launch, which loads the file, counts the start or unclean
 * launch and queues the previous instance's exit record; timers then feed minute samples and
 * periodic sends. Observe, Tick and the Count methods add to the current day through
 * WithCurrentDay. SendPendingAsync posts finished days, then a partial report for today, or a
 * forget request once telemetry is disabled; Quit posts one partial report. Mutable state is
 * guarded by the gate lock, and nothing is recorded until Launch has set launched.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Veltaro.PhonePad;

namespace Veltaro.Host;

public sealed class TelemetryController : IDisposable
{
    /// <summary>
    /// Besides today, a day is kept only if it is no older than seven days before now, and at most
    /// seven such days are kept.
    /// </summary>
    public const int MaxPendingDays = 7;
    /// <summary>
    /// UTF-8 byte cap for one report body; exit records are trimmed to fit, and a day whose own
    /// payload exceeds it yields no report.
    /// </summary>
    public const int MaxPayloadBytes = 8192;
    /// <summary>
    /// Seconds given to the single blocking post made at quit.
    /// </summary>
    public const int QuitTimeoutSec = 3;
    /// <summary>
    /// A stop reply is clamped to 1 through 90 days by ApplyStop.
    /// </summary>
    public const int MaxStopDays = 90;
    /// <summary>
    /// When a seventeenth exit record is added, the oldest is dropped.
    /// </summary>
    public const int MaxPendingExits = 16;
    /// <summary>
    /// At launch, exit records whose day is older than seven days before now are pruned.
    /// </summary>
    public const int MaxExitAgeDays = 7;
    /// <summary>
    /// Minimum gap between partial current-day attempts in SendPendingAsync.
    /// </summary>
    public static readonly TimeSpan CurrentInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// Quit skips its partial report if an accepted one went out less than this long ago.
    /// </summary>
    public static readonly TimeSpan PartialInterval = TimeSpan.FromHours(1);

    private readonly WindowsSettingsStore settings;
    private readonly TelemetryEnvironment environment;
    private readonly string path;
    private readonly HttpMessageHandler? handler;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<string?>? readMachineGuid;
    private readonly Func<string?>? readColourKeysBy;
    private readonly Func<bool> developerMode;
    private readonly Func<bool> blocked;
    private readonly string edition;
    private readonly bool recordsExits;
    private readonly Func<int?> signatureCheck;
    private readonly object gate = new();
    private TelemetryFile file = new();
    /// <summary>
    /// Ids of sessions in Permission status at the last Observe, so only newly appearing ids are
    /// counted.
    /// </summary>
    private HashSet<string> seenRequests = [];
    private HashSet<string> seenQuestions = [];
    /// <summary>
    /// Machine id and its source, resolved once on first use through Mid.
    /// </summary>
    private (string Value, string Source)? identity;
    private bool launched;
    /// <summary>
    /// Set while a SendPendingAsync run is active so runs never overlap.
    /// </summary>
    private bool sending;
    /// <summary>
    /// Disabled value last acted on; PreferencesChanged does work only when the setting flips.
    /// </summary>
    private bool lastDisabled;
    /// <summary>
    /// Bumped on every flip; a send captures it and drops its response if it changed meanwhile.
    /// </summary>
    private int preferenceGeneration;
    /// <summary>
    /// A forget request still owes delivery to the endpoint.
    /// </summary>
    private bool forgetPending;
    /// <summary>
    /// A disable that arrived during a send asks for another run when that send finishes.
    /// </summary>
    private bool sendAfterCurrent;
    private DateTimeOffset? lastCurrentAttemptAt;
    /// <summary>
    /// Bytes of the last accepted partial report, so an identical partial report is not posted
    /// again.
    /// </summary>
    private byte[]? lastSuccessfulCurrentPayload;
    private System.Threading.Timer? tickTimer;
    private System.Threading.Timer? sendTimer;
    private System.Threading.Timer? earlyTimer;
    public event Action? Changed;
    public TimeSpan EarlyExitSendDelay { get; init; } = TimeSpan.FromSeconds(5);

    public TelemetryController(
        WindowsSettingsStore settings, TelemetryEnvironment environment,
        string? stateDirectory = null, HttpMessageHandler? handler = null,
        Func<DateTimeOffset>? now = null, Func<string?>? readMachineGuid = null,
        Func<bool>? developerMode = null, Func<bool>? blocked = null,
        Func<string?>? readColourKeysBy = null, string edition = "msi",
        bool? recordsExits = null, Func<int?>? signatureCheck = null)
    {
        this.settings = settings;
        this.environment = environment;
        // The state file lives in the given directory or the shared hook state directory.
        path = Path.Combine(stateDirectory ?? HookProtocol.StateDirectory, "telemetry.json");
        this.handler = handler;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.readMachineGuid = readMachineGuid;
        this.readColourKeysBy = readColourKeysBy;
        this.developerMode = developerMode ?? (() => false);
        this.blocked = blocked ?? (() => false);
        this.edition = edition;
        // A test directory gets no app-exit marker unless asked for one.
        this.recordsExits = recordsExits ?? stateDirectory is null;
        // The store edition never checks its signature, so CheckSignatureLater returns without
        // touching the record.
        this.signatureCheck = signatureCheck
            ?? (edition == "store" ? (() => null) : ExitRecorder.CheckOwnSignature);
    }

    private string StateDirectory => Path.GetDirectoryName(path)!;

    // Test surface; the send loop does the queue bookkeeping through exits.
    public IReadOnlyList<JsonObject> PendingExits
    {
        // Deep copies, so a caller cannot change queued records.
        get { lock (gate) return [.. file.Exits.Select(exit => (JsonObject)exit.DeepClone())]; }
    }

    private void AddExit(JsonObject record)
    {
        file.Exits.Add(record);
        // Trims from the front, where the oldest records sit because records are only appended.
        if (file.Exits.Count > MaxPendingExits)
            file.Exits.RemoveRange(0, file.Exits.Count - MaxPendingExits);
    }

    private void PruneExits()
    {
        var oldest = DayAggregate.UtcDay(now().AddDays(-MaxExitAgeDays));
        // Day strings are compared ordinally with the cutoff; a record with no day compares as
        // empty and is removed.
        file.Exits.RemoveAll(exit => string.CompareOrdinal(ExitRecorder.Text(exit, "day") ?? "", oldest) < 0);
    }

    private void ConfirmExits(IReadOnlyCollection<string> ids)
    {
        if (ids.Count == 0) return;
        // Removes every record whose id is listed; ReportBody lists a missing id as an empty
        // string, so such a record can be confirmed too.
        file.Exits.RemoveAll(exit => ids.Contains(ExitRecorder.Text(exit, "id") ?? ""));
    }

    // Off the send path: the Authenticode chain walk can take a few seconds,
    // and the exit leaves with or without this verdict.
    private void CheckSignatureLater(string id)
    {
        // Runs on the thread pool; a thrown check or a null verdict leaves the record unchanged.
        _ = Task.Run(() =>
        {
            int? sig;
            try { sig = signatureCheck(); } catch (Exception) { return; }
            if (sig is null) return;
            lock (gate)
            {
                var exit = file.Exits.FirstOrDefault(exit => ExitRecorder.Text(exit, "id") == id);
                // The record may already have been confirmed and removed, in which case the
                // verdict is dropped.
                if (exit is null) return;
                exit["sig"] = sig.Value;
                Save();
            }
        });
    }

    private string? Endpoint
    {
        get
        {
            var endpoint = settings.GetString("veltaro.app.telemetryEndpoint");
            // A configured absolute http or https address overrides the built-in one; anything
            // else falls through.
            if (endpoint.Length > 0 && Uri.TryCreate(endpoint, UriKind.Absolute, out var url)
                && url.Scheme is "https" or "http")
                return url.ToString();
            // With no override and an environment that is not sendable there is no endpoint, which
            // turns collection off.
            return environment.IsSendable ? "https://telemetry.example/api/t" : null;
        }
    }

    public bool Disabled => settings.GetBoolean("veltaro.app.telemetryDisabled");
    /// <summary>
    /// A stop is active only while now is before its end date.
    /// </summary>
    private bool Stopped => file.StopUntil is { } until && now() < until;
    public bool IsCollecting
    {
        // Collection needs a launch, telemetry enabled, an endpoint and no active stop.
        get { lock (gate) return launched && !Disabled && Endpoint is not null && !Stopped; }
    }
    public bool IsFirstLaunch { get; private set; }
    // Test surface: the send loop walks the file through public methods.
    public IReadOnlyList<string> PendingDays
    {
        // Every stored day except today, in ascending order, as the days a send should post in
        // full.
        get { lock (gate) return file.Days.Select(day => day.Day).Where(day => day != Today).Order().ToList(); }
    }
    private (string Value, string Source) Mid =>
        identity ??= MachineID.ResolveSource(readMachineGuid);
    private string Today => DayAggregate.UtcDay(now());

    public void Launch()
    {
        lock (gate)
        {
            // Disabled is read once here so later flips are detected against it.
            launched = true;
            lastDisabled = Disabled;
            if (Disabled)
            {
                // The durable receipt keeps a delivered forget from repeating.
                forgetPending = !settings.GetBoolean("veltaro.app.telemetryForgotten");
                TryDelete();
                file = new TelemetryFile();
                return;
            }
            // Enabled telemetry clears any receipt, so a later disable sends a fresh forget.
            settings.Set("veltaro.app.telemetryForgotten", null);
            if (Endpoint is null) return;
            // Absent before the first write; corrupt files parse empty.
            bool existed = File.Exists(path);
            file = TelemetryFile.Load(path);
            // An expired stop is cleared before IsCollecting is checked, so collection resumes.
            if (file.StopUntil is { } until && now() >= until) file.StopUntil = null;
            if (!IsCollecting) return;
            IsFirstLaunch = !existed;
            // A Running=true left from the previous launch is the unclean-launch mark.
            var previousEnvironment = file.Days.OrderBy(day => day.Day, StringComparer.Ordinal).LastOrDefault()?.Environment;
            var wasRunning = file.Running;
            WithCurrentDay(day =>
            {
                // A Running flag still set counts one unclean launch; both counters stop at
                // 100000.
                if (file.Running) day.Unclean = Math.Min(day.Unclean + 1, 100000);
                day.Starts = Math.Min(day.Starts + 1, 100000);
            });
            // Only the exit record written by the previous app instance
            // explains an unclean launch.
            if (wasRunning)
            {
                // The previous environment is passed along so the exit record can be matched to
                // that run.
                var exit = ExitRecorder.Previous(StateDirectory, Today, previousEnvironment);
                if (exit is not null)
                {
                    AddExit(exit);
                    CheckSignatureLater(ExitRecorder.Text(exit, "id")!);
                }
            }
            else
            {
                // A stale marker from a crash also leaves Running false, but
                // the hard death is still reported.
                var exit = ExitRecorder.Previous(StateDirectory, Today);
                // Without an unclean mark only a crash record is kept; other reasons are ignored.
                if (exit is not null && ExitRecorder.Text(exit, "reason") == "crash")
                {
                    AddExit(exit);
                    CheckSignatureLater(ExitRecorder.Text(exit, "id")!);
                }
            }
            // Pruning runs after the new record is added, so a record dated too long ago is
            // dropped at once.
            PruneExits();
            // The mark is set and saved before the exit marker begins, so a death after this point
            // reads as unclean next launch.
            file.Running = true;
            Save();
            if (recordsExits) ExitRecorder.Begin(StateDirectory, environment, edition);
            Changed?.Invoke();
        }
    }

    public void Start(Func<TelemetrySample>? sample = null)
    {
        // A given sampler replaces the empty default used by the minute tick.
        if (sample is not null) sampler = sample;
        settings.Changed += PreferencesChanged;
        Launch();
        // A first launch sends right away, as does a disabled launch so its forget can go out.
        if (IsFirstLaunch || Disabled)
            // Detached on purpose: awaiting a hung endpoint would block launch.
            _ = SendPendingAsync();
        int n = 0;
        // Every 60 seconds the current sampler feeds one minute; every fifth tick, about five
        // minutes, also saves the file.
        tickTimer = new((_) => { Tick(sampler()); if (Interlocked.Increment(ref n) % 5 == 0) Save(); },
            null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
        // The first regular send comes 60 seconds after start, then one each CurrentInterval.
        sendTimer = new((_) => _ = SendPendingAsync(), null, TimeSpan.FromSeconds(60), CurrentInterval);
        // An exit waits for a restart that may never come, so it goes out
        // shortly after launch instead.
        if (!IsFirstLaunch && !Disabled && PendingExits.Count > 0)
            earlyTimer = new((_) => _ = SendPendingAsync(), null, EarlyExitSendDelay, Timeout.InfiniteTimeSpan);
    }

    public void Shutdown(bool sendQuitReport = true)
    {
        // Timers stop before Quit so no tick or send races the final save.
        tickTimer?.Dispose(); tickTimer = null;
        sendTimer?.Dispose(); sendTimer = null;
        earlyTimer?.Dispose(); earlyTimer = null;
        settings.Changed -= PreferencesChanged;
        Quit(sendQuitReport);
    }

    public void PreferencesChanged() => PreferencesChanged(true);

    private void PreferencesChanged(bool rescheduleForget)
    {
        // Disabled is read before taking the gate.
        var disabled = Disabled;
        lock (gate)
        {
            // Nothing happens before launch or when the value has not flipped.
            if (!launched || disabled == lastDisabled) return;
            lastDisabled = disabled;
            preferenceGeneration++;
            // Clearing both lets the next send post today's partial report at once.
            lastCurrentAttemptAt = null;
            lastSuccessfulCurrentPayload = null;
            if (disabled)
            {
                // Disabling wipes the file and exit marker and owes a forget; the receipt is
                // cleared so the forget is sent.
                TryDelete();
                file = new();
                forgetPending = true;
                settings.Set("veltaro.app.telemetryForgotten", null);
            }
            else
            {
                settings.Set("veltaro.app.telemetryForgotten", null);
                // Re-enabling resumes from the in-memory file with a fresh running mark and exit
                // marker.
                file.Running = true;
                Save();
                if (recordsExits) ExitRecorder.Begin(StateDirectory, environment, edition);
            }
            Changed?.Invoke();
        }
        // A disable sends its forget request, or queues it behind a running send.
        if (disabled && rescheduleForget)
        {
            // A running send starts another run from its finally block.
            if (sending) sendAfterCurrent = true;
            else _ = Task.Run(SendPendingAsync);
        }
    }

    public void Quit(bool sendReport = true)
    {
        (byte[] Body, List<string> ExitIds)? body;
        lock (gate)
        {
            // When not collecting, Quit leaves the file and the exit marker as they are.
            if (!IsCollecting) return;
            file.Running = false;
            // A clean return only; an unclean close leaves the marker to be
            // read next launch.
            ExitRecorder.MarkClean();
            Save();
            // An owed forget or a caller's request suppresses the quit report after the clean
            // save.
            if (forgetPending || !sendReport) return;
            // At most one partial report per hour goes out at quit.
            body = file.LastPartialAt is { } partialAt
                   && now() - partialAt < PartialInterval
                ? null : ReportBody(Today, partial: true);
        }
        if (body is null) return;
        // The post runs outside the gate and blocks the caller for up to QuitTimeoutSec seconds.
        using var sender = new TelemetrySender(Endpoint!, environment.AppVersion, handler);
        var result = sender.Post(body.Value.Body, false,
                                 QuitTimeoutSec).GetAwaiter().GetResult();
        lock (gate)
        {
            switch (result.Outcome)
            {
                case TelemetryOutcome.Accepted:
                    // Recording the accepted payload also stops a later send from posting the same
                    // bytes.
                    file.LastPartialAt = now();
                    lastSuccessfulCurrentPayload = body.Value.Body;
                    if (result.ExitsStored) ConfirmExits(body.Value.ExitIds);
                    break;
                case TelemetryOutcome.Stop:
                    ApplyStop(result.StopDays);
                    // ApplyStop saves its own file, so the save below is skipped.
                    return;
            }
            // Rejected or failed posts change nothing but are still saved.
            Save();
            Changed?.Invoke();
        }
    }

    // User exits and stops persist immediately; the transient timing buffer
    // can afford a short delay.
    public void Save()
    {
        // While stopped but enabled, the file is still written so the stop date survives a
        // restart.
        lock (gate) { if (IsCollecting || launched && Stopped && !Disabled) file.Save(path); }
    }

    private void TryDelete()
    {
        // Only an IOException is ignored here.
        try { File.Delete(path); } catch (IOException) { }
        ExitRecorder.Discard(StateDirectory);
    }

    /// <summary>
    /// Default sample used by the tick until Start supplies one.
    /// </summary>
    private Func<TelemetrySample> sampler = () => TelemetrySample.Empty([]);

    public void Observe(AgentSession[] sessions)
    {
        lock (gate)
        {
            if (!IsCollecting) return;
            var requests = sessions.Where(s => s.Status == "Permission").Select(s => s.Id).ToHashSet();
            var questions = sessions.Where(s => s.Status == "Question").Select(s => s.Id).ToHashSet();
            // A session id counts once, on the first observation in which it has that status.
            int newRequests = requests.Count(value => !seenRequests.Contains(value));
            int newQuestions = questions.Count(value => !seenQuestions.Contains(value));
            seenRequests = requests;
            seenQuestions = questions;
            // Counts only show that the UI was visible. They deliberately
            // record no text, choice, window title, process, or file name.
            WithCurrentDay(day =>
            {
                day.Observe(sessions);
                for (int i = 0; i < newRequests; i++) day.CountApproval("shown");
                for (int i = 0; i < newQuestions; i++) day.CountApproval("questions");
            });
        }
    }

    public void Tick(TelemetrySample sample)
    {
        lock (gate)
        {
            if (!IsCollecting) return;
            // Each call adds one minute sample to today.
            WithCurrentDay(day => day.AddMinute(sample));
        }
    }

    // Recorded only while collecting.
    public void CountUi(string counter)
    {
        lock (gate)
        {
            if (IsCollecting) WithCurrentDay(day => day.CountUi(counter));
        }
    }

    public void CountError(string counter)
    {
        lock (gate)
        {
            if (IsCollecting) WithCurrentDay(day => day.CountError(counter));
        }
    }

    /// <summary>
    /// Gets or adds today's aggregate, prunes old days, runs the body on today and rebuilds the
    /// list with today last. For example, with today as day 10 and stored days 2 to 9, the cutoff
    /// is day 3, so day 2 is removed and days 3 to 9, seven in all, stay.
    /// </summary>
    private void WithCurrentDay(Action<DayAggregate> body)
    {
        var date = now();
        var day = DayAggregate.UtcDay(date);
        if (!file.Days.Any(aggregate => aggregate.Day == day)) file.Days.Add(DayAggregate.Fresh(day, environment));
        var oldest = DayAggregate.UtcDay(date.AddDays(-MaxPendingDays));
        file.Days.RemoveAll(aggregate => aggregate.Day != day && string.CompareOrdinal(aggregate.Day, oldest) < 0);
        var others = file.Days.Where(aggregate => aggregate.Day != day).OrderBy(aggregate => aggregate.Day).ToList();
        // Keeps only the newest seven other days even when more fall inside the age window.
        if (others.Count > MaxPendingDays) others.RemoveRange(0, others.Count - MaxPendingDays);
        var current = file.Days.FirstOrDefault(aggregate => aggregate.Day == day);
        if (current is null) return;
        // Today always carries the current environment, which the next Launch reads as the
        // previous one.
        current.Environment = environment;
        body(current);
        file.Days = others.Append(current).ToList();
    }

    // Non-null when the day has data; includes exit records under the size cap.
    public byte[]? Payload(string day, bool partial) => ReportBody(day, partial)?.Body;

    /// <summary>
    /// Returns the body and the ids of the exit records it carries, so only those ids are confirmed
    /// after a post.
    /// </summary>
    public (byte[] Body, List<string> ExitIds)? ReportBody(string day, bool partial)
    {
        string mid, source;
        lock (gate)
        {
            var aggregate = file.Days.FirstOrDefault(entry => entry.Day == day);
            if (aggregate is null) return null;
            // Any colour-keys value other than state reports as agent.
            aggregate.ColourKeysBy = readColourKeysBy?.Invoke() == "state" ? "state" : "agent";
            (mid, source) = Mid;
            var payload = aggregate.Payload(mid, source, partial, developerMode(), blocked());
            // Copies, so trimming for size never touches the file's own records.
            List<JsonObject> sent = [.. file.Exits.Select(exit => (JsonObject)exit.DeepClone())];
            while (true)
            {
                // Each pass rebuilds the exits array from the current trimmed copies.
                if (sent.Count > 0) payload["exits"] = new JsonArray(
                    sent.Select(exit => exit.DeepClone()).ToArray());
                else payload.Remove("exits");
                // The serialized text is measured in UTF-8 bytes, the size that is posted.
                var text = CanonicalJson.Serialize(payload, false, "  ");
                if (System.Text.Encoding.UTF8.GetByteCount(text) <= MaxPayloadBytes)
                    return (System.Text.Encoding.UTF8.GetBytes(text),
                            [.. sent.Select(exit => ExitRecorder.Text(exit, "id") ?? "")]);
                // Over the cap: drop the oldest images first, then whole
                // oldest records; the payload itself never shrinks.
                var withImages = sent.FirstOrDefault(exit => exit.ContainsKey("frames") || exit.ContainsKey("images"));
                if (withImages is not null) { withImages.Remove("frames"); withImages.Remove("images"); }
                else if (sent.Count > 0) sent.RemoveAt(0);
                else return null;
            }
        }
    }

    public async Task SendPendingAsync()
    {
        // A quick exit before PreferencesChanged when a run is active or Launch has not run.
        lock (gate) { if (!launched || sending) return; }
        // Catch a preference change that raised no event.
        PreferencesChanged(false);
        lock (gate)
        {
            // Checked again under the gate because another run may have started meanwhile.
            if (!launched || sending) return;
            sending = true;
        }
        try
        {
            byte[]? forget = null;
            List<string> days;
            lock (gate)
            {
                if (Disabled || forgetPending)
                {
                    // With a receipt stored no forget is built, and the disabled check below ends
                    // the run.
                    if (!settings.GetBoolean("veltaro.app.telemetryForgotten"))
                    {
                        var machine = Mid.Value;
                        forget = System.Text.Encoding.UTF8.GetBytes(new JsonObject {
                            ["forget"] = true, ["mid"] = machine, ["v"] = 1
                        }.ToJsonString());
                    }
                    days = [];
                }
                else days = PendingDays.ToList();
            }
            if (forget is not null)
            {
                var forgetEndpoint = Endpoint;
                // Without an endpoint the forget stays owed for a later run.
                if (forgetEndpoint is null) return;
                using var forgetSender = new TelemetrySender(forgetEndpoint, environment.AppVersion, handler);
                var outcome = await forgetSender.Post(forget, true, 20).ConfigureAwait(false);
                if (outcome.Outcome == TelemetryOutcome.Accepted)
                    lock (gate)
                    {
                        forgetPending = false;
                        // The receipt is stored only while still disabled; a forget delivered
                        // after re-enabling just clears the owed flag.
                        if (Disabled) settings.Set("veltaro.app.telemetryForgotten", true);
                    }
                // A forget run posts nothing else and skips the save.
                return;
            }
            if (!IsCollecting || Endpoint is not { } endpointText) return;
            // A preference change during a send invalidates its response.
            var generation = preferenceGeneration;
            using var sender = new TelemetrySender(endpointText, environment.AppVersion, handler);
            foreach (var day in days)
            {
                // Each report is built under the gate but posted outside it.
                var report = ReportBody(day, partial: false);
                if (report is null)
                {
                    // A day with nothing to report leaves the queue.
                    lock (gate) file.Days.RemoveAll(aggregate => aggregate.Day == day);
                    continue;
                }
                var result = await sender.Post(report.Value.Body, false, 20).ConfigureAwait(false);
                lock (gate)
                {
                    // A preference posted while this send waited must not be
                    // overwritten by the response.
                    if (generation != preferenceGeneration || Disabled) return;
                    if (result.ExitsStored)
                        ConfirmExits(report.Value.ExitIds);
                    // Accepted and rejected days both leave the queue.
                    if (result.Outcome is TelemetryOutcome.Accepted or TelemetryOutcome.Rejected)
                        file.Days.RemoveAll(aggregate => aggregate.Day == day);
                }
                // A stop ends the run and drops remaining days along with the file.
                if (result.Outcome == TelemetryOutcome.Stop) { ApplyStop(result.StopDays); return; }
            }
            // The current day goes out as a partial report at most once an
            // hour, and never twice unchanged.
            List<string> currentExitIds = [];
            byte[]? current;
            lock (gate)
            {
                var date = now();
                // The attempt time is set even if the post fails, so a failed partial report waits
                // a full interval.
                var due = IsCollecting
                          && (!lastCurrentAttemptAt.HasValue
                              || date - lastCurrentAttemptAt.Value >= CurrentInterval);
                var currentReport = due ? ReportBody(Today, partial: true) : null;
                current = currentReport?.Body;
                if (currentReport is not null) currentExitIds = currentReport.Value.ExitIds;
                // Bytes equal to the last accepted partial report are skipped without updating the
                // attempt time.
                if (current is not null
                    && lastSuccessfulCurrentPayload is not null
                    && current.SequenceEqual(lastSuccessfulCurrentPayload))
                    current = null;
                if (current is not null)
                    lastCurrentAttemptAt = date;
            }
            if (current is not null)
            {
                var result = await sender.Post(current, false, 20).ConfigureAwait(false);
                lock (gate)
                {
                    if (generation != preferenceGeneration || Disabled) return;
                    if (result.Outcome == TelemetryOutcome.Accepted)
                        lastSuccessfulCurrentPayload = current;
                    // Exit records are confirmed whenever the response says they were stored,
                    // regardless of the outcome.
                    if (result.ExitsStored) ConfirmExits(currentExitIds);
                }
                if (result.Outcome == TelemetryOutcome.Stop) ApplyStop(result.StopDays);
            }
            Save();
        }
        finally
        {
            // Cleared first so the queued run started below is not refused.
            lock (gate) sending = false;
            if (sendAfterCurrent)
            {
                sendAfterCurrent = false;
                _ = SendPendingAsync();
            }
        }
    }

    private void ApplyStop(int days)
    {
        lock (gate)
        {
            // A stop replaces the whole file, dropping days and exits; zero or negative days
            // become one, and 200 becomes 90.
            file = new() { StopUntil = now().AddDays(Math.Clamp(days <= 0 ? 1 : days, 1, MaxStopDays)) };
            // Only an IOException from this save is ignored.
            try { file.Save(path); } catch (IOException) { }
            Changed?.Invoke();
        }
    }

    public IReadOnlyDictionary<string, string>? ReportHeaders()
    {
        // No headers at all are returned while telemetry is disabled.
        if (Disabled) return null;
        var values = new Dictionary<string, string>
        {
            ["X-Veltaro-Mac"] = MachineID.Resolve(readMachineGuid),
            ["X-Veltaro-Platform"] = "windows"
        };
        // The dev header is added only when the environment decides the developer mode should be
        // marked.
        if (environment.CarriesDevMarker(developerMode())) values["X-Veltaro-Dev"] = "1";
        return values;
    }

    /// <summary>
    /// Stops the timers and drops Changed handlers without sending a quit report or saving.
    /// </summary>
    public void Dispose() { tickTimer?.Dispose(); sendTimer?.Dispose(); earlyTimer?.Dispose(); lock (gate) Changed = null; }
}

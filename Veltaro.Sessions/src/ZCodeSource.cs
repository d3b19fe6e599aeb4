using System.Text.Json;

namespace Veltaro.Sessions;

/// <summary>The zcode task store under the storage root, polled into one output. A filesystem
/// watcher and a loop thread with poll and refresh intervals re-read the tasks. The local
/// engine's status comes from ZCodeEngineProbe. A change in the visible tasks or the engine
/// status is emitted.</summary>
public sealed class ZCodeSource : IDisposable
{
    public sealed record Options
    {
        /// <summary>The storage root: <c>ZCODE_STORAGE_DIR</c> or <c>~/.zcode</c>. Required;
        /// <see cref="RootFor"/> resolves it the same way.</summary>
        public required string Root { get; init; }
        /// <summary>Tasks last active within this window (seconds) are shown; a live busy task
        /// is shown regardless.</summary>
        public double RecencyWindow { get; init; } = 12.0 * 3600;
        /// <summary>Visible tasks of each kind (foreground, background), most recent first;
        /// live tasks are not capped.</summary>
        public int MaxTasks { get; init; } = 8;
        /// <summary>How long, in seconds, busy tasks stay shown after the engine was last
        /// seen running.</summary>
        public double OfflineGrace { get; init; } = 600;
        /// <summary>Seconds between bounded polls, so a writer's activity still appears.</summary>
        public double PollInterval { get; init; } = 2;
        /// <summary>Seconds between full re-reads of the store. Ignored when
        /// <see cref="UseTimers"/> is false.</summary>
        public double RefreshInterval { get; init; } = 30;
        /// <summary>Whether the filesystem watcher on the root runs.</summary>
        public bool UseWatcher { get; init; } = true;
        /// <summary>Whether Poll and Refresh run on their intervals; when false, only watcher
        /// events and explicit calls read the store.</summary>
        public bool UseTimers { get; init; } = true;
        /// <summary>Directory prefixes whose tasks are hidden, matched against a task's
        /// workspace path and its facts' directory. Match is case-insensitive with / treated
        /// as \ and a trailing separator forced.</summary>
        public IReadOnlyList<string> DeniedDirectories { get; init; } = DefaultDeniedDirectories;
        /// <summary>Default <c>[UserProfile]\.zcode-bots\</c>.</summary>
        public static IReadOnlyList<string> DefaultDeniedDirectories
            => [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".zcode-bots") + Path.DirectorySeparatorChar];
        /// <summary>The engine's current status; ZCodeEngineProbe by default.</summary>
        public Func<ZCodeEngineStatus> EngineStatus { get; init; } =
            () => ZCodeEngineProbe.Shared.Status();
        /// <summary>Called when the store's signature changes, before the status is read;
        /// ZCodeEngineProbe by default.</summary>
        public Action EngineInvalidate { get; init; } = () => ZCodeEngineProbe.Shared.Invalidate();
        public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

        /// <summary><c>ZCODE_STORAGE_DIR</c> when set and non-empty, else <c>.zcode</c> under
        /// the home directory.</summary>
        public static string RootFor(IReadOnlyDictionary<string, string> environment, string home)
        {
            if (!environment.TryGetValue("ZCODE_STORAGE_DIR", out var dir) || string.IsNullOrEmpty(dir))
                return Path.Combine(home, ".zcode");
            return dir;
        }

        /// <summary>Defaults with the root resolved from the process environment and the
        /// user profile.</summary>
        public static Options Live => new()
        {
            Root = RootFor(
                new Dictionary<string, string>
                {
                    ["ZCODE_STORAGE_DIR"] = Environment.GetEnvironmentVariable("ZCODE_STORAGE_DIR")!,
                },
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
        };
    }

    /// <summary>One derived pass: the visible tasks, most recent first, and the engine
    /// status. Equality for the change-only emission.</summary>
    public sealed record Output(IReadOnlyList<ZCodeTaskState> Tasks,
        ZCodeEngineStatus Engine)
    {
        public static readonly Output Empty =
            new([], ZCodeEngineStatus.NotRunning);
        public bool Equals(Output? other) =>
            other != null && Tasks.SequenceEqual(other.Tasks) && Engine == other.Engine;
        /// <summary>
        /// The hash uses only the count and the engine, which is consistent with Equals because
        /// equal outputs share both.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Tasks.Count, Engine);
    }

    public Options Settings { get; }
    public Output Latest => latest;
    private readonly Action<Output> onChange;
    private readonly ZCodeStore store;
    private readonly object gate = new();
    private bool running;
    private DateTimeOffset startedAt = Dates.DistantPast;
    private DateTimeOffset? lastRunningAt; // the engine's most recent reading of Running
    private ZCodeEngineStatus engine = ZCodeEngineStatus.NotRunning;
    private volatile Output latest = Output.Empty; // the output's reference is built whole, read across threads
    private Dictionary<string, ZCodeTaskState> tasks = [];
    private string? lastSignature; // the store's signature at the last read
    private Output? lastOutput;
    private bool dirty;
    private Thread? loopThread;
    private FileSystemWatcher? watcher;
    private int refreshScheduled; // watcher callbacks (thread-pool) → loop thread; nonzero wakes it early
    private readonly AutoResetEvent loopWake = new(false); // the watcher callback's signal

    /// <param name="onChange">Called outside the lock each time the output's content
    /// changes.</param>
    public ZCodeSource(Options options, Action<Output> onChange)
    {
        Settings = options;
        this.onChange = onChange;
        store = new ZCodeStore(options.Root);
    }

    /// <summary>Starts the watcher and the loop thread, and emits the first output
    /// synchronously. Idempotent.</summary>
    public void Start()
    {
        Locked(() =>
        {
            if (running) return;
            running = true;
            var now = Settings.Now();
            startedAt = now;
            engine = Settings.EngineStatus();
            if (engine.Running) lastRunningAt = now;
            RefreshLocked(now);
            StartWatcher();
            // A background thread so that a source that is never stopped does not keep the process
            // alive.
            loopThread = new Thread(SourceLoop) { IsBackground = true, Name = "zcode-source-loop" };
            loopThread.Start();
            // Publishing after the thread starts is still under the lock, so the first output is
            // emitted synchronously when Start returns.
            PublishLocked();
        });
    }

    /// <summary>The source's own loop thread: polls and refreshes on their intervals when
    /// <see cref="Options.UseTimers"/> is set, and refreshes early when the watcher signals.</summary>
    private void SourceLoop()
    {
        var nextPoll = Settings.UseTimers ? Settings.Now() + TimeSpan.FromSeconds(Settings.PollInterval) : DateTimeOffset.MaxValue;
        var nextRefresh = Settings.UseTimers ? Settings.Now() + TimeSpan.FromSeconds(Settings.RefreshInterval) : DateTimeOffset.MaxValue;
        while (true)
        {
            var now = Settings.Now();
            var wait = (nextPoll < nextRefresh ? nextPoll : nextRefresh) - now;
            if (wait > TimeSpan.Zero)
            {
                // The timeout is clamped because Math.Min caps it at int.MaxValue milliseconds;
                // when UseTimers is false both deadlines are MaxValue and the wait would otherwise
                // overflow the int.
                var woke = loopWake.WaitOne((int)Math.Min(wait.TotalMilliseconds, int.MaxValue));
                if (!running) return;
                // Exchange clears all pending watcher signals at once, so a burst of events causes
                // a single refresh.
                if (woke && Interlocked.Exchange(ref refreshScheduled, 0) != 0)
                {
                    if (!running) return;
                    SafeRun(Refresh);
                    // After a watcher refresh the loop recomputes the wait without running a due
                    // poll or refresh in this iteration; they run on a later pass.
                    continue;
                }
            }
            if (!running) return;
            now = Settings.Now();
            if (now >= nextPoll)
            {
                // The next deadline is measured from now rather than from the previous deadline,
                // so a slow pass delays later ones instead of causing catch-up runs.
                nextPoll = now + TimeSpan.FromSeconds(Settings.PollInterval);
                SafeRun(Poll);
            }
            if (!running) return;
            now = Settings.Now();
            if (now >= nextRefresh)
            {
                nextRefresh = now + TimeSpan.FromSeconds(Settings.RefreshInterval);
                SafeRun(Refresh);
            }
        }
    }

    /// <summary>Swallows ObjectDisposedException on the background loop thread, where
    /// nothing else would catch it.</summary>
    private static void SafeRun(Action run)
    {
        try { run(); }
        catch (ObjectDisposedException) { }
    }

    public void Stop()
    {
        Locked(() =>
        {
            // Clearing running makes every locked entry point and the loop return early. The loop
            // may still finish one pass in progress, and its locked calls become no-ops.
            running = false;
            loopThread = null; // the thread observes running=false at its loop head and exits
            try { loopWake.Set(); } catch (ObjectDisposedException) { } // unblock a wait so the thread observes running=false
            watcher?.Dispose();
            watcher = null;
            tasks = [];
            engine = ZCodeEngineStatus.NotRunning;
            lastRunningAt = null;
            lastSignature = null;
            // Clearing lastOutput makes the first publish after a restart emit even when it
            // matches the previous output. latest keeps its last value.
            lastOutput = null;
        });
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>Marks one task as acknowledged and republishes the output. Ignored when
    /// stopped or for an unknown task.</summary>
    /// <param name="sessionID">The task's id.</param>
    public void Acknowledge(string sessionID)
    {
        Locked(() =>
        {
            if (!running || !tasks.TryGetValue(sessionID, out var state)) return;
            tasks[sessionID] = state.Acknowledged();
            PublishLocked();
        });
    }

    /// <summary>Bounded steady-state read: compares the store's signature with the last one.
    /// A change invalidates the engine status before it is read and re-reads the tasks via
    /// RefreshLocked. A watcher that failed to start is retried.</summary>
    public void Poll()
    {
        Locked(() =>
        {
            if (!running) return;
            var now = Settings.Now();
            var signature = store.Signature();
            // The probe's cached status is dropped only when the store changed, so an unchanged
            // store reads the cached engine status.
            if (signature != lastSignature) Settings.EngineInvalidate();
            engine = Settings.EngineStatus();
            if (engine.Running) lastRunningAt = now;
            if (watcher == null) StartWatcher(); // a watcher that failed to start is retried here
            if (signature != lastSignature) RefreshLocked(now);
            PublishLocked();
        });
    }

    /// <summary>Full re-read of the store, for the watcher and the refresh interval.</summary>
    public void Refresh()
    {
        Locked(() =>
        {
            if (!running) return;
            RefreshLocked(Settings.Now());
            PublishLocked();
        });
    }

    /// <summary>FileSystemWatcher over the storage root and its subdirectories, subscribing
    /// to Changed, Created, Deleted, Renamed and Error. The events land on a thread-pool
    /// thread; the callback only bumps refreshScheduled and signals loopWake, and the loop
    /// thread does the actual refresh.</summary>
    private void StartWatcher()
    {
        // A missing root leaves the watcher off. Poll calls this again each time, so the watcher
        // starts once the directory appears.
        if (!Settings.UseWatcher || watcher != null || !Directory.Exists(Settings.Root)) return;
        try
        {
            var fileWatcher = new FileSystemWatcher(Settings.Root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            void OnWatcherEvent(object? _, FileSystemEventArgs e) => OnFileEvent(e.Name);
            fileWatcher.Changed += OnWatcherEvent;
            fileWatcher.Created += OnWatcherEvent;
            fileWatcher.Deleted += OnWatcherEvent;
            fileWatcher.Renamed += (_, e) => OnFileEvent(e.Name);
            // An error event may mean events were lost, so it forces a full refresh instead of
            // filtering by file name.
            fileWatcher.Error += (_, _) => OnFileEvent(null);
            fileWatcher.EnableRaisingEvents = true;
            watcher = fileWatcher;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or PlatformNotSupportedException)
        {
            watcher = null; // left off; the next Poll retries it
        }
    }

    /// <summary>A watcher error (null path) or an event on a db.sqlite* or
    /// tasks-index.sqlite* file schedules a refresh on the loop thread. Runs on the watcher's
    /// thread.</summary>
    private void OnFileEvent(string? relative)
    {
        var member = relative == null ? "" : Path.GetFileName(relative);
        // Only the named database files, including their sidecar files sharing the prefix, wake
        // the loop; other writes under the root are ignored.
        if (relative != null
            && !member.StartsWith("db.sqlite", StringComparison.Ordinal)
            && !member.StartsWith("tasks-index.sqlite", StringComparison.Ordinal)) return;
        Interlocked.Increment(ref refreshScheduled);
        try { loopWake.Set(); } catch (ObjectDisposedException) { } // see SafeRun
    }

    /// <summary>Reads the task rows, keeps the candidates, reads their facts when the CLI
    /// database exists, and rebuilds the state map from the rows, the facts and the previous
    /// states.</summary>
    private void RefreshLocked(DateTimeOffset now)
    {
        // The signature is taken before the rows are read, so a write landing during the read
        // changes the next signature and triggers another Poll re-read.
        lastSignature = store.Signature();
        // No index yet: an empty state, not an error.
        if (!File.Exists(store.IndexPath))
        {
            tasks = [];
            return;
        }
        var restore = store.Tasks();
        // lastSignature was set before this read, so Poll will not retry until the store changes
        // again; only Refresh or a watcher event will.
        if (restore == null) return; // a failed read keeps the last tasks
        var candidates = Candidates(restore, now);
        Dictionary<string, ZCodeSessionFacts> factsBySession;
        if (File.Exists(store.CliPath))
        {
            var derived = store.Facts([.. candidates.Select(r => r.Id)]);
            // Returning here also keeps lastSignature, already updated above, so a failed facts
            // read is retried on the refresh interval or on a watcher event, but not by Poll until
            // the signature changes again.
            if (derived == null) return; // a failed read keeps the last tasks rather than dropping them
            factsBySession = derived;
        }
        else factsBySession = [];
        var old = tasks;
        var built = new Dictionary<string, ZCodeTaskState>();
        foreach (var row in candidates)
        {
            factsBySession.TryGetValue(row.Id, out var facts);
            // Facts that explicitly mark a task unlisted hide it. A task without facts, for
            // example when the CLI database is absent, stays visible.
            if (facts is { IsListed: false }) continue;
            if (IsDenied(facts?.Directory)) continue;
            old.TryGetValue(row.Id, out var previous);
            var state = (previous ?? new ZCodeTaskState { Id = row.Id, FirstSeenAt = now }) with
            {
                IndexTitle = row.Title, WorkspacePath = row.WorkspacePath, IndexModel = row.Model,
                Unread = row.UnreadAt != null, IsBackground = row.AutomationID != null,
                CreatedAt = row.CreatedAt, IndexUpdatedAt = row.UpdatedAt, Facts = facts,
            };
            // The unread flag going from set to clear records which turn was acknowledged, so a
            // later turn can be told apart from the one already seen.
            if (previous is { Unread: true } && state is { Unread: false })
                state = state with { AcknowledgedTurn = facts?.TurnID };
            state = state with
            {
                EndedWhileWatched = facts?.TurnEndedAt is { } ended && ended >= startedAt,
            };
            built[row.Id] = state;
        }
        tasks = built;
    }

    private List<ZCodeTaskRow> Candidates(List<ZCodeTaskRow> rows, DateTimeOffset now)
    {
        var cutoff = now.AddSeconds(-Settings.RecencyWindow);
        var visibleBackground = 0;
        var visibleForeground = 0;
        var candidates = new List<ZCodeTaskRow>();
        foreach (var row in rows)
        {
            // Tasks with a remote workspace key are always skipped.
            if (row.WorkspaceKey?.StartsWith("remote:", StringComparison.Ordinal) == true) continue;
            if (IsDenied(row.WorkspacePath)) continue;
            // A row the engine reports as running, or one the previous pass saw as busy, is kept
            // regardless of age and is not counted against the cap, so a long-running task is
            // never pushed out by newer idle ones.
            var likely = row.TaskStatus == "running" || (tasks.TryGetValue(row.Id, out var prior) && prior.LooksBusy);
            if (!likely && (row.UpdatedAt ?? Dates.DistantPast) < cutoff) continue;
            if (row.AutomationID != null)
            {
                // Rows arrive in store order and the cap counts only non-likely rows as they come,
                // so which idle tasks survive depends on that order. VisibleTasks re-sorts and
                // re-caps them afterwards.
                if (!likely && visibleBackground >= Settings.MaxTasks) continue;
                visibleBackground++;
            }
            else
            {
                if (!likely && visibleForeground >= Settings.MaxTasks) continue;
                visibleForeground++;
            }
            candidates.Add(row);
        }
        return candidates;
    }

    /// <summary>A directory counts as denied if it lies under a denied prefix
    /// (case-insensitive, / and \ treated alike, prefix forced to a trailing
    /// separator).</summary>
    private bool IsDenied(string? path)
    {
        if (path == null) return false;
        var d = path.Replace('/', '\\');
        // The trailing separator makes a prefix match whole directory names. Example: a denied
        // C:\a matches C:\a\x but not C:\ab.
        if (!d.EndsWith('\\')) d += "\\";
        return Settings.DeniedDirectories.Any(full =>
        {
            var p = full.Replace('/', '\\');
            if (!p.EndsWith('\\')) p += "\\";
            return d.StartsWith(p, StringComparison.OrdinalIgnoreCase);
        });
    }

    private void PublishLocked()
    {
        if (!running) return;
        var output = new Output(VisibleTasks(Settings.Now()), engine);
        if (output.Equals(lastOutput)) return;
        lastOutput = output;
        latest = output;
        dirty = true;
    }

    /// <summary>Whether a task's busy flag may bypass the recency window: the state is busy,
    /// the engine is running, and the open turn did not start before the engine's recorded
    /// start (either time unknown counts as live).</summary>
    private bool IsLive(ZCodeTaskState t)
    {
        if (!t.LooksBusy || !engine.Running) return false;
        // A busy task whose open turn began before the engine's recorded start belongs to an
        // earlier engine run and is not treated as live. Either time being unknown keeps it live.
        return engine.StartedAt is not { } e || t.Facts?.TurnStartedAt is not { } turnStart || turnStart >= e;
    }

    private List<ZCodeTaskState> VisibleTasks(DateTimeOffset now)
    {
        var cutoff = now.AddSeconds(-Settings.RecencyWindow);
        // Offline, busy-flagged rows show only within a short grace period from the moment they
        // were last seen running; past that, they are hidden.
        var offlineShown = engine.Running || (now - (lastRunningAt ?? startedAt)).TotalSeconds < Settings.OfflineGrace;
        var ordered = tasks.Values
            .Where(t => (!t.LooksBusy || engine.Running || offlineShown) && (IsLive(t) || t.LastActivityAt >= cutoff))
            .OrderByDescending(t => t.LastActivityAt)
            .ThenByDescending(t => t.Id, StringComparer.Ordinal)
            .ToList();
        var visibleForeground = 0;
        var visibleBackground = 0;
        var result = new List<ZCodeTaskState>();
        foreach (var state in ordered)
        {
            var live = IsLive(state);
            if (state.IsBackground)
            {
                if (!live && visibleBackground >= Settings.MaxTasks) continue;
                visibleBackground++;
            }
            else
            {
                if (!live && visibleForeground >= Settings.MaxTasks) continue;
                visibleForeground++;
            }
            var turns = engine.Running
                ? state.Facts?.OpenChildTurns.Count(turn => engine.StartedAt is not { } started || turn >= started) ?? 0
                : 0;
            result.Add(state with { SubagentCount = turns });
        }
        return result;
    }

    private void Locked(Action f)
    {
        bool emit;
        lock (gate)
        {
            f();
            // dirty is set only by PublishLocked and cleared here under the same lock, so each
            // published change is emitted once by whichever locked call produced it.
            emit = dirty;
            dirty = false;
        }
        // onChange runs after the lock is released, so a handler may call back into Start, Poll or
        // Acknowledge without deadlocking. It receives latest, which a later pass on another
        // thread may already have replaced.
        if (emit) onChange(latest);
    }
}

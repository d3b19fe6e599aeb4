/*
 * Tracks Codex threads by tailing rollout JSONL files under the sessions folder and merging them
 * with thread rows, index names and import lists read through CodexStateStore. Start, the
 * timer-driven Tick, file-watcher events and the public setters each take the single gate lock,
 * update the shared dictionaries of tails, threads and rows, and then call Publish. Publish builds
 * a filtered snapshot and offers it to the delivery queue only when it differs from the previous
 * one, and the queue is drained to the consumer after the lock is released. Poll is the single
 * entry point for a file: it opens new tails, replays from the last turn boundary and feeds
 * appended lines through Read and HandleLine into per-thread state. Discover, RefreshStore and
 * Prune decide which files are tracked at all.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Veltaro.Sessions;

/// <summary>Discovers Codex desktop work by polling file systems and SQLite-backed metadata.</summary>
public sealed class CodexAppSource : IDisposable
{
    /// <summary>
    /// Counters of parsed records and discovery scans, so callers can measure how much work polling
    /// did.
    /// </summary>
    public readonly record struct WorkCounts(int ProcessedRecords, int DiscoveryScans);
    /// <summary>
    /// Both counters are read under the gate, so the pair is consistent with a single moment of
    /// processing.
    /// </summary>
    public WorkCounts WorkCountsSnapshot() { lock (gate) return new(processedRecords, discoveryScans); }
    public sealed record Options
    {
        public required string Home { get; init; }
        /// <summary>
        /// Seconds of history kept: threads and files whose last activity or write is older than
        /// twelve hours are neither discovered nor shown, and are pruned.
        /// </summary>
        public double RecencyWindow { get; init; } = 12 * 3600;
        public int MaxThreads { get; init; } = 8;
        public double OfflineGrace { get; init; } = 600;
        public double PollInterval { get; init; } = 2;
        public double StoreInterval { get; init; } = 5;
        public double DiscoveryInterval { get; init; } = 30;
        public bool HooksInstalled { get; init; }
        public bool UseFileWatcher { get; init; } = true;
        public bool RunTimers { get; init; } = true;
        /// <summary>
        /// A single JSONL line longer than 8 MiB is dropped. FirstLine and Read both enforce this,
        /// so an oversized header or record cannot grow a buffer without bound.
        /// </summary>
        public int MaxLineBytes { get; init; } = 8 * 1024 * 1024;
        /// <summary>
        /// Cap on open tails. Poll evicts one through EvictOne before adding a new tail once the
        /// cap is reached.
        /// </summary>
        public int MaxTrackedFiles { get; init; } = 96;
        /// <summary>
        /// A busy child whose last record is this many seconds old is left out of its parent's
        /// subagent count and child list.
        /// </summary>
        public double ChildStaleAfter { get; init; } = 1800;
        public Func<CodexEngineStatus> EngineStatus { get; init; } = () => CodexEngineProbe.Shared.Status();
        /// <summary>Drop any cached "the engine isn't running" answer so the next status
        /// probe re-checks from scratch. Called when work arrives.</summary>
        public Action EngineInvalidate { get; init; } = () => CodexEngineProbe.Shared.Invalidate();
        /// <summary>
        /// Wall-clock source for activity and cutoff comparisons; interval scheduling uses the
        /// monotonic Uptime instead.
        /// </summary>
        public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

        /// <summary>
        /// Live options resolve the home folder from the environment, falling back to ".codex" in
        /// the user profile when CODEX_HOME is unset or empty.
        /// </summary>
        public static Options Live => new() { Home = DefaultHome() };
        public static string DefaultHome()
        {
            var value = Environment.GetEnvironmentVariable("CODEX_HOME");
            return string.IsNullOrEmpty(value) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex") : value;
        }
    }
    public sealed record Output
    {
        public IReadOnlyList<CodexThreadState> Threads { get; init; } = [];
        public CodexEngineStatus Engine { get; init; } = CodexEngineStatus.NotRunning;
        /// <summary>When UserPromptSubmit delivery should have appeared but did not.</summary>
        public DateTimeOffset? UnhookedTurnSince { get; init; }
        /// <summary>
        /// Record equality would compare the Threads list by reference, so it is replaced with an
        /// element-wise sequence comparison. This lets Publish skip snapshots whose content is
        /// unchanged.
        /// </summary>
        public bool Equals(Output? o)
            => o is not null && Threads.SequenceEqual(o.Threads) && Engine == o.Engine
            && UnhookedTurnSince == o.UnhookedTurnSince;
        /// <summary>
        /// Hashes only the thread count with the scalar fields, which stays consistent with Equals
        /// because equal outputs always have equal counts.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Threads.Count, Engine, UnhookedTurnSince);
    }

    private readonly Action<Output?> onChange;
    private readonly CodexStateStore store;
    private readonly string sessionsDir;
    private int processedRecords;
    private int discoveryScans;

    private readonly object gate = new();
    private bool running;
    /// <summary>
    /// Open rollout tails keyed by canonical path, compared case-insensitively. A thread may have
    /// several tails, but only the one not marked Secondary is read.
    /// </summary>
    private Dictionary<string, Tail> tails = new(PathComparer);
    /// <summary>
    /// Identity and offset of files pruned as stale. Discover skips a file while its current stat
    /// still matches this pair, so an idle old rollout is not reopened on every scan.
    /// </summary>
    private Dictionary<string, (ulong, long)> dormant = new(PathComparer);
    private Dictionary<string, CodexThreadState> threads = new(StringComparer.Ordinal);
    /// <summary>
    /// Store rows keyed by thread id, with rollout paths already canonicalised so they match keys
    /// in tails.
    /// </summary>
    private Dictionary<string, CodexThreadRow> rows = new(StringComparer.Ordinal);
    private Dictionary<string, string> indexNames = new(StringComparer.Ordinal);
    private HashSet<string> imported = new(StringComparer.Ordinal);
    /// <summary>
    /// Last signature seen for each side file, used by Changed to reread session_index.jsonl and
    /// the imports list only when they differ.
    /// </summary>
    private readonly Dictionary<string, string> sideSignatures = new(StringComparer.Ordinal);
    private CodexEngineStatus engine = CodexEngineStatus.NotRunning;
    /// <summary>
    /// Last wall-clock time the engine was seen running; VisibleThreads uses it to keep desktop
    /// threads visible for OfflineGrace after the engine stops.
    /// </summary>
    private DateTimeOffset? lastRunningAt;
    private HashSet<string> nativeLoadedThreadIDs = new(StringComparer.Ordinal);
    private HashSet<string> nativeWaitingThreadIDs = new(StringComparer.Ordinal);
    private readonly Stopwatch uptime = Stopwatch.StartNew();
    /// <summary>
    /// Monotonic timestamps of the last discovery, poll and store refresh. Negative infinity forces
    /// the next PollAll or HandleEvents to run Discover immediately.
    /// </summary>
    private double lastDiscoveryUptime = double.NegativeInfinity, lastPollUptime, lastStoreUptime;
    private CodexAppSource.Output? lastOutput;
    /// <summary>
    /// Canonical paths from watcher events, waiting for HandleEvents to poll them in ordinal order.
    /// </summary>
    private readonly HashSet<string> pendingPaths = new(PathComparer);
    /// <summary>
    /// New files whose first line was not yet complete. They are capped at 64 and revisited by each
    /// PollAll.
    /// </summary>
    private readonly HashSet<string> pendingNew = new(PathComparer);
    /// <summary>
    /// Files whose last Read stopped at the per-pass byte limit. Tick polls them on its next run,
    /// ahead of the regular poll interval.
    /// </summary>
    private readonly HashSet<string> continued = new(PathComparer);

    /// <summary>
    /// Seconds allowed for a prompt hook to arrive before a thread is flagged as having missed it,
    /// and the delay before queued hooks of unknown threads are retried.
    /// </summary>
    public const double HookGrace = 3, HookRetryDelay = 0.5;
    public const int MaxPendingHooks = 64;
    public const int MaxDormant = 1024, MaxPending = 64;
    private List<HookEvent> pendingHooks = [];
    private double? hookRetryAt;
    private DateTimeOffset? unhookedTurnSince;
    private bool hooksInstalled;

    private FileSystemWatcher? watcher;
    private CodexTicker? timer;
    private readonly CodexOutputDelivery<Output?> delivery;
    /// <summary>
    /// Set to 1 while a Tick runs; Interlocked.Exchange lets an overlapping timer callback return
    /// instead of waiting on the lock.
    /// </summary>
    private int ticking; // atomic

    /// <summary>
    /// Reads and backward scans work in 1 MiB chunks, and a single Read pass covers at most 64 MiB
    /// before deferring the rest to the continued set.
    /// </summary>
    public const int ChunkBytes = 1 << 20;
    public const long MaxBytesPerPass = 64L << 20;
    public Options Opts { get; }
    public CodexAppSource(Options options, Action<Output?> onChange)
    {
        this.Opts = options;
        this.hooksInstalled = options.HooksInstalled;
        this.onChange = onChange;
        this.delivery = new(onChange);
        this.store = new(options.Home);
        // The sessions root is canonicalised once, so prefix checks and Discover's day paths agree
        // with the canonical paths stored as tail keys.
        this.sessionsDir = CanonicalPath(Path.Combine(options.Home, "sessions"));
    }

    /// <summary>
    /// Seconds since construction from a Stopwatch, so interval checks are unaffected by an
    /// injected or adjusted Now.
    /// </summary>
    private double Uptime => this.uptime.Elapsed.TotalSeconds;

    /// <summary>
    /// Drains whatever Publish offered to the delivery queue. Callers invoke this after leaving the
    /// lock so the consumer's callback never runs under the gate.
    /// </summary>
    private void Deliver(CodexAppSource.Output? o) => this.delivery.Drain();
    /// <summary>
    /// Does nothing if already running. Otherwise it probes the engine, loads store rows before the
    /// first Discover so roles are known when files are classified, starts the watcher and timer,
    /// and publishes an initial snapshot.
    /// </summary>
    public void Start()
    {
        CodexAppSource.Output? o;
        lock (this.gate)
        {
            if (this.running)
                return;
            this.running = true;
            var now = this.Opts.Now();
            this.engine = this.Opts.EngineStatus();
            if (this.engine.Running)
                this.lastRunningAt = now;
            this.RefreshStore(now);
            this.Discover(now);
            this.StartEvents();
            this.lastPollUptime = this.lastStoreUptime = this.Uptime;
            if (this.Opts.RunTimers)
            {
                // The timer period is clamped to at least 10 ms, so a zero or negative
                // PollInterval cannot create a busy timer.
                var interval = TimeSpan.FromSeconds(Math.Max(0.01, this.Opts.PollInterval));
                this.timer = new("codex-rollout-tick", interval, interval, this.Tick);
            }
            o = this.Publish();
        }
        this.Deliver(o);
    }
    /// <summary>
    /// Clears all tracking state under the lock but disposes the timer and watcher outside it. A
    /// callback that is already running then finds running false and returns without touching the
    /// fresh collections.
    /// </summary>
    public void Stop()
    {
        CodexTicker? timer;
        FileSystemWatcher? watcher;
        lock (this.gate)
        {
            this.running = false;
            timer = this.timer;
            this.timer = null;
            watcher = this.watcher;
            this.watcher = null;
            this.tails = new(PathComparer);
            this.dormant = new(PathComparer);
            this.threads = new(StringComparer.Ordinal);
            this.nativeLoadedThreadIDs = new(StringComparer.Ordinal);
            this.nativeWaitingThreadIDs = new(StringComparer.Ordinal);
            this.rows = new(StringComparer.Ordinal);
            this.indexNames = new(StringComparer.Ordinal);
            this.imported = new(StringComparer.Ordinal);
            this.sideSignatures.Clear();
            this.lastOutput = null;
            this.lastRunningAt = null;
            this.lastDiscoveryUptime = double.NegativeInfinity;
            this.pendingPaths.Clear();
            this.pendingNew.Clear();
            this.continued.Clear();
            this.pendingHooks = [];
            this.hookRetryAt = null;
            this.unhookedTurnSince = null;
        }
        timer?.Dispose();
        if (watcher is not null)
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
    }
    public void Dispose() => this.Stop();
    /// <summary>One poll cycle. Coalesces overlapping calls.</summary>
    public void Tick()
    {
        // If another Tick is still in progress this one returns at once; the finally block clears
        // the flag only for the call that set it.
        if (Interlocked.Exchange(ref this.ticking, 1) == 1)
            return;
        try
        {
            CodexAppSource.Output? o;
            lock (this.gate)
            {
                if (!this.running)
                    return;
                var now = this.Opts.Now();
                var uptime = this.Uptime;
                // Queued hooks are retried once their delay has passed, which happens before
                // polling so their threads may be created from the refreshed store and discovery.
                if (this.hookRetryAt is { } at && uptime >= at)
                    this.RetryHooks(now);
                if (this.continued.Count > 0)
                {
                    // The continued set is copied and cleared before polling, because Poll may add
                    // paths back when a file still exceeds the per-pass limit.
                    var batch = this.continued.OrderBy(p => p, StringComparer.Ordinal).ToList();
                    this.continued.Clear();
                    foreach (var path in batch)
                        this.Poll(path, now);
                }
                if (uptime - this.lastPollUptime >= this.Opts.PollInterval)
                {
                    this.lastPollUptime = uptime;
                    this.PollAll(now);
                }
                if (uptime - this.lastStoreUptime >= this.Opts.StoreInterval)
                {
                    this.lastStoreUptime = uptime;
                    // The store refresh reads the clock again rather than reusing now, since
                    // PollAll may have spent time reading files.
                    this.RefreshStore(this.Opts.Now());
                }
                o = this.Publish();
            }
            this.Deliver(o);
        }
        finally
        {
            Volatile.Write(ref this.ticking, 0);
        }
    }

    /// <summary>
    /// Acknowledges the thread's current state and republishes; unknown ids and a stopped source
    /// are ignored.
    /// </summary>
    public void Acknowledge(string threadID)
    {
        CodexAppSource.Output? o = null;
        lock (this.gate)
        {
            if (!this.running || !this.threads.TryGetValue(threadID, out var t))
                return;
            t.Acknowledge();
            o = this.Publish();
        }
        this.Deliver(o);
    }

    /// <summary>
    /// Replaces the whole set. Waiting threads stay visible past the recency window and beyond
    /// MaxThreads, and are protected from pruning.
    /// </summary>
    public void SetNativeWaitingThreadIDs(IEnumerable<string> ids)
    {
        CodexAppSource.Output? o;
        lock (this.gate)
        {
            if (!this.running)
                return;
            this.nativeWaitingThreadIDs = new(ids, StringComparer.Ordinal);
            o = this.Publish();
        }
        this.Deliver(o);
    }
    public void SetNativeLoadedThreadIDs(IEnumerable<string> idList)
    {
        CodexAppSource.Output? o;
        lock (this.gate)
        {
            if (!this.running)
                return;
            var ids = new HashSet<string>(idList, StringComparer.Ordinal);
            // Only ids that were not loaded before are examined, because being natively loaded
            // makes RoleOf return User for threads it would otherwise classify as Ignored.
            var newlyLoaded = ids.Where(id => !this.nativeLoadedThreadIDs.Contains(id)).ToHashSet(StringComparer.Ordinal);
            // Selects tails of newly loaded threads that have no state yet or were classified as
            // Ignored. These must be re-read from scratch now that their role can become User.
            var pathsToPoll = this.tails.Where(kv => kv.Value.ThreadID is { } id && newlyLoaded.Contains(id)
                && (!this.threads.ContainsKey(id) || this.RoleOf(id).Kind == CodexAppSource.RoleKind.Ignored))
                .Select(kv => kv.Key).ToList();
            this.nativeLoadedThreadIDs = ids;
            var loaded = this.threads.Values.AsEnumerable();
            // NativeEngineObserved is set on every loaded thread that already has state; nothing
            // here clears it when an id leaves the set.
            foreach (var t in loaded)
                if (ids.Contains(t.Id))
                    t.NativeEngineObserved = true;
            var now = this.Opts.Now();
            foreach (var path in pathsToPoll)
            {
                // The tail is dropped before Poll so Poll treats the file as new and replays it
                // from the last turn boundary rather than reading only new bytes.
                if (this.tails.TryGetValue(path, out var tail) && tail.ThreadID is { } tid && this.threads.TryGetValue(tid, out var t))
                    t.ResetTurnState();
                this.tails.Remove(path);
                this.Poll(path, now);
            }
            // A loaded id with no state and no tracked file triggers a scan, so its rollout can be
            // found in the day folders.
            if (newlyLoaded.Any(id => !this.threads.ContainsKey(id)))
                this.Discover(this.Opts.Now());
            o = this.Publish();
        }
        this.Deliver(o);
    }
    /// <summary>
    /// A change of hook installation clears the unhooked-turn marker and every thread's pending
    /// hook check, so stale expectations from the previous mode do not raise a missed-hook flag.
    /// </summary>
    public void SetHooksInstalled(bool installed)
    {
        CodexAppSource.Output? o;
        lock (this.gate)
        {
            if (this.hooksInstalled == installed)
                return;
            this.hooksInstalled = installed;
            this.unhookedTurnSince = null;
            var states = this.threads.Values.AsEnumerable();
            foreach (var t in states)
            {
                t.HookCheckAt = null;
                t.MissedPromptHook = false;
            }
            o = this.Publish();
        }
        this.Deliver(o);
    }
    public void Ingest(HookEvent @event)
    {
        CodexAppSource.Output? o;
        lock (this.gate)
        {
            if (!this.running)
                return;
            // A delivered prompt-submit event proves hooks work, so any pending missed-hook report
            // is withdrawn before the event is applied.
            if (@event.Name == HookEventName.UserPromptSubmit)
                this.unhookedTurnSince = null; // hooks are demonstrably live
            this.ApplyHook(@event, this.Opts.Now(), true);
            o = this.Publish();
        }
        this.Deliver(o);
    }
    /// <summary>
    /// Routes a hook by the session's role. User threads get the event with its receive time
    /// clamped to now, so a future timestamp is never applied. Ignored and child sessions drop it.
    /// Unknown sessions are queued when retry is true.
    /// </summary>
    private void ApplyHook(HookEvent e, DateTimeOffset now, bool retry)
    {
        var sid = e.SessionID;
        switch (this.RoleOf(sid).Kind)
        {
            case CodexAppSource.RoleKind.Ignored:
                return;
            case CodexAppSource.RoleKind.User:
                this.EnsureThread(sid, now);
                this.threads[sid].ApplyHook(e, e.ReceivedAt <= now ? e.ReceivedAt : now);
                return;
            case CodexAppSource.RoleKind.Child:
                // Children's hooks are ignored, no retry.
                return;
            default:
                // The queue holds at most 64 events and further unknown hooks are dropped. Only
                // the first queued event sets the retry time, so the delay counts from the oldest
                // waiting hook.
                if (retry && this.pendingHooks.Count < MaxPendingHooks)
                {
                    this.pendingHooks.Add(e);
                    if (this.pendingHooks.Count == 1)
                        this.hookRetryAt = this.Uptime + HookRetryDelay;
                }
                return;
        }
    }

    /// <summary>
    /// Refreshes the store and rescans before replaying, so sessions whose rollout or row has
    /// appeared since can now be classified. Replays pass retry false, so hooks still unknown are
    /// discarded rather than queued again.
    /// </summary>
    private void RetryHooks(DateTimeOffset now)
    {
        this.hookRetryAt = null;
        this.RefreshStore(now);
        this.Discover(now);
        var h = this.pendingHooks;
        this.pendingHooks = [];
        foreach (var e in h)
            this.ApplyHook(e, now, false);
    }
    /// <summary>
    /// With hooks installed, any thread whose HookCheckAt is at least three seconds old is flagged
    /// as having missed its prompt hook. The first user thread flagged sets the unhooked-turn time,
    /// and the ??= keeps it until a prompt hook or a mode change clears it.
    /// </summary>
    private void CheckHookDelivery(DateTimeOffset now)
    {
        if (!this.hooksInstalled)
            return;
        // Iterates a copy because RoleOf is consulted while threads are being updated.
        foreach (var t in this.threads.Values.ToList())
        {
            if (t.HookCheckAt is not { } start || (now - start).TotalSeconds < HookGrace)
                continue;
            t.HookCheckAt = null;
            t.MissedPromptHook = true;
            if (this.RoleOf(t.Id).Kind == CodexAppSource.RoleKind.User)
                this.unhookedTurnSince ??= start;
        }
    }
    private void PollAll(DateTimeOffset now)
    {
        // The engine is re-probed on every poll, and lastRunningAt is refreshed while it runs,
        // which drives the offline grace period in VisibleThreads.
        this.engine = this.Opts.EngineStatus();
        if (this.engine.Running)
            this.lastRunningAt = now;
        if (this.Uptime - this.lastDiscoveryUptime >= this.Opts.DiscoveryInterval)
            this.Discover(now);
        // Retries watcher creation each poll, so a sessions folder that appears after Start gets a
        // watcher once it exists.
        if (this.watcher is null)
            this.StartEvents();
        // Polls every tracked tail plus the files waiting for a complete header. Both are copied
        // first because Poll adds and removes entries in both collections.
        foreach (var path in this.tails.Keys.ToList().Concat(this.pendingNew.OrderBy(p => p, StringComparer.Ordinal).ToList()))
            this.Poll(path, now);
    }

    /// <summary>
    /// Runs on watcher threads and takes the gate like every other entry point. An Error event
    /// passes rescan, which forces a full Discover because the watcher's buffer may have dropped
    /// notifications.
    /// </summary>
    private void HandleEvents(IEnumerable<string> paths, bool rescan)
    {
        CodexAppSource.Output? o;
        lock (this.gate)
        {
            if (!this.running)
                return;
            if (rescan)
                this.lastDiscoveryUptime = double.NegativeInfinity;
            // Any file activity drops the cached engine status, so the next probe re-checks it.
            this.Opts.EngineInvalidate();
            foreach (var path in paths.Where(CodexAppSource.IsRolloutFile))
                this.pendingPaths.Add(CanonicalPath(path));
            var now = this.Opts.Now();
            var ordered = this.pendingPaths.OrderBy(p => p, StringComparer.Ordinal).ToList();
            this.pendingPaths.Clear();
            if (double.IsNegativeInfinity(this.lastDiscoveryUptime))
                this.Discover(now);
            foreach (var path in ordered)
                this.Poll(path, now);
            o = this.Publish();
        }
        this.Deliver(o);
    }
    private void StartEvents()
    {
        // Runs only when watching is enabled, no watcher exists and the sessions folder is
        // present. Creation failures are swallowed, and PollAll tries again later.
        if (!this.Opts.UseFileWatcher || this.watcher is not null || !Directory.Exists(this.sessionsDir))
            return;
        try
        {
            var w = new FileSystemWatcher(this.sessionsDir)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024
            };
            // Every file event goes through HandleEvents, which keeps only rollout file names; a
            // rename passes both the old and new paths.
            w.Changed += (_, e) => this.HandleEvents([e.FullPath], false);
            w.Created += (_, e) => this.HandleEvents([e.FullPath], false);
            w.Deleted += (_, e) => this.HandleEvents([e.FullPath], false);
            w.Renamed += (_, e) => this.HandleEvents([e.OldFullPath, e.FullPath], false);
            w.Error += (_, _) => this.HandleEvents([], true);
            w.EnableRaisingEvents = true;
            this.watcher = w;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
        }
    }
    private void RefreshStore(DateTimeOffset now)
    {
        // Side files are reread only when their signature changed; the first check for each file
        // always counts as changed.
        if (this.Changed("session_index.jsonl"))
            this.indexNames = this.store.IndexNames();
        if (this.Changed("external_agent_session_imports.json"))
            this.imported = this.store.ImportedThreadIDs();
        var cutoff = now.AddSeconds(-this.Opts.RecencyWindow);
        // A null result leaves the previous rows untouched, so a failed store read does not make
        // tracked threads lose their metadata.
        if (this.store.Threads(cutoff) is { } rs)
        {
            var next = new Dictionary<string, CodexThreadRow>(StringComparer.Ordinal);
            foreach (var r in rs)
                next[r.Id] = r with { RolloutPath = r.RolloutPath is { } p ? CanonicalPath(p) : null };
            // Rows for threads still tracked are kept even after they fall out of the query
            // window, so those threads keep their row data until Prune drops them.
            foreach (var (id, row) in this.rows)
                if (!next.ContainsKey(id) && this.threads.ContainsKey(id))
                    next[id] = row;
            this.rows = next;
        }
        foreach (var (id, row) in this.rows.ToList())
        {
            var t = this.threads.TryGetValue(id, out var state) ? state : null;
            t?.ApplyRow(row);
            // An unarchived row whose rollout is inside the sessions tree but not yet tailed is
            // polled when the thread is a user or child thread. This catches files that discovery
            // missed or that lie outside the scanned day folders.
            if (!row.Archived && row.RolloutPath is { } path && !this.tails.ContainsKey(path) && this.IsInsideSessions(path) && CodexAppSource.IsRolloutFile(path))
            {
                var role = this.RoleOf(id).Kind;
                if (role == CodexAppSource.RoleKind.User || role == CodexAppSource.RoleKind.Child)
                    this.Poll(path, now);
            }
        }
        foreach (var row in this.rows.Values.ToList())
        {
            // A secondary tail at the row's own rollout path is dropped and polled afresh, so
            // IsPreferred, which favours the store's path, can promote it over the other file.
            if (row.RolloutPath is { } p && this.tails.TryGetValue(p, out var tail) && tail.Secondary)
            {
                this.tails.Remove(p);
                this.Poll(p, now);
            }
        }
        foreach (var (id, name) in this.indexNames)
        {
            if (this.threads.TryGetValue(id, out var t))
                t.IndexName = name;
        }
        this.Prune(now);
    }
    /// <summary>
    /// Records the new signature before comparing, so each change is reported once. For example, a
    /// first call returns true, and a second call with the same signature returns false.
    /// </summary>
    private bool Changed(string file)
    {
        var sig = this.store.Signature(file);
        var known = this.sideSignatures.TryGetValue(file, out var old);
        this.sideSignatures[file] = sig;
        return !known || old != sig;
    }

    /// <summary>
    /// Scans the date folders under sessions, from today back by days, for rollout files modified
    /// within the recency window. With the default twelve-hour window days is ceil(0.5)+1 = 2, so
    /// today and the two previous local dates are scanned.
    /// </summary>
    private void Discover(DateTimeOffset now)
    {
        this.discoveryScans++;
        this.lastDiscoveryUptime = this.Uptime;
        var days = (int)Math.Ceiling(this.Opts.RecencyWindow / 86400) + 1;
        var cutoff = now.AddSeconds(-this.Opts.RecencyWindow);
        // Folders are named by local date, so the scan starts from the local calendar day instead
        // of the UTC date.
        var today = now.ToLocalTime().Date;
        for (var offset = 0; offset <= days; offset++)
        {
            var day = today.AddDays(-offset);
            var dir = Path.Combine(this.sessionsDir, day.Year.ToString("D4"), day.Month.ToString("D2"), day.Day.ToString("D2"));
            string[] entries;
            try
            {
                entries = Directory.Exists(dir) ? Directory.GetFiles(dir) : [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var path in entries.OrderBy(p => p, StringComparer.Ordinal))
            {
                if (!CodexAppSource.IsRolloutFile(path) || this.tails.ContainsKey(path))
                    continue;
                DateTimeOffset modified;
                try
                {
                    modified = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                if (modified < cutoff)
                    continue;
                // A pruned file whose identity and size still match the stored pair has nothing
                // new and is skipped. Any growth or replacement makes it eligible again.
                if (this.dormant.TryGetValue(path, out var dormant) && CodexAppSource.FileStat(path) is { } current
                    && current == dormant)
                    continue;
                // Restart skip: a thread already settled as ignored is not
                // handed back to every restart's initial discover.
                if (CodexAppSource.ThreadIDFromPath(path) is { } id && this.RoleOf(id).Kind == CodexAppSource.RoleKind.Ignored)
                    continue;
                this.Poll(path, now);
            }
        }
    }
    /// <summary>
    /// Drops threads idle past the recency window that are neither busy nor natively waiting. Their
    /// tails are moved to dormant so Discover does not reopen unchanged files; dormant entries stop
    /// being added once 1024 are held.
    /// </summary>
    private void Prune(DateTimeOffset now)
    {
        var cutoff = now.AddSeconds(-this.Opts.RecencyWindow);
        var stale = this.threads.Values.AsEnumerable().Where(t => t.LastActivityAt < cutoff && !t.LooksBusy && !this.nativeWaitingThreadIDs.Contains(t.Id)).Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        if (stale.Count == 0)
            return;
        foreach (var (path, tail) in this.tails.ToList())
            if (tail.ThreadID is { } id && stale.Contains(id))
            {
                this.tails.Remove(path);
                if (this.dormant.Count < MaxDormant)
                    this.dormant[path] = (tail.Identity, tail.Offset);
            }
        foreach (var id in stale)
            this.threads.Remove(id);
    }
    /// <summary>
    /// Classification rules: ids in the imports list are always Ignored. Otherwise the kind comes
    /// from the thread's own meta, falling back to its store row, and no kind means Unknown. A
    /// subagent with a parent is a Child, a subagent without one and any Other kind are Ignored,
    /// and remaining kinds are User when natively loaded or when CodexThreadFilter accepts them.
    /// </summary>
    private CodexAppSource.Role RoleOf(string id)
    {
        if (this.imported.Contains(id))
            return new(CodexAppSource.RoleKind.Ignored);
        var t = this.threads.TryGetValue(id, out var ts) ? ts : null;
        var row = this.rows.TryGetValue(id, out var r) ? r : null;
        var kind = t?.Meta?.Kind ?? row?.Kind;
        var originator = t?.Meta?.Originator ?? row?.Originator;
        if (kind is null)
            return new CodexAppSource.Role(CodexAppSource.RoleKind.Unknown);
        switch (kind.Kind)
        {
            case CodexThreadKind.Case.Subagent:
                return kind.ParentID is { } parent ? new(CodexAppSource.RoleKind.Child, parent) : new(CodexAppSource.RoleKind.Ignored);
            case CodexThreadKind.Case.Other:
                return new(CodexAppSource.RoleKind.Ignored);
            default:
                if (this.nativeLoadedThreadIDs.Contains(id))
                    return new(CodexAppSource.RoleKind.User);
                return CodexThreadFilter.IsUserThread(kind, originator) ? new(CodexAppSource.RoleKind.User) : new(CodexAppSource.RoleKind.Ignored);
        }
    }
    /// <summary>
    /// Brings one file up to date. It handles a vanished file, a replaced or truncated file, growth
    /// of a tracked file, and the first sight of a new file in that order. Every caller holds the
    /// gate.
    /// </summary>
    private void Poll(string path, DateTimeOffset now)
    {
        this.pendingNew.Remove(path);
        (ulong, long) stat;
        if (CodexAppSource.FileStat(path) is { } s)
            stat = s;
        else
        {
            // A missing file with no tail or no thread id needs no cleanup.
            if (!(this.tails.Remove(path, out var removed) && removed.ThreadID is { } id))
                return;
            // When the vanished file was the primary, the thread's state is dropped and each other
            // tail for the same thread is removed and polled afresh, so one of them can take over
            // as primary.
            if (!removed.Secondary)
                this.threads.Remove(id);
            foreach (var (other, otherTail) in this.tails.ToList())
                if (otherTail.ThreadID == id)
                {
                    this.tails.Remove(other);
                    if (!removed.Secondary) this.Poll(other, now);
                }
            return;
        }
        if (this.tails.TryGetValue(path, out var existing))
        {
            // A different file identity or a size below the read offset means the file was
            // replaced or truncated. Turn state is reset, and the tail is dropped so the code
            // below reopens the file from its header.
            if (stat.Item1 != existing.Identity || stat.Item2 < existing.Offset)
            {
                if (!existing.Secondary && existing.ThreadID is { } tid && this.threads.TryGetValue(tid, out var t))
                    t.ResetTurnState();
                this.tails.Remove(path);
            }
            else if (stat.Item2 > existing.Offset)
            {
                // Growth is read only for the primary tail of a thread that is not Ignored.
                // Secondary and ignored tails just move their offset to the new size, so their
                // bytes are never parsed.
                if (!existing.Secondary && (existing.ThreadID is not { } tid || this.RoleOf(tid).Kind != CodexAppSource.RoleKind.Ignored))
                    this.Read(path, existing, stat.Item2, now);
                else
                    existing.Offset = stat.Item2;
                return;
            }
            else
            {
                return;
            }
        }
        this.dormant.Remove(path);
        var first = this.FirstLine(path);
        // An incomplete header on a small file means the writer has not finished the first line.
        // The file is parked in pendingNew, which holds at most 64 paths, and retried on the next
        // PollAll. At or above MaxLineBytes it is opened without a header.
        if (first is null && stat.Item2 < this.Opts.MaxLineBytes)
        {
            if (this.pendingNew.Count < 64)
                this.pendingNew.Add(path);
            return;
        }
        var record = first is null ? null : CodexRolloutParser.Parse(first);
        var meta = (record?.Event as CodexRolloutEvent.SessionMeta)?.Meta;
        // The thread id comes from the session meta when the header parses, otherwise from the
        // file name. A file yielding neither is not tracked.
        var threadID = meta?.Id ?? CodexAppSource.ThreadIDFromPath(path);
        if (threadID is null || (this.tails.Count >= this.Opts.MaxTrackedFiles && !this.EvictOne()))
            return;
        var tail = new Tail { Identity = stat.Item1, Offset = stat.Item2, ThreadID = threadID };
        if (record is not null && meta is not null)
        {
            this.EnsureThread(threadID, now);
            this.threads[threadID].Apply(record, now);
        }
        // Ignored threads keep a tail, so later polls only advance the offset, but their state is
        // removed so they never appear in output.
        if (this.RoleOf(threadID).Kind == CodexAppSource.RoleKind.Ignored)
        {
            this.threads.Remove(threadID);
            this.tails[path] = tail;
            return;
        }
        // Another primary tail for the same thread means two rollout files claim it. IsPreferred
        // decides whether the new file stays secondary or takes over.
        var duplicates = this.tails.Where(kv => kv.Value.ThreadID == threadID && !kv.Value.Secondary).Select(kv => kv.Key).ToList();
        if (duplicates.Count > 0)
        {
            if (!this.IsPreferred(path, duplicates[0], threadID))
            {
                tail.Secondary = true;
                this.tails[path] = tail;
                return;
            }
            foreach (var other in duplicates)
            {
                // Demoted tails jump to their current size, so their history is not replayed into
                // the thread when they grow.
                this.tails[other].Secondary = true;
                this.tails[other].Offset = CodexAppSource.FileStat(other)?.Item2 ?? 0;
            }
            // The thread's turn state is cleared and the new header reapplied, so the promoted
            // file's replay starts from a clean turn.
            if (this.threads.TryGetValue(threadID, out var oldState))
                oldState.ResetTurnState();
            if (record is not null && meta is not null && this.threads.TryGetValue(threadID, out var newState))
                newState.Apply(record, now);
        }
        // The header line plus its newline is skipped. For example, a 500-byte meta line gives
        // 501, so replay never re-parses the header.
        var headerBytes = record is not null ? (long)(first!.Length + 1) : 0;
        tail.Offset = this.ReplayStart(path, stat.Item2, headerBytes);
        this.Read(path, tail, stat.Item2, now);
        this.tails[path] = tail;
    }
    /// <summary>
    /// A file that matches the store row's rollout path wins. Otherwise the ordinally greater file
    /// name wins; for example "rollout-b.jsonl" is preferred over "rollout-a.jsonl".
    /// </summary>
    private bool IsPreferred(string a, string b, string id)
    {
        if (this.rows.TryGetValue(id, out var row) && row.RolloutPath is { } path)
        {
            if (PathComparer.Equals(path, a))
                return true;
            if (PathComparer.Equals(path, b))
                return false;
        }
        return string.CompareOrdinal(Path.GetFileName(a), Path.GetFileName(b)) > 0;
    }
    /// <summary>
    /// New state starts flagged as natively observed when the engine has the id loaded, and picks
    /// up any known row and index name at once, so a thread is never published without its store
    /// metadata.
    /// </summary>
    private void EnsureThread(string id, DateTimeOffset now)
    {
        if (this.threads.ContainsKey(id))
            return;
        var thread = new CodexThreadState(id, now) { NativeEngineObserved = this.nativeLoadedThreadIDs.Contains(id) };
        if (this.rows.TryGetValue(id, out var row))
            thread.ApplyRow(row);
        if (this.indexNames.TryGetValue(id, out var name))
            thread.IndexName = name;
        this.threads[id] = thread;
    }
    /// <summary>
    /// Reads from the tail's offset toward size, at most 64 MiB per call. The offset advances by
    /// every byte read, while an unfinished last line is kept in Partial until a later chunk or
    /// pass supplies its newline.
    /// </summary>
    private void Read(string path, Tail tail, long size, DateTimeOffset now)
    {
        FileStream fs;
        try
        {
            fs = CodexAppSource.OpenShared(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }
        // A seek or read failure ends the pass early. The offset keeps what was already consumed,
        // and a shortfall below size queues the file for the next Tick.
        using (fs)
        {
            var end = Math.Min(size, tail.Offset + CodexAppSource.MaxBytesPerPass);
            try
            {
                fs.Seek(tail.Offset, SeekOrigin.Begin);
            }
            catch (IOException)
            {
                return;
            }
            var buffer = new byte[CodexAppSource.ChunkBytes];
            while (tail.Offset < end)
            {
                var count = (int)Math.Min(CodexAppSource.ChunkBytes, end - tail.Offset);
                int read;
                try
                {
                    read = fs.Read(buffer, 0, count);
                }
                catch (IOException)
                {
                    break;
                }
                if (read <= 0)
                    break;
                tail.Offset += read;
                var data = buffer.AsSpan(0, read);
                var start = 0;
                while (start < read)
                {
                    // Splits on newline bytes only, so a record that is not yet newline-terminated
                    // is never parsed half-written.
                    var nl = Array.IndexOf(buffer, (byte)'\n', start, read - start);
                    if (nl < 0)
                        break;
                    var chunk = data.Slice(start, nl - start);
                    start = nl + 1;
                    // The line that overflowed MaxLineBytes ends at this newline. It is discarded
                    // whole and normal parsing resumes with the next line.
                    if (tail.SkippingLine)
                    {
                        tail.SkippingLine = false;
                        tail.Partial.Clear();
                    }
                    else if (tail.Partial.Count == 0)
                        this.HandleLine(chunk, tail, now);
                    else
                    {
                        // The stored prefix from earlier chunks is joined with this chunk's part
                        // to rebuild the full line before parsing.
                        tail.Partial.AddRange(chunk.ToArray());
                        var full = tail.Partial.ToArray();
                        tail.Partial.Clear();
                        this.HandleLine(full, tail, now);
                    }
                }
                // Trailing bytes without a newline are kept for the next chunk. Once they exceed
                // MaxLineBytes they are dropped, and the rest of that line is skipped until its
                // newline.
                if (start < read && !tail.SkippingLine)
                {
                    tail.Partial.AddRange(data[start..].ToArray());
                    if (tail.Partial.Count > this.Opts.MaxLineBytes)
                    {
                        tail.Partial.Clear();
                        tail.SkippingLine = true;
                    }
                }
            }
        }
        // Bytes left beyond the per-pass limit put the file in continued, so Tick resumes it
        // promptly instead of waiting for the next poll interval.
        if (tail.Offset < size)
            this.continued.Add(path);
    }
    /// <summary>
    /// Empty, oversized and unparseable lines are silently skipped. A tail without a thread id
    /// adopts the id from the first session meta record it sees, and records for ignored threads
    /// are not applied or counted.
    /// </summary>
    private void HandleLine(ReadOnlySpan<byte> line, Tail tail, DateTimeOffset now)
    {
        if (line.IsEmpty || line.Length > this.Opts.MaxLineBytes || CodexRolloutParser.Parse(line) is not { } record)
            return;
        if (tail.ThreadID is null && record.Event is CodexRolloutEvent.SessionMeta m)
            tail.ThreadID = m.Meta.Id;
        if (tail.ThreadID is not { } id || this.RoleOf(id).Kind == CodexAppSource.RoleKind.Ignored)
            return;
        this.EnsureThread(id, now);
        this.processedRecords++;
        this.threads[id].Apply(record, now);
    }
    /// <summary>
    /// Returns the bytes before the first newline. It returns null when the file ends first, when
    /// more than MaxLineBytes accumulate without a newline, or when the file cannot be opened or
    /// read.
    /// </summary>
    private byte[]? FirstLine(string path)
    {
        try
        {
            using var fs = CodexAppSource.OpenShared(path);
            var buffer = new List<byte>();
            var chunk = new byte[64 * 1024];
            while (buffer.Count <= this.Opts.MaxLineBytes)
            {
                var read = fs.Read(chunk, 0, chunk.Length);
                if (read <= 0)
                    return null;
                var nl = Array.IndexOf(chunk, (byte)'\n', 0, read);
                if (nl >= 0)
                {
                    buffer.AddRange(chunk.AsSpan(0, nl).ToArray());
                    return buffer.ToArray();
                }
                buffer.AddRange(chunk.AsSpan(0, read).ToArray());
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
    /// <summary>
    /// Raw byte patterns for turn start, completion and abort records, matched without JSON
    /// parsing, so only this exact compact spelling counts as a boundary.
    /// </summary>
    public static readonly byte[][] BoundaryMarkers = ["\"type\":\"task_started\""u8.ToArray(), "\"type\":\"task_complete\""u8.ToArray(), "\"type\":\"turn_aborted\""u8.ToArray()];
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Finds where replay should begin: the start of the line holding the last boundary marker,
    /// never before metaEnd. It scans backward one chunk at a time; for example, a 3 MiB file with
    /// metaEnd 500 checks [2 MiB, 3 MiB), then [1 MiB, 2 MiB), then [500, 1 MiB), each extended by
    /// the longest marker's length so a marker split across windows is still found.
    /// </summary>
    private long ReplayStart(string path, long size, long metaEnd)
    {
        if (size <= metaEnd)
            return metaEnd;
        try
        {
            using var fs = CodexAppSource.OpenShared(path);
            var overlap = BoundaryMarkers.Max(m => m.Length);
            for (var position = size; position > metaEnd; position = Math.Max(metaEnd, position > ChunkBytes ? position - ChunkBytes : 0))
            {
                var low = Math.Max(metaEnd, position > ChunkBytes ? position - ChunkBytes : 0);
                var high = Math.Min(size, position + overlap);
                var bytes = CodexAppSource.ReadRange(fs, low, (int)(high - low));
                if (CodexAppSource.LastMarker(bytes) is { } index)
                {
                    // This searches the bytes before the marker for a newline. A marker at window
                    // offset 0, or one with no newline before it in the window, falls back to
                    // LineStartBefore, which scans earlier windows.
                    var newline = Array.LastIndexOf(bytes, (byte)'\n', Math.Max(index - 1, 0), index);
                    return newline >= 0 && index > 0 ? low + newline + 1 : CodexAppSource.LineStartBefore(fs, low, metaEnd);
                }
            }
            // With no marker anywhere, or on an I/O failure, the whole body after the header is
            // replayed.
            return metaEnd;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return metaEnd;
        }
    }
    /// <summary>
    /// Scans backward chunk by chunk from position and returns the offset just after the nearest
    /// preceding newline, or floor if none lies between floor and position.
    /// </summary>
    private static long LineStartBefore(FileStream fs, long position, long floor)
    {
        for (var p = position; p > floor;)
        {
            var low = Math.Max(floor, p > ChunkBytes ? p - ChunkBytes : 0);
            var newline = Array.LastIndexOf(ReadRange(fs, low, (int)(p - low)), (byte)'\n');
            if (newline >= 0)
                return low + newline + 1;
            p = low;
        }
        return floor;
    }
    /// <summary>
    /// Loops because a single read may return fewer bytes than requested. If the file ends early, a
    /// shorter array of what was read is returned.
    /// </summary>
    private static byte[] ReadRange(FileStream fs, long offset, int count)
    {
        fs.Seek(offset, SeekOrigin.Begin);
        var bytes = new byte[count];
        var total = 0;
        while (total < count)
        {
            var read = fs.Read(bytes, total, count - total);
            if (read <= 0)
                break;
            total += read;
        }
        return total == count ? bytes : bytes[..total];
    }
    /// <summary>
    /// Returns the largest start index of any boundary marker in the span, or null when none
    /// occurs.
    /// </summary>
    public static int? LastMarker(ReadOnlySpan<byte> bytes)
    {
        int? best = null;
        foreach (var marker in CodexAppSource.BoundaryMarkers)
        {
            var index = bytes.LastIndexOf(marker);
            if (index >= 0 && (best is null || index > best))
                best = index;
        }
        return best;
    }

    /// <summary>
    /// Picks the tail to drop: idle threads before busy ones, then the oldest last activity, with
    /// ties keeping the first found. A tail with no thread state scores as idle at the distant
    /// past, so it goes first. The victim's thread state is removed with it.
    /// </summary>
    private bool EvictOne()
    {
        string? victim = null;
        var best = (busy: false, last: Dates.DistantPast);
        foreach (var (path, tail) in this.tails)
        {
            var thread = tail.ThreadID is { } id && this.threads.TryGetValue(id, out var t) ? t : null;
            var score = (thread?.LooksBusy ?? false, thread?.LastActivityAt ?? Dates.DistantPast);
            if (victim is null || (!score.Item1 && best.busy) || (score.Item1 == best.busy && score.Item2 < best.last))
            {
                victim = path;
                best = score;
            }
        }
        if (victim is null)
            return false;
        var removed = this.tails[victim];
        this.tails.Remove(victim);
        if (removed.ThreadID is { } threadID)
            this.threads.Remove(threadID);
        return true;
    }
    /// <summary>Returns the snapshot to deliver, rather than calling the consumer itself —
    /// no callbacks may run under the lock.</summary>
    private CodexAppSource.Output? Publish()
    {
        if (!this.running)
            return null;
        var now = this.Opts.Now();
        this.CheckHookDelivery(now);
        var o = new CodexAppSource.Output
        {
            Threads = this.VisibleThreads(now),
            Engine = this.engine,
            UnhookedTurnSince = this.unhookedTurnSince
        };
        // An unchanged snapshot yields null and nothing is offered, so consumers see only real
        // changes.
        if (o.Equals(this.lastOutput))
            return null;
        this.lastOutput = o;
        this.delivery.Offer(o);
        return o;
    }
    public CodexAppSource.Output? LastOutput { get { lock (this.gate) return this.lastOutput; } }
    private List<CodexThreadState> VisibleThreads(DateTimeOffset now)
    {
        // The desktop flag is true while the engine runs. After it stops, it stays true for
        // OfflineGrace seconds past the last running time; for example with 600, threads seen
        // running 300 s ago stay visible and at 700 s they do not. It is false if the engine was
        // never seen running.
        var showDesktop = !this.engine.Running && this.lastRunningAt is { } last ? (now - last).TotalSeconds < this.Opts.OfflineGrace : this.engine.Running;
        var cutoff = now.AddSeconds(-this.Opts.RecencyWindow);
        var activeChildCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var visibleChildren = new Dictionary<string, List<CodexThreadState>>(StringComparer.Ordinal);
        foreach (var t in this.threads.Values)
        {
            // Child threads are grouped under their parent. Those without a last record time are
            // skipped.
            if (this.RoleOf(t.Id).Kind != CodexAppSource.RoleKind.Child || this.RoleOf(t.Id).ParentID is not { } parent || t.LastRecordAt is not { } at)
                continue;
            var parentState = this.threads.TryGetValue(parent, out var ps) ? ps : null;
            var engineStatus = parentState?.EngineStatus(this.engine) ?? this.engine;
            if (t.LooksBusy)
            {
                // A busy child is hidden when its last record is ChildStaleAfter or more old, or
                // predates the parent's engine start. Otherwise it is counted as an active
                // subagent.
                if ((now - at).TotalSeconds >= this.Opts.ChildStaleAfter || (engineStatus.StartedAt is { } start && at < start))
                    continue;
                activeChildCounts[parent] = (activeChildCounts.TryGetValue(parent, out var current) ? current : 0) + 1;
                var children = visibleChildren.TryGetValue(parent, out var current2) ? current2 : visibleChildren[parent] = [];
                children.Add(t);
            }
            else
            {
                // A finished child stays in the parent's list for DoneDecay after finishing but is
                // not counted as an active subagent.
                if (t.DoneAt is not { } childDoneAt || now - childDoneAt >= SubagentSnapshot.DoneDecay)
                    continue;
                var children = visibleChildren.TryGetValue(parent, out var current2) ? current2 : visibleChildren[parent] = [];
                children.Add(t);
            }
        }
        // Visible user threads: exec, CLI, app or natively loaded threads always qualify, while
        // other threads appear only under the desktop flag. Archived rows are excluded, as are
        // threads past the window unless natively waiting. Ordering is newest activity first, ties
        // broken by descending id.
        var users = this.threads.Values.AsEnumerable()
            .Where(t => this.RoleOf(t.Id).Kind == CodexAppSource.RoleKind.User && (t.IsExec || t.IsCLI || t.IsCodexApp || this.nativeLoadedThreadIDs.Contains(t.Id) || showDesktop) && !(this.rows.TryGetValue(t.Id, out var r) && r.Archived) && (t.LastActivityAt >= cutoff || this.nativeWaitingThreadIDs.Contains(t.Id)))
            .OrderByDescending(t => t.LastActivityAt)
            .ThenByDescending(t => t.Id, StringComparer.Ordinal)
            .ToList();
        var shown = new List<CodexThreadState>();
        for (var i = 0; i < users.Count; i++)
        {
            var t = users[i];
            // Past the first MaxThreads entries only busy or natively waiting threads are still
            // shown, so an active thread is never cut by the limit.
            if (i >= this.Opts.MaxThreads && !t.LooksBusy && !this.nativeWaitingThreadIDs.Contains(t.Id))
                continue;
            // The output holds clones with per-snapshot fields filled in, rather than the live
            // state objects that later polls keep mutating under the lock.
            var copy = t.Clone();
            copy.NativeEngineRunning = this.nativeLoadedThreadIDs.Contains(copy.Id);
            copy.SubagentCount = activeChildCounts.TryGetValue(copy.Id, out var count) ? count : 0;
            copy.Children = (visibleChildren.TryGetValue(copy.Id, out var children) ? children : []).OrderBy(c => c.Id, StringComparer.Ordinal).Select(c => c.Clone()).ToList();
            shown.Add(copy);
        }
        return shown;
    }
    /// <summary>A rollout must sit inside the sessions tree itself.</summary>
    private bool IsInsideSessions(string path)
    {
        // A separator is appended to the root so a sibling such as "sessions2" does not pass the
        // case-insensitive prefix test.
        var root = this.sessionsDir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>Canonical textual path (symlinks resolved), so symlink differences between
    /// SQLite's reported paths and our own enumeration don't double-import the same file.</summary>
    public static string CanonicalPath(string path)
    {
        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
        try
        {
            // Only a path that is itself a link is resolved, following the chain to its final
            // target. A resolution error falls back to the full path.
            FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
            if (info.Exists && info.LinkTarget is not null && info.ResolveLinkTarget(true) is { } resolved)
                return resolved.FullName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return full;
    }
    /// <summary>
    /// The check is case-sensitive: the name must start with "rollout-" and end with ".jsonl".
    /// </summary>
    public static bool IsRolloutFile(string path)
    {
        var name = Path.GetFileName(path);
        return name.StartsWith("rollout-", StringComparison.Ordinal) && name.EndsWith(".jsonl", StringComparison.Ordinal);
    }
    /// <summary>
    /// Names shorter than 64 characters give no id. Otherwise the 36 characters from index 28 are
    /// returned only if CodexAppLink accepts them as a thread id; for example, a 70-character name
    /// yields characters 28 through 63.
    /// </summary>
    public static string? ThreadIDFromPath(string path)
    {
        var name = Path.GetFileName(path.Replace('/', Path.DirectorySeparatorChar));
        if (name.Length < 64)
            return null;
        var id = name.Substring(28, 36);
        return CodexAppLink.IsThreadID(id) ? id : null;
    }
    /// <summary>
    /// Sharing read, write and delete lets the writer keep appending, renaming or deleting while
    /// the file is read. A buffer size of 1 disables FileStream buffering, so every Seek and Read
    /// goes straight to the file.
    /// </summary>
    private static FileStream OpenShared(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1, FileOptions.None);
    /// <summary>
    /// Mirrors the Win32 BY_HANDLE_FILE_INFORMATION layout. Each FILETIME is read as a long, and a
    /// pack of 4 keeps the fields at their native offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByHandleFileInformation
    {
        public uint dwFileAttributes;
        public long ftCreationTime, ftLastAccessTime, ftLastWriteTime;
        public uint dwVolumeSerialNumber, nFileSizeHigh, nFileSizeLow, nNumberOfLinks;
        public uint nFileIndexHigh, nFileIndexLow;
    }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out ByHandleFileInformation lpFileInformation);
    /// <summary>
    /// Returns a file identity and its current length, or null when the file is missing or
    /// unreadable. Poll compares the pair with the tail to tell growth from replacement, and Prune
    /// stores it in dormant.
    /// </summary>
    internal static (ulong Item1, long Item2)? FileStat(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            using var fs = CodexAppSource.OpenShared(path);
            // Off Windows the file index is not read, as when the call fails: identity 0.
            if (!OperatingSystem.IsWindows() || !GetFileInformationByHandle(fs.SafeFileHandle, out var info))
                return (0, fs.Length);
            // Mixes the 64-bit file index with the volume serial, so files on different volumes
            // rarely share an identity. For example, serial 0x12345678 contributes 0x5678 in the
            // top 16 bits and 0x1234 in the low bits.
            var identity = ((ulong)info.nFileIndexHigh << 32 | info.nFileIndexLow) ^ ((ulong)info.dwVolumeSerialNumber << 48) ^ (info.dwVolumeSerialNumber >> 16);
            var size = ((long)info.nFileSizeHigh << 32) | info.nFileSizeLow;
            return (identity, size);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
    private enum RoleKind
    {
        User,
        Child,
        Ignored,
        Unknown
    }

    /// <summary>
    /// The parent id is set only for Child roles, naming the thread under which the child is shown.
    /// </summary>
    private readonly record struct Role(CodexAppSource.RoleKind Kind, string? ParentID = null);

    /// <summary>
    /// Read position and line-assembly state for one rollout file. Offset counts bytes consumed
    /// from the file, Partial holds an unfinished line, and SkippingLine marks a line being
    /// discarded for exceeding MaxLineBytes.
    /// </summary>
    private sealed class Tail
    {
        public ulong Identity;
        public long Offset;
        public List<byte> Partial = [];
        public bool SkippingLine;
        public string? ThreadID;
        /// <summary>
        /// A secondary tail belongs to a thread that another file already feeds; it tracks size
        /// only and is never parsed.
        /// </summary>
        public bool Secondary;
    }
}

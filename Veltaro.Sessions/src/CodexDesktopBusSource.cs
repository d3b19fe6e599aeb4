/*
 * Connects as a client to a local Windows named pipe, but only after checking that the pipe server
 * runs as the current user. Over that pipe it exchanges length-prefixed JSON frames to follow
 * chosen threads, mirror their pending approval and question requests, and send decisions back. A
 * timer or PollNow drives Tick under one lock, and Tick connects, handles deadlines and publishes.
 * A reader thread feeds bytes through ReadAvailable into Receive, which rewrites the per-thread
 * dictionaries that Publish turns into an Output. Outgoing messages are queued by Write for a
 * writer thread, and callbacks queued in deferred run only after the lock is released.
 */
namespace Veltaro.Sessions;

using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

/// Windows named-pipe client for Codex desktop-owned live approval requests.
public sealed partial class CodexDesktopBusSource : IDisposable {
    /// <summary>
    /// For Answer, Refused means a precondition failed before anything was written. Failed means
    /// the owner rejected the decision, the thread was cleared, the connection dropped or no
    /// acknowledgement came before the deadline. Sent means it was acknowledged but the request was
    /// not seen gone in time. Delivered means it was acknowledged and a newer snapshot dropped the
    /// request before the deadline.
    /// </summary>
    public enum AnswerOutcome { Delivered, Sent, Refused, Failed }
    /// <summary>
    /// For these methods Parse requires params.threadId to equal the followed thread's id, and it
    /// rejects the whole snapshot otherwise.
    /// </summary>
    private static readonly string[] KnownRequestMethods = [
        "item/commandExecution/requestApproval",
        "item/fileChange/requestApproval",
        "item/permissions/requestApproval",
        "item/tool/requestUserInput",
        "item/tool/requestOptionPicker"
    ];
    /// <summary>
    /// Uptime, when set, replaces the internal stopwatch as the clock in seconds. SnapshotTimeout,
    /// also in seconds, bounds the initialize, follow, outbound and answer waits. MaxThreads is
    /// clamped to 1..128 by SetThreads.
    /// </summary>
    public sealed record Options {
        public string PipeName { get; init; } = "codex-ipc";
        public bool AutomaticallyPoll { get; init; } = true;
        public static Options Live => new();
        public Func<double>? Uptime { get; init; }
        public double SnapshotTimeout { get; init; } = 5;
        public int MaxThreads { get; init; } = 96;
        public int ConnectTimeoutMs { get; init; } = 250;
    }
    /// <summary>
    /// A change of ActivityAt on a thread that is blocked in expired makes SetThreads request an
    /// early retry for it.
    /// </summary>
    public sealed record ThreadTarget(string Id, string HostID, DateTimeOffset? ActivityAt = null);
    /// <summary>
    /// A pending request as mirrored from one snapshot; its Identity stays stable across snapshots
    /// only while its fingerprints and the connection generation stay the same.
    /// </summary>
    public sealed record Request {
        public required string Identity { get; init; }
        public required string ThreadID { get; init; }
        public required string HostID { get; init; }
        public required DateTimeOffset RequestedAt { get; init; }
        public required string ToolName { get; init; }
        public required string Summary { get; init; }
        public string? Command { get; init; }
        public string? Reason { get; init; }
        public string? Cwd { get; init; }
        public IReadOnlyList<QuestionSpec> Questions { get; init; } = [];
        public CodexDesktopQuestionAnswer? QuestionAnswer { get; init; }
        public bool CanAnswerQuestion { get; init; }
        /// <summary>
        /// Holds the turnId for requestUserInput requests and is empty otherwise;
        /// CompletedQuestionAnswer matches it against response items.
        /// </summary>
        internal string QuestionTurnID { get; init; } = "";
        public required IReadOnlyList<string> AllowedDecisions { get; init; }
        public required bool CanDecide { get; init; }
        public required string Method { get; init; }
        /// <summary>
        /// NativeID is the raw JSON id that Answer echoes back as params.requestId. NativeKeyValue
        /// is its typed string form from NativeKey.
        /// </summary>
        public required JsonValue NativeID { get; init; }
        public required string NativeKeyValue { get; init; }
        /// <summary>
        /// Fingerprint hashes thread, host, native id, method, turn, item and startedAtMs.
        /// ContentFingerprint hashes command, reason, cwd, decisions and, for question methods, the
        /// questions.
        /// </summary>
        public required string Fingerprint { get; init; }
        public required string ContentFingerprint { get; init; }
        /// <summary>
        /// Replaces record equality so that list properties compare by content, which lets Publish
        /// skip unchanged output. NativeID is left out because NativeKeyValue already captures it.
        /// </summary>
        public bool Equals(Request? o) => o is not null && Identity == o.Identity && ThreadID == o.ThreadID && HostID == o.HostID && RequestedAt == o.RequestedAt && ToolName == o.ToolName && Summary == o.Summary && Command == o.Command && Reason == o.Reason && Cwd == o.Cwd && Questions.SequenceEqual(o.Questions) && QuestionAnswer == o.QuestionAnswer && CanAnswerQuestion == o.CanAnswerQuestion && QuestionTurnID == o.QuestionTurnID && AllowedDecisions.SequenceEqual(o.AllowedDecisions) && CanDecide == o.CanDecide && Method == o.Method && NativeKeyValue == o.NativeKeyValue && Fingerprint == o.Fingerprint && ContentFingerprint == o.ContentFingerprint;
        /// <summary>
        /// Hashes only a subset of the compared fields, so any two equal requests still hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Identity, Fingerprint, CanDecide, CanAnswerQuestion);
    }
    public sealed record ThreadState(string HostID, IReadOnlyList<Request> Requests, string? RuntimeStatus) {
        private static readonly string[] QuestionMethods = ["item/tool/requestUserInput", "item/tool/requestOptionPicker"];
        private static readonly string[] ApprovalMethods = ["item/commandExecution/requestApproval", "item/fileChange/requestApproval", "item/permissions/requestApproval"];
        /// <summary>
        /// Question requests take precedence, so a thread holding both kinds reports UserInput; a
        /// thread with neither kind of request reports null.
        /// </summary>
        public CodexApprovalState.WaitKind? Wait => Requests.Any(r => QuestionMethods.Contains(r.Method)) ? CodexApprovalState.WaitKind.UserInput :
            Requests.Any(r => ApprovalMethods.Contains(r.Method)) ? CodexApprovalState.WaitKind.Approval : null;
        public Request? Request => Requests.Count > 0 ? Requests[0] : null;
        /// <summary>
        /// Compares the request lists element by element through Request.Equals instead of by
        /// reference.
        /// </summary>
        public bool Equals(ThreadState? o) => o is not null && HostID == o.HostID && RuntimeStatus == o.RuntimeStatus && Requests.SequenceEqual(o.Requests);
        public override int GetHashCode() => HashCode.Combine(HostID, Requests.Count, RuntimeStatus);
    }
    public sealed record Output {
        public bool Connected { get; init; }
        public IReadOnlyDictionary<string, ThreadState> States { get; init; } = new Dictionary<string, ThreadState>();
        public IReadOnlySet<string> CoveredIDs { get; init; } = new HashSet<string>();
        public IReadOnlyList<string> AnsweredQuestionIDs { get; init; } = [];
        /// <summary>
        /// States are compared key by key with ThreadState equality, covered ids as sets and
        /// answered ids in order.
        /// </summary>
        public bool Equals(Output? o) => o is not null && Connected == o.Connected && CoveredIDs.SetEquals(o.CoveredIDs) && AnsweredQuestionIDs.SequenceEqual(o.AnsweredQuestionIDs) && States.Count == o.States.Count && States.All(kv => o.States.TryGetValue(kv.Key, out var other) && other == kv.Value);
        public override int GetHashCode() => HashCode.Combine(Connected, States.Count, CoveredIDs.Count);
    }
    /// <summary>
    /// Revision is the thread revision when the decision was sent. Removed is set once a later
    /// snapshot from the same owner lacks the fingerprint, and Acknowledged is set once the owner
    /// replies ok.
    /// </summary>
    private sealed class PendingAnswer { public required string ThreadID, Owner, Fingerprint; public required int Revision; public bool Acknowledged, Removed; public required double Deadline; public required Action<AnswerOutcome> Completion; }
    /// <summary>
    /// Frames above this size, up to the 256 MiB hard limit, are skipped and only scanned for
    /// routing fields instead of being parsed.
    /// </summary>
    public const int MaxFrameBytes = 32 * 1024 * 1024;
    /// <summary>
    /// The last parsed snapshot per thread; Parse reuses identities from it and Receive uses it to
    /// detect question answers that have completed.
    /// </summary>
    private sealed record AuthoritativeRequests(string Owner, int Revision, IReadOnlyList<Request> Requests);

    private readonly Options options;
    private readonly Action<Output> onChange;
    private readonly Action<string> onIncompatible;
    /// <summary>
    /// Guards every field below; all access goes through Locked apart from the reads in
    /// ConnectionAttemptCount and the StopAsync wait loop.
    /// </summary>
    private readonly object gate = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Callbacks and disposals queued while the gate is held; Locked runs them after releasing it.
    /// </summary>
    private readonly List<Action> deferred = [];
    private bool running, disabled;
    private NamedPipeClientStream? stream;
    private List<byte> outbound = [];
    /// <summary>
    /// Bumped on every connect and every disconnect. Reader and writer threads compare it with the
    /// value they captured and stop once it differs.
    /// </summary>
    private int generation;
    private SemaphoreSlim? writeSignal;
    private double? outboundDeadline, connectedAt;
    /// <summary>
    /// Bytes of an oversized frame still to be discarded, with a scanner that collects its routing
    /// fields across reads.
    /// </summary>
    private int skippedBytes;
    private FrameRouteScanner skippedRoute = new();
    private List<byte> buffer = [];
    private Dictionary<string, ThreadTarget> targets = new(StringComparer.Ordinal);
    private Dictionary<string, ThreadState> states = new(StringComparer.Ordinal);
    /// <summary>
    /// The sourceClientId that sent each thread's accepted snapshot; patches and answers are only
    /// accepted from that owner.
    /// </summary>
    private Dictionary<string, string> owners = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AuthoritativeRequests> authoritative = new(StringComparer.Ordinal);
    private readonly HashSet<string> invalidIdentities = new(StringComparer.Ordinal);
    /// <summary>
    /// Owners that announced disconnect. Their later state changes invalidate the thread, and more
    /// than 256 of them counts as incompatible.
    /// </summary>
    private HashSet<string> departedOwners = new(StringComparer.Ordinal);
    private Dictionary<string, int> revisions = new(StringComparer.Ordinal);
    /// <summary>
    /// awaiting maps a thread to the deadline for the snapshot requested by Refollow. expired maps
    /// a thread to the time before which it must not be refollowed.
    /// </summary>
    private Dictionary<string, double> awaiting = new(StringComparer.Ordinal), expired = new(StringComparer.Ordinal);
    /// <summary>
    /// requestedRetry marks expired threads to refollow once their block ends; covered holds
    /// threads that have an accepted snapshot on this connection.
    /// </summary>
    private HashSet<string> requestedRetry = new(StringComparer.Ordinal), covered = new(StringComparer.Ordinal);
    /// <summary>
    /// Fingerprints already answered, checked by Answer and Parse so that a request can be decided
    /// once; Disconnect does not reset it.
    /// </summary>
    private readonly HashSet<string> attempted = new(StringComparer.Ordinal);
    private Dictionary<string, PendingAnswer> answers = new(StringComparer.Ordinal);
    private readonly CodexDesktopQuestionAnswerSender questionSender = new();
    private CodexTicker? timer;
    private string? clientID, initializeID;
    private double? initializeDeadline;
    /// <summary>
    /// Connection backoff: nextAttempt is the earliest uptime for the next try, and retryDelay
    /// doubles from 1 up to 10 seconds.
    /// </summary>
    private double nextAttempt = double.NegativeInfinity, retryDelay = 1;
    private readonly CodexOutputDelivery<Output> delivery;
    private int attempts;
    private Output? lastOutput;
    private readonly List<string> answeredQuestionIDs = [];
    /// <summary>
    /// Embedded in every identity, so identities minted on an earlier connection are never reused
    /// after reconnecting.
    /// </summary>
    private string connectionGeneration = Guid.NewGuid().ToString().ToUpperInvariant();

    public CodexDesktopBusSource(Options options, Action<Output> onChange, Action<string>? onIncompatible = null) {
        this.options = options;
        this.onChange = onChange;
        this.onIncompatible = onIncompatible ?? (_ => { });
        delivery = new(onChange);
    }

    private double Uptime => options.Uptime?.Invoke() ?? clock.Elapsed.TotalSeconds;
    /// <summary>
    /// Runs body under the gate, then runs the deferred actions and drains delivery outside it.
    /// That keeps completions, the incompatibility callback and stream disposal from running while
    /// the lock is held.
    /// </summary>
    private void Locked(Action body) {
        List<Action> drained;
        lock (gate) { body(); drained = [.. deferred]; deferred.Clear(); }
        foreach (var action in drained) action();
        delivery.Drain();
    }
    /// <summary>
    /// Queues the completion instead of invoking it, so callers always see the outcome after the
    /// lock is released.
    /// </summary>
    private void Complete(Action<AnswerOutcome> completion, AnswerOutcome outcome) => deferred.Add(() => completion(outcome));
    public int ConnectionAttemptCount { get { lock (gate) return attempts; } }
    public void PollNow() => Locked(Tick);
    /// <summary>
    /// A second Start while running does nothing. disabled is cleared only here, so after
    /// Incompatible the source stays idle until Stop and Start. The timer fires immediately and
    /// then every half second.
    /// </summary>
    public void Start() => Locked(() => {
        if (running) return;
        running = true; disabled = false;
        if (options.AutomaticallyPoll) {
            timer = new("codex-desktop-bus-tick", TimeSpan.Zero, TimeSpan.FromSeconds(.5), () => Locked(Tick));
        }
    });
    public void Stop() => StopAsync().GetAwaiter().GetResult();
    /// <summary>
    /// Sends an unfollow for every target, then polls every 5 ms for up to 250 ms until the
    /// outbound queue is empty or the stream is gone, and only then tears down.
    /// </summary>
    public async Task StopAsync() {
        Locked(() => { if (clientID is not null) foreach (var target in targets.Values) Follow(target, false); });
        var until = DateTime.UtcNow.AddMilliseconds(250);
        while (DateTime.UtcNow < until) {
            bool done; lock (gate) done = stream is null || outbound.Count == 0;
            if (done) break; await Task.Delay(5).ConfigureAwait(false);
        }
        Locked(StopLocked);
    }
    /// <summary>
    /// running is cleared before Disconnect, so stopping does not count as a failed connection, and
    /// the backoff is reset so the next Start can connect at once.
    /// </summary>
    private void StopLocked() { running = false; timer?.Dispose(); timer = null; Disconnect(); nextAttempt = double.NegativeInfinity; retryDelay = 1; }
    public void Dispose() => Stop();

    public void SetThreads(IEnumerable<ThreadTarget> desired) => Locked(() => {
        // Take is applied before deduplication, so repeated entries count against the cap. The cap
        // is MaxThreads clamped to 1..128; for example, MaxThreads 0 keeps one target.
        var deduped = desired.Where(t => Valid(t.Id) && Valid(t.HostID)).Take(Math.Max(1, Math.Min(options.MaxThreads, 128)));
        var next = new Dictionary<string, ThreadTarget>(StringComparer.Ordinal);
        var conflicts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var target in deduped) {
            // An id listed with two different hosts is dropped entirely:
            // [(a,local),(a,remote),(b,local)] leaves only b.
            if (next.TryGetValue(target.Id, out var previous) && previous.HostID != target.HostID) conflicts.Add(target.Id);
            else next[target.Id] = target;
        }
        foreach (var id in conflicts) next.Remove(id);
        // GetValueOrDefault returns null for a removed id, so both removed targets and targets
        // whose host changed are unfollowed and cleared.
        foreach (var (id, previous) in targets.ToList()) if (next.GetValueOrDefault(id)?.HostID != previous.HostID) {
            if (clientID is not null) Follow(previous, false);
            ClearThread(id);
        }
        // Computed against the old targets before they are replaced, so newly added ids count as
        // host changes and get followed.
        var hostChanged = next.Values.Where(t => targets.GetValueOrDefault(t.Id)?.HostID != t.HostID).ToList();
        foreach (var target in next.Values) if (expired.ContainsKey(target.Id) && target.ActivityAt != targets.GetValueOrDefault(target.Id)?.ActivityAt) requestedRetry.Add(target.Id);
        targets = next;
        // Following needs an initialized client id; otherwise the initialize response refollows
        // every target later.
        if (clientID is not null) { foreach (var target in hostChanged) Refollow(target.Id); RetryExpired(); }
        Publish();
    });

    public void Answer(string threadID, string expectedRequestIdentity, string decision, Action<AnswerOutcome> completion) => Locked(() => {
        // A decision needs a live initialized connection and an accepted snapshot with no refollow
        // in flight. The request must still match the caller's identity, be local and decidable,
        // and list one of accept, decline or cancel among its allowed decisions.
        if (!running || disabled || clientID is null || stream is null || awaiting.ContainsKey(threadID) || !covered.Contains(threadID) ||
            !owners.TryGetValue(threadID, out var owner) || states.GetValueOrDefault(threadID)?.Requests.FirstOrDefault(r => r.Identity == expectedRequestIdentity) is not { HostID: "local", CanDecide: true } request ||
            decision is not ("accept" or "decline" or "cancel") || !request.AllowedDecisions.Contains(decision) || attempted.Contains(request.Fingerprint)) {
            Complete(completion, AnswerOutcome.Refused); return;
        }
        // More than 4096 distinct decisions on one source is treated as a protocol problem and
        // disables the source.
        if (attempted.Count >= 4096) { Incompatible(); Complete(completion, AnswerOutcome.Refused); return; }
        attempted.Add(request.Fingerprint);
        // Clears CanDecide on the matching request right away, so the published state cannot offer
        // a second decision while this one is in flight.
        if (states.TryGetValue(threadID, out var state)) states[threadID] = state with { Requests = state.Requests.Select(r => r.Fingerprint == request.Fingerprint ? r with { CanDecide = false } : r).ToList() };
        Publish();
        var id = Guid.NewGuid().ToString().ToUpperInvariant();
        // The deadline is checked by Tick. Without an acknowledgement by then the outcome is
        // Failed, and with one it is Sent.
        answers[id] = new() { ThreadID = threadID, Owner = owner, Fingerprint = request.Fingerprint, Revision = revisions.GetValueOrDefault(threadID), Deadline = Uptime + options.SnapshotTimeout, Completion = completion };
        // Parse only sets CanDecide for command and file-change requests, so the second name
        // covers file changes.
        var method = request.Method == "item/commandExecution/requestApproval" ? "thread-follower-command-approval-decision" : "thread-follower-file-approval-decision";
        Write(JsonValue.Object(("type", JsonValue.String("request")), ("requestId", JsonValue.String(id)), ("sourceClientId", JsonValue.String(clientID!)), ("targetClientId", JsonValue.String(owner)), ("version", JsonValue.Number(1)),
            ("method", JsonValue.String(method)), ("params", JsonValue.Object(("conversationId", JsonValue.String(threadID)), ("requestId", request.NativeID), ("decision", JsonValue.String(decision))))));
    });
    public void AnswerQuestion(string threadID, string expectedRequestIdentity, string digest, IReadOnlyList<IReadOnlyList<int>> selections, Action<AnswerOutcome> completion) => Locked(() => {
        // A question can only be answered while the thread is connected and covered with no
        // refollow pending. The caller's digest must also still equal the request's current answer
        // digest.
        if (!running || disabled || stream is null || awaiting.ContainsKey(threadID) || !covered.Contains(threadID) ||
            states.GetValueOrDefault(threadID)?.Requests.FirstOrDefault(r => r.Identity == expectedRequestIdentity) is not { CanAnswerQuestion: true } request ||
            request.QuestionAnswer?.Digest != digest) { Complete(completion, AnswerOutcome.Refused); return; }
        // A Failed outcome from the sender invalidates the thread but keeps its requests visible,
        // and a new snapshot is requested.
        questionSender.Submit(threadID, expectedRequestIdentity, digest, selections, Uptime, Write, outcome => { if (outcome == AnswerOutcome.Failed) Invalidate(threadID, true); Publish(); Complete(completion, outcome); }, options.SnapshotTimeout);
        Publish();
    });

    private void Tick() {
        if (!running || disabled) return;
        // Connecting is the whole tick when there is no stream; deadlines are checked from the
        // next tick on.
        if (stream is null) { Connect(); return; }
        var now = Uptime;
        if (initializeDeadline is { } iDeadline && now > iDeadline) { Disconnect(); return; }
        if (outboundDeadline is { } oDeadline && now > oDeadline) { Disconnect(); return; }
        // After ten seconds connected with an empty queue, the backoff resets, so a later drop
        // retries after one second instead of the escalated delay.
        if (outbound.Count == 0 && connectedAt is { } at && (now - at) >= 10) retryDelay = 1;
        // A follow that got no snapshot in time clears the thread (keeping its cached identities
        // marked invalid), blocks refollows for five seconds and sends an unfollow.
        foreach (var id in awaiting.Where(kv => now > kv.Value).Select(kv => kv.Key).ToList()) {
            ClearThread(id, true); expired[id] = now + 5; if (targets.TryGetValue(id, out var target)) Follow(target, false);
        }
        RetryExpired();
        questionSender.Expire(now);
        Publish();
        // Answers past their deadline resolve to Sent if acknowledged; otherwise they fail and the
        // thread is invalidated with its requests kept visible.
        foreach (var key in answers.Where(kv => now > kv.Value.Deadline).Select(kv => kv.Key).ToList()) if (answers.Remove(key, out var answer)) {
            Complete(answer.Completion, answer.Acknowledged ? AnswerOutcome.Sent : AnswerOutcome.Failed);
            if (!answer.Acknowledged) Invalidate(answer.ThreadID, true);
        }
    }
    private void Connect() {
        // Skipped when the pipe is absent or the backoff window has not elapsed; Publish still
        // runs so the disconnected state is reported.
        if (!PipeExists(options.PipeName) || Uptime < nextAttempt) { Publish(); return; }
        attempts++;
        var client = new NamedPipeClientStream(".", options.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // A connection to a pipe served by another user's process is closed and counted as a
        // failure just like a timeout.
        try { client.Connect(options.ConnectTimeoutMs); if (!ServerIsCurrentUser(client)) { client.Dispose(); FailedConnection(); return; } }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or InvalidOperationException) { client.Dispose(); FailedConnection(); return; }
        // Each connection gets a fresh generation for its threads and a fresh
        // connectionGeneration, so request identities change across reconnects.
        stream = client; var gen = ++generation; connectionGeneration = Guid.NewGuid().ToString().ToUpperInvariant(); var signal = new SemaphoreSlim(0); writeSignal = signal;
        new Thread(() => ReadLoop(client, gen)) { IsBackground = true, Name = "codex-desktop-bus-reader" }.Start();
        new Thread(() => WriteLoop(client, gen, signal)) { IsBackground = true, Name = "codex-desktop-bus-writer" }.Start();
        // The server assigns the client id in its reply; until then messages use a placeholder
        // source id, and Tick disconnects if the reply misses the deadline.
        var id = Guid.NewGuid().ToString().ToUpperInvariant(); initializeID = id; initializeDeadline = Uptime + options.SnapshotTimeout;
        Write(JsonValue.Object(("type", JsonValue.String("request")), ("requestId", JsonValue.String(id)), ("sourceClientId", JsonValue.String("initializing-client")), ("method", JsonValue.String("initialize")), ("params", JsonValue.Object(("clientType", JsonValue.String("veltaro"))))));
    }
    /// <summary>
    /// Successive failures wait 1, 2, 4, 8, 10, 10 seconds before the next attempt.
    /// </summary>
    private void FailedConnection() { nextAttempt = Uptime + retryDelay; retryDelay = Math.Min(10, retryDelay * 2); Publish(); }
    /// <summary>
    /// Reads up to 64 KiB at a time. End of stream or a read error disconnects only if this loop
    /// still owns the current generation. A stale loop exits without touching state.
    /// </summary>
    private void ReadLoop(NamedPipeClientStream client, int gen) {
        var data = new byte[64 * 1024];
        while (true) {
            int n; try { n = client.Read(data, 0, data.Length); } catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException) { n = 0; }
            if (n <= 0) { Locked(() => { if (generation == gen) Disconnect(); }); return; }
            var bytes = data[..n]; var stop = false;
            Locked(() => { if (generation != gen) { stop = true; return; } ReadAvailable(bytes); });
            if (stop) return;
        }
    }
    /// <summary>
    /// Frames are a 4-byte little-endian length followed by a UTF-8 JSON payload, and a frame may
    /// span several reads. The loop ends early when Receive disconnects, because stream then
    /// becomes null.
    /// </summary>
    private void ReadAvailable(byte[] data) {
        buffer.AddRange(data);
        while (stream is not null) {
            // While an oversized frame is being skipped, incoming bytes are fed to the scanner and
            // dropped; when the last byte goes, the frame is judged by DiscardFrame.
            if (skippedBytes > 0) {
                var take = Math.Min(skippedBytes, buffer.Count);
                if (take <= 0) break;
                skippedRoute.Consume(buffer.GetRange(0, take));
                buffer.RemoveRange(0, take);
                skippedBytes -= take;
                if (skippedBytes == 0) { DiscardFrame(skippedRoute); skippedRoute = new(); }
                continue;
            }
            if (buffer.Count < 4) break;
            // Widened to long so high lengths stay positive: bytes 05 01 00 00 give 5 + 256 = 261.
            var length = buffer[0] | (long)buffer[1] << 8 | (long)buffer[2] << 16 | (long)buffer[3] << 24;
            if (length <= 0 || length > 256L * 1024 * 1024) { Disconnect(); return; }
            // Between 32 MiB and 256 MiB the header is consumed and the payload is discarded
            // across reads instead of buffered.
            if (length > MaxFrameBytes) { buffer.RemoveRange(0, 4); skippedBytes = checked((int)length); continue; }
            if (buffer.Count < length + 4) break;
            var bytes = buffer.GetRange(4, checked((int)length)).ToArray(); buffer.RemoveRange(0, checked((int)length) + 4);
            JsonValue? message = null;
            // Unparseable payloads are not fatal; they go through the same discard path as a
            // non-object message.
            try { message = JsonValue.Parse(bytes); } catch (System.Text.Json.JsonException) { } catch (InvalidOperationException) { }
            if (message?.Tag != JsonValue.TagKind.Object) { FrameRouteScanner route = new(); route.Consume(bytes); DiscardFrame(route); continue; }
            Receive(message);
        }
    }
    private void DiscardFrame(FrameRouteScanner route) {
        // A frame whose routing shows any other type or method is dropped without effect; only
        // unknown routing or a state-change broadcast goes further.
        if (route.Type is { } type && route.Method is { } method && (type != "broadcast" || method != "thread-stream-state-changed")) return;
        // A state-change frame of any version other than 11 disables the source.
        if (route.Version is { } version && version != 11) { Incompatible(); return; }
        // When the frame can be attributed to one followed thread, with a missing hostId meaning
        // local, only that thread is isolated. Otherwise every target is isolated, because any of
        // them could have lost an update.
        if (route.Valid && route.Type == "broadcast" && route.Method == "thread-stream-state-changed" && route.ConversationID is { } cid && targets.TryGetValue(cid, out var target) &&
            ((route.HostID is null && target.HostID == "local") || route.HostID == target.HostID)) { Isolate(cid); return; }
        foreach (var targeted in targets.Keys.ToList()) Isolate(targeted);
    }
    /// <summary>
    /// A single message over 512 KiB, or a queue that would exceed 512 KiB including the 4-byte
    /// header, drops the connection instead of growing the buffer.
    /// </summary>
    private void Write(JsonValue message) {
        if (stream is null) { Disconnect(); return; }
        var bytes = System.Text.Encoding.UTF8.GetBytes(message.Encoded()); if (bytes.Length > 512 * 1024) { Disconnect(); return; }
        if (outbound.Count + bytes.Length + 4 > 512 * 1024) { Disconnect(); return; }
        // The deadline starts when the queue goes from empty to non-empty, and Tick disconnects if
        // it passes.
        if (outbound.Count == 0) outboundDeadline = Uptime + options.SnapshotTimeout;
        // The length prefix uses BitConverter's machine byte order.
        outbound.AddRange(BitConverter.GetBytes((uint)bytes.Length)); outbound.AddRange(bytes);
        // The semaphore may already be disposed by a deferred Disconnect cleanup, so that case is
        // ignored.
        try { writeSignal?.Release(); } catch (ObjectDisposedException) { }
    }
    private void Receive(JsonValue message) {
        var type = message["type"]?.Str;
        // Discovery requests are answered with canHandle false; an id that fails Valid counts as
        // incompatible.
        if (type == "client-discovery-request") {
            var id = message["requestId"]?.Str;
            if (id is null || !Valid(id)) { Incompatible(); return; }
            Write(JsonValue.Object(("type", JsonValue.String("client-discovery-response")), ("requestId", JsonValue.String(id)), ("response", JsonValue.Object(("canHandle", JsonValue.Bool(false))))));
            return;
        }
        if (type == "response") {
            var id = message["requestId"]?.Str;
            // The initialize reply must carry version 0 or none, method initialize, a success
            // result and a valid clientId. Once accepted, every target is refollowed.
            if (id is not null && id == initializeID) {
                if (message["version"] is not null && Integer(message["version"]) != 0) { Incompatible(); return; }
                if (message["method"]?.Str != "initialize" || message["resultType"]?.Str != "success" || message["result"]?["clientId"]?.Str is not { } cid || !Valid(cid)) { Incompatible(); return; }
                questionSender.Connect(cid);
                clientID = cid; initializeID = null; initializeDeadline = null; connectedAt = Uptime; nextAttempt = double.NegativeInfinity;
                foreach (var followed in targets.Values.ToList()) Refollow(followed.Id); Publish(); return;
            }
            else if (id is not null && answers.TryGetValue(id, out var ans)) {
                // Only a success result with ok true counts as an acknowledgement. Completion
                // still waits for a snapshot to drop the request or for the deadline.
                var acknowledged = message["resultType"]?.Str == "success" && Boolean(message["result"]?["ok"]) == true;
                if (acknowledged) { ans.Acknowledged = true; FinishResolvedAnswers(); }
                else { answers.Remove(id); Complete(ans.Completion, AnswerOutcome.Failed); Invalidate(ans.ThreadID, true); }
                return;
            } else if (id is not null) {
                // Any other response id is handed to the question sender.
                var ok = message["resultType"]?.Str == "success" && Boolean(message["result"]?["ok"]) == true;
                questionSender.Acknowledge(id, ok, Uptime); return;
            }
        }
        var @event = message["params"];
        // A disconnect is only acted on for a client that currently owns some thread, and it must
        // be announced by that client itself with version 0.
        if (type == "broadcast" && message["method"]?.Str == "client-status-changed" && @event?["status"]?.Str == "disconnected" && @event["clientId"]?.Str is { } departed && owners.Values.Contains(departed)) {
            if (Integer(message["version"]) != 0 || message["sourceClientId"]?.Str != departed || departedOwners.Count >= 256) { Incompatible(); return; }
            departedOwners.Add(departed);
            var affected = owners.Where(kv => kv.Value == departed).Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);
            // Pending decisions on the departed owner's threads fail immediately and those threads
            // are invalidated, which requests new snapshots.
            foreach (var key in answers.Where(kv => affected.Contains(kv.Value.ThreadID)).Select(kv => kv.Key).ToList()) if (answers.Remove(key, out var ans)) Complete(ans.Completion, AnswerOutcome.Failed);
            foreach (var id in affected) { questionSender.Invalidate(id); Invalidate(id); }
            return;
        }
        // A newly connected client makes every expired thread eligible for retry as soon as its
        // block ends.
        if (type == "broadcast" && message["method"]?.Str == "client-status-changed" && Integer(message["version"]) == 0 && @event?["status"]?.Str == "connected" && @event["clientId"]?.Str is { } connectedClient && Valid(connectedClient) && message["sourceClientId"]?.Str == connectedClient) {
            requestedRetry.UnionWith(expired.Keys); RetryExpired(); return;
        }
        if (type == "broadcast" && message["method"]?.Str == "thread-stream-following-status-requested" &&
            Integer(message["version"]) == 1 && @event?["conversationId"]?.Str is { } followedID && targets.TryGetValue(followedID, out var followedTarget) && @event["hostId"]?.Str == followedTarget.HostID) {
            // When the server asks who follows a thread, the follow is re-announced, or a retry is
            // scheduled if the thread is still blocked.
            if (expired.ContainsKey(followedID)) { requestedRetry.Add(followedID); RetryExpired(); } else Follow(followedTarget, true);
            return;
        }
        if (!(type == "broadcast" && message["method"]?.Str == "thread-stream-state-changed" && clientID is not null && @event is { Tag: JsonValue.TagKind.Object } && @event["conversationId"]?.Str is { } threadID && targets.TryGetValue(threadID, out var target))) return;
        if (Integer(message["version"]) != 11) { Incompatible(); return; }
        // A state change without a valid owner, change object or non-negative integral revision
        // cannot be applied, so the thread is isolated.
        if (message["sourceClientId"]?.Str is not { } owner || !Valid(owner) || @event["change"] is not { Tag: JsonValue.TagKind.Object } receivedChange || Integer(receivedChange["revision"]) is not { } receivedRevision || receivedRevision < 0) { Isolate(threadID); return; }
        // A remote target requires a matching hostId. A local target ignores changes that name
        // another host.
        if (target.HostID != "local" && @event["hostId"]?.Str != target.HostID) { Invalidate(threadID); return; }
        if (@event["hostId"]?.Str is { } hostID && hostID != target.HostID) return;
        // A change sent under this client's own id or a departed owner's id cannot be trusted, so
        // a new snapshot is requested.
        if (owner == clientID || departedOwners.Contains(owner)) { Invalidate(threadID); return; }
        // A change addressed to other clients only is ignored.
        if (message["targetClientIds"]?.Arr is { } targeted && !targeted.Any(c => c.Str == clientID)) return;
        // Ownership may only switch while a requested snapshot is pending; otherwise an owner
        // change forces a refollow.
        if (owners.TryGetValue(threadID, out var currentOwner) && currentOwner != owner && !awaiting.ContainsKey(threadID)) { Invalidate(threadID); return; }
        if (expired.ContainsKey(threadID)) { requestedRetry.Add(threadID); RetryExpired(); return; }
        var change = @event["change"]!; var changeType = change["type"]?.Str;
        if (changeType == "snapshot") {
            var snapshot = change["conversationState"];
            // A snapshot needs an object state with at most 32 object requests and a
            // threadRuntimeStatus field, or the thread is isolated.
            if (snapshot is not { Tag: JsonValue.TagKind.Object } || snapshot["requests"]?.Arr is not { } raw || raw.Length > 32 || raw.Any(r => r.Tag != JsonValue.TagKind.Object) || snapshot["threadRuntimeStatus"] is null) { Isolate(threadID); return; }
            // An older revision from the same owner is ignored; a different owner's snapshot is
            // accepted at any revision.
            if (revisions.TryGetValue(threadID, out var revision) && owner == owners.GetValueOrDefault(threadID) && receivedRevision < revision) return;
            if (snapshot["hostId"]?.Str is { } snapshotHost && snapshotHost != target.HostID) { Invalidate(threadID); return; }
            var parsed = Parse(raw, target, owner); if (parsed is null) { Isolate(threadID); return; }
            // Question requests present in the previous snapshot, gone from this newer one, and
            // shown completed in its turns are recorded as answered.
            if (target.HostID == "local" && authoritative.TryGetValue(threadID, out var previous) && previous.Owner == owner && receivedRevision > previous.Revision) foreach (var request in previous.Requests)
                if (request.QuestionAnswer is not null && !parsed.Any(r => r.NativeKeyValue == request.NativeKeyValue) && CompletedQuestionAnswer(request, snapshot) && !answeredQuestionIDs.Contains(request.Identity)) answeredQuestionIDs.Add(request.Identity);
            // Keeps only the newest 128 answered ids.
            if (answeredQuestionIDs.Count > 128) answeredQuestionIDs.RemoveRange(0, answeredQuestionIDs.Count - 128);
            authoritative[threadID] = new(owner, receivedRevision, parsed); invalidIdentities.Remove(threadID);
            // A decision is resolved when a later revision from the same owner no longer lists its
            // fingerprint.
            foreach (var answer in answers.Values.Where(a => a.ThreadID == threadID && a.Owner == owner && receivedRevision > a.Revision && parsed.All(r => r.Fingerprint != a.Fingerprint))) answer.Removed = true;
            FinishResolvedAnswers();
            // Parse adds one request per raw item in order, so zipping pairs each raw object with
            // its parsed request.
            var questionAnswers = raw.Zip(parsed, (obj, request) => CodexDesktopQuestionAnswerSender.Pending.Make(obj, request.Identity, request.QuestionAnswer)).Where(x => x != null).Select(x => x!).ToList();
            questionSender.Observe(threadID, owner, target.HostID, receivedRevision, questionAnswers, [.. raw.Where(r => r["id"] is not null).Select(r => r["id"]!)], Uptime);
            // Accepting the snapshot sets state, owner and revision, ends the wait and marks the
            // thread covered.
            states[threadID] = new(target.HostID, parsed, Status(snapshot["threadRuntimeStatus"])); owners[threadID] = owner; revisions[threadID] = receivedRevision; awaiting.Remove(threadID); covered.Add(threadID);
        } else if (changeType == "patches") {
            // Patches need an accepted snapshot from the same owner and at most 4096 entries;
            // otherwise a new snapshot is requested.
            if (!revisions.TryGetValue(threadID, out var current) || owner != owners.GetValueOrDefault(threadID) || change["patches"]?.Arr is not { Length: <= 4096 } patches) { Invalidate(threadID); return; }
            if (receivedRevision <= current) return;
            // With current revision 7, revision 8 applies, 7 or lower is ignored above, and 9
            // invalidates. A baseRevision other than 7 also invalidates.
            if (receivedRevision != current + 1 || (change["baseRevision"] is not null && Integer(change["baseRevision"]) is { } baseRevision && baseRevision != current)) { Invalidate(threadID); return; }
            foreach (var patch in patches) {
                if (patch["path"]?.Arr is not { Length: > 0 } path || path[0].Str is not { } head) { Invalidate(threadID); return; }
                // Request changes are not applied piecewise. The thread is refollowed with
                // identities retained, so a matching snapshot keeps them.
                if (head == "requests") { Invalidate(threadID, retainIdentity: true); return; }
                // Only a whole threadRuntimeStatus replacement is applied; other paths are
                // skipped, but the revision still advances.
                if (head == "threadRuntimeStatus" && path.Length == 1 && states.TryGetValue(threadID, out var cur)) states[threadID] = cur with { RuntimeStatus = Status(patch["value"]) };
            }
            revisions[threadID] = receivedRevision;
        } else { Isolate(threadID); return; }
        Publish();
    }
    private void FinishResolvedAnswers() {
        // Resolves answers that are both acknowledged and removed: Delivered when resolved by the
        // deadline, Sent when after it.
        foreach (var key in answers.Where(kv => kv.Value.Acknowledged && kv.Value.Removed).Select(kv => kv.Key).ToList()) if (answers.Remove(key, out var a)) Complete(a.Completion, Uptime <= a.Deadline ? AnswerOutcome.Delivered : AnswerOutcome.Sent);
    }
    /// <summary>
    /// Returns null, rejecting the whole snapshot, if any item lacks a usable id, method or params,
    /// repeats an id, or names another thread for a known method.
    /// </summary>
    private List<Request>? Parse(JsonValue[] raw, ThreadTarget target, string owner) {
        var result = new List<Request>(); var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in raw) {
            if (NativeKey(item["id"]) is not { } key || item["method"]?.Str is not { } method || !Valid(method) || item["params"] is not { Tag: JsonValue.TagKind.Object } parameters) return null;
            var turn = parameters["turnId"]?.Str ?? ""; var itemID = parameters["itemId"]?.Str ?? "";
            var displayed = JsonValue.Object(("thread", JsonValue.String(target.Id)), ("host", JsonValue.String(target.HostID)), ("id", JsonValue.String(key)), ("method", JsonValue.String(method)), ("turn", JsonValue.String(turn)), ("item", JsonValue.String(itemID)), ("startedAtMs", parameters["startedAtMs"] is { Tag: JsonValue.TagKind.Number } n ? n : JsonValue.Number(0)));
            var fingerprint = Sha(displayed.Encoded()); if (!ids.Add(key)) return null;
            var available = parameters["availableDecisions"]?.Arr ?? [];
            // Keeps up to 32 string decisions of at most 128 UTF-8 bytes each; a list longer than
            // 32 also disables CanDecide below.
            var decisions = available.Take(32).Select(d => d.Str).Where(d => d is not null && System.Text.Encoding.UTF8.GetByteCount(d) <= 128).Cast<string>().ToList();
            var ownDecision = method is "item/commandExecution/requestApproval" or "item/fileChange/requestApproval";
            if (KnownRequestMethods.Contains(method) && parameters["threadId"]?.Str != target.Id) return null;
            var command = parameters["command"]?.Str; var reason = parameters["reason"]?.Str; var cwd = parameters["cwd"]?.Str;
            var commandShown = command is null ? null : Prefix(command, 8192); var reasonShown = reason is null ? null : Prefix(reason, 2048); var cwdShown = cwd is null ? null : Prefix(cwd, 2048);
            var question = method is "item/tool/requestUserInput" or "item/tool/requestOptionPicker" ? CodexQuestionText.ParseRequest(parameters["questions"]) : null;
            var content = new Dictionary<string, JsonValue> { ["command"] = command ?? "", ["reason"] = reason ?? "", ["cwd"] = cwd ?? "", ["decisions"] = JsonValue.Array(available.Take(32).ToArray()) };
            if (method is "item/tool/requestUserInput" or "item/tool/requestOptionPicker") content["questions"] = parameters["questions"] ?? JsonValue.Null;
            var contentFingerprint = Sha(JsonValue.Object(content).Encoded());
            // An identity is reused only from the same owner's last snapshot, with matching
            // fingerprint and content. The thread must not be marked invalid, and the identity
            // must come from this connection.
            var authoritativeMatch = authoritative.TryGetValue(target.Id, out var retained) && retained.Owner == owner ? retained.Requests.FirstOrDefault(r => r.Fingerprint == fingerprint) : null;
            var authoritativeCurrent = !invalidIdentities.Contains(target.Id) && authoritativeMatch?.ContentFingerprint == contentFingerprint && authoritativeMatch.Identity.StartsWith("codex-desktop:" + connectionGeneration + ":", StringComparison.Ordinal);
            var identity = authoritativeCurrent ? authoritativeMatch!.Identity : "codex-desktop:" + connectionGeneration + ":" + Guid.NewGuid().ToString().ToUpperInvariant();
            // Only local command and file-change requests with valid turn and item ids and a
            // command of at most 8192 text elements can be decided. They also need one of the
            // three decisions and no earlier attempt.
            var canDecide = ownDecision && available.Length <= 32 && (command is null ||
                new System.Globalization.StringInfo(command).LengthInTextElements <= 8192) &&
                target.HostID == "local" && parameters["threadId"]?.Str == target.Id && Valid(turn) && Valid(itemID) &&
                (decisions.Contains("accept") || decisions.Contains("decline") || decisions.Contains("cancel")) && !attempted.Contains(fingerprint);
            // RequestedAt keeps the first-seen time across snapshots when the identity matches;
            // Summary prefers the reason over the command.
            result.Add(new() { Identity = identity, ThreadID = target.Id, HostID = target.HostID, RequestedAt = authoritativeMatch?.RequestedAt ?? DateTimeOffset.UtcNow,
                ToolName = method.Contains("commandExecution") ? "Bash" : method.Contains("fileChange") ? "Edit" : method is "item/tool/requestUserInput" or "item/tool/requestOptionPicker" ? "Question" : "Permissions",
                Summary = Prefix(reason ?? commandShown ?? "Answer in Codex", 240),
                Command = commandShown, Reason = reasonShown, Cwd = cwdShown,
                Questions = question?.Questions ?? [], QuestionAnswer = method == "item/tool/requestUserInput" ? question?.Answer : null,
                QuestionTurnID = method == "item/tool/requestUserInput" ? turn : "",
                AllowedDecisions = decisions, CanDecide = canDecide,
                Method = method, NativeID = item["id"]!, NativeKeyValue = key, Fingerprint = fingerprint, ContentFingerprint = contentFingerprint });
        }
        return result;
    }
    /// <summary>
    /// Scans the last 32 turns for a completed userInputResponse to this request and turn. Its
    /// answer keys must equal the question ids, and each value must be one non-blank string of at
    /// most 4096 bytes.
    /// </summary>
    private static bool CompletedQuestionAnswer(Request request, JsonValue snapshot) {
        if (request.QuestionAnswer is not { } answer || snapshot["turns"]?.Arr is not { } turns) return false;
        var expected = answer.Questions.Select(q => q.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var turn in turns.TakeLast(32)) {
            if (turn["items"]?.Arr is not { } itemsValue || itemsValue.Length > 4096) continue;
            foreach (var item in itemsValue) {
                if (item["type"]?.Str != "userInputResponse" || NativeKey(item["requestId"]) != request.NativeKeyValue || item["turnId"]?.Str != request.QuestionTurnID) continue;
                if (Boolean(item["completed"]) != true || item["answers"]?.Obj is not { } answers || !answers.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(expected) || !answers.Values.All(v => v.Arr is { } values && values.Length == 1 && values.All(a => a.Str is { } text && text.Trim().Length > 0 && System.Text.Encoding.UTF8.GetByteCount(text) <= 4096))) continue;
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Refollows only threads that both requested a retry and have passed their block time.
    /// </summary>
    private void RetryExpired() {
        var now = Uptime;
        foreach (var id in requestedRetry.ToList()) if (expired.TryGetValue(id, out var until) && now >= until) { expired.Remove(id); requestedRetry.Remove(id); Refollow(id); }
    }
    /// <summary>
    /// An expired thread only gets a retry flag. An existing snapshot wait is left running, so
    /// repeated calls do not extend its deadline.
    /// </summary>
    private void Refollow(string id) {
        if (expired.ContainsKey(id)) { requestedRetry.Add(id); return; }
        if (!targets.TryGetValue(id, out var target) || clientID is null) return;
        if (awaiting.ContainsKey(id)) return;
        awaiting[id] = Uptime + options.SnapshotTimeout; Follow(target, true);
    }
    /// <summary>
    /// Without a client id nothing is sent, so follows before initialize are dropped and redone
    /// when the initialize reply arrives.
    /// </summary>
    private void Follow(ThreadTarget target, bool following) {
        if (clientID is not { } source) return;
        Write(JsonValue.Object(("type", JsonValue.String("broadcast")), ("method", JsonValue.String("thread-stream-following-changed")), ("sourceClientId", JsonValue.String(source)), ("version", JsonValue.Number(1)),
            ("params", JsonValue.Object(("conversationId", JsonValue.String(target.Id)), ("hostId", JsonValue.String(target.HostID)), ("following", JsonValue.Bool(following))))));
    }
    /// <summary>
    /// Clears the thread but keeps its cached identities marked invalid, blocks refollowing for
    /// five seconds and unfollows.
    /// </summary>
    private void Isolate(string id) {
        ClearThread(id, true); expired[id] = Uptime + 5;
        if (targets.TryGetValue(id, out var target)) Follow(target, false);
        Publish();
    }
    /// <summary>
    /// With preserveWait the requests stay visible but undecidable; otherwise the state empties.
    /// Either way a new snapshot is requested, and unless retainIdentity is set, the next snapshot
    /// gets fresh identities.
    /// </summary>
    private void Invalidate(string id, bool preserveWait = false, bool retainIdentity = false) {
        questionSender.Suspend(id);
        if (!retainIdentity) invalidIdentities.Add(id);
        if (preserveWait && states.TryGetValue(id, out var old)) states[id] = old with { Requests = old.Requests.Select(r => r with { CanDecide = false }).ToList() };
        else states[id] = new(targets.GetValueOrDefault(id)?.HostID ?? "local", [], null);
        Refollow(id); Publish();
    }
    /// <summary>
    /// Drops all per-thread state and fails its pending decisions. With retainCache the
    /// authoritative snapshot stays but its identities cannot be reused.
    /// </summary>
    private void ClearThread(string id, bool retainCache = false) { questionSender.Invalidate(id); states.Remove(id); owners.Remove(id); if (retainCache) invalidIdentities.Add(id); else { authoritative.Remove(id); invalidIdentities.Remove(id); } revisions.Remove(id); awaiting.Remove(id); covered.Remove(id); foreach (var key in answers.Where(kv => kv.Value.ThreadID == id).Select(kv => kv.Key).ToList()) if (answers.Remove(key, out var ans)) Complete(ans.Completion, AnswerOutcome.Failed); expired.Remove(id); requestedRetry.Remove(id); }
    /// <summary>
    /// Runs once. It disables the source, queues the message for the callback after the lock and
    /// drops the connection.
    /// </summary>
    private void Incompatible() { if (disabled) return; disabled = true; deferred.Add(() => onIncompatible("Codex desktop approval protocol is incompatible; native controls disabled")); Disconnect(); }
    private void Disconnect() {
        // Only a running, connected source counts the drop toward backoff.
        if (running && stream is not null) FailedConnection();
        generation++;
        var old = stream; stream = null; var signal = writeSignal; writeSignal = null;
        // On Unix the reader can remain blocked in Read; never cross a dispose callout while holding the domain gate.
        if (old is not null) deferred.Add(() => { try { old.Dispose(); } catch (IOException) { } signal?.Dispose(); });
        // Resets all framing and connection state. Targets, cached snapshots and attempted
        // fingerprints persist, so a reconnect refollows the same threads.
        outbound.Clear(); outboundDeadline = null; connectedAt = null; skippedBytes = 0; skippedRoute = new(); buffer = []; clientID = initializeID = null; initializeDeadline = null; questionSender.Disconnect();
        states = new();
        owners = new();
        departedOwners = new();
        // Every pending decision fails, because its acknowledgement can no longer arrive.
        revisions = new(); awaiting = new(); expired = new(); requestedRetry = new(); covered = new(); var abandoned = answers.Values.ToList(); answers = new(); foreach (var ans in abandoned) Complete(ans.Completion, AnswerOutcome.Failed);
        Publish();
    }
    private void Publish() {
        // CanAnswerQuestion is recomputed on every publish. It holds only for a thread with
        // exactly one request that is connected, covered, not awaiting a snapshot and accepted by
        // the question sender.
        foreach (var id in states.Keys.ToList()) { var state = states[id]; var requests = state.Requests.Select(request => request with { CanAnswerQuestion = running && !disabled && stream is not null && !awaiting.ContainsKey(id) && covered.Contains(id) && state.Requests.Count == 1 && request.QuestionAnswer is { } answer && questionSender.CanAnswer(id, request.Identity, answer.Digest) }).ToList(); states[id] = state with { Requests = requests }; }
        var output = new Output { Connected = clientID is not null, States = new Dictionary<string, ThreadState>(states, StringComparer.Ordinal), CoveredIDs = covered.ToHashSet(StringComparer.Ordinal), AnsweredQuestionIDs = [.. answeredQuestionIDs] };
        // Unchanged output is not offered again.
        if (output.Equals(lastOutput)) return; lastOutput = output;
        delivery.Offer(output);
    }
    /// <summary>
    /// Accepts strings of 1 to 256 UTF-8 bytes.
    /// </summary>
    private static bool Valid(string value) => value.Length > 0 && System.Text.Encoding.UTF8.GetByteCount(value) <= 256;
    private static bool? Boolean(JsonValue? raw) => raw?.BoolValue;
    /// <summary>
    /// Accepts only non-negative integral numbers within int range: 3.0 gives 3, while 3.5, -1 and
    /// non-numbers give null.
    /// </summary>
    private static int? Integer(JsonValue? value) => value?.DoubleValue is { } d && double.IsFinite(d) && d >= 0 && d <= 2147483647 && Math.Round(d) == d ? (int)d : null;
    /// <summary>
    /// Takes the status as a string or as an object's type, shortened to 128 text elements.
    /// </summary>
    private static string? Status(JsonValue? value) => value?.Str is { } text ? Prefix(text, 128) : value?["type"]?.Str is { } type ? Prefix(type, 128) : null;
    private static string Sha(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    /// <summary>
    /// Counts text elements rather than chars, so a cut never splits a surrogate pair or combining
    /// sequence.
    /// </summary>
    private static string Prefix(string s, int characters) {
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(s); var b = new System.Text.StringBuilder();
        for (var i = 0; i < characters && e.MoveNext(); i++) b.Append((string)e.Current);
        return b.ToString();
    }
    /// <summary>
    /// Tags strings with s: and integral numbers within ±(2^53−1) with n:, so id "7" gives s:7 and
    /// id 7 gives n:7, and the two never collide.
    /// </summary>
    public static string? NativeKey(JsonValue? raw) => CodexDesktopQuestionAnswer.String(raw, 256) is { } id ? "s:" + id :
        raw?.DoubleValue is { } number && double.IsFinite(number) && Math.Abs(number) <= 9007199254740991 && Math.Round(number) == number ? "n:" + ((long)number).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
    public static bool PipeExists(string name) {
        // The Codex desktop app's pipe is a Windows named pipe.
        if (!OperatingSystem.IsWindows() || name.Length == 0 || name.Contains('\\') || name.Contains('/')) return false;
        // A one-millisecond wait that succeeds proves the pipe exists, and any failure other than
        // file-not-found, such as a busy pipe, is also treated as existing.
        if (WaitNamedPipeW(@"\\.\pipe\" + name, 1)) return true;
        return Marshal.GetLastWin32Error() != ErrorFileNotFound;
    }
    /// <summary>
    /// Compares the pipe server process's token user SID with the current user's SID; any failed
    /// lookup returns false.
    /// </summary>
    private static bool ServerIsCurrentUser(NamedPipeClientStream client) {
        if (!OperatingSystem.IsWindows()) return false;
        if (!GetNamedPipeServerProcessId(client.SafePipeHandle, out var processID)) return false;
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processID);
        if (process == IntPtr.Zero) return false;
        try {
            if (!OpenProcessToken(process, TokenQuery, out var token)) return false;
            try { using var identity = new WindowsIdentity(token); return identity.User != null && identity.User == WindowsIdentity.GetCurrent().User; }
            finally { CloseHandle(token); }
        } finally { CloseHandle(process); }
    }
    /// <summary>
    /// Win32 ERROR_FILE_NOT_FOUND, PROCESS_QUERY_LIMITED_INFORMATION and TOKEN_QUERY.
    /// </summary>
    private const int ErrorFileNotFound = 2;
    private const uint ProcessQueryLimitedInformation = 0x1000, TokenQuery = 0x0008;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool WaitNamedPipeW(string lpNamedPipeName, uint nTimeOut);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr hObject);
}

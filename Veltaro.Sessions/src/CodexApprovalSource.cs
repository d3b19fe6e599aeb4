using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Veltaro.Sessions;

/// <summary>Authority over already-loaded Codex threads. It never starts `codex app-server`, never spawns agent work, and never answers another client's fence.</summary>
public sealed class CodexApprovalSource : IDisposable
{
    /// <param name="AutomaticallyPoll">The application-level display kill switch. Manual polling methods deliberately stay executable for diagnostics and deterministic tests.</param>
    public sealed record Options
    {
        public required string Home { get; init; }
        public string? Socket { get; init; }
        public Uri? WebSocketURL { get; init; }
        /// <summary>A non-local observation host, or null for this machine's loopback authority. No filesystem default is implied.</summary>
        public string? RemoteHost { get; init; }
        public Func<bool> RemoteHostsAllowed { get; init; } = () => true;
        /// <summary>Whether the diagnostic checkbox has permitted request ids to be accepted as exact authority.</summary>
        public bool AnswersEnabled { get; init; } = true;
        public Action<string> Diagnostic { get; init; } = _ => { };
        /// <summary>Fingerprints that earlier prompts observed, so a restarted or reconnected source never answers one of those prompts.</summary>
        public IReadOnlySet<string> PreviousAttemptFingerprints { get; init; } = new HashSet<string>();
        public double PollInterval { get; init; } = .5;
        public double IdlePollInterval { get; init; } = 5;
        public int MaxThreads { get; init; } = 96;
        public double RequestTimeout { get; init; } = 5;
        public bool AutomaticallyPoll { get; init; } = true;
        public Func<double>? Uptime { get; init; }
        /// <summary>The shell is the only owner of this process-execution boundary.</summary>
        public Func<CodexApprovalEndpoint, ICodexApprovalTransport> Connect { get; init; } = DefaultConnect;

        /// <summary>Changing the endpoint setting is the only operation that may move response authority between origins.</summary>
        public Options WithEndpoint(string value)
        {
            // Both endpoint fields are cleared first, so at most one of them is ever set after
            // this call.
            var cleared = this with { Socket = null, WebSocketURL = null };
            // An empty setting leaves both fields null, which falls back to the default control
            // socket under Home.
            if (value.Length == 0) return cleared;
            // A URL with user info, a query or a fragment, or text that does not parse, is not
            // silently ignored. It becomes a WebSocket URL that SafeWebSocket always rejects, so
            // no connection is made.
            if (!Uri.TryCreate(value, UriKind.Absolute, out var url) || url.UserInfo.Length > 0 || url.Query.Length > 0 || url.Fragment.Length > 0)
                return cleared with { WebSocketURL = new Uri("invalid://endpoint") };
            if (url.Scheme == "unix" && url.Host.Length == 0 && UnixPath(value) is { } path) return cleared with { Socket = path };
            return cleared with { WebSocketURL = url };
        }

        private static string? UnixPath(string value)
        {
            var path = value["unix://".Length..];
            if (!path.StartsWith('/')) return null;
            var decoded = Uri.UnescapeDataString(path);
            // A drive path arrives as "/C:/..." and the leading slash is dropped. For example
            // "/C:/a" becomes "C:/a".
            if (decoded.Length >= 3 && char.IsLetter(decoded[1]) && decoded[2] == ':') decoded = decoded[1..];
            // A bare "/" or an empty path yields null, so it never names a socket.
            return decoded.Length <= 1 ? null : decoded.Replace('/', Path.DirectorySeparatorChar);
        }

        public static Options Live(string? endpointSetting = null)
        {
            // Home always comes from the default Codex home. The setting only chooses the
            // endpoint.
            var live = new Options { Home = CodexAppSource.Options.DefaultHome() };
            return string.IsNullOrEmpty(endpointSetting) ? live : live.WithEndpoint(endpointSetting);
        }
    }

    private enum CallKind { Initialize, Loaded, Read, Resume }
    private readonly record struct Call(CallKind Kind, string? Thread = null);
    private readonly record struct Pending(Call Call, double Started);
    /// <summary>
    /// Written records whether the bytes reached the transport. It is what separates "server never
    /// saw it" from "effect unknown" when an attempt ends without a resolution.
    /// </summary>
    private sealed class Attempt { public required string WireKey; public required double Started; public bool Written; public required Action<ApprovalDecisionOutcome> Completion; }

    /// <summary>
    /// Only these notifications update thread state. Everything else is still offered to the
    /// registry, but not to the state.
    /// </summary>
    private static readonly HashSet<string> StateMethods = new(StringComparer.Ordinal)
    {
        "thread/status/changed", "turn/started", "turn/completed", "serverRequest/resolved",
        "item/commandExecution/requestApproval", "item/fileChange/requestApproval", "item/tool/requestUserInput",
    };

    public sealed record Output
    {
        public bool Connected { get; init; }
        public IReadOnlyDictionary<string, CodexApprovalState.ThreadState> States { get; init; } = new Dictionary<string, CodexApprovalState.ThreadState>();
        public IReadOnlySet<string> LoadedThreadIDs { get; init; } = new HashSet<string>();
        public bool AnswersSupported { get; init; }
        public IReadOnlySet<string> SubscribedThreadIDs { get; init; } = new HashSet<string>();
        public IReadOnlyDictionary<string, PendingApprovalInfo> Approvals { get; init; } = new Dictionary<string, PendingApprovalInfo>();

        /// <summary>Collections are compared by content, not by accepted immutable input references.</summary>
        public bool Equals(Output? o) => o is not null && Connected == o.Connected && AnswersSupported == o.AnswersSupported
            && States.Count == o.States.Count && States.All(kv => o.States.TryGetValue(kv.Key, out var value) && value == kv.Value)
            && LoadedThreadIDs.SetEquals(o.LoadedThreadIDs) && SubscribedThreadIDs.SetEquals(o.SubscribedThreadIDs)
            && Approvals.Count == o.Approvals.Count && Approvals.All(kv => o.Approvals.TryGetValue(kv.Key, out var value) && CodexAppServerApprovalRegistry.SameRequest(value, kv.Value));
        /// <summary>
        /// The hash uses only the counts. It is consistent with Equals because equal outputs always
        /// have equal counts.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Connected, States.Count, LoadedThreadIDs.Count, Approvals.Count);
    }

    private readonly Options options;
    private readonly Action<Output> onChange;
    private readonly object gate = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly CodexApprovalState state = new();
    private bool running;
    private ICodexApprovalTransport? transport;
    private CodexTicker? timer;
    private readonly CodexOutputDelivery<Output> delivery;
    private CodexApprovalWebSocket? codec;
    private List<byte> bytes = new();
    private Dictionary<string, Pending> pending = new(StringComparer.Ordinal);
    private HashSet<string> tracked = new(StringComparer.Ordinal), active = new(StringComparer.Ordinal), subscribed = new(StringComparer.Ordinal);
    private CodexAppServerApprovalRegistry registry = new();
    private Dictionary<string, Attempt> attempts = new(StringComparer.Ordinal);
    /// <summary>
    /// This set only grows during the life of the source. Once it reaches 4096 entries, answering
    /// is switched off everywhere it is checked.
    /// </summary>
    private HashSet<string> attemptedFingerprints;
    private HashSet<string> loaded = new(StringComparer.Ordinal);
    private Output? lastOutput;
    private ulong serial;
    /// <summary>
    /// Incremented on every connect and disconnect. Transport callbacks capture the value and
    /// ignore themselves once it changes, so late data from a disposed transport is dropped.
    /// </summary>
    private int generation;
    private bool initialized, answersSupported;
    /// <summary>
    /// Negative infinity means "due now". retryDelay doubles from 1 second up to a maximum of 10
    /// seconds.
    /// </summary>
    private double nextConnectionAttempt = double.NegativeInfinity, retryDelay = 1, nextPollAt = double.NegativeInfinity;
    private double? timerCadence;
    private readonly List<Action> deferred = new();

    public CodexApprovalSource(Options options, Action<Output> onChange)
    {
        this.options = options;
        attemptedFingerprints = new HashSet<string>(options.PreviousAttemptFingerprints, StringComparer.Ordinal);
        this.onChange = onChange;
        delivery = new(onChange);
    }

    private double Uptime => options.Uptime?.Invoke() ?? clock.Elapsed.TotalSeconds;

    /// <summary>
    /// All state changes run under the gate. Completions and transport disposal are queued in
    /// deferred and run only after the lock is released, so a callback can re-enter the public
    /// methods without deadlocking. Output is drained last.
    /// </summary>
    private void Locked(Action body)
    {
        List<Action> ready;
        lock (gate)
        {
            body();
            // The list is copied before it is cleared, because the callbacks run outside the lock,
            // and nested Locked calls may add more work.
            ready = deferred.ToList();
            deferred.Clear();
        }
        foreach (var callback in ready) callback();
        delivery.Drain();
    }

    public void Start() => Locked(() =>
    {
        if (running) return;
        running = true;
        // With automatic polling off, the source counts as running but only moves forward through
        // Tick and PollNow.
        if (!options.AutomaticallyPoll) return;
        var cadence = PollCadence;
        timerCadence = cadence;
        // A due time of zero makes the first tick, and so the first connect attempt, happen at
        // once.
        timer = new("codex-approvals-tick", TimeSpan.Zero, TimeSpan.FromSeconds(cadence), Tick);
    });

    public void Stop() => Locked(() =>
    {
        running = false;
        timer?.Dispose(); timer = null; timerCadence = null;
        Disconnect();
        nextConnectionAttempt = double.NegativeInfinity;
        retryDelay = 1;
    });

    public void Dispose() => Stop();
    public void PollNow() => Tick();
    public void Tick() => Locked(TickLocked);

    /// <summary>Publish the session's corroborated loaded threads and which of them are active.</summary>
    public void SetTrackedThreads(IEnumerable<string> ids, IEnumerable<string> activeIDs) => Locked(() =>
    {
        // Ids are filtered, ordered and capped at 128, so the same input always gives the same set
        // no matter how the caller orders it. Empty ids and ids over 256 UTF-8 bytes are dropped.
        var fresh = ids.Where(id => id.Length > 0 && Encoding.UTF8.GetByteCount(id) <= 256).Distinct()
            .OrderBy(id => id, StringComparer.Ordinal).Take(128).ToHashSet(StringComparer.Ordinal);
        // Active ids count only if they are also tracked.
        var watched = activeIDs.Where(fresh.Contains).ToHashSet(StringComparer.Ordinal);
        // An unchanged set does nothing, which avoids forcing a poll on every call.
        if (fresh.SetEquals(tracked) && watched.SetEquals(active)) return;
        foreach (var stale in tracked.Where(id => !fresh.Contains(id)).ToList()) state.RemoveThread(stale);
        subscribed.IntersectWith(fresh);
        // Pending prompts of untracked threads are dropped from the registry.
        // FinishRemovedAttempts then completes any answer that was waiting on them.
        registry.Retain(fresh);
        FinishRemovedAttempts();
        tracked = fresh; active = watched;
        // A change of the tracked set forces a poll on the next tick.
        nextPollAt = double.NegativeInfinity;
        UpdateTimerCadence();
        Publish();
    });

    /// <summary>
    /// Fast polling applies while any thread is active or waiting, otherwise the idle rate applies.
    /// Neither rate goes below 0.25 seconds.
    /// </summary>
    private double PollCadence => Math.Max(.25, active.Count > 0 || state.Threads.Values.Any(t => t.Wait is not null)
        ? options.PollInterval : options.IdlePollInterval);

    private void UpdateTimerCadence()
    {
        if (timer is null) return;
        var cadence = PollCadence;
        if (timerCadence == cadence) return;
        timerCadence = cadence;
        // When the cadence speeds up, the next poll is pulled forward so the new rate takes
        // effect. Math.Min never pushes it later.
        nextPollAt = Math.Min(nextPollAt, Uptime + cadence);
        timer.Change(TimeSpan.FromSeconds(cadence), TimeSpan.FromSeconds(cadence));
    }

    private bool RemoteAccessAllowed => options.RemoteHost is null || options.RemoteHostsAllowed();

    private void TickLocked()
    {
        if (!running)
            return;
        // Remote permission is checked on every tick, so withdrawing it drops an open SSH
        // connection within one tick.
        if (!RemoteAccessAllowed)
        {
            Disconnect();
            return;
        }
        if (transport is null)
        {
            Connect();
            return;
        }
        // The list is copied because entries are removed while it is walked. A timed-out attempt
        // that reached the wire may still have taken effect, so it reports Sent rather
        // than UnknownRequest.
        foreach (var (key, attempt) in attempts.ToList())
        {
            if (Uptime - attempt.Started <= options.RequestTimeout) continue;
            attempts.Remove(key);
            var outcome = attempt.Written ? ApprovalDecisionOutcome.Sent : ApprovalDecisionOutcome.UnknownRequest;
            deferred.Add(() => attempt.Completion(outcome));
        }
        // Any request that goes unanswered past RequestTimeout ends the whole connection. Replies
        // are matched only by id, and the connection is not trusted to stay in order after a
        // silent stall.
        if (pending.Values.Any(p => Uptime - p.Started > options.RequestTimeout))
        {
            foreach (var timedOut in pending.Values.Where(p => Uptime - p.Started > options.RequestTimeout))
                if (timedOut.Call.Kind == CallKind.Resume) options.Diagnostic("resume result=timeout");
            Disconnect(); return;
        }
        // Only one round of calls is in flight at a time. A new list call waits until every read
        // and resume has been answered.
        if (!initialized || pending.Count > 0 || Uptime < nextPollAt) return;
        nextPollAt = Uptime + PollCadence;
        // The limit is clamped to the range 1 to 128, matching the cap used on the reply.
        Send(new(CallKind.Loaded), "thread/loaded/list", JsonValue.Object(("limit", JsonValue.Number(Math.Min(128, Math.Max(1, options.MaxThreads))))));
    }

    private void Connect()
    {
        if (!RemoteAccessAllowed)
        {
            Disconnect();
            return;
        }
        CodexApprovalEndpoint endpoint;
        if (options.WebSocketURL is { } url)
        {
            // A WebSocket endpoint is never combined with a remote host. An unsafe URL publishes
            // without connecting and never consumes a retry slot.
            if (options.RemoteHost is not null || !SafeWebSocket(url))
            {
                Publish();
                return;
            }
            if (Uptime < nextConnectionAttempt) return;
            endpoint = new CodexApprovalEndpoint.LoopbackWebSocket(url);
        }
        else if (options.RemoteHost is { } host)
        {
            // An unsafe host name is rejected before any ssh process is started.
            if (!SafeRemoteHost(host) || Uptime < nextConnectionAttempt)
            {
                Publish();
                return;
            }
            endpoint = new CodexApprovalEndpoint.SshProxy(host, SshArguments(host, options.Home));
        }
        else
        {
            // This default path is used when neither a socket nor a URL is configured.
            var path = options.Socket ?? Path.Combine(options.Home, "app-server-control", "app-server-control.sock");
            // The ACL check runs on every attempt, so a socket whose permissions change stops
            // being used.
            if (!SafeSocket(path))
            {
                Publish();
                return;
            }
            if (Uptime < nextConnectionAttempt) return;
            endpoint = new CodexApprovalEndpoint.LocalSocket(path);
        }
        ConnectTransport(endpoint);
    }

    private void ConnectTransport(CodexApprovalEndpoint endpoint)
    {
        // The generation is bumped before connecting. Callbacks from a transport this call
        // abandons then carry a stale value.
        generation++;
        var gen = generation;
        if (!RemoteAccessAllowed)
        {
            Disconnect();
            return;
        }
        ICodexApprovalTransport connected;
        try
        {
            connected = options.Connect(endpoint);
        }
        catch (Exception)
        {
            RecordFailedConnection();
            Publish();
            return;
        }
        transport = connected;
        var web = new CodexApprovalWebSocket();
        codec = web;
        // The handshake gets a pending slot, so a server that never completes the WebSocket
        // upgrade trips the request timeout in TickLocked.
        pending["unix-handshake"] = new(new(CallKind.Initialize), Uptime);
        connected.Start(data => Locked(() =>
        {
            if (generation != gen) return;
            // A zero-length read is treated as end of stream.
            if (data.Length == 0) { Disconnect(); return; }
            ReceiveWebSocket(data);
        }), () => Locked(() => { if (generation == gen) Disconnect(); }));
        // Start may already have failed and disconnected, which changes the generation. In that
        // case the handshake is not written to a dead transport.
        if (generation == gen)
            WriteBytes(web.Handshake);
    }

    private void ReceiveWebSocket(byte[] data)
    {
        if (codec is not { } web) { Disconnect(); return; }
        List<CodexApprovalWebSocket.Event> events;
        try { events = web.Receive(data); }
        catch (CodexApprovalWebSocket.Failure) { Disconnect(); return; }
        foreach (var happening in events)
        {
            switch (happening)
            {
            case CodexApprovalWebSocket.Event.Opened:
                pending.Remove("unix-handshake");
                SendInitialize();
                break;
            case CodexApprovalWebSocket.Event.Message message:
                // Each WebSocket message gets a trailing newline so it goes through the same line
                // framing as the stream decoder.
                Receive(message.Data.Append((byte)10).ToArray());
                break;
            case CodexApprovalWebSocket.Event.Ping ping:
                // A ping is answered with a frame of opcode 10, which is a pong, carrying the same
                // payload.
                WriteBytes(CodexApprovalWebSocket.ClientFrame(ping.Data, 10));
                break;
            case CodexApprovalWebSocket.Event.Closed:
                Disconnect();
                return;
            }
            // A handler may have disconnected. The remaining events then belong to a dead
            // connection and are discarded.
            if (codec is null) return;
        }
    }

    private void SendInitialize()
        => Send(new(CallKind.Initialize), "initialize", JsonValue.Object(
            ("clientInfo", JsonValue.Object(("name", JsonValue.String("veltaro-observer")), ("version", JsonValue.String("1")))),
            ("capabilities", JsonValue.Object(("experimentalApi", JsonValue.Bool(true))))));

    private void Send(Call call, string method, JsonValue @params)
    {
        // Ids are strings with a per-source serial, so they cannot collide with the numeric or
        // server-chosen ids of other clients.
        serial++; var id = $"veltaro-observer-{serial}"; pending[id] = new(call, Uptime);
        Write(JsonValue.Object(("id", JsonValue.String(id)), ("method", JsonValue.String(method)), ("params", @params)));
    }

    private bool Write(JsonValue message) => WriteBytes(CodexApprovalWebSocket.ClientFrame(Encoding.UTF8.GetBytes(message.Encoded()), 1));

    private bool WriteBytes(byte[] data)
    {
        if (!RemoteAccessAllowed)
        {
            Disconnect();
            return false;
        }
        if (transport is not { } connected) { Disconnect(); return false; }
        bool ok;
        try { ok = connected.Write(data); }
        catch (Exception) { ok = false; }
        if (!ok)
        {
            Disconnect(); return false;
        }
        return true;
    }

    private void Receive(byte[] data)
    {
        // The total buffer is capped at 2 MiB and a single line at 1 MiB. Going over either limit
        // disconnects instead of growing without bound.
        if (bytes.Count + data.Length > 2_097_152) { Disconnect(); return; }
        bytes.AddRange(data);
        do
        {
            var offset = bytes.IndexOf((byte)10);
            if (offset < 0) return;
            var line = bytes.GetRange(0, offset).ToArray(); bytes.RemoveRange(0, offset + 1);
            JsonValue message;
            try
            {
                if (line.Length > 1_048_576) throw new JsonException("oversized");
                message = JsonValue.Parse(line);
            }
            catch (JsonException) { Disconnect(); return; }
            // Any line that is not a JSON object ends the connection. A partial parse is never
            // kept.
            if (message.Tag != JsonValue.TagKind.Object) { Disconnect(); return; }
            // The loop stops when a handler reports that the transport is gone, because the rest
            // of the buffer was cleared by Disconnect.
            if (!HandleMessage(message, line)) return;
        } while (transport is not null);
    }

    private bool HandleMessage(JsonValue message, byte[] line)
    {
        if (message["method"]?.Str is { } method)
        {
            options.Diagnostic(IncomingDiagnostic(method, message["id"]));
            if (method == "item/commandExecution/requestApproval" || method == "item/fileChange/requestApproval")
            {
                var offered = (message["params"]?["availableDecisions"]?.Arr ?? Array.Empty<JsonValue>()).Select(d => d.Str).ToList();
                options.Diagnostic($"incoming offeredAccept={Lower(offered.Contains("accept"))} offeredDecline={Lower(offered.Contains("decline"))} answersSupported={Lower(answersSupported)}");
            }
        }
        if (message["id"]?.Str is { } id && pending.Remove(id, out var call))
        {
            // A failed resume is the only error that does not disconnect. The thread loses its
            // subscription and any prompts tied to it, and it will be retried on a later poll.
            if (call.Call.Kind == CallKind.Resume && message["error"] != null)
            {
                options.Diagnostic($"resume result=error latencyMs={LatencyMs(call.Started)}");
                subscribed.Remove(call.Call.Thread!); registry.Retain(subscribed); FinishRemovedAttempts(); Publish();
                return true;
            }
            // Any other error, or a reply without an object result, invalidates the connection.
            if (message["error"] != null || message["result"] is not { Tag: JsonValue.TagKind.Object } result) { Disconnect(); return false; }
            switch (call.Call.Kind)
            {
            case CallKind.Initialize:
                options.Diagnostic(InitializeDiagnostic(result, options.AnswersEnabled, false));
                // The server must report the same Codex home as the one configured. Locally the
                // paths are compared case-insensitively after canonicalization. For a remote host
                // the path must be absolute, or the configured Home must be "/", which accepts any
                // absolute path.
                if (!(result["codexHome"]?.Str is { } engineHome && HomeMatches(engineHome)))
                {
                    options.Diagnostic("initialize homeGate=false");
                    Disconnect(); return false;
                }
                // Answers need three things: the diagnostic switch, room in the fingerprint set,
                // and a well-formed user agent from the server.
                answersSupported = options.AnswersEnabled && attemptedFingerprints.Count < 4096 && SupportsAnswers(result);
                options.Diagnostic(InitializeDiagnostic(result, options.AnswersEnabled, answersSupported));
                initialized = true;
                retryDelay = 1;
                nextConnectionAttempt = double.NegativeInfinity;
                Write(JsonValue.Object(("method", JsonValue.String("initialized"))));
                nextPollAt = double.NegativeInfinity;
                // The first poll is sent at once instead of waiting for the next timer tick.
                TickLocked();
                if (transport is null) return false;
                break;
            case CallKind.Loaded:
                {
                    // A single non-string entry invalidates the whole list.
                    if (result["data"]?.Arr is not { } data || data.Any(v => v.Str is null)) { Disconnect(); return false; }
                    // The first MaxThreads entries are kept, capped at 128, before filtering, so
                    // dropped entries never let later ones in.
                    var fresh = data.Take(Math.Max(1, Math.Min(options.MaxThreads, 128))).Select(v => v.Str!).Where(s => s.Length > 0 && Encoding.UTF8.GetByteCount(s) <= 256).ToHashSet(StringComparer.Ordinal);
                    foreach (var gone in loaded.Where(x => !fresh.Contains(x)).ToList()) state.RemoveThread(gone);
                    loaded = fresh;
                    var readIDs = loaded.Where(tracked.Contains).ToHashSet(StringComparer.Ordinal);
                    // Only threads that are both loaded and tracked keep state. Everything else is
                    // dropped on every list reply.
                    foreach (var gone in state.Threads.Keys.Where(x => !readIDs.Contains(x)).ToList()) state.RemoveThread(gone);
                    subscribed.IntersectWith(readIDs);
                    registry.Retain(readIDs);
                    FinishRemovedAttempts();
                    options.Diagnostic($"subscription tracked={tracked.Count} loaded={loaded.Count} eligible={readIDs.Count} subscribed={subscribed.Count}");
                    foreach (var threadID in readIDs.OrderBy(x => x, StringComparer.Ordinal))
                    {
                        // Resume is used only while answers are possible, because it subscribes to
                        // the thread's prompts. Otherwise a plain read is enough. A thread is
                        // marked subscribed before its reply arrives, so it is never resumed
                        // twice.
                        if (answersSupported && !subscribed.Contains(threadID))
                        {
                            subscribed.Add(threadID);
                            Send(new(CallKind.Resume, threadID), "thread/resume", JsonValue.Object(("threadId", JsonValue.String(threadID)), ("excludeTurns", JsonValue.Bool(true))));
                        }
                        else Send(new(CallKind.Read, threadID), "thread/read", JsonValue.Object(("threadId", JsonValue.String(threadID)), ("includeTurns", JsonValue.Bool(false))));
                        if (transport is null) return false;
                    }
                    break;
                }
            case CallKind.Read:
            case CallKind.Resume:
                {
                    var expected = call.Call.Thread!;
                    // The reply must describe exactly the requested thread, or the connection is
                    // dropped.
                    if (result["thread"] is not { Tag: JsonValue.TagKind.Object } thread || thread["id"]?.Str != expected)
                    {
                        if (call.Call.Kind == CallKind.Resume) options.Diagnostic("resume result=invalid-thread");
                        Disconnect(); return false;
                    }
                    if (call.Call.Kind == CallKind.Resume) options.Diagnostic($"resume result=success latencyMs={LatencyMs(call.Started)}");
                    if (tracked.Contains(expected) && loaded.Contains(expected))
                    {
                        state.Observe(thread);
                        // A thread that is not waiting on an approval keeps no registry prompts.
                        // Prompts of the other subscribed threads are left alone.
                        if (state.Threads.GetValueOrDefault(expected)?.Wait != CodexApprovalState.WaitKind.Approval)
                            registry.Retain(subscribed.Where(x => x != expected).ToHashSet(StringComparer.Ordinal));
                    }
                    break;
                }
            }
        }
        if (answersSupported)
        {
            // The registry sees every message, including replies and notifications, tagged with
            // this source's host. A false result means its fence or capacity rules failed, and
            // authority is ended by disconnecting.
            if (!registry.Receive(message, options.RemoteHost ?? "local", subscribed, attemptedFingerprints, Uptime))
            {
                options.Diagnostic("registry reason=" + (registry.LastDiagnostic ?? "fence-exhausted"));
                Disconnect(); return false;
            }
            if (registry.LastDiagnostic is { } diagnostic) options.Diagnostic("registry reason=" + diagnostic);
            FinishRemovedAttempts();
        }
        // State updates only for loaded, tracked threads, from the raw line.
        if (message["method"]?.Str is { } m && StateMethods.Contains(m) && message["params"]?["threadId"]?.Str is { } stateThreadID && loaded.Contains(stateThreadID) && tracked.Contains(stateThreadID))
            state.Receive(line);
        Publish();
        return true;
    }

    private bool HomeMatches(string engineHome) => options.RemoteHost is null
        ? string.Equals(Normalize(engineHome), Normalize(options.Home), StringComparison.OrdinalIgnoreCase)
        : engineHome.StartsWith('/') && Encoding.UTF8.GetByteCount(engineHome) <= 4096 && (options.Home == "/" || engineHome == options.Home);
    private static string Normalize(string path)
    {
        try { return CodexAppSource.CanonicalPath(path).TrimEnd('\\', '/'); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException) { return path; }
    }
    /// <summary>
    /// Latency is clamped to the range 0 to 3600 seconds before it is turned into milliseconds. For
    /// example, 1.5 s gives "1500".
    /// </summary>
    private string LatencyMs(double started) => ((int)(Math.Max(0, Math.Min(3_600, Uptime - started)) * 1000)).ToString(CultureInfo.InvariantCulture);
    private static string Lower(bool b) => b ? "true" : "false";

    private void RecordFailedConnection()
    {
        // The retry time uses the current delay, then the delay doubles: 1, 2, 4, 8, 10, 10
        // seconds.
        nextConnectionAttempt = Uptime + retryDelay;
        retryDelay = Math.Min(10, retryDelay * 2);
    }

    private void Disconnect()
    {
        if (initialized) options.Diagnostic("connection disconnected authority=revoked");
        // Backoff applies only when a live connection is lost while running, not on a disconnect
        // with no transport.
        if (running && transport != null) RecordFailedConnection();
        generation++;
        var old = transport; transport = null;
        // Disposal is deferred because it may block or wait on the reader thread, which itself
        // needs the gate.
        if (old != null) deferred.Add(old.Dispose);
        initialized = false; answersSupported = false;
        subscribed = new HashSet<string>(StringComparer.Ordinal);
        registry = new();
        var cancelled = attempts.Values.ToList();
        attempts = new(StringComparer.Ordinal);
        // Answers that are in flight cannot be matched on a new connection, so each one completes
        // as UnknownRequest.
        foreach (var attempt in cancelled) deferred.Add(() => attempt.Completion(ApprovalDecisionOutcome.UnknownRequest));
        pending = new(StringComparer.Ordinal); bytes = new(); codec = null;
        loaded = new(StringComparer.Ordinal); nextPollAt = double.NegativeInfinity;
        state.Disconnect();
        Publish();
    }

    private void Publish()
    {
        UpdateTimerCadence();
        var output = new Output
        {
            Connected = initialized, States = state.Threads.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal), LoadedThreadIDs = loaded.ToHashSet(StringComparer.Ordinal),
            AnswersSupported = answersSupported, SubscribedThreadIDs = subscribed.ToHashSet(StringComparer.Ordinal),
            Approvals = registry.Approvals,
        };
        // Identical snapshots are not delivered again.
        if (output.Equals(lastOutput)) return;
        lastOutput = output;
        delivery.Offer(output);
    }

    /// <summary>At the commit instant, revalidate process ownership and the exact prompt's current wire key and fingerprint before an app layer chooses an action.</summary>
    public bool HasAppServerApprovalAuthority(PendingApprovalInfo request)
    {
        lock (gate)
        {
            // Every condition that Answer checks is repeated here under the same lock, including
            // host, tracking, subscription and the registry's own check at the current time.
            return RemoteAccessAllowed && initialized && answersSupported && attemptedFingerprints.Count < 4096
                && request.AppServerTarget is { } target && target.Host == (options.RemoteHost ?? "local")
                && loaded.Contains(target.ThreadID) && tracked.Contains(target.ThreadID) && subscribed.Contains(target.ThreadID)
                && registry.HasAuthority(request, Uptime);
        }
    }

    /// <summary>Fences already exposed to an older copy of this source's interface.</summary>
    public IReadOnlySet<string> AttemptFences
    {
        get { lock (gate) return attemptedFingerprints.ToHashSet(StringComparer.Ordinal); }
    }

    /// <remarks>
    /// A successful return means only that this exact selected request was sent once. Approval
    /// Readback may still have been ignored or rejected by Core; the caller must reconcile this
    /// source's refreshed pending set or wait for the miss deadline before any other action.
    /// </remarks>
    public void Answer(PendingApprovalInfo request, bool allow, Action<ApprovalDecisionOutcome> completion) => Locked(() =>
    {
        // The fingerprint is read before Consume. Consume takes the prompt, so a second Answer for
        // the same request fails here and reports UnknownRequest.
        if (!RemoteAccessAllowed || !initialized || !answersSupported || attemptedFingerprints.Count >= 4096
            || registry.Fingerprint(request.RequestID) is not { } fingerprint
            || registry.Consume(request, allow, Uptime) is not { } message
            || CodexAppServerApprovalRegistry.Key(message["id"]) is not { } wireKey)
        { deferred.Add(() => completion(ApprovalDecisionOutcome.UnknownRequest)); return; }
        // The fingerprint is recorded before writing, so even a failed write counts as an attempt
        // and that prompt is never answered again.
        attemptedFingerprints.Add(fingerprint);
        attempts[request.RequestID] = new()
        {
            WireKey = wireKey, Started = Uptime, Completion = completion,
        };
        Publish();
        // A failed write disconnects and completes the attempt as UnknownRequest. The flag is set
        // only if the attempt still exists.
        if (Write(message) && attempts.TryGetValue(request.RequestID, out var current)) current.Written = true;
    });

    private void FinishRemovedAttempts()
    {
        foreach (var (requestID, attempt) in attempts.ToList())
        {
            // An attempt stays open while its prompt is pending. When the prompt leaves, a
            // resolution under its wire key means Resolved.
            if (registry.IsPending(requestID)) continue;
            attempts.Remove(requestID);
            var outcome = registry.WasResolved(attempt.WireKey)
                ? ApprovalDecisionOutcome.Delivered
                : attempt.Written ? ApprovalDecisionOutcome.Sent : ApprovalDecisionOutcome.UnknownRequest;
            deferred.Add(() => attempt.Completion(outcome));
        }
    }

    public static string InitializeDiagnostic(JsonValue result, bool answersEnabled, bool answersSupported)
        => $"initialize userAgentPresent={Lower(result["userAgent"]?.Str is not null)} userAgentGate={Lower(SupportsAnswers(result))} answersEnabled={Lower(answersEnabled)} answersSupported={Lower(answersSupported)}";

    public static string IncomingDiagnostic(string method, JsonValue? id)
    {
        // Unknown method names are written as "other", so diagnostics never echo arbitrary server
        // text.
        var safeMethod = StateMethods.Contains(method) || method is "item/commandExecution/requestApproval" or "item/fileChange/requestApproval" or "item/tool/requestUserInput" or "item/permissions/requestApproval" ? method : "other";
        var key = CodexAppServerApprovalRegistry.Key(id);
        return $"incoming method={safeMethod} idType={(key?.StartsWith("s:", StringComparison.Ordinal) == true ? "string" : key is null ? "absent-or-invalid" : "number")}";
    }

    public static bool SupportsAnswers(JsonValue result) => result["userAgent"]?.Str is { } agent
        && agent.Length > 0 && Encoding.UTF8.GetByteCount(agent) <= 1024 && !agent.Any(char.IsControl);

    public static bool SafeRemoteHost(string host) => host.ToLowerInvariant() != "local"
        && Encoding.UTF8.GetByteCount(host) <= 128
        && Regex.IsMatch(host, @"^[A-Za-z0-9][A-Za-z0-9._@-]*$");

    public static List<string> SshArguments(string host, string home)
    {
        // Home "/" lets the remote shell expand CODEX_HOME. Any other home is single-quoted, with
        // each embedded quote written as '"'"', so it is never expanded.
        var socket = home == "/"
            ? "\"${CODEX_HOME:-$HOME/.codex}/app-server-control/app-server-control.sock\""
            : "'" + (home + "/app-server-control/app-server-control.sock").Replace("'", "'\"'\"'") + "'";
        var remote = $"export PATH=\"$HOME/.local/bin:/opt/homebrew/bin:/usr/local/bin:$PATH\"; exec codex app-server proxy --sock {socket}";
        // Batch mode and strict host keys mean ssh never prompts. The forwarding options add no
        // agent or port channels. The "--" stops host parsing as an option.
        return new() { "-T", "-o", "BatchMode=yes", "-o", "StrictHostKeyChecking=yes",
            "-o", "ForwardAgent=no", "-o", "ClearAllForwardings=yes", "-o", "ConnectTimeout=5",
            "-o", "ServerAliveInterval=5", "-o", "ServerAliveCountMax=2", "--", host, remote };
    }

    /// <summary>Only a plain ws:// endpoint on this machine's loopback, without user info, query or fragment, is accepted.</summary>
    public static bool SafeWebSocket(Uri url)
    {
        var host = url.Host.ToLowerInvariant();
        return url.Scheme == "ws" && (host is "127.0.0.1" or "localhost" or "[::1]" or "::1")
            && url.UserInfo.Length == 0 && url.Query.Length == 0 && url.Fragment.Length == 0;
    }

    /// <summary>Validate the exact socket and its containing directories: only this user's private descendants are trusted.</summary>
    public static bool SafeSocket(string path)
    {
        // The check only runs on Windows, so every other platform refuses the local socket.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var original = new FileInfo(path);
            if (!original.Exists) return false;
            // Open the canonical file and trust only its ACL plus the ACLs of its
            // containing directories.
            var file = original.LinkTarget is null ? original : original.ResolveLinkTarget(true) as FileInfo ?? original;
            // Only a file that carries the reparse-point attribute is accepted as the socket.
            if (!file.Exists || !file.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            var current = WindowsIdentity.GetCurrent();
            HashSet<SecurityIdentifier> owners = new();
            if (current.User is { } user) owners.Add(user);
            if (current.Owner is { } owner) owners.Add(owner);
            if (!OwnedAndPrivate(file.GetAccessControl(), owners, true)) return false;
            // Both the link's directory and the target's directory must be private. Distinct
            // collapses them when there is no link.
            foreach (var directory in new DirectoryInfo?[] { original.Directory, file.Directory }.Distinct())
                if (directory is null || !OwnedAndPrivate(directory.GetAccessControl(), owners, false)) return false;
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException or InvalidOperationException) { return false; }
    }

    [SupportedOSPlatform("windows")]
    private static bool OwnedAndPrivate(FileSystemSecurity security, HashSet<SecurityIdentifier> owners, bool socketFile)
    {
        SecurityIdentifier[] exposed = [
            new(WellKnownSidType.WorldSid, null), new(WellKnownSidType.BuiltinUsersSid, null),
            new(WellKnownSidType.AuthenticatedUserSid, null), new(WellKnownSidType.InteractiveSid, null),
            new(WellKnownSidType.AnonymousSid, null),
        ];
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !owners.Contains(owner)) return false;
        foreach (FileSystemAccessRule entry in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Only allow entries for broad groups are examined. Entries for specific accounts are
            // not restricted.
            if (entry.AccessControlType != AccessControlType.Allow || entry.IdentityReference is not SecurityIdentifier sid || !exposed.Contains(sid)) continue;
            // A broadly granted ACE may give nothing on the socket itself; on a directory it
            // may not create, delete or change permissions of any entry.
            var dangerous = FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.DeleteSubdirectoriesAndFiles
                | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
            // For example, a world read entry fails on the socket itself but passes on a
            // directory.
            if (socketFile ? entry.FileSystemRights != 0 : (entry.FileSystemRights & dangerous) != 0) return false;
        }
        return true;
    }

    // Prefer the system OpenSSH client when present, otherwise rely on PATH.
    private static string DefaultSsh() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", "ssh.exe") is { } system && File.Exists(system) ? system : "ssh.exe";

    public static ICodexApprovalTransport DefaultConnect(CodexApprovalEndpoint endpoint)
    {
        switch (endpoint)
        {
        case CodexApprovalEndpoint.LocalSocket local:
            {
                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                try { socket.Connect(new UnixDomainSocketEndPoint(local.Path)); }
                catch { socket.Dispose(); throw; }
                return new SocketTransport(socket);
            }
        case CodexApprovalEndpoint.LoopbackWebSocket web:
            {
                if (!SafeWebSocket(web.Url)) throw new InvalidOperationException("not a loopback endpoint");
                var host = web.Url.Host.ToLowerInvariant();
                // Any other accepted host is an IPv6 loopback form. The literal address is used,
                // so no name lookup takes place.
                var address = host is "localhost" or "127.0.0.1" ? IPAddress.Loopback : IPAddress.IPv6Loopback;
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try { socket.Connect(new IPEndPoint(address, web.Url.Port)); }
                catch { socket.Dispose(); throw; }
                return new SocketTransport(socket);
            }
        case CodexApprovalEndpoint.SshProxy ssh:
            return ConnectSsh(DefaultSsh(), ssh.Arguments);
        default:
            throw new InvalidOperationException("unknown endpoint");
        }
    }

    public sealed class SocketTransport : ICodexApprovalTransport
    {
        private readonly Socket socket;
        private Thread? reader;
        private int disposed;
        public SocketTransport(Socket socket)
        {
            this.socket = socket;
            // The send timeout stops a stalled peer from holding the gate for more than about one
            // second per send.
            socket.SendTimeout = 1000;
        }
        public void Start(Action<byte[]> onData, Action onClosed)
        {
            reader = new Thread(() =>
            {
                var buffer = new byte[65536];
                try { while (true) { int count = socket.Receive(buffer); if (count <= 0) break; onData(buffer[..count]); } }
                catch (Exception error) when (error is SocketException or ObjectDisposedException) { }
                // onClosed runs on every exit from the read loop, including a normal end of
                // stream.
                onClosed();
            }) { IsBackground = true, Name = "codex-approval-reader" };
            reader.Start();
        }
        public bool Write(byte[] data)
        {
            var sent = 0;
            while (sent < data.Length)
            {
                var count = socket.Send(data, sent, data.Length - sent, SocketFlags.None);
                if (count <= 0) return false;
                sent += count;
            }
            return true;
        }
        public void Dispose()
        {
            // Only the first Dispose call has any effect.
            if (Interlocked.Exchange(ref disposed, 1) == 1) return;
            try { socket.Shutdown(SocketShutdown.Both); }
            catch (Exception error) when (error is SocketException or ObjectDisposedException) { }
            socket.Dispose();
        }
    }

    public static ICodexApprovalTransport ConnectSsh(string sshExecutable, IReadOnlyList<string> arguments)
    {
        var start = new ProcessStartInfo(sshExecutable)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true, CreateNoWindow = true,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        var process = Process.Start(start) ?? throw new IOException("ssh did not start");
        // stderr is read and discarded so that a chatty ssh cannot fill its pipe and block.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        return new StreamTransport(process.StandardOutput.BaseStream, process.StandardInput.BaseStream, () =>
        {
            // The process is killed if still alive. The race where it has already exited is
            // ignored.
            try { if (!process.HasExited) process.Kill(); }
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            process.Dispose();
        });
    }

    public sealed class StreamTransport : ICodexApprovalTransport
    {
        private readonly Stream input, output;
        private readonly Action close;
        private int disposed;
        public StreamTransport(Stream input, Stream output, Action close) { this.input = input; this.output = output; this.close = close; }
        public void Start(Action<byte[]> onData, Action onClosed)
        {
            new Thread(() =>
            {
                var buffer = new byte[65536];
                try { while (true) { int count = input.Read(buffer, 0, buffer.Length); if (count <= 0) break; onData(buffer[..count]); } }
                catch (Exception error) when (error is IOException or ObjectDisposedException) { }
                onClosed();
            }) { IsBackground = true, Name = "codex-approval-proxy" }.Start();
        }
        public bool Write(byte[] data) { output.Write(data, 0, data.Length); output.Flush(); return true; }
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 1) return;
            try { output.Dispose(); } catch (IOException) { }
            try { input.Dispose(); } catch (IOException) { }
            close();
        }
    }
}

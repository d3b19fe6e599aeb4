/*
 * Sends outbound frames to a relay server as signed HTTP posts and receives inbound frames over a
 * websocket, falling back to HTTP long-polling after repeated websocket failures. Start runs one
 * background loop. Each pass calls RunSingleWebSocketAttemptAsync, or RunSinglePollCycleAsync
 * while the status is PollingFallback and the websocket retry window has not passed. RecordFailure
 * and MarkConnectedHealthy move the status between Disconnected, PollingFallback, Unavailable and
 * Connected. The gate lock guards the macId, status, failure count, fallback start time, active
 * socket, grant expiry and per-route cursors. Those cursors only move upward and feed both the
 * websocket resume frame and the poll request, and every websocket send is serialized through
 * SendTextSafeAsync.
 */
using System.Buffers.Binary;
using System.Text;

namespace Veltaro.PhonePad.Relay;

/// <summary>
/// outbound-only client for the veltaro relay:
/// http posts outbound frames; a long-lived websocket receives
/// inbound frames; loss of the socket degrades to long-poll after repeated failures,
/// with periodic websocket retries from poll mode.
/// </summary>
public sealed class RelayClient : IAwayRelayTransport, IRelayEnrolmentBackend, IDisposable
{
    public static readonly Uri DefaultBaseUrl = new("https://relay.veltaro.example");
    /// <summary>
    /// seconds; used as the HTTP timeout for envelope posts and route revocation.
    /// </summary>
    public const double DefaultPostTimeout = 10.0;
    /// <summary>
    /// seconds; longer than the poll wait, which is clamped to at most 20, so the server can hold a
    /// long-poll for its full wait before the client times out.
    /// </summary>
    public const double DefaultPollTimeout = 25.0;

    /// <summary>
    /// guards every mutable field below except sendGate; callbacks such as OnStatusChanged are
    /// invoked after the lock is released.
    /// </summary>
    private readonly object gate = new();
    private string macId;
    private RelayConnectionStatus status = RelayConnectionStatus.Disconnected;
    /// <summary>
    /// incremented only by RecordFailure; zeroed by a healthy frame, by
    /// ResetBackoffAndDropActiveSocket and by Disconnect.
    /// </summary>
    private int consecutiveFailures;
    /// <summary>
    /// set on each failure in the poll range; null makes ShouldRetryWebSocketFromPoll return true,
    /// so the next loop pass tries the websocket at once.
    /// </summary>
    private DateTimeOffset? inPollFallbackSince;
    private readonly Func<DateTimeOffset> now;
    /// <summary>
    /// how long before grant expiry the refresh task starts offering a newer grant on the socket.
    /// </summary>
    private readonly long grantRefreshLeadMs;
    /// <summary>
    /// the socket of the attempt in progress; the public Send* methods snapshot it and return false
    /// when it is null.
    /// </summary>
    private IRelayWebSocketConnection? activeSocket;
    private CancellationTokenSource? loopCts;
    /// <summary>
    /// non-null means the loop has been started; Start and RestartIfRunning use this as the running
    /// flag.
    /// </summary>
    private Task? loopTask;

    /// <summary>expiry (unix ms) of the grant the live websocket authenticated with; refreshed on the wire.</summary>
    private long? activeGrantExpMs;

    /// <summary>per-route highest delivered relay seq (ascending per route).</summary>
    private readonly Dictionary<string, long> cursors = new(StringComparer.Ordinal);

    /// <summary>ws sends may come from the receive loop, the ping loop, and host_register callers; never interleave frames.</summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);

    /// <summary>
    /// every collaborator is optional except the key, grant provider and route store; the default
    /// refresh lead of 300_000 ms is five minutes.
    /// </summary>
    public RelayClient(
        string macId,
        RelaySigningKeyPair signingKey,
        IRelayGrantProviding grantProvider,
        RelayRouteStore routeStore,
        IRelayHttpExecuting? httpExecutor = null,
        IRelayWebSocketFactory? wsFactory = null,
        Uri? baseUrl = null,
        RelayBackoffPolicy? backoff = null,
        Func<DateTimeOffset>? now = null,
        long grantRefreshLeadMs = 300_000L)
    {
        BaseUrl = baseUrl ?? DefaultBaseUrl;
        this.macId = macId;
        SigningKey = signingKey;
        GrantProvider = grantProvider;
        RouteStore = routeStore;
        HttpExecutor = httpExecutor ?? new HttpClientRelayHttpExecutor();
        WsFactory = wsFactory ?? new ClientWebSocketRelayFactory();
        Backoff = backoff ?? new RelayBackoffPolicy();
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        // a negative lead is clamped to 0, so the refresh window opens no later than expiry
        // itself.
        this.grantRefreshLeadMs = Math.Max(0, grantRefreshLeadMs);
    }

    public Uri BaseUrl { get; }

    /// <summary>protocol macId (account-scoped); read under gate</summary>
    public string MacId { get { lock (gate) { return macId; } } }
    public RelaySigningKeyPair SigningKey { get; }
    public IRelayGrantProviding GrantProvider { get; }
    public RelayRouteStore RouteStore { get; }
    public IRelayHttpExecuting HttpExecutor { get; }
    public IRelayWebSocketFactory WsFactory { get; }
    public RelayBackoffPolicy Backoff { get; }

    public RelayConnectionStatus Status { get { lock (gate) { return status; } } }
    public int ConsecutiveFailures { get { lock (gate) { return consecutiveFailures; } } }
    /// <summary>
    /// poll fallback counts as reachable because inbound frames still arrive through long-poll
    /// cycles.
    /// </summary>
    public bool IsReachable
    {
        get
        {
            var k = Status.Kind;
            return k is RelayConnectionStatusKind.Connected or RelayConnectionStatusKind.PollingFallback;
        }
    }

    public Action<RelayConnectionStatus>? OnStatusChanged { get; set; }
    /// <summary>
    /// awaited inline by both the receive loop and the poll cycle, so a slow handler delays reading
    /// the next frame.
    /// </summary>
    public Func<AwayRelayInboundFrame, Task>? OnInboundFrame { get; set; }

    /// <summary>desktop fingerprint and name sent as host_register on each websocket.</summary>
    public Func<(string Fingerprint, string Name)>? HostInfoProvider { get; set; }

    /// <summary>tunnel control callbacks; ct/ep/nonce/sig are passed on as opaque base64 text.</summary>
    public Action<string, string, string, string>? OnTunnelOpen { get; set; }
    public Action<string, string, string, string, string>? OnTunnelInit { get; set; }
    public Action<string, ulong, string>? OnTunnelData { get; set; }
    public Action<string, string?>? OnTunnelClose { get; set; }
    public Action<string>? OnAllTunnelsClosed { get; set; }
    /// <summary>
    /// receives the normalized expiry in unix ms from a grant_refreshed frame.
    /// </summary>
    public Action<long>? OnGrantRefreshed { get; set; }

    /// <summary>snapshot of the resume cursors (route base64url -> last delivered seq) for external persistence</summary>
    public IReadOnlyDictionary<string, long> Cursors { get { lock (gate) { return new Dictionary<string, long>(cursors, StringComparer.Ordinal); } } }

    /// <summary>seed a route cursor so a restarted client resumes instead of replaying</summary>
    public void SetCursor(byte[] routeId, long seq)
    {
        var key = RelayCoding.Base64UrlEncode(routeId);
        // seeding never lowers a cursor: with 40 stored, SetCursor(route, 30) keeps 40. A missing
        // key counts as 0, so a negative seq stores 0.
        lock (gate) { cursors[key] = Math.Max(cursors.GetValueOrDefault(key), seq); }
    }

    private void SetStatus(RelayConnectionStatus next)
    {
        bool changed;
        // compare and assign under the lock; the handler fires outside it and only on a real
        // change, so repeated identical statuses are silent.
        lock (gate) { changed = status != next; if (changed) status = next; }
        if (changed) OnStatusChanged?.Invoke(next);
    }

    /// <summary>build the five signed mac→relay headers (the request signature)</summary>
    public Dictionary<string, string> SignedMacHeaders(
        string method, string path, byte[] body, string grant, string? nonce = null,
        RelaySigningKeyPair? signingKeyOverride = null)
    {
        var key = signingKeyOverride ?? SigningKey;
        // the timestamp is in unix seconds from the injected clock, which keeps signing testable.
        var ts = now().ToUnixTimeSeconds().ToString();
        // without a caller nonce, 8 random bytes are hex-encoded, giving 16 characters.
        var resolvedNonce = string.IsNullOrEmpty(nonce) ? RelayCoding.HexEncode(RelayCoding.RandomBytes(8)) : nonce!;
        // the signature covers method, path, body, timestamp and nonce, so the query string and
        // the other headers are outside it.
        var signature = key.SignHttpRequest(method, path, body, ts, resolvedNonce);
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["X-Veltaro-Grant"] = grant,
            ["X-Veltaro-Ts"] = ts,
            ["X-Veltaro-Nonce"] = resolvedNonce,
            ["X-Veltaro-Sig"] = Convert.ToBase64String(signature),
            ["X-Veltaro-Mac-Pub"] = Convert.ToBase64String(key.PublicKeyRaw),
        };
    }

    private Uri EndpointUrl(string path, string? query = null, bool webSocket = false)
    {
        // the path and query replace whatever the base URL carried; a null query becomes empty.
        var built = new UriBuilder(BaseUrl) { Path = path, Query = query ?? "" };
        if (webSocket)
        {
            // only plain http maps to ws; every other scheme, https included, becomes wss.
            built.Scheme = string.Equals(built.Scheme, "http", StringComparison.OrdinalIgnoreCase) ? "ws" : "wss";
        }
        return built.Uri;
    }

    /// <summary>POST one frame to the relay (202 Accepted = appended; opaque to the relay)</summary>
    public async Task<AwayRelaySendResult> SendEnvelopeAsync(RelayWireEnvelope envelope)
    {
        var grant = await GrantProvider.CurrentGrantAsync().ConfigureAwait(false);
        // with no grant, no request is made and the status flips to SubscriptionRequired.
        if (string.IsNullOrEmpty(grant))
        {
            SetStatus(RelayConnectionStatus.SubscriptionRequired);
            return AwayRelaySendResult.UnauthorizedResult("missing_grant");
        }
        byte[] body;
        Dictionary<string, string> headers;
        // serialization or signing exceptions are reported as an unreachable result instead of
        // escaping to the caller.
        try
        {
            body = envelope.CanonicalJsonData();
            headers = SignedMacHeaders("POST", "/v1/env", body, grant);
            headers["Content-Type"] = "application/json";
        }
        catch
        {
            return AwayRelaySendResult.UnreachableResult("seal_header_error");
        }
        try
        {
            var (httpStatus, responseHeaders, data) = await HttpExecutor.ExecuteAsync(
                "POST", EndpointUrl("/v1/env"), headers, body, DefaultPostTimeout).ConfigureAwait(false);
            switch (httpStatus)
            {
                case 200 or 201 or 202:
                    long? seq = null;
                    // the seq in the response is optional: a non-JSON body or a non-integer seq
                    // still yields an accepted result with a null seq.
                    if (PadJson.ParseOrNothing(data) is JObj too && RelayCoding.StrictInt64(too.Get("seq")) is var s) seq = s;
                    return AwayRelaySendResult.AcceptedResult(envelope.Eid, seq);
                case 401 or 403:
                    // the error code defaults to subscription_required, but only a 403 with that
                    // code changes the status; a 401 leaves it alone.
                    var errCode = ExtractErrorCode(data) ?? "subscription_required";
                    if (httpStatus == 403 && errCode == "subscription_required") SetStatus(RelayConnectionStatus.SubscriptionRequired);
                    return AwayRelaySendResult.UnauthorizedResult(errCode);
                case 410:
                    return AwayRelaySendResult.RouteRevokedResult();
                case 429:
                    // uses the positive integer Retry-After seconds when present, otherwise 60.
                    return AwayRelaySendResult.RateLimitedResult(ExtractRetryAfter(responseHeaders) ?? 60);
                default:
                    // every other status, 5xx included, is reported as http_<code>, for example
                    // http_503.
                    return AwayRelaySendResult.UnreachableResult($"http_{httpStatus}");
            }
        }
        catch
        {
            // transport exceptions and timeouts thrown by the executor end up here.
            return AwayRelaySendResult.UnreachableResult("network_error");
        }
    }

    // --- enrolment backend ---

    public async Task<RelayEnrollResponse> EnrollRouteAsync(RelayEnrollRequest request, RelaySigningKeyPair signingKey)
    {
        var grant = await GrantProvider.CurrentGrantAsync().ConfigureAwait(false);
        if (string.IsNullOrEmpty(grant))
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.BackendFailed, "missing away grant");
        // the grant goes into the request body as well as the grant header.
        var body = request.CanonicalJson(grant);
        // signed with the key passed in, not the client's own SigningKey.
        var headers = SignedMacHeaders("POST", "/v1/route/enroll", body, grant, signingKeyOverride: signingKey);
        headers["Content-Type"] = "application/json";
        var (httpStatus, _, data) = await HttpExecutor.ExecuteAsync(
            "POST", EndpointUrl("/v1/route/enroll"), headers, body, 15).ConfigureAwait(false);
        // only 200 and 201 succeed here, unlike envelope posts, which also accept 202.
        if (httpStatus is not (200 or 201))
        {
            var code = ExtractErrorCode(data) ?? $"http_{httpStatus}";
            if (httpStatus == 403 && code == "subscription_required") SetStatus(RelayConnectionStatus.SubscriptionRequired);
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.BackendFailed, code);
        }
        // a success status with a body that is not a JSON object counts as an invalid route rather
        // than a backend failure.
        if (PadJson.ParseOrNothing(data) is not JObj obj) throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute, "non-json enroll response");
        return RelayEnrollResponse.FromJObj(obj);
    }

    public async Task RevokeRouteAsync(byte[] routeId, string macId, RelaySigningKeyPair signingKey)
    {
        var grant = await GrantProvider.CurrentGrantAsync().ConfigureAwait(false);
        if (string.IsNullOrEmpty(grant))
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.BackendFailed, "missing away grant");
        var path = "/v1/route/" + RelayCoding.Base64UrlEncode(routeId);
        // an empty byte array is signed while no body is sent, so the signature covers an empty
        // body.
        var headers = SignedMacHeaders("DELETE", path, Array.Empty<byte>(), grant, signingKeyOverride: signingKey);
        var (httpStatus, _, data) = await HttpExecutor.ExecuteAsync(
            "DELETE", EndpointUrl(path), headers, null, DefaultPostTimeout).ConfigureAwait(false);
        // any 2xx counts as success, and 404 or 410 return quietly below.
        if (httpStatus is (< 200 or > 299))
        {
            if (httpStatus is 404 or 410) return; // already gone - idempotent unbind
            var code = ExtractErrorCode(data) ?? $"http_{httpStatus}";
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.BackendFailed, code);
        }
    }

    // --------------------------- background loop ---------------------------

    /// <summary>start the long-lived loop (websocket first; poll fallback between ws retries)</summary>
    public void Start()
    {
        // the check and creation happen under the lock, so concurrent Start calls create only one
        // loop.
        lock (gate)
        {
            if (loopTask != null) return;
            loopCts = new CancellationTokenSource();
            var ct = loopCts.Token;
            loopTask = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    // While in poll fallback, the loop keeps long-polling until
                    // WsRetryFromPollSeconds have passed since fallback began, then tries one
                    // websocket. A failed attempt restarts inPollFallbackSince, so polling
                    // resumes.
                    if (Status.Kind == RelayConnectionStatusKind.PollingFallback && !ShouldRetryWebSocketFromPoll())
                    {
                        // the poll result is ignored and no delay follows; the server-held wait
                        // paces these passes.
                        await RunSinglePollCycleAsync(waitSeconds: 20, ct).ConfigureAwait(false);
                        continue;
                    }
                    double delay;
                    try { delay = await RunSingleWebSocketAttemptAsync(ct).ConfigureAwait(false); }
                    catch { delay = Backoff.Delay(1, jitterFraction: 0.5); }
                    // a delay of 0 starts the next pass immediately.
                    if (delay > 0 && !ct.IsCancellationRequested)
                    {
                        try { await Task.Delay(TimeSpan.FromSeconds(delay), ct).ConfigureAwait(false); }
                        catch (OperationCanceledException) { break; }
                    }
                }
            }, ct);
        }
    }

    /// <summary>one websocket attempt: connect, send resume cursors + host_register, read until the socket ends.
    /// returns seconds to wait before the next attempt (0 = retry immediately).</summary>
    public async Task<double> RunSingleWebSocketAttemptAsync(CancellationToken cancellationToken = default)
    {
        var grant = await GrantProvider.CurrentGrantAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(grant))
        {
            SetStatus(RelayConnectionStatus.SubscriptionRequired);
            // a missing grant waits the maximum backoff without counting as a failure.
            return Backoff.MaxSeconds;
        }
        SetStatus(RelayConnectionStatus.Connecting);
        Dictionary<string, string> headers;
        // failures before the socket exists count through RecordFailure and return its backoff.
        try { headers = SignedMacHeaders("GET", "/v1/ws", Array.Empty<byte>(), grant); }
        catch { return RecordFailure(); }
        IRelayWebSocketConnection socket;
        try { socket = await WsFactory.ConnectAsync(EndpointUrl("/v1/ws", webSocket: true), headers, cancellationToken).ConfigureAwait(false); }
        catch { return RecordFailure(); }

        lock (gate)
        {
            // publishing the socket lets the Send* methods and the reset paths reach it, and gives
            // the refresh task an expiry to read.
            activeSocket = socket;
            activeGrantExpMs = RelayCoding.DecodeGrantExpiryMs(grant);
        }
        // linked to the loop token and cancelled in the finally block, so the ping and refresh
        // tasks stop with this attempt.
        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task? pingTask = null;
        Task? refreshTask = null;
        var markedHealthy = false;
        double failureDelay;
        try
        {
            // resume cursors go out as the first frame: {resume: {route→seq}}
            var current = BuildResumeCursorMap();
            var resume = new JObj();
            foreach (var (route, seq) in current) resume.Set(route, J.N(seq));
            // for example {"resume":{"<routeBase64Url>":12}}, with one entry per active authorized
            // route.
            var helloRequest = Encoding.UTF8.GetString(PadJson.Write(J.O(("resume", resume))));
            try { await SendTextSafeAsync(socket, helloRequest, cancellationToken).ConfigureAwait(false); }
            catch { failureDelay = RecordFailure(); return failureDelay; }
            // a false result is retried when a hello or resumed frame arrives.
            var registered = await TrySendHostRegisterAsync(socket, cancellationToken).ConfigureAwait(false);

            // a non-positive ping interval disables the ping task.
            if (Backoff.PingIntervalSeconds > 0)
            {
                var pingInterval = TimeSpan.FromSeconds(Backoff.PingIntervalSeconds);
                var pingCt = attemptCts.Token;
                pingTask = Task.Run(async () =>
                {
                    while (!pingCt.IsCancellationRequested)
                    {
                        try { await Task.Delay(pingInterval, pingCt).ConfigureAwait(false); }
                        catch (OperationCanceledException) { return; }
                        try { await SendTextSafeAsync(socket, "ping", pingCt).ConfigureAwait(false); }
                        catch { return; } // socket dead: the receive loop ends this attempt
                    }
                }, pingCt);
            }

            // proactive grant refresh: ask the relay to re-sign shortly before the active grant expires
            var expMs = RelayCoding.DecodeGrantExpiryMs(grant);
            // the refresh task runs only when the grant carries an expiry that can be decoded.
            if (expMs != null)
            {
                var refreshCt = attemptCts.Token;
                var initialGrant = grant;
                refreshTask = Task.Run(async () =>
                {
                    // remembers the last grant sent so an unchanged grant is never resent.
                    var lastSent = initialGrant;
                    while (!refreshCt.IsCancellationRequested)
                    {
                        long? exp;
                        lock (gate) { exp = activeGrantExpMs; }
                        // the finally block sets the expiry to null, which also ends this task.
                        if (exp == null) return;
                        // for example, exp 1_000_000_000 with lead 300_000 and now 999_600_000
                        // gives 100_000 ms, so the task waits min(100_000, 30_000) = 30 s. It
                        // waits at most 30 s at a time, so a later expiry stored by
                        // grant_refreshed is picked up.
                        var remaining = exp.Value - grantRefreshLeadMs - now().ToUnixTimeMilliseconds();
                        if (remaining > 0)
                        {
                            try { await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(remaining, 30_000)), refreshCt).ConfigureAwait(false); }
                            catch (OperationCanceledException) { return; }
                        }
                        string? current;
                        try { current = await GrantProvider.CurrentGrantAsync(refreshCt).ConfigureAwait(false); }
                        catch (OperationCanceledException) { return; }
                        catch { current = null; }
                        // only a non-empty grant that differs from the last one sent goes out;
                        // continue skips the 5 s wait.
                        if (!string.IsNullOrEmpty(current) && !string.Equals(current, lastSent, StringComparison.Ordinal))
                        {
                            lastSent = current!;
                            var grantMsg = Encoding.UTF8.GetString(PadJson.Write(J.O(
                                ("type", J.S("grant_refresh")), ("grant", J.S(current!)))));
                            try { await SendTextSafeAsync(socket, grantMsg, refreshCt).ConfigureAwait(false); }
                            catch (OperationCanceledException) { return; }
                            catch { return; } // dead socket: the next attempt re-reads
                            continue;
                        }
                        // grant unchanged or unavailable: don't busy-wait while the near-expiry lead
                        // window holds; re-check every few seconds until the grant actually changes.
                        try { await Task.Delay(TimeSpan.FromSeconds(5), refreshCt).ConfigureAwait(false); }
                        catch (OperationCanceledException) { return; }
                    }
                }, refreshCt);
            }

            // read loop: a typed frame counts as a healthy connection (reset failures)
            while (!cancellationToken.IsCancellationRequested)
            {
                string text;
                // a socket closed by ResetBackoffAndDropActiveSocket or Disconnect makes this
                // receive throw, which ends the attempt.
                try { text = await socket.ReceiveTextAsync(cancellationToken).ConfigureAwait(false); }
                catch { break; }
                // pong arrives as plain text rather than JSON.
                if (text == "pong")
                {
                    // answer to our transport ping: the websocket is alive, so this reconnection
                    // is healthy even on routes that never push a frame
                    if (!markedHealthy)
                    {
                        markedHealthy = true;
                        MarkConnectedHealthy();
                    }
                    continue;
                }
                // non-JSON frames and frames without a string type are skipped and do not mark the
                // connection healthy.
                if (PadJson.ParseOrNothing(Encoding.UTF8.GetBytes(text)) is not JObj obj) continue;
                if (obj.Get("type") is not JStr type) continue;
                if (!markedHealthy)
                {
                    markedHealthy = true;
                    MarkConnectedHealthy();
                }
                switch (type.Value)
                {
                    case "hello":
                    case "resumed":
                        // retries host_register if the first try failed or the provider had no
                        // fingerprint yet.
                        if (!registered)
                            registered = await TrySendHostRegisterAsync(socket, cancellationToken).ConfigureAwait(false);
                        break;
                    case "grant_refreshed":
                        if (RelayCoding.StrictInt64(obj.Get("grantExpMs")) is { } refreshedExp)
                        {
                            var normalized = RelayCoding.NormalizeUnixMs(refreshedExp);
                            // Max keeps the stored expiry from moving backward; the refresh task
                            // reads it on its next pass.
                            lock (gate) { activeGrantExpMs = Math.Max(activeGrantExpMs ?? 0, normalized); }
                            OnGrantRefreshed?.Invoke(normalized);
                        }
                        break;
                    case "env":
                        if (ParseInboundEnvFrame(obj) is { } env)
                        {
                            var route = RelayCoding.Base64UrlEncode(env.RouteId);
                            // the cursor advances and the ack goes out before the handler runs, so
                            // an exception from the handler still leaves the frame acknowledged;
                            // that exception escapes the attempt and is caught by the Start loop.
                            AdvanceCursor(route, env.Seq);
                            await SendAckAsync(socket, route, env.Seq, cancellationToken).ConfigureAwait(false);
                            if (OnInboundFrame != null) await OnInboundFrame(env).ConfigureAwait(false);
                        }
                        break;
                    case "tunnel_open":
                        // requires tunnelId and phoneId; phoneEdPub and macId are passed as null
                        // when absent.
                        if (obj.Get("tunnelId") is JStr toid && obj.Get("phoneId") is JStr tophone)
                            OnTunnelOpen?.Invoke(toid.Value, tophone.Value,
                                obj.Get("phoneEdPub") is JStr op ? op.Value : null,
                                obj.Get("macId") is JStr om ? om.Value : null);
                        break;
                    case "tunnel_init":
                        // requires tunnelId, ep, nonce and sig; phoneId is optional.
                        if (obj.Get("tunnelId") is JStr iid && obj.Get("ep") is JStr iep && obj.Get("nonce") is JStr inc && obj.Get("sig") is JStr isg)
                            OnTunnelInit?.Invoke(iid.Value, obj.Get("phoneId") is JStr ip ? ip.Value : null, iep.Value, inc.Value, isg.Value);
                        break;
                    case "tunnel_data":
                        // the seq must parse as a strict unsigned 64-bit integer, otherwise the
                        // frame is dropped.
                        if (obj.Get("tunnelId") is JStr did && RelayCoding.StrictUInt64(obj.Get("seq")) is { } dseq && obj.Get("ct") is JStr dct)
                            OnTunnelData?.Invoke(did.Value, dseq, dct.Value);
                        break;
                    case "tunnel_close":
                        if (obj.Get("tunnelId") is JStr cid)
                            OnTunnelClose?.Invoke(cid.Value, obj.Get("reason") is JStr cr ? cr.Value : null);
                        break;
                    default:
                        break; // error, pong: healthy frame handled above
                }
            }

            // a connection that had been healthy ends as Disconnected with a first-level delay and
            // no failure counted; one that never produced a healthy frame counts as a failure.
            if (markedHealthy)
            {
                SetStatus(RelayConnectionStatus.Disconnected);
                failureDelay = Backoff.Delay(1, jitterFraction: 0.5);
            }
            else
            {
                failureDelay = RecordFailure();
            }
            return failureDelay;
        }
        finally
        {
            // cancel and drain the background tasks before the socket is released,
            // so a ping/refresh task never runs against a later socket
            attemptCts.Cancel();
            // the tasks' exceptions are swallowed so teardown always finishes.
            if (pingTask != null) { try { await pingTask.ConfigureAwait(false); } catch { } }
            if (refreshTask != null) { try { await refreshTask.ConfigureAwait(false); } catch { } }

            lock (gate)
            {
                // clears the field only if it still holds this attempt's socket; a reset may
                // already have cleared it.
                if (ReferenceEquals(activeSocket, socket)) activeSocket = null;
                activeGrantExpMs = null;
            }
            // tunnel state is tied to the socket, so every tunnel is reported closed when the
            // socket ends.
            OnAllTunnelsClosed?.Invoke("ws_closed"); // open tunnels die with the socket
            // closes with 1000, the websocket normal-closure code.
            socket.Close(1000, "session_end");
        }
    }

    /// <summary>transport-level liveness probe: true if the text was handed to the established websocket;
    /// the pong answer (if any) arrives later on the socket's receive loop.</summary>
    public async Task<bool> SendKeepalivePingAsync()
    {
        IRelayWebSocketConnection? socket;
        lock (gate) socket = activeSocket;
        if (socket == null)
        {
            return false;
        }
        try
        {
            await SendTextSafeAsync(socket, "ping", CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>send one host_register on the established websocket.</summary>
    public async Task<bool> SendHostRegisterAsync(
        string fingerprint,
        string name,
        CancellationToken cancellationToken = default)
    {
        // a blank fingerprint returns false without touching the socket.
        if (string.IsNullOrWhiteSpace(fingerprint)) return false;
        IRelayWebSocketConnection? socket;
        lock (gate) socket = activeSocket;
        if (socket == null) return false;
        return await SendHostRegisterOnSocketAsync(socket, fingerprint, name, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>sends a tunnel accept message on the active websocket.</summary>
    public Task<bool> SendTunnelAcceptAsync(RelayTunnelAcceptMessage accept, CancellationToken cancellationToken = default)
        => SendActiveTextAsync(accept.ToJson(), cancellationToken);

    /// <summary>per-connection ciphertext; false when there is no socket or the send fails.</summary>
    public Task<bool> SendTunnelDataAsync(string tunnelId, ulong seq, string ctBase64, CancellationToken cancellationToken = default)
        => SendActiveTextAsync(
            Encoding.UTF8.GetString(PadJson.Write(J.O(
                ("type", J.S("tunnel_data")),
                ("tunnelId", J.S(tunnelId)),
                ("seq", J.N(seq)),
                ("ct", J.S(ctBase64))))),
            cancellationToken);

    /// <summary>
    /// same envelope as tunnel_close frames received from the relay: type, tunnelId and reason.
    /// </summary>
    public Task<bool> SendTunnelCloseAsync(string tunnelId, string reason, CancellationToken cancellationToken = default)
        => SendActiveTextAsync(
            Encoding.UTF8.GetString(PadJson.Write(J.O(
                ("type", J.S("tunnel_close")),
                ("tunnelId", J.S(tunnelId)),
                ("reason", J.S(reason))))),
            cancellationToken);

    /// <summary>
    /// the socket is snapshotted under the lock and used outside it; a send error on a socket
    /// already closed returns false.
    /// </summary>
    private async Task<bool> SendActiveTextAsync(string text, CancellationToken cancellationToken)
    {
        IRelayWebSocketConnection? socket;
        lock (gate) socket = activeSocket;
        if (socket == null)
        {
            return false;
        }
        try
        {
            await SendTextSafeAsync(socket, text, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>sends host_register when the host info provider supplies a fingerprint.</summary>
    private async Task<bool> TrySendHostRegisterAsync(
        IRelayWebSocketConnection socket,
        CancellationToken cancellationToken)
    {
        var info = HostInfoProvider?.Invoke();
        // false when there is no provider, no info or an empty fingerprint; a null name falls back
        // to the default.
        if (info is not ({ Length: > 0 } fp, var name)) return false;
        return await SendHostRegisterOnSocketAsync(socket, fp, name ?? "Windows PC", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>name trimmed (default when blank), fingerprint lowercased</summary>
    private async Task<bool> SendHostRegisterOnSocketAsync(
        IRelayWebSocketConnection socket,
        string fingerprint,
        string name,
        CancellationToken cancellationToken)
    {
        // for example, "  Desk  " becomes "Desk" and a blank name becomes "Windows PC". MacId is
        // read at send time, so an updated id is used on the next register.
        var cleanName = string.IsNullOrWhiteSpace(name) ? "Windows PC" : name.Trim();
        var register = Encoding.UTF8.GetString(PadJson.Write(J.O(
            ("type", J.S("host_register")),
            ("macId", J.S(MacId)),
            ("fingerprint", J.S(fingerprint.ToLowerInvariant())),
            ("name", J.S(cleanName)))));
        try
        {
            await SendTextSafeAsync(socket, register, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>frame sends come from several loops; gate them so ws frames never interleave</summary>
    private async Task SendTextSafeAsync(IRelayWebSocketConnection socket, string text, CancellationToken cancellationToken)
    {
        // WaitAsync sits before the try block, so a cancelled wait throws without releasing a slot
        // it never took.
        await sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await socket.SendTextAsync(text, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            sendGate.Release();
        }
    }

    /// <summary>one long-poll cycle (poll fallback): deliver env frames and advance cursors;
    /// returns the number of frames delivered.</summary>
    public async Task<int> RunSinglePollCycleAsync(int waitSeconds = 20, CancellationToken cancellationToken = default)
    {
        var grant = await GrantProvider.CurrentGrantAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(grant))
        {
            SetStatus(RelayConnectionStatus.SubscriptionRequired);
            return 0;
        }
        // for example, 60 becomes 20 and 0 becomes 1.
        var wait = Math.Clamp(waitSeconds, 1, 20);
        var resume = BuildResumeCursorMap();
        var cursorObj = new JObj();
        foreach (var (route, seq) in resume) cursorObj.Set(route, J.N(seq));
        // the same cursor map as the websocket resume frame, under the key "cursors".
        var request = PadJson.Write(J.O(("cursors", cursorObj)));
        var headers = SignedMacHeaders("POST", "/v1/poll", request, grant);
        headers["Content-Type"] = "application/json";
        try
        {
            var (httpStatus, _, data) = await HttpExecutor.ExecuteAsync(
                "POST", EndpointUrl("/v1/poll", $"wait={wait}"), headers, request, DefaultPollTimeout, cancellationToken).ConfigureAwait(false);
            if (httpStatus == 204) return 0;
            if (httpStatus == 403 && ExtractErrorCode(data) == "subscription_required")
            {
                SetStatus(RelayConnectionStatus.SubscriptionRequired);
                return 0;
            }
            // other statuses return 0 without recording a failure or changing the status.
            if (httpStatus != 200) return 0;
            if (PadJson.ParseOrNothing(data) is not JObj obj || obj.Get("items") is not JArr items) return 0;
            var delivered = 0;
            foreach (var item in items.Items)
            {
                if (item is not JObj entry) continue;
                if (ParseInboundEnvFrame(entry) is not { } env) continue;
                // poll delivery sends no ack; the advanced cursor goes out with the next poll
                // request.
                AdvanceCursor(RelayCoding.Base64UrlEncode(env.RouteId), env.Seq);
                if (OnInboundFrame != null) await OnInboundFrame(env).ConfigureAwait(false);
                delivered += 1;
            }
            return delivered;
        }
        catch
        {
            // exceptions here, including cancellation and handler exceptions, yield 0.
            return 0;
        }
    }

    public bool ShouldRetryWebSocketFromPoll()
    {
        DateTimeOffset? since;
        lock (gate) since = inPollFallbackSince;
        if (since == null) return true;
        // for example, with a retry window of 60 s, 45 s in fallback gives false and 60 s gives
        // true.
        return (now() - since.Value).TotalSeconds >= Backoff.WsRetryFromPollSeconds;
    }

    /// <summary>update the protocol macId without tearing down the transport; returns whether it changed.
    /// On change with the loop running, backoff is reset and the current websocket is dropped so the
    /// next attempt uses the new identity immediately.</summary>
    public bool UpdateMacId(string nextMacId)
    {
        // surrounding whitespace is trimmed; a null or blank id is ignored and reported as
        // unchanged.
        var normalized = nextMacId?.Trim();
        if (string.IsNullOrEmpty(normalized)) return false;
        bool changed, wasLoopRunning;
        lock (gate)
        {
            changed = !string.Equals(macId, normalized, StringComparison.Ordinal);
            if (changed) macId = normalized;
            wasLoopRunning = loopTask != null;
        }
        // the socket is dropped outside the lock; the loop reconnects and the next host_register
        // carries the new id.
        if (changed && wasLoopRunning)
            ResetBackoffAndDropActiveSocket("mac_id_updated");
        return changed;
    }

    /// <summary>restart the loop if it is running</summary>
    public void RestartIfRunning()
    {
        bool running;
        lock (gate) { running = loopTask != null; }
        if (!running) return;
        // Disconnect clears loopTask, so Start creates a fresh loop; the old task is cancelled but
        // not awaited.
        Disconnect();
        Start();
    }

    /// <summary>connectivity/sleep hint: the TCP link may be a half-dead NAT path or a pre-sleep
    /// socket - reset backoff and re-attempt the websocket promptly</summary>
    public void HandleNetworkPathChanged()
    {
        ResetBackoffAndDropActiveSocket("path_changed");
    }

    public void HandleSystemDidWake()
    {
        ResetBackoffAndDropActiveSocket("system_wake");
    }

    private void ResetBackoffAndDropActiveSocket(string reason)
    {
        IRelayWebSocketConnection? socket;
        lock (gate)
        {
            consecutiveFailures = 0;
            // clearing the fallback time makes ShouldRetryWebSocketFromPoll true, so even in poll
            // fallback the loop tries the websocket next.
            inPollFallbackSince = null;
            socket = activeSocket;
            activeSocket = null; // the loop's next receive ends, then the attempt exits and reconnects
        }
        // closes with 1001 (going away) outside the lock; the pending receive fails and the
        // attempt's finally block runs.
        socket?.Close(1001, reason);
    }

    /// <summary>any healthy frame resets the failure count</summary>
    private void MarkConnectedHealthy()
    {
        lock (gate)
        {
            // a healthy frame also ends poll fallback timing.
            consecutiveFailures = 0;
            inPollFallbackSince = null;
        }
        SetStatus(RelayConnectionStatus.Connected);
    }

    /// <summary>counts one failed attempt, updates the status and returns the backoff delay for the next attempt</summary>
    private double RecordFailure()
    {
        int failures;
        RelayConnectionStatus next;
        lock (gate)
        {
            consecutiveFailures += 1;
            failures = consecutiveFailures;
            // The unavailable threshold is checked before the poll threshold, so a high failure
            // count reports Unavailable even when polling would also apply. Each failure in the
            // poll range restarts the fallback time, which the websocket retry window is measured from.
            if (failures >= Backoff.UnavailableThreshold)
                next = RelayConnectionStatus.Unavailable(failures);
            else if (failures >= Backoff.PollFallbackFailureThreshold)
            {
                inPollFallbackSince = now();
                next = RelayConnectionStatus.PollingFallback;
            }
            else
                next = RelayConnectionStatus.Disconnected;
        }
        SetStatus(next);
        // the delay grows with the failure count via the backoff policy. In Unavailable the loop
        // does not poll; it keeps attempting the websocket with this delay.
        return Backoff.Delay(failures, jitterFraction: 0.5);
    }

    /// <summary>every active authorized route maps to its cursor (0 when none)</summary>
    private Dictionary<string, long> BuildResumeCursorMap()
    {
        // the route store is read outside the lock; only Active routes are sent, and cursors kept
        // for other routes stay stored but unsent.
        var authorized = RouteStore.AuthorizedRoutes.Where(r => r.Status == RelayRouteStatus.Active).ToList();
        lock (gate)
        {
            var map = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var route in authorized)
                map[route.RouteIdBase64Url] = cursors.GetValueOrDefault(route.RouteIdBase64Url);
            return map;
        }
    }

    /// <summary>per-route monotonic advance: only a higher seq than the stored value
    /// for its route takes effect; other routes untouched</summary>
    private void AdvanceCursor(string route, long seq)
    {
        lock (gate)
        {
            // for example, with 7 stored, seq 5 keeps 7 and seq 9 stores 9.
            cursors[route] = Math.Max(cursors.GetValueOrDefault(route), seq);
        }
    }

    private async Task SendAckAsync(
        IRelayWebSocketConnection socket, string route, long seq, CancellationToken cancellationToken)
    {
        var ack = PadJson.Write(J.O(("type", J.S("ack")), ("route", J.S(route)), ("seq", J.N(seq))));
        try
        {
            await SendTextSafeAsync(socket, Encoding.UTF8.GetString(ack), cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // ack loss is harmless
        }
    }

    /// <summary>parses an env frame from websocket or poll delivery; null when a field is missing or malformed</summary>
    private static AwayRelayInboundFrame? ParseInboundEnvFrame(JObj obj)
    {
        // each required field must be present and well-formed, route and eid must decode to
        // exactly 16 bytes, and an envelope that fails to parse drops the frame.
        if (RelayCoding.StrictInt64(obj.Get("seq")) is not { } seq) return null;
        if (obj.Get("route") is not JStr r) return null;
        var routeId = RelayCoding.Base64UrlDecode(r.Value);
        if (routeId == null || routeId.Length != 16) return null;
        if (obj.Get("eid") is not JStr e) return null;
        var eid = RelayCoding.Base64UrlDecode(e.Value);
        if (eid == null || eid.Length != 16) return null;
        if (obj.Get("envelope") is not JObj env) return null;
        RelayWireEnvelope parsed;
        try { parsed = RelayWireEnvelope.FromWireObject(env); }
        catch { return null; }
        // replay is true only for a strict boolean true; a missing or malformed value means false.
        var replay = RelayCoding.StrictBool(obj.Get("replay")) == true;
        return new AwayRelayInboundFrame(seq, routeId, eid, parsed, replay);
    }

    private static string? ExtractErrorCode(byte[] data)
        => PadJson.ParseOrNothing(data) is JObj obj && obj.Get("error") is JStr s ? s.Value : null;

    /// <summary>
    /// the header name matches case-insensitively and only a positive integer counts; "0" or "abc"
    /// give null, so the caller falls back to 60.
    /// </summary>
    private static int? ExtractRetryAfter(IReadOnlyDictionary<string, string> headers)
    {
        foreach (var (k, v) in headers)
            if (string.Equals(k, "retry-after", StringComparison.OrdinalIgnoreCase) && int.TryParse(v.Trim(), out var seconds) && seconds > 0)
                return seconds;
        return null;
    }

    /// <summary>stop the long-lived loop and clear connection state</summary>
    public void Disconnect()
    {
        CancellationTokenSource? cts;
        IRelayWebSocketConnection? socket;
        lock (gate)
        {
            // loop state is cleared under the lock so Start can run again right after this
            // returns.
            cts = loopCts;
            loopCts = null;
            loopTask = null;
            socket = activeSocket;
            activeSocket = null;
            consecutiveFailures = 0;
            inPollFallbackSince = null;
        }
        // cancellation stops the loop and the linked attempt token; the running task is not
        // awaited, so an attempt's finally block may still run after this returns.
        cts?.Cancel();
        cts?.Dispose();
        socket?.Close(1000, "disconnect");
        // the status is forced to Disconnected last, after the socket is closed.
        SetStatus(RelayConnectionStatus.Disconnected);
    }

    /// <summary>
    /// disposing only disconnects; the client can be started again afterwards.
    /// </summary>
    public void Dispose() => Disconnect();
}

/*
 * Talks to a local server over HTTP and a WebSocket using one bearer token. GET helpers fetch spec
 * documents, session lists and snapshots under size caps, and PostInteraction sends a JSON body
 * and maps the reply to an envelope code. A background loop keeps a WebSocket open, subscribes to
 * sessions, answers pings and forwards decoded frames. Every URL goes through MakeURL, so requests
 * reach only loopback hosts, and callers hear about connection changes and 401 replies through the
 * callback properties, which may fire from the background loop. StartWebSocket runs that loop at
 * most once per client, StopWebSocket ends it for good, and Dispose calls StopWebSocket before
 * freeing the HTTP client.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text;

namespace Veltaro.Sessions;

public sealed class KimiCodeServerClient : IDisposable
{
    public KimiServerInstance Instance { get; }
    public Action<KimiWSInteractionFrame>? OnInteractionFrame { get; set; }
    public Action? OnDisconnect { get; set; }
    public Action? OnConnected { get; set; }
    public Action? OnUnauthorized { get; set; }
    /// <summary>
    /// Drawn from a counter shared by all instances, so values differ across clients unless one is
    /// passed to the constructor; the receive loop draws a new one before each reconnect.
    /// </summary>
    public int Generation { get; private set; }
    public bool IsConnected { get; private set; }

    private readonly object gate = new();
    private readonly string token;
    private readonly HttpClient http;
    /// <summary>
    /// Cancelled by StopWebSocket to end the receive loop, including a pending connect, receive or
    /// backoff delay.
    /// </summary>
    private CancellationTokenSource? socketLifetime;
    private Task? socketTask;
    /// <summary>
    /// Session IDs sent in the subscribe message on each connection; filled by StartWebSocket.
    /// </summary>
    private readonly HashSet<string> subscribedSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts failed or dropped connections for the backoff delay; reset to zero by an ack with
    /// code 0.
    /// </summary>
    private int reconnectAttempts;
    /// <summary>
    /// Set by StopWebSocket so any later StartWebSocket call does nothing.
    /// </summary>
    private bool stopped;
    private static int generationCounter;

    public KimiCodeServerClient(KimiServerInstance instance, string token, int? generation = null)
    {
        Instance = instance;
        this.token = token;
        Generation = generation ?? NextGeneration();
        // Redirects, cookies, proxies, ambient credentials and decompression are all turned off,
        // so each request goes straight to the given URL with only the bearer header for identity.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            UseDefaultCredentials = false,
            Credentials = null,
            AutomaticDecompression = DecompressionMethods.None,
        };
        // Passing true makes disposing http also dispose the handler; each request times out after
        // 5 seconds.
        http = new HttpClient(handler, true) { Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
    }

    private static int NextGeneration() => Interlocked.Increment(ref generationCounter);

    public void IncrementGeneration() => Generation = NextGeneration();

    public Uri? BaseURL => MakeURL("http", Instance.Host, Instance.Port);
    public Uri? WebSocketURL => MakeURL("ws", Instance.Host, Instance.Port, "/api/v1/ws");

    public static Uri? MakeURL(string scheme, string host, int port, string path = "")
    {
        // Only literal loopback hosts (127.0.0.1 / ::1) produce a URL, so
        // every fetch/subscribe/POST through this client stays on the local
        // origin.
        if ((scheme is not ("http" or "ws")) || host is not ("127.0.0.1" or "::1") || port is < 1 or > 65535)
        {
            return null;
        }
        // A format error from UriBuilder also yields null rather than throwing.
        try
        {
            var b = new UriBuilder(scheme, host, port, path);
            return b.Uri;
        }
        catch (UriFormatException)
        {
            return null;
        }
    }

    public async Task<KimiFeatureDetectionResult> FetchFeatureSpecs()
    {
        // The two specs are fetched one after the other with a 5 MiB cap each; if either fails,
        // both feature flags come back false.
        var openapi = await FetchData("/openapi.json", 5 * 1024 * 1024);
        var asyncapi = await FetchData("/asyncapi.json", 5 * 1024 * 1024);
        if (openapi == null || asyncapi == null) return new KimiFeatureDetectionResult(false, false);
        return KimiFeatureDetection.Verify(openapi, asyncapi);
    }

    public async Task<KimiSnapshotResponse?> FetchSnapshot(string sessionID)
    {
        // The ID must pass at least one of the two validators before it is escaped into the path.
        if (!KimiInteractionIdentity.IsValidSessionID(sessionID) && !KimiCodeStore.ValidSessionID(sessionID))
        {
            return null;
        }
        // The cap accepts a body of up to 2 MiB plus one byte; anything larger yields null.
        var data = await FetchData($"/api/v1/sessions/{Uri.EscapeDataString(sessionID)}/snapshot", 1024 * 1024 * 2 + 1);
        if (data == null) return null;
        return KimiSnapshotResponse.Decode(data);
    }

    public async Task<KimiServerSessionsResponse?> FetchSessions()
    {
        // Requests page_size=100; no further pages are fetched here.
        var data = await FetchData("/api/v1/sessions?page_size=100", 1024 * 1024 * 2 + 1);
        return data == null ? null : KimiServerSessionsResponse.Decode(data);
    }

    public async Task<KimiPostResult> PostInteraction(string sessionID, string interactionID, byte[] body)
    {
        // Bodies over 64 KiB, IDs failing validation and empty interaction IDs are refused without
        // a request and reported as Unknown with status 0.
        if (body.Length > 65536 || !KimiCodeStore.ValidSessionID(sessionID) || string.IsNullOrEmpty(interactionID))
        {
            return new KimiPostResult(KimiServerEnvelopeCode.Unknown, 0, null);
        }
        var rawURL = MakeURL("http", Instance.Host, Instance.Port, $"/api/v1/sessions/{Uri.EscapeDataString(sessionID)}/interactions/{Uri.EscapeDataString(interactionID)}");
        if (rawURL == null) return new KimiPostResult(KimiServerEnvelopeCode.Unknown, 0, null);
        try
        {
            using var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await http.PostAsync(rawURL, content);
            var status = (int)response.StatusCode;
            // A 401 raises OnUnauthorized before returning Unknown.
            if (status == 401)
            {
                OnUnauthorized?.Invoke();
                return new KimiPostResult(KimiServerEnvelopeCode.Unknown, status, null);
            }
            // The handler does not follow redirects, so a 3xx arrives here and is reported as
            // Unknown.
            if (status is >= 300 and < 400)
            {
                return new KimiPostResult(KimiServerEnvelopeCode.Unknown, status, null);
            }
            var responseData = await ReadBounded(response, 2 * 1024 * 1024);
            if (responseData == null) return new KimiPostResult(KimiServerEnvelopeCode.Unknown, status, null);
            using var parsed = JsonDocument.Parse(responseData, new JsonDocumentOptions { MaxDepth = 64 });
            // An integer code in the JSON body takes precedence over the HTTP status: a 404 whose
            // body has code and data.outcome still maps through FromRawValue and keeps the outcome
            // string.
            if (parsed.RootElement.TryGetProperty("code", out var codeEl) && codeEl.TryGetInt32(out var code))
            {
                string? outcome = null;
                if (parsed.RootElement.TryGetProperty("data", out var dataEl)
                    && dataEl.ValueKind == JsonValueKind.Object
                    && dataEl.TryGetProperty("outcome", out var outEl)
                    && outEl.ValueKind == JsonValueKind.String)
                {
                    outcome = outEl.GetString();
                }
                return new KimiPostResult(KimiServerEnvelopeCodeExtensions.FromRawValue(code), status, outcome);
            }
            // Without a usable code field, 404 and 409 are mapped from the status alone.
            if (status == 404) return new KimiPostResult(KimiServerEnvelopeCode.InteractionNotFound, status, null);
            if (status == 409) return new KimiPostResult(KimiServerEnvelopeCode.AlreadyResolved, status, null);
            return new KimiPostResult(KimiServerEnvelopeCode.Unknown, status, null);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or OperationCanceledException or JsonException or IOException or InvalidOperationException)
        {
            // Network failures, timeouts, malformed JSON and read errors all collapse to Unknown
            // with status 0.
            return new KimiPostResult(KimiServerEnvelopeCode.Unknown, 0, null);
        }
    }

    private async Task<byte[]?> FetchData(string path, long cap)
    {
        var rawURL = MakeURL("http", Instance.Host, Instance.Port, path);
        if (rawURL == null) return null;
        try
        {
            // ResponseHeadersRead lets the status be checked before the body is streamed through
            // ReadBounded.
            using var response = await http.GetAsync(rawURL, HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                OnUnauthorized?.Invoke();
                return null;
            }
            // Any status other than 200, including 204 and redirects, yields null.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }
            return await ReadBounded(response, cap);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    private static async Task<byte[]?> ReadBounded(HttpResponseMessage response, long cap)
    {
        // A declared Content-Length above the cap fails before any read; for example, 6 MiB
        // against the 5 MiB spec cap returns null.
        if (response.Content.Headers.ContentLength is { } contentLength && contentLength > cap) return null;
        await using var stream = await response.Content.ReadAsStreamAsync();
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        while (true)
        {
            var n = await stream.ReadAsync(buffer);
            if (n == 0) break;
            ms.Write(buffer, 0, n);
            // The check runs after each chunk of up to 80 KiB, so at most one chunk beyond the cap
            // is buffered before giving up; a body exactly at the cap passes.
            if (ms.Length > cap) return null;
        }
        return ms.ToArray();
    }

    public void StartWebSocket(IEnumerable<string> sessionIDs)
    {
        lock (gate)
        {
            // A second call while a loop exists, or any call after StopWebSocket, is ignored.
            if (socketTask != null || stopped) return;
            subscribedSessions.Clear();
            // Invalid IDs are dropped silently.
            foreach (var session in sessionIDs.Where(KimiInteractionIdentity.IsValidSessionID)) subscribedSessions.Add(session);
            socketLifetime = new CancellationTokenSource();
            // The async loop runs on this thread, still inside the lock, until its first await.
            socketTask = ReceiveWebSocket(socketLifetime.Token);
        }
    }

    private async Task ReceiveWebSocket(CancellationToken cancellation)
    {
        // Each pass builds a fresh socket, connects, subscribes, reads until the socket closes or
        // fails, then backs off and retries; only cancellation or a null URL ends the loop.
        while (!cancellation.IsCancellationRequested)
        {
            var rawURL = WebSocketURL; if (rawURL == null) return;
            using var socket = new ClientWebSocket();
            // The token is set on the handshake itself because the socket does not use the
            // HttpClient default headers.
            socket.Options.SetRequestHeader("Authorization", $"Bearer {token}");
            socket.Options.Cookies = null;
            socket.Options.Proxy = null;
            socket.Options.UseDefaultCredentials = false;
            try
            {
                await socket.ConnectAsync(rawURL, cancellation);
                IsConnected = false;
                // The subscription is sent on each new connection; with no sessions, nothing is
                // sent.
                if (subscribedSessions.Count > 0)
                {
                    var subscribe = new Dictionary<string, object?>
                    {
                        ["type"] = "subscribe",
                        ["id"] = "veltaro-subscribe",
                        ["payload"] = new Dictionary<string, object?> { ["session_ids"] = subscribedSessions.ToArray() },
                    };
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(subscribe);
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellation);
                }
                var buffer = new byte[81920];
                var message = new MemoryStream();
                while (socket.State == WebSocketState.Open && !cancellation.IsCancellationRequested)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    // Fragments are appended until EndOfMessage; a message growing beyond 1 MiB
                    // ends the read loop and leads to a reconnect.
                    message.Write(buffer, 0, result.Count);
                    if (message.Length > 1024 * 1024) break;
                    if (result.EndOfMessage)
                    {
                        var received = message.ToArray();
                        // Resets the length so the next message starts empty while reusing the
                        // same stream.
                        message.SetLength(0);
                        var response = HandleFrame(received);
                        // Only pings produce a reply, which goes back on the same socket.
                        if (response != null) await socket.SendAsync(new ArraySegment<byte>(response), WebSocketMessageType.Text, true, cancellation);
                    }
                }
            }
            catch (Exception error) when (error is WebSocketException or OperationCanceledException or IOException or InvalidOperationException)
            {
            }
            // A stop request exits without raising OnDisconnect or waiting.
            if (cancellation.IsCancellationRequested) break;
            IsConnected = false;
            OnDisconnect?.Invoke();
            reconnectAttempts += 1;
            // The delay doubles per attempt with the exponent capped at 5: attempt 1 waits 0.1 s,
            // attempt 2 waits 0.2 s, attempt 4 waits 0.8 s, and attempt 5 or later waits 1.6 s.
            var delay = TimeSpan.FromSeconds(Math.Min(2.0, 0.05 * Math.Pow(2, Math.Min(reconnectAttempts, 5))));
            try { await Task.Delay(delay, cancellation); }
            catch (OperationCanceledException) { break; }
            // Each retry draws a new Generation value after the delay.
            IncrementGeneration();
        }
    }

    private byte[]? HandleFrame(byte[] data)
    {
        try
        {
            using var document = JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 64 });
            // A ping whose nonce fits in 256 UTF-8 bytes gets a pong echoing the nonce; a longer
            // nonce gets no reply and falls through to the checks below.
            if (KimiSnapshotResponse.Text(document.RootElement, "type") == "ping" &&
                document.RootElement.TryGetProperty("payload", out var payload) &&
                KimiSnapshotResponse.Text(payload, "nonce") is { } nonce &&
                Encoding.UTF8.GetByteCount(nonce) <= 256)
            {
                var pong = new Dictionary<string, object?>
                {
                    ["type"] = "pong",
                    ["payload"] = new Dictionary<string, string> { ["nonce"] = nonce },
                };
                return JsonSerializer.SerializeToUtf8Bytes(pong);
            }
            if (KimiSnapshotResponse.Text(document.RootElement, "type") == "ack")
            {
                // An ack without an integer code counts as code 0.
                var code = document.RootElement.TryGetProperty("code", out var codeEl) && codeEl.TryGetInt32(out var integer) ? integer : 0;
                if (code == 0)
                {
                    // Only an ack with code 0 marks the client connected and resets the backoff
                    // counter.
                    IsConnected = true;
                    reconnectAttempts = 0;
                    OnConnected?.Invoke();
                }
                return null;
            }
            // Anything else goes to the frame decoder; frames it rejects are dropped.
            var frame = KimiWSInteractionFrame.Decode(data);
            if (frame != null) OnInteractionFrame?.Invoke(frame);
        }
        catch (JsonException)
        {
        }
        // Malformed JSON is ignored, so one bad message does not close the connection.
        return null;
    }

    public void StopWebSocket()
    {
        // Cancellation and task-reference invalidation happen together under
        // the lock; the old task is then waited for (bounded) outside it.
        Task? oldTask;
        lock (gate)
        {
            stopped = true;
            IsConnected = false;
            socketLifetime?.Cancel();
            oldTask = socketTask;
            socketTask = null;
        }
        // Waits at most one second; an AggregateException from a faulted task is swallowed, and a
        // task still running afterwards is left to finish on its own.
        try { oldTask?.Wait(TimeSpan.FromSeconds(1)); } catch (AggregateException) { }
    }

    public void Dispose()
    {
        StopWebSocket();
        // Disposed only after StopWebSocket has cancelled it.
        socketLifetime?.Dispose();
        http.Dispose();
    }
}

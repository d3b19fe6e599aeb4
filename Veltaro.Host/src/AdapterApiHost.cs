using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>Serves the loopback adapter API while the source itself is turned on.</summary>
public sealed class AdapterApiHost : IDisposable
{
    /// <summary>Open connections, admitted or refused.</summary>
    public const int MaxOpenConnections = 64;

    /// <summary>The request head must arrive within this.</summary>
    public static readonly TimeSpan HeadDeadline = TimeSpan.FromSeconds(2);
    /// <summary>A request is answered within this or not at all.</summary>
    public static readonly TimeSpan RequestDeadline = TimeSpan.FromSeconds(5);
    /// <summary>Leftover request bytes are drained for at most this long.</summary>
    public static readonly TimeSpan LingerDeadline = TimeSpan.FromSeconds(2);
    /// <summary>How long a connection waits for its turn on the event pump.</summary>
    public static readonly TimeSpan ReplyDeadline = TimeSpan.FromSeconds(3);
    /// <summary>One response must be written within this.</summary>
    public static readonly TimeSpan WriteDeadline = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Serve below reads Port and calls Write and Remove on the discovery file; every field after
    /// this one is read or written only under gate, except open and admitted, which are touched
    /// with Interlocked alone.
    /// </summary>
    private readonly ExternalAdapterSource source;
    private readonly Action<string> log;
    private readonly object gate = new();
    private TcpListener? listener;
    private CancellationTokenSource? lifetime;
    private Thread? acceptLoop;
    /// <summary>
    /// Counts every accepted socket, including ones refused over the cap, so it can briefly exceed
    /// MaxOpenConnections before the decrement.
    /// </summary>
    private int open;
    /// <summary>
    /// Counts only connections whose head passed HeadVerdict on an /a route; capped at 8 regardless
    /// of the open count.
    /// </summary>
    private int admitted;
    private string? token;
    private string? discoveryFile;
    private bool serving;

    public AdapterApiHost(ExternalAdapterSource source, Action<string>? log = null)
    {
        this.source = source;
        this.log = log ?? (_ => { });
    }

    /// <summary>
    /// The port this host is serving, or null before <see cref="Start"/>.
    /// </summary>
    public int? Port { get; private set; }

    /// <summary>
    /// Bind a loopback listener on <paramref name="port"/> and return the port
    /// actually bound. 0 asks the system for a free one -- what the app uses,
    /// so two Veltaros never collide. Idempotent.
    /// </summary>
    public int Start(int port = 0)
    {
        lock (gate)
        {
            if (listener is not null)
            {
                return Port!.Value;
            }
            // Loopback only, and exclusive so another process cannot bind the same port alongside
            // this one.
            var l = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
            // The backlog equals the open-connection cap, so the kernel queue is no deeper than
            // the worker pool.
            l.Start(MaxOpenConnections);
            listener = l;
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            source.SetLoopbackPort(Port);
            lifetime = new CancellationTokenSource();
            var stopToken = lifetime.Token;
            var thread = new Thread(() => AcceptLoop(l, stopToken)) { IsBackground = true, Name = "Veltaro adapter API listener" };
            thread.Start();
            acceptLoop = thread;
            // SetEnabled may have run before any listener existed; the token waits until a port is
            // known, and publishing happens here.
            if (token is not null && discoveryFile is not null)
            {
                Serve(token, discoveryFile);
            }
            return Port!.Value;
        }
    }

    /// <summary>Stop the listener and remove the discovery file. Safe twice.</summary>
    public void Stop()
    {
        Thread? thread;
        // Remove the discovery file first: a client must not read a file for a
        // listener that is about to die.
        lock (gate)
        {
            if (serving && discoveryFile is not null && token is not null)
            {
                // Only removed when serving, because the file is only written once a port exists.
                AdapterApiDiscovery.Remove(discoveryFile, token);
            }
            serving = false;
            lifetime?.Cancel();
            listener?.Stop();
            listener = null;
            Port = null;
            source.SetLoopbackPort(null);
            thread = acceptLoop;
            acceptLoop = null;
        }
        // Bounded join: if the accept thread does not end within 2 s, Stop still returns and
        // resets the source.
        thread?.Join(TimeSpan.FromSeconds(2));
        source.Reset();
    }

    public void Dispose() => Stop();

    /// <summary>A fresh token: 32 random bytes, base64url-encoded.</summary>
    public static string MakeToken()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        // Base64url without padding: 32 bytes give 43 characters, with no '+', '/' or '='.
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>
    /// The single owner of becoming serving. Turn-on publishes the token and
    /// source readiness first, writes discovery second, and marks the state
    /// serving last; turn-off clears readiness first and removes discovery
    /// only when that file still carries this token.
    /// </summary>
    public void SetEnabled(bool on, string discoveryPath)
    {
        lock (gate)
        {
            if (!on)
            {
                if (serving && discoveryFile is not null && token is not null)
                {
                    AdapterApiDiscovery.Remove(discoveryFile, token);
                }
                serving = false;
                token = null;
                discoveryFile = null;
                source.SetToken(null);
                return;
            }
            // Keep a working token when only the listener is missing.
            if (token is not null && discoveryFile == discoveryPath)
            {
                return;
            }
            if (serving && discoveryFile is not null && token is not null)
            {
                AdapterApiDiscovery.Remove(discoveryFile, token);
            }
            serving = false;
            // A token kept while the path changes is republished at the new path rather than
            // rotated.
            Serve(token ?? MakeToken(), discoveryPath);
        }
    }

    /// <summary>Rotate the token.</summary>
    public void Regenerate()
    {
        lock (gate)
        {
            if (token is null || discoveryFile is null)
            {
                return;
            }
            Serve(MakeToken(), discoveryFile);
        }
    }

    /// <summary>Must be called with the gate held.</summary>
    private void Serve(string newToken, string path)
    {
        // Without a port the token and path are stored but no file is written; Start calls back
        // here later.
        if (Port is { } port)
        {
            try
            {
                AdapterApiDiscovery.Write(path, port, newToken, null);
            }
            catch (AdapterApiDiscoveryException)
            {
                // A failed write clears the whole state, including an earlier working token, and
                // rethrows to the caller.
                if (serving && discoveryFile is not null && token is not null)
                {
                    AdapterApiDiscovery.Remove(discoveryFile, token);
                }
                serving = false;
                // Do not leave adapter readiness alive after its discovery
                // contract failed to become true.
                token = null;
                discoveryFile = null;
                source.SetToken(null);
                throw;
            }
            // The new file is written before the old one is removed, so a reader always finds at
            // least one valid file while the path moves.
            if (serving && discoveryFile is not null && discoveryFile != path && token is not null)
            {
                AdapterApiDiscovery.Remove(discoveryFile, token);
            }
            serving = true;
        }
        token = newToken;
        discoveryFile = path;
        source.SetToken(newToken);
    }

    /// <summary>
    /// What the API is doing: Off when it is not serving at all,
    /// WaitingForListener when a token exists but the listener and discovery
    /// file do not, and Serving once both do.
    /// </summary>
    public AdapterApiStatus Status
    {
        get
        {
            lock (gate)
            {
                if (token is null || discoveryFile is null)
                {
                    return new AdapterApiStatus.Off();
                }
                return serving
                    ? new AdapterApiStatus.Serving(discoveryFile)
                    : new AdapterApiStatus.WaitingForListener();
            }
        }
    }

    private void AcceptLoop(TcpListener l, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = l.AcceptTcpClient();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // Stop() closed the listener under us. The thread ends; a later
                // Start makes a new one.
                break;
            }
            // Never queue work a saturated pump cannot answer within its 3 s: a
            // connection beyond the cap is closed at once.
            if (Interlocked.Increment(ref open) > MaxOpenConnections)
            {
                Interlocked.Decrement(ref open);
                client.Dispose();
                continue;
            }
            // One thread per connection; the cap of 64 bounds the thread count.
            var thread = new Thread(() =>
            {
                try
                {
                    Serve(client);
                    CloseGracefully(client);
                }
                catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
                {
                    // A reader that went away is nobody's bug.
                }
                finally
                {
                    client.Dispose();
                    Interlocked.Decrement(ref open);
                }
            }) { IsBackground = true, Name = "Veltaro adapter connection" };
            thread.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        client.NoDelay = true;
        var socket = client.Client;
        var started = DateTime.UtcNow;
        // Starts at 64 KiB and doubles on fill; it grows to 128 KiB and then 256 KiB, and any fill
        // past 147460 bytes gets a 413.
        var buffer = new byte[64 * 1024];
        var filled = 0;
        var progress = new HttpParseProgress();
        var checkedHead = false;
        var counted = false;
        try
        {
        while (true)
        {
            var result = HttpRequestParser.Parse(buffer, filled, progress);
            // Refuse a capped request the instant its head is complete, from a
            // server-side copy of the path. The failure response goes out
            // before the body is even read, so a multi-megabyte POST to a
            // capped route is refused no matter how fast the reader reads, and
            // the cap can never flip between the headers and the dispatch.
            if (!checkedHead && progress.Head is { } head)
            {
                checkedHead = true;
                // Only the /a routes are screened and admitted; other paths end in 404 because
                // counted stays false.
                if (head.Path == "/a" || head.Path.StartsWith("/a/", StringComparison.Ordinal))
                {
                    var headRefusal = source.HeadVerdict(
                        head.Method, head.Path, head.Headers, head.Chunked, head.Length, true);
                    if (headRefusal is null)
                    {
                        // Reserve first, then refuse with 503 if that made more than 8 admitted at
                        // once.
                        if (Interlocked.Increment(ref admitted) > 8)
                        {
                            Interlocked.Decrement(ref admitted);
                            headRefusal = ExternalAdapterSource.Error(503, "limit_exceeded", "at most 8 adapter connections", null, 1);
                        }
                        else
                        {
                            counted = true;
                        }
                    }
                    if (headRefusal is not null)
                    {
                        Send(socket, headRefusal);
                        // Bound the bytes the reader can still push at us after
                        // the refusal, from the advertised length alone -- no
                        // body is ever accumulated. Chunked and oversized
                        // framing is answered but not drained.
                        var pendingInBuffer = filled - head.BodyStart;
                        // Only a declared length of at most 64 KiB is drained; larger or chunked
                        // bodies are not read at all.
                        if (!head.Chunked && head.Length <= 65536
                            && head.Length > pendingInBuffer)
                        {
                            Drain(socket, head.Length - Math.Max(0, pendingInBuffer), LingerDeadline);
                        }
                        return;
                    }
                }
            }
            switch (result)
            {
                case HttpParseResult.Failure failure:
                    Send(socket, new HttpResponse(failure.Status, $"{{\"error\":\"{failure.Reason}\"}}"));
                    return;
                case HttpParseResult.Request request:
                    // Reaching here without counted means the path was not under /a.
                    Send(socket, counted ? Submit(request.Value) : HttpResponse.NotFound);
                    return;
            }
            // Not yet -- but one client must not own a worker.
            var budget = (progress.HeadComplete ? started + RequestDeadline : started + HeadDeadline) - DateTime.UtcNow;
            if (budget <= TimeSpan.Zero)
            {
                return;
            }
            if (filled == buffer.Length)
            {
                if (buffer.Length >= 147460)
                {
                    Send(socket, new HttpResponse(413, "{\"error\":\"request too large\"}"));
                    return;
                }
                Array.Resize(ref buffer, buffer.Length * 2);
            }
            // The receive timeout is reset to the budget left each time, so repeated slow reads
            // cannot stretch past the deadline.
            socket.ReceiveTimeout = Math.Max(1, (int)Math.Ceiling(budget.TotalMilliseconds));
            int read;
            try
            {
                read = socket.Receive(buffer, filled, buffer.Length - filled, SocketFlags.None);
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
            {
                return;
            }
            if (read == 0)
            {
                return;
            }
            filled += read;
        }
        }
        finally
        {
            // Frees the adapter slot on every exit path, including exceptions caught by the
            // connection thread.
            if (counted)
            {
                Interlocked.Decrement(ref admitted);
            }
        }
    }

    private HttpResponse Submit(HttpRequest request)
    {
        HttpResponse? reply = null;
        using var ready = new ManualResetEventSlim(false);
        // The callback may run after Wait has timed out and ready has been disposed; only the
        // first reply is kept.
        if (!source.Submit(request, r =>
        {
            if (reply is null)
            {
                reply = r;
            }
            try
            {
                ready.Set();
            }
            catch (ObjectDisposedException)
            {
                // The listener gave up waiting, or stopped, before the pump
                // answered: the reply is discarded.
            }
        }))
        {
            // Submit returning false means the pump refused the work, and the reply is Busy
            // instead of a wait.
            return ExternalAdapterSource.Busy;
        }
        // A timed-out pump gives 500, and any later answer is dropped.
        return ready.Wait(ReplyDeadline) && reply is not null
            ? reply
            : ExternalAdapterSource.Error(500, "internal", "the adapter API did not answer in time", null, null);
    }

    private static void Send(Socket socket, HttpResponse response)
    {
        // Each Send call gets 3 s; a client that stops reading throws, and the connection thread
        // catches it.
        socket.SendTimeout = (int)WriteDeadline.TotalMilliseconds;
        var bytes = response.Serialized(true);
        var written = 0;
        while (written < bytes.Length)
        {
            written += socket.Send(bytes, written, bytes.Length - written, SocketFlags.None);
        }
    }

    /// <summary>
    /// Answer, then drain briefly -- closing with unread request data would turn
    /// the response into a reset on some stacks.
    /// </summary>
    private static void CloseGracefully(TcpClient client)
    {
        try
        {
            // Half-close first so the client sees the end of the response, then read for up to 500
            // ms.
            client.Client.Shutdown(SocketShutdown.Send);
        }
        catch (SocketException)
        {
            return;
        }
        Drain(client.Client, int.MaxValue, TimeSpan.FromMilliseconds(500));
    }

    /// <summary>
    /// Drain at most <paramref name="left"/> bytes for at most
    /// <paramref name="within"/>, so the reject paths cannot be turned into a
    /// pipe that keeps a thread forever.
    /// </summary>
    private static void Drain(Socket socket, int left, TimeSpan within)
    {
        var deadline = DateTime.UtcNow + within;
        var scratch = new byte[8192];
        try
        {
            while (left > 0)
            {
                var budget = deadline - DateTime.UtcNow;
                if (budget <= TimeSpan.Zero)
                {
                    return;
                }
                socket.ReceiveTimeout = Math.Max(1, (int)Math.Ceiling(budget.TotalMilliseconds));
                var read = socket.Receive(scratch, 0, Math.Min(scratch.Length, left), SocketFlags.None);
                if (read == 0)
                {
                    return;
                }
                left -= read;
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
            return;
        }
    }
}

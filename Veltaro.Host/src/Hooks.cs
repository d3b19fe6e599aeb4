/*
 * A named-pipe host accepts one hook event per connection, authenticates both ends with HMAC
 * proofs over fresh nonces, and either applies the event or hands it to a held wait, while
 * HookProtocol supplies the framing, the proofs and the client-side Send. Each connection follows
 * the same sequence: the client sends a 64-hex-digit nonce line, the server answers with its own
 * nonce and a "server" proof, the client sends one JSON frame carrying the body and a "client"
 * proof over it, and the server replies "OK". Run owns the accept loop and the single pending pipe
 * instance in next, which Dispose also releases.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Veltaro.Sessions;

namespace Veltaro.Host;

public sealed partial class HookPipeServer(
    HookEndpoint endpoint, DecisionServer decisions, Action<string> onBody, Action<string, string> onHeldBody,
    Action<string>? log = null) : IDisposable
{
    public const int MaxInstances = 64;
    public static readonly TimeSpan RequestDeadline = TimeSpan.FromSeconds(5);
    private readonly Action<string> log = log ?? (static _ => { });
    /// <summary>
    /// Both throttles are cleared on every authenticated request, so a run of identical rejections
    /// is reported through the log once a good request breaks it.
    /// </summary>
    private readonly RepeatedLogThrottle hookRejectedThrottle = new("HOOK_REJECTED", log ?? (static _ => { }));
    private readonly RepeatedLogThrottle hookBodyRejectedThrottle = new("HOOK_BODY_REJECTED", log ?? (static _ => { }));
    /// <summary>
    /// The first instance is created up front so clients can connect before Run starts; Run
    /// consumes it and later instances come from CreateInstance.
    /// </summary>
    private NamedPipeServerStream? next = PrivatePipe.Create(endpoint.Pipe, MaxInstances, true);
    public async Task Run(CancellationToken token)
    {
        var handlers = new List<Task>();
        Exception? fatal = null;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The pending instance is cleared before waiting, so cleanup after the loop never
                // disposes a pipe that a handler already owns.
                var pipe = next ?? await CreateInstance(token);
                next = null;
                // An IOException here, such as a client that vanished before the accept completed,
                // only discards that instance; any other failure ends the loop.
                try { await pipe.WaitForConnectionAsync(token); }
                catch (IOException) { pipe.Dispose(); continue; }
                catch { pipe.Dispose(); throw; }
                // Finished handlers are pruned on each accept, so the list stays near the number
                // of live connections.
                handlers.RemoveAll(t => t.IsCompleted);
                handlers.Add(Task.Run(() => Handle(pipe, token)));
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { /* clean shutdown */ }
        catch (Exception exception)
        {
            // The failure is stored so the pending instance, the decision server and every running
            // handler are settled first; the exception is then rethrown with its original stack.
            fatal = exception; // still surface; just after draining the members
        }
        next?.Dispose();
        next = null;
        decisions.Stop();
        try { await Task.WhenAll(handlers); } catch { /* members settle on their own */ }
        if (fatal is not null) ExceptionDispatchInfo.Capture(fatal).Throw();
    }

    private async Task<NamedPipeServerStream> CreateInstance(CancellationToken token)
    {
        while (true)
        {
            // On native error 231 this retries every 50 ms until an instance is available; the
            // delay throws once the token is cancelled.
            try { return PrivatePipe.Create(endpoint.Pipe, MaxInstances, false); }
            catch (Win32Exception exception) when (exception.NativeErrorCode == 231)
            {
                await Task.Delay(50, token);
            }
        }
    }

    /// <summary>
    /// The pipe is disposed when the method returns, whatever the outcome.
    /// </summary>
    private async Task Handle(NamedPipeServerStream pipe, CancellationToken token)
    {
        using (pipe)
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // One five-second deadline covers the whole handshake and frame read, so a stalled
            // client cannot hold an instance.
            deadline.CancelAfter(RequestDeadline);
            var client = await HookProtocol.ReadLine(pipe, deadline.Token);
            // Exactly 64 hex digits, the length Nonce produces from 32 random bytes.
            if (client.Length != 64 || !client.All(Uri.IsHexDigit)) throw new IOException("Invalid nonce");
            var server = HookProtocol.Nonce();
            await HookProtocol.WriteLine(pipe, JsonSerializer.Serialize(new
            {
                nonce = server, proof = HookProtocol.Proof(endpoint.Secret, "server", client, server)
            }), deadline.Token);
            var text = await HookProtocol.ReadFrame(pipe, deadline.Token, HookProtocol.MaxFrameBytes);
            using var frame = JsonDocument.Parse(text);
            var body = frame.RootElement.GetProperty("body").GetString()!;
            string proof = HookProtocol.Proof(endpoint.Secret, "client", client, server, body);
            // The client proof includes the body, so a frame whose body was altered, or whose
            // proof was made for a different nonce pair, is rejected.
            if (!HookProtocol.Matches(proof, frame.RootElement.GetProperty("proof").GetString()!)) throw new IOException("Authentication failed");
            using var doc = JsonDocument.Parse(body);
            // A body that is a JSON object with a veltaro_wait property goes to Wait with both the
            // deadline and the outer token; every other body is applied through onBody.
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("veltaro_wait", out var mode))
            {
                hookRejectedThrottle.Clear();
                await Wait(pipe, mode.GetString()!, doc.RootElement.GetProperty("veltaro_agent").GetString()!,
                    doc.RootElement.GetProperty("payload").GetString()!, deadline.Token, token);
                return;
            }
            hookRejectedThrottle.Clear();
            onBody(body);
            await HookProtocol.WriteLine(pipe, "OK", deadline.Token);
            await Drain(pipe);
        }
        catch (Exception exception) when (exception is IOException or JsonException or OperationCanceledException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            // Only the listed exception types are caught; during shutdown they are not logged.
            // Identical failures share one signature in the throttle.
            if (!token.IsCancellationRequested) hookRejectedThrottle.Record(RepeatedLogThrottle.ExceptionSignature(exception), $"HOOK_REJECTED {exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Unknown ids map to null rather than throwing.
    /// </summary>
    private static AgentKind? Agent(string id) => id switch
    {
        "claude" => AgentKind.ClaudeCode,
        "codex" => AgentKind.Codex,
        "zcode" => AgentKind.ZCode,
        "antigravity" => AgentKind.Antigravity,
        _ => null
    };

    private static async Task Drain(NamedPipeServerStream pipe)
    {
        // Gives the client up to two seconds to read the reply before the pipe is disposed;
        // timeouts and pipe errors are ignored.
        try { await Task.Run(pipe.WaitForPipeDrain).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
    }

    /// <summary>
    /// Pending instances and the decision server are released, but running handlers are not awaited
    /// here.
    /// </summary>
    public void Dispose()
    {
        next?.Dispose();
        next = null;
        decisions.Stop();
    }
}
public record HookEndpoint(string Pipe, string Secret)
{
    /// <summary>
    /// The GUID is formatted as 32 hex digits, and the secret is 64 hex digits so Proof can decode
    /// it with FromHexString.
    /// </summary>
    public static HookEndpoint New() => new($"veltaro-hooks-{Guid.NewGuid():N}", HookProtocol.Nonce());
}

public static class HookProtocol
{
    public static string StateDirectory => StateDirectoryFor(ProcessEnvironment());

    public static string StateDirectoryFor(IReadOnlyDictionary<string, string> environment) =>
        environment.GetValueOrDefault("VELTARO_STATE_DIR") ?? VeltaroVariant.DataDirectory;

    public static IReadOnlyDictionary<string, string> ProcessEnvironment() =>
        Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>().GroupBy(e => (string)e.Key).ToDictionary(g => g.Key, g => g.Select(e => (string)e.Value!).First(v => v is not null)!);

    public static string EndpointFile => Path.Combine(StateDirectory, "endpoint.json");
    /// <summary>
    /// veltaro_wait values: a question is only announced, an ask is held until its answer, and
    /// any other value is a held keypad approval.
    /// </summary>
    public const string WaitQuestion = "question";
    public const string WaitAsk = "ask";
    /// <summary>A file holding "1" tells the hook helper not to print keypad decisions.</summary>
    public static string StatusFile => Path.Combine(StateDirectory, "hook-status");
    public const int MaxBytes = 65_536;
    public const int MaxWaitBodyBytes = 2_097_152;
    public const int MaxFrameBytes = 12 * 1_048_576;
    public static string Nonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// HMAC-SHA256 keyed by the hex-decoded secret over the role, both nonces and the body joined
    /// with '|'; the role keeps a server proof from being accepted as a client proof.
    /// </summary>
    public static string Proof(string secret, string role, string client, string server, string body = "") =>
        Convert.ToHexString(HMACSHA256.HashData(Convert.FromHexString(secret), Encoding.UTF8.GetBytes($"veltaro-0.2.17|{role}|{client}|{server}|{body}")));
    public static bool Matches(string expected, string actual)
    {
        // Hex strings are compared as decoded bytes in fixed time; input that is not hex yields
        // false instead of throwing, and FixedTimeEquals returns false when the lengths differ.
        try { return actual is not null && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expected), Convert.FromHexString(actual)); }
        catch (FormatException) { return false; }
    }
    public static async Task<string> ReadLine(Stream stream, CancellationToken token)
    {
        using var data = new MemoryStream();
        var one = new byte[1];
        // Bytes are read one at a time so nothing past the newline is consumed; ReadFrame then
        // reads the next message from the same stream.
        while (await stream.ReadAsync(one, token) != 0)
        {
            if (one[0] == '\n') return new UTF8Encoding(false, true).GetString(data.ToArray());
            // Lines may hold up to MaxBytes bytes; the check runs before writing, so byte 65,537
            // throws. Invalid UTF-8 throws when decoding.
            if (data.Length >= MaxBytes) throw new IOException("Frame too large");
            data.WriteByte(one[0]);
        }
        throw new EndOfStreamException();
    }
    public static Task WriteLine(Stream stream, string value, CancellationToken token) =>
        WriteLine(stream, value, token, MaxBytes);
    public static Task WriteLine(Stream stream, string value, CancellationToken token, int maxBytes)
    {
        var bytes = Encoding.UTF8.GetBytes(value + "\n");
        // The extra byte allows for the appended newline, so a 65,536-byte value is still
        // accepted.
        if (bytes.Length > maxBytes + 1) throw new IOException("Frame too large");
        return stream.WriteAsync(bytes, token).AsTask();
    }
    public static async Task<string> ReadFrame(Stream stream, CancellationToken token, int maxBytes = MaxFrameBytes)
    {
        using var data = new MemoryStream();
        var chunk = new byte[8192];
        while (true)
        {
            int count = await stream.ReadAsync(chunk, token);
            if (count == 0) throw new EndOfStreamException();
            int newline = Array.IndexOf(chunk, (byte)'\n', 0, count);
            if (newline >= 0)
            {
                // The newline must be the last byte of the read that found it; anything after it
                // in that read means the client sent more than one frame.
                if (newline != count - 1) throw new IOException("Data after frame");
                // The limit excludes the newline; with 12 MiB already buffered, a newline at chunk
                // index 0 still passes.
                if (data.Length + newline > maxBytes) throw new IOException("Frame too large");
                data.Write(chunk, 0, newline);
                return new UTF8Encoding(false, true).GetString(data.ToArray());
            }
            if (data.Length + count > maxBytes) throw new IOException("Frame too large");
            data.Write(chunk, 0, count);
        }
    }
    /// <summary>
    /// Sends one observed hook event to the running host over the HMAC handshake and returns whether the host
    /// answered "OK". Nothing is held: the host only applies the event to its sessions.
    /// </summary>
    public static async Task<bool> Send(string body, CancellationToken token)
    {
        // The endpoint file supplies the pipe name and shared secret written by the host.
        var endpoint = JsonSerializer.Deserialize<HookEndpoint>(await File.ReadAllTextAsync(EndpointFile, token))!;
        using var pipe = new NamedPipeClientStream(".", endpoint.Pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(token);
        var client = Nonce();
        await WriteLine(pipe, client, token);
        using var hello = JsonDocument.Parse(await ReadLine(pipe, token));
        var server = hello.RootElement.GetProperty("nonce").GetString()!;
        // A host that cannot prove the shared secret gets nothing.
        if (!Matches(Proof(endpoint.Secret, "server", client, server), hello.RootElement.GetProperty("proof").GetString()!)) return false;
        // The frame limit is MaxFrameBytes here rather than the default line limit, so large
        // bodies can be sent.
        await WriteLine(pipe, JsonSerializer.Serialize(new { body, proof = Proof(endpoint.Secret, "client", client, server, body) }), token, MaxFrameBytes);
        return await ReadLine(pipe, token) == "OK";
    }
}

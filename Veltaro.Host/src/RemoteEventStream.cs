using System.Diagnostics;
using System.Text.Json;

namespace Veltaro.Host;

/// <summary>
/// The persistent Remote Hosts list: the aliases the user added and, per alias, the Codex homes
/// its reader watches. Kept as one JSON file in the state directory.
/// </summary>
public sealed class RemoteHostsStore(string? path = null)
{
    private readonly string path = path ?? Path.Combine(HookProtocol.StateDirectory, "remote-hosts.json");
    private readonly object gate = new();

    private sealed record Document(string[] Hosts, Dictionary<string, string[]> CodexHomes);

    public string[] Hosts { get { lock (gate) return Read().Hosts; } }

    public Dictionary<string, string[]> CodexHomes { get { lock (gate) return Read().CodexHomes; } }

    /// <summary>Adding an alias that is already listed changes nothing.</summary>
    public void Add(string alias)
    {
        lock (gate)
        {
            var document = Read();
            if (!document.Hosts.Contains(alias)) Write(document with { Hosts = [.. document.Hosts, alias] });
        }
    }

    /// <summary>Forgets the alias and its homes.</summary>
    public void Remove(string alias)
    {
        lock (gate)
        {
            var document = Read();
            document.CodexHomes.Remove(alias);
            Write(document with { Hosts = document.Hosts.Where(h => h != alias).ToArray() });
        }
    }

    /// <summary>A missing or unreadable file is an empty list, so a damaged file never stops the host.</summary>
    private Document Read()
    {
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<Document>(File.ReadAllText(path)) is { } read)
                return new(read.Hosts ?? [], read.CodexHomes ?? new());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        return new([], new());
    }

    private void Write(Document document)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        ClaudeHooks.AtomicWrite(path, JsonSerializer.Serialize(document));
    }
}

/// <summary>
/// Reconnect delays shared by every stream: doubling from one second up to a minute. Each
/// stream counts its own failures.
/// </summary>
public sealed class RemoteBackoff
{
    public const double Initial = 1, Maximum = 60;

    public double Delay(int failures) => Math.Min(Maximum, Initial * Math.Pow(2, Math.Max(0, failures - 1)));
}

/// <summary>
/// Keeps one `ssh alias command` child alive for a remote host and turns its NDJSON output into
/// hook events. A child that ends is relaunched after the backoff; one that stayed up for
/// <c>connectedAfter</c> seconds counts as connected and resets the backoff.
/// </summary>
public sealed class RemoteEventStream(
    string alias, string executable, string[] arguments, byte[] standardInput, Func<bool> permitted,
    IRemoteProcessLauncher launcher, RemoteBackoff backoff, double connectedAfter, Func<double>? clock)
{
    /// <summary>Kind is "connecting", "connected", "disconnected" or "stopped"; RetryIn and Reason describe a disconnect.</summary>
    public sealed record StreamState(string Kind, double RetryIn = 0, string Reason = "");

    private const int ReasonBytes = 1024;
    private readonly Func<double> clock = clock ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
    private readonly object gate = new();
    private CancellationTokenSource? lifetime;
    private IRemoteProcess? child;
    private StreamState state = new("stopped");

    public string Alias => alias;
    public StreamState State { get { lock (gate) return state; } }
    public Action<RemoteHookEvent>? OnEvent;
    public Action<StreamState>? OnStateChange;

    /// <summary>The ssh arguments the installers use too: no prompts, no terminal.</summary>
    public static string[] SshArguments(string alias, string remoteCommand) => RemoteInstaller.SshArguments(alias, remoteCommand);

    public void Start()
    {
        CancellationToken token;
        lock (gate)
        {
            if (lifetime is not null) return;
            lifetime = new CancellationTokenSource();
            token = lifetime.Token;
        }
        _ = Task.Run(() => Loop(token));
    }

    /// <summary>Ends the child it launched too, so no ssh outlives the stream.</summary>
    public void Stop()
    {
        IRemoteProcess? running;
        lock (gate)
        {
            lifetime?.Cancel();
            lifetime = null;
            running = child;
        }
        running?.Dispose();
        SetState(new("stopped"));
    }

    private void SetState(StreamState next)
    {
        lock (gate)
        {
            if (state == next) return;
            state = next;
        }
        OnStateChange?.Invoke(next);
    }

    private async Task Loop(CancellationToken token)
    {
        int failures = 0;
        while (!token.IsCancellationRequested && permitted())
        {
            SetState(new("connecting"));
            string reason;
            double started = clock();
            try
            {
                using var process = launcher.Launch(executable, arguments, standardInput);
                lock (gate) child = process;
                var errors = ReadErrors(process.Stderr, token);
                var lines = ReadLines(process.Stdout, token);
                process.FeedStandardInput();
                _ = Task.Delay(TimeSpan.FromSeconds(connectedAfter), token)
                    .ContinueWith(t => { if (!t.IsCanceled && !lines.IsCompleted && !token.IsCancellationRequested) SetState(new("connected")); },
                        TaskScheduler.Default);
                int status;
                // Stop disposes the child, which kills it; the wait then ends with the token.
                try { status = await process.WaitForExitAsync(token); }
                catch (OperationCanceledException) { break; }
                await lines;
                var text = (await errors).Trim();
                reason = text.Length > 0 ? text[(text.LastIndexOf('\n') + 1)..] : $"ssh exited with status {status}";
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException
                or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
            {
                reason = exception.Message;
            }
            if (token.IsCancellationRequested) break;
            failures = clock() - started >= connectedAfter ? 1 : failures + 1;
            var delay = backoff.Delay(failures);
            SetState(new("disconnected", delay, reason));
            try { await Task.Delay(TimeSpan.FromSeconds(delay), token); }
            catch (OperationCanceledException) { break; }
        }
        if (!token.IsCancellationRequested) SetState(new("stopped"));
    }

    /// <summary>One event per line; malformed or oversized lines are skipped, the stream reads on.</summary>
    private Task ReadLines(Stream stdout, CancellationToken token) => Task.Run(async () =>
    {
        var line = new MemoryStream();
        bool oversized = false;
        var buffer = new byte[65536];
        int count;
        try
        {
            while ((count = await stdout.ReadAsync(buffer, token)) > 0)
            {
                for (int start = 0; start < count;)
                {
                    int newline = Array.IndexOf(buffer, (byte)'\n', start, count - start);
                    int end = newline < 0 ? count : newline;
                    if (!oversized && line.Length + end - start <= RemoteSpoolParser.MaxLineBytes) line.Write(buffer, start, end - start);
                    else oversized = true;
                    if (newline < 0) break;
                    if (!oversized && RemoteSpoolParser.Parse(line.GetBuffer().AsSpan(0, (int)line.Length), alias) is { } incoming)
                        OnEvent?.Invoke(incoming);
                    line.SetLength(0);
                    oversized = false;
                    start = newline + 1;
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException) { }
    }, CancellationToken.None);

    /// <summary>The tail of standard error, the reason shown when the connection drops.</summary>
    private static Task<string> ReadErrors(Stream stderr, CancellationToken token) => Task.Run(async () =>
    {
        var tail = new List<byte>();
        var buffer = new byte[4096];
        int count;
        try
        {
            while ((count = await stderr.ReadAsync(buffer, token)) > 0)
            {
                tail.AddRange(buffer.AsSpan(0, count));
                if (tail.Count > ReasonBytes) tail.RemoveRange(0, tail.Count - ReasonBytes);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException) { }
        return System.Text.Encoding.UTF8.GetString(tail.ToArray());
    }, CancellationToken.None);
}

/// <summary>Starts the real ssh child: redirected pipes, no window, no shell.</summary>
public sealed class SystemRemoteProcessLauncher : IRemoteProcessLauncher
{
    public IRemoteProcess Launch(string executable, string[] arguments, byte[] standardInput)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return new SystemRemoteProcess(Process.Start(info) ?? throw new InvalidOperationException("ssh did not start"), standardInput);
    }

    private sealed class SystemRemoteProcess(Process process, byte[] standardInput) : IRemoteProcess
    {
        public Stream Stdout => process.StandardOutput.BaseStream;
        public Stream Stderr => process.StandardError.BaseStream;

        /// <summary>The whole input, then end of file: both sh -s and python3 - wait for it.</summary>
        public void FeedStandardInput() => Task.Run(() =>
        {
            try
            {
                process.StandardInput.BaseStream.Write(standardInput);
                process.StandardInput.Close();
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException) { }
        });

        public async Task<int> WaitForExitAsync(CancellationToken token)
        {
            await process.WaitForExitAsync(token);
            return process.ExitCode;
        }

        public void Dispose()
        {
            try { if (!process.HasExited) process.Kill(true); }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            process.Dispose();
        }
    }
}

/*
 * Keeps an IHostRuntime running until the token is cancelled, restarting it after each crash with
 * a stepped delay. It exposes State, the crash count, the last error and timestamped log lines
 * through the Log event. A normal return from Run ends supervision with no restart.
 */
namespace Veltaro.Host;

public sealed class RuntimeSupervisor
{
    private readonly IHostRuntime runtime;
    private readonly TimeSpan[] backoff;
    private readonly Func<TimeSpan, CancellationToken, Task> delayAsync;
    public string State { get; private set; } = "Stopped";
    public RuntimeSupervisor(IHostRuntime runtime, TimeSpan[]? backoffSteps = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.runtime = runtime;
        delayAsync = delay ?? Task.Delay;
        // The default delays are 1, 2, 5 and 10 seconds, and the delay function can be replaced so
        // callers control the waiting.
        backoff = backoffSteps ?? [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10)];
    }
    public IHostRuntime Runtime => runtime;
    public int Crashes { get; private set; }
    public Exception? LastFault { get; private set; }
    public event Action<string>? Log;
    private void Emit(string message) => Log?.Invoke($"{DateTimeOffset.UtcNow:O} {message}");

    public async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            Emit($"RUNTIME_START attempt={Crashes + 1}");
            State = "Running";
            try { await runtime.Run(token); break; }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception error)
            {
                Crashes++; LastFault = error; State = "Crashed";
                Emit($"RUNTIME_CRASH attempt={Crashes} {error.GetType().Name}: {error.Message}");
                // Crash n waits backoff[min(n, length) - 1]. With the defaults, the first crash
                // waits 1 s, the second 2 s, and the fourth and later 10 s, because Crashes is
                // never reset.
                var delay = backoff[Math.Min(Crashes, backoff.Length) - 1];
                Emit($"RUNTIME_BACKOFF seconds={delay.TotalSeconds}");
                // Cancellation during the wait leaves the loop, so State still ends as Stopped.
                try { await delayAsync(delay, token); } catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                State = "Restarting";
            }
        }
        Emit("RUNTIME_STOPPED"); State = "Stopped";
    }
}

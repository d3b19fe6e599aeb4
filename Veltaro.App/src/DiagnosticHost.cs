using Veltaro.Host;
using Veltaro.PhonePad;

namespace Veltaro.App;

/// Headless diagnostic run: logs to app.log and runs the host service for a bounded number of seconds (default 30).
internal static class DiagnosticHost
{
    public static async Task Run(string[] args)
    {
        // A missing value after --seconds or a non-integer throws from the indexing or int.Parse
        // rather than falling back to 30.
        var seconds = Array.IndexOf(args, "--seconds") is var i and >= 0 ? int.Parse(args[i + 1]) : 30;
        // Runs are limited to between 1 and 600 seconds.
        if (seconds is < 1 or > 600) throw new ArgumentOutOfRangeException(nameof(seconds));
        PrivatePipe.ProtectDirectory(HookProtocol.StateDirectory);
        var log = Path.Combine(HookProtocol.StateDirectory, "app.log");
        // An existing log that is a reparse point is refused, so writes cannot be redirected to
        // another file.
        if (File.Exists(log) && (File.GetAttributes(log) & FileAttributes.ReparsePoint) != 0) throw new IOException("Log is a reparse point");
        using var appLog = AppLog.For(log, 20 * 1024 * 1024);
        // Policy events and host log lines can arrive on different threads, so every write shares
        // one lock.
        var sync = new object();
        using var policy = new EnterprisePolicy();
        void WriteLogLine(string value)
        {
            lock (sync) appLog.WriteLine(value);
        }

        policy.Changed += () => WriteLogLine($"{DateTimeOffset.UtcNow:O} POLICY RemoteHostsAllowed={policy.RemoteHostsAllowed}");
        WriteLogLine($"{DateTimeOffset.UtcNow:O} DIAGNOSTIC_HOST Veltaro version=1.4.2 AUMID=com.veltaro.app");
        // The policy is logged once up front because Changed fires only on later changes.
        WriteLogLine($"{DateTimeOffset.UtcNow:O} POLICY RemoteHostsAllowed={policy.RemoteHostsAllowed}");
        // The host as the host's own Program starts it: off Windows, with its stand-ins handed in.
        var service = global::Program.NewHost();
        service.Log += WriteLogLine;
        service.PhonePad.SetAvailability(PadHostStateKind.Starting);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        // Only cancellation from the timer counts as a normal end; any other cancellation or error
        // propagates.
        try { await service.Run(stop.Token); }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }
}

using System.Text.Json;
using System.Security.Cryptography;

using Veltaro.Host;
using Veltaro.PhonePad.Windows;
using Veltaro.Stubs.WindowsStandIns;

internal class Program
{
    internal static async Task Main(string[] args)
    {
        // Hook editing runs and exits before the host starts, so these flags never start the
        // device loop.
        if (AgentHooks.TryEdit(args)) return;
        if (args.Contains("--install-claude-hooks") || args.Contains("--uninstall-claude-hooks"))
        {
            Console.WriteLine(ClaudeHooks.Edit(ClaudeHooks.ConfigDirectory, ClaudeHooks.HelperPath, args.Contains("--install-claude-hooks")));
            return;
        }

        using var stop = new CancellationTokenSource();
        // Cancelling the event keeps the process alive long enough for Run to unwind through the
        // token instead of being killed.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        var seconds = Array.IndexOf(args, "--seconds");
        // The value after --seconds must be an integer; a missing or non-numeric value throws
        // before the service starts.
        if (seconds >= 0) stop.CancelAfter(TimeSpan.FromSeconds(int.Parse(args[seconds + 1])));
        var service = NewHost();
        service.Log += Console.WriteLine;
        try
        {
            await service.Run(stop.Token);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// The host as this program starts it. Off Windows the phone pad's construction would open the
    /// Network List Manager (COM), the registry policy and the DPAPI relay key store, none of which
    /// exists there, so its runtime is built as HostService builds it but with stand-ins handed in.
    /// The phone pad stays off in such a run: it needs an account, which only the app attaches.
    /// The remote hosts' OpenSSH client there is the `ssh` found on PATH, not the Windows one.
    /// </summary>
    internal static HostService NewHost()
    {
        if (OperatingSystem.IsWindows()) return new HostService();
        HostService? service = null;
        var ssh = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(directory => Path.Combine(directory, "ssh")).FirstOrDefault(File.Exists);
        service = new HostService(remoteHosts: new RemoteHostsController(executable: ssh), phonePad: new PhonePadRuntime(
            onContact: (control, down) => service!.DeliverPhoneContact(control, down),
            // HostService's own log is private; its lines carry the same UTC timestamp.
            log: line => Console.WriteLine($"{DateTimeOffset.UtcNow:O} {line}"),
            onInput: (control, down, ticket) => service!.DeliverPhoneContact(control, down, ticket),
            onInputAway: (control, down, ticket, away) => service!.DeliverPhoneContact(control, down, ticket, away),
            hostConfiguration: new PhonePadHostConfiguration { NetworkCategories = new NoNetworkList(), Policy = new NoPolicyRegistry() },
            awayKeyStorage: new MemoryRelayKeys()));
        return service;
    }
}

using System.Text.Json;
using System.Security.Cryptography;

using Veltaro.Host;

internal class Program
{
    private static async Task Main(string[] args)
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
        var service = new HostService();
        service.Log += Console.WriteLine;
        try
        {
            await service.Run(stop.Token);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
    }
}

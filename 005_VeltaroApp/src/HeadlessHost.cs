using Veltaro.Host;

namespace Veltaro.App;

/// <summary>
/// --headless: the host service with no UI, as the host's own executable runs it. Ctrl+C stops it;
/// --seconds N stops it after N seconds. Lines go to the console.
/// </summary>
internal static class HeadlessHost
{
    public static async Task Run(string[] args)
    {
        using var stop = new CancellationTokenSource();
        // Cancelling the event keeps the process alive until Run unwinds through the token.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        var seconds = Array.IndexOf(args, "--seconds");
        // A missing or non-numeric value throws before the service starts, as in the host.
        if (seconds >= 0) stop.CancelAfter(TimeSpan.FromSeconds(int.Parse(args[seconds + 1])));
        // The host as the host's own Program starts it: off Windows, with its stand-ins handed in.
        var service = global::Program.NewHost();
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

using Veltaro.Host;

namespace Veltaro.App;

/// <summary>Where the hooks deliver: the state directory, the helper and the host's hook server.</summary>
public sealed record HookEndpointFacts(string StateDirectory, string HelperPath, bool HelperExists,
    bool EndpointPublished, bool ServerRunning, string? ServerError);

/// <summary>One agent as the check sees it: found on this computer, and whether Veltaro's hooks
/// are in its configuration.</summary>
public sealed record HookAgentFacts(string Id, string Name, bool Found, bool HooksInstalled);

/// <summary>One line of the connection check.</summary>
public sealed record HookDiagnosticRow(HookDiagnosticState State, string Label, string? Context = null);

/// <summary>The connection check's lines, in the order they were checked.</summary>
public sealed record HookDiagnosticsResult(IReadOnlyList<HookDiagnosticRow> Rows);

/// <summary>The "Check connections" diagnosis of the hook path, from helper to host.</summary>
public static class HookDiagnostics
{
    public static async Task<HookDiagnosticsResult> RunAsync(IHookDiagnosticsSource source)
    {
        var rows = new List<HookDiagnosticRow>();
        var endpoint = source.Endpoint();
        rows.Add(endpoint.HelperExists
            ? new(HookDiagnosticState.Pass, "Hook helper found", endpoint.HelperPath)
            : new(HookDiagnosticState.Fail, "Hook helper missing", endpoint.HelperPath));
        rows.Add(endpoint.ServerRunning
            ? new(HookDiagnosticState.Pass, "Hook server running")
            : new(HookDiagnosticState.Fail, "Hook server not running", endpoint.ServerError));
        rows.Add(endpoint.EndpointPublished
            ? new(HookDiagnosticState.Pass, "Endpoint published", endpoint.StateDirectory)
            : new(HookDiagnosticState.Warning, "No endpoint file", endpoint.StateDirectory));
        // A stuck pipe must not hold the check: five seconds, as a hook's own deadline.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        string problem;
        try
        {
            problem = await source.Ping(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            problem = "no answer within 5 seconds";
        }
        rows.Add(string.IsNullOrEmpty(problem)
            ? new(HookDiagnosticState.Pass, "Host answered")
            : new(HookDiagnosticState.Fail, "Host did not answer", problem));
        foreach (var agent in source.Agents().Where(a => a.Found))
            rows.Add(agent.HooksInstalled
                ? new(HookDiagnosticState.Pass, $"{agent.Name}: hooks installed")
                : new(HookDiagnosticState.Warning, $"{agent.Name}: hooks not installed"));
        if (source.LastDeliveryError() is { } error)
            rows.Add(new(HookDiagnosticState.Warning, HookDeliveryLog.LastErrorLine(error)));
        return new HookDiagnosticsResult(rows);
    }
}

/// <summary>The check's facts on this computer, from the running host and the state directory.</summary>
public sealed class LocalHookDiagnosticsSource : IHookDiagnosticsSource
{
    private readonly HostService host;
    private readonly string stateDirectory;
    private readonly string helperPath;

    public LocalHookDiagnosticsSource(HostService host, string stateDirectory, string helperPath)
    {
        this.host = host;
        this.stateDirectory = stateDirectory;
        this.helperPath = helperPath;
    }

    public HookEndpointFacts Endpoint() => new(stateDirectory, helperPath, File.Exists(helperPath),
        File.Exists(Path.Combine(stateDirectory, Path.GetFileName(HookProtocol.EndpointFile))),
        host.HookServerRunning, host.HookServerError);

    /// <summary>Sends the hook helper's own ping through the endpoint file and the signed pipe
    /// handshake: empty when the host answered OK, otherwise what went wrong.</summary>
    public async Task<string> Ping(CancellationToken token)
    {
        var body = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["hook_event_name"] = "VeltaroPing",
            ["veltaro_agent"] = "claude",
        });
        try
        {
            return await HookProtocol.Send(body, token) ? "" : "The host did not answer OK";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                      or KeyNotFoundException or InvalidOperationException or TimeoutException)
        {
            return e.Message;
        }
    }

    public IReadOnlyList<HookAgentFacts> Agents() => AgentHooks.Detect()
        .Select(d => new HookAgentFacts(d.Id, d.Name, d.Installed, InstalledHooks.IsInstalled(d.Id)))
        .ToList();

    public HookDeliveryLog.Entry LastDeliveryError() => HookDeliveryLog.LastEntry(HookDeliveryLog.PathIn(stateDirectory));
}

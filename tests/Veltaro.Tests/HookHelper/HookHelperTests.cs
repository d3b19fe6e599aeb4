using System.Diagnostics;
using System.Text.Json;
using Veltaro.Host;
using Veltaro.Sessions;
using Xunit;

namespace Veltaro.Tests.HookHelper;

/// <summary>The hook helper run as the agents run it, against a HookPipeServer listening in the test.</summary>
public class HookHelperTests
{
    private static async Task<int> RunHelper(string state, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Veltaro.HookHelper.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["VELTARO_STATE_DIR"] = state;
        using var helper = Process.Start(start)!;
        helper.StandardInput.Close();
        await helper.StandardOutput.ReadToEndAsync();
        await helper.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return helper.ExitCode;
    }

    [Fact]
    public async Task ChecksTheHostAndRefusesUnknownArguments()
    {
        var state = Directory.CreateTempSubdirectory("veltaro-helper-").FullName;
        Assert.Equal(1, await RunHelper(state, "--check-hook"));
        Assert.Equal(64, await RunHelper(state, "--bogus"));

        // Observing and holding through the helper run in HostRunTests, against the whole host.
        var endpoint = HookEndpoint.New();
        using var decisions = new DecisionServer();
        using var server = new HookPipeServer(endpoint, decisions, _ => { }, (_, _) => { });
        using var stop = new CancellationTokenSource();
        var run = server.Run(stop.Token);
        File.WriteAllText(Path.Combine(state, "endpoint.json"), JsonSerializer.Serialize(endpoint));

        Assert.Equal(0, await RunHelper(state, "--check-hook"));
        stop.Cancel();
        await run;
    }
}

using System.Diagnostics;
using System.Text.Json;
using Veltaro.Host;
using Veltaro.Sessions;
using Xunit;

namespace Veltaro.Tests.HookHelper;

/// <summary>The hook helper run as the agents run it, against a HookPipeServer listening in the test.</summary>
public class HookHelperTests
{
    private static async Task<(int Code, string Output)> RunHelper(string state, string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Veltaro.HookHelper.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["VELTARO_STATE_DIR"] = state;
        using var helper = Process.Start(start)!;
        await helper.StandardInput.WriteAsync(input);
        helper.StandardInput.Close();
        var output = await helper.StandardOutput.ReadToEndAsync();
        await helper.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return (helper.ExitCode, output);
    }

    [Fact]
    public async Task ObservesChecksAndWaitsForTheKeypad()
    {
        var state = Directory.CreateTempSubdirectory("veltaro-helper-").FullName;
        Assert.Equal(1, (await RunHelper(state, "", "--check-hook")).Code);
        Assert.Equal(64, (await RunHelper(state, "", "--bogus")).Code);

        var endpoint = HookEndpoint.New();
        var sessions = new Veltaro.Host.Sessions();
        var held = new TaskCompletionSource<HeldApproval>();
        using var decisions = new DecisionServer(approvalPolicy: _ => true,
            onApproval: e => { if (e is ApprovalServerEvent.Held h) held.TrySetResult(h.Info); });
        using var server = new HookPipeServer(endpoint, decisions, body => { lock (sessions) sessions.Apply(body); }, (_, _) => { });
        using var stop = new CancellationTokenSource();
        var run = server.Run(stop.Token);
        File.WriteAllText(Path.Combine(state, "endpoint.json"), JsonSerializer.Serialize(endpoint));

        Assert.Equal(0, (await RunHelper(state, "", "--check-hook")).Code);
        await RunHelper(state, """{"session_id":"s1","hook_event_name":"UserPromptSubmit","prompt":"hi","cwd":"/tmp"}""", "--veltaro-claude-hook");
        lock (sessions) Assert.Contains(sessions.Tracker.Sessions, s => s.Id == "s1");

        var wait = RunHelper(state, """{"session_id":"s1","hook_event_name":"PermissionRequest","tool_name":"Bash","tool_input":{"command":"ls"},"cwd":"/tmp"}""",
            "--veltaro-claude-hook", "--wait", "approval");
        var request = await held.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(ApprovalDecisionOutcome.Delivered, decisions.DeliverApprovalDecision(request.RequestID, true));
        Assert.Contains("\"behavior\":\"allow\"", (await wait).Output);
        stop.Cancel();
        await run;
    }
}

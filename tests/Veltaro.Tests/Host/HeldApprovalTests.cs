using System.Text.Json;
using Veltaro.Host;
using Veltaro.PhonePad.Windows;
using Veltaro.Stubs.WindowsStandIns;
using Xunit;

namespace Veltaro.Tests.Host;

public class HeldApprovalTests
{
    [Theory]
    [InlineData(true, """{"decision":"allow"}""")]
    [InlineData(false, """{"decision":"deny",""")]
    public async Task AHeldPermissionRequestIsAnsweredWhenTheKeypadDecides(bool allow, string expected)
    {
        var state = Directory.CreateTempSubdirectory("veltaro-held-").FullName;
        using var host = new HostService(displayValue: _ => null, stateDirectory: state,
            keypadSeams: new KeypadController.Seams { RunDecision = work => work(), Open = _ => { } },
            // The stand-ins Program.NewHost hands in off Windows, where COM, the registry and DPAPI are missing.
            phonePad: new PhonePadRuntime(awayKeyStorage: new MemoryRelayKeys(), hostConfiguration:
                new PhonePadHostConfiguration { NetworkCategories = new NoNetworkList(), Policy = new NoPolicyRegistry() }));
        // Joined as HostService.Run joins them.
        var endpoint = HookEndpoint.New();
        using var server = new HookPipeServer(endpoint, host.Decisions, host.ApplyHookForTest, host.ApplyHeldForTest);
        using var stop = new CancellationTokenSource();
        var run = server.Run(stop.Token);
        var payload = """{"session_id":"s1","hook_event_name":"PermissionRequest","tool_name":"Bash","tool_input":{"command":"ls"},"cwd":"/tmp"}""";
        var reply = HookPipeServerTests.Send(endpoint, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["veltaro_wait"] = "approval", ["veltaro_agent"] = "claude", ["payload"] = payload,
        }));

        // The keypad sees the waiting session, focuses it and decides from the pane.
        var keypad = host.Keypad;
        for (int i = 0; i < 200 && !host.TrackerSessions.Any(s => s.PendingApproval is not null); i++) await Task.Delay(50);
        keypad.Update(new KeypadSettings(), host.TrackerSessions);
        keypad.FocusFirstWaiting();
        var session = keypad.FocusHeaderTarget()!;
        var presented = PanePresentedApproval.From(session.Uid, session.PendingApproval!);
        var result = allow ? keypad.PaneFocusAllow(null, presented) : keypad.PaneFocusDeny(presented);

        Assert.Equal(KeypadController.PaneKeyResult.Dispatched, result);
        Assert.StartsWith(expected, await reply);
        stop.Cancel();
        await run;
    }
}

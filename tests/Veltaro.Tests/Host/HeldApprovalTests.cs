using System.Text.Json;
using Veltaro.Host;
using Veltaro.PhonePad.Relay;
using Veltaro.PhonePad.Windows;
using Xunit;

namespace Veltaro.Tests.Host;

public class HeldApprovalTests
{
    /// <summary>No networks and no policy: the defaults read COM and the registry, Windows-only.</summary>
    private sealed class NoNetworks : INetworkCategorySource, IPhonePadPolicyReader
    {
        public IReadOnlyList<AdapterNetworkCategory> Categories() => [];
        public event Action? Changed { add { } remove { } }
        public bool? PhonePairingEnabled() => null;
        public void Dispose() { }
    }

    /// <summary>The relay keys kept in memory: DPAPI, the default store, is Windows-only.</summary>
    private sealed class MemoryKeys : IRelayKeyStorage
    {
        private readonly Dictionary<string, byte[]> keys = new();
        public byte[]? Load(string account) => keys.GetValueOrDefault(account);
        public void Save(string account, byte[] data) => keys[account] = data;
        public void Delete(string account) => keys.Remove(account);
    }

    [Theory]
    [InlineData(true, """{"decision":"allow"}""")]
    [InlineData(false, """{"decision":"deny",""")]
    public async Task AHeldPermissionRequestIsAnsweredWhenTheKeypadDecides(bool allow, string expected)
    {
        var state = Directory.CreateTempSubdirectory("veltaro-held-").FullName;
        using var host = new HostService(displayValue: _ => null, stateDirectory: state,
            keypadSeams: new KeypadController.Seams { RunDecision = work => work(), Open = _ => { } },
            phonePad: new PhonePadRuntime(awayKeyStorage: new MemoryKeys(), hostConfiguration:
                new PhonePadHostConfiguration { NetworkCategories = new NoNetworks(), Policy = new NoNetworks() }));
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

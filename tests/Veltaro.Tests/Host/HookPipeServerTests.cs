using System.IO.Pipes;
using System.Text.Json;
using Veltaro.Host;
using Veltaro.Sessions;
using Xunit;

namespace Veltaro.Tests.Host;

public class HookPipeServerTests
{
    /// <summary>The hook helper's side of the exchange: nonce, server proof check, signed frame, reply.</summary>
    internal static async Task<string> Send(HookEndpoint endpoint, string body, bool wrongProof = false)
    {
        using var pipe = new NamedPipeClientStream(".", endpoint.Pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await pipe.ConnectAsync(timeout.Token);
        var client = HookProtocol.Nonce();
        await HookProtocol.WriteLine(pipe, client, timeout.Token);
        using var hello = JsonDocument.Parse(await HookProtocol.ReadLine(pipe, timeout.Token));
        var server = hello.RootElement.GetProperty("nonce").GetString()!;
        Assert.True(HookProtocol.Matches(HookProtocol.Proof(endpoint.Secret, "server", client, server),
            hello.RootElement.GetProperty("proof").GetString()!));
        var secret = wrongProof ? HookProtocol.Nonce() : endpoint.Secret;
        await HookProtocol.WriteLine(pipe, JsonSerializer.Serialize(new
        {
            body, proof = HookProtocol.Proof(secret, "client", client, server, body)
        }), timeout.Token, HookProtocol.MaxFrameBytes);
        return await HookProtocol.ReadFrame(pipe, timeout.Token, 65536);
    }

    [Fact]
    public async Task AcceptsASignedBodyAndRefusesAWrongProof()
    {
        var endpoint = HookEndpoint.New();
        var bodies = new List<string>();
        using var decisions = new DecisionServer();
        using var server = new HookPipeServer(endpoint, decisions, body => { lock (bodies) bodies.Add(body); }, (_, _) => { });
        using var stop = new CancellationTokenSource();
        var run = server.Run(stop.Token);
        const string body = """{"hook_event_name":"Stop","session_id":"s1"}""";

        Assert.Equal("OK", await Send(endpoint, body));
        // A wrong proof gets no answer: the server drops the connection unread.
        await Assert.ThrowsAnyAsync<IOException>(() => Send(endpoint, body, wrongProof: true));

        stop.Cancel();
        await run;
        Assert.Equal([body], bodies);
    }
}

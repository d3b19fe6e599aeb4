using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Veltaro.Host;

/// <summary>
/// Forwards one observed hook event to the host: the agent's hook JSON, tagged with the agent id
/// (and the event name when the agent leaves it out), sent over the signed pipe. Prints nothing,
/// so the agent carries on as if no hook ran.
/// </summary>
internal static class ObserveHook
{
    /// <summary>The hook timeouts the installers write are 2 to 3 seconds.</summary>
    public const int MaxTime = 2;

    public static async Task Run(string agent, string? eventName)
    {
        try
        {
            using CancellationTokenSource budget = new(TimeSpan.FromSeconds(MaxTime));
            using var body = new MemoryStream();
            using (Stream stdin = Console.OpenStandardInput())
            {
                await stdin.CopyToAsync(body, budget.Token);
            }

            // The host's own body limit for a held request applies here too.
            if (body.Length == 0 || body.Length > HookProtocol.MaxWaitBodyBytes
                || JsonNode.Parse(body.ToArray()) is not JsonObject hook)
            {
                return;
            }

            hook["veltaro_agent"] = agent;

            if (eventName is not null && hook["hook_event_name"] is null)
            {
                hook["hook_event_name"] = eventName;
            }

            string envelope = hook.ToJsonString();
            string text = await File.ReadAllTextAsync(HookProtocol.EndpointFile, budget.Token);
            HookEndpoint endpoint = JsonSerializer.Deserialize<HookEndpoint>(text)!;
            using var pipe = new NamedPipeClientStream(".", endpoint.Pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(budget.Token);
            string client = HookProtocol.Nonce();
            await HookProtocol.WriteLine(pipe, client, budget.Token);
            using JsonDocument hello = JsonDocument.Parse(await HookProtocol.ReadLine(pipe, budget.Token));
            string server = hello.RootElement.GetProperty("nonce").GetString()!;

            // A host that cannot prove the shared secret gets nothing.
            if (!HookProtocol.Matches(HookProtocol.Proof(endpoint.Secret, "server", client, server),
                    hello.RootElement.GetProperty("proof").GetString()!))
            {
                return;
            }

            await HookProtocol.WriteLine(pipe, JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["body"] = envelope,
                ["proof"] = HookProtocol.Proof(endpoint.Secret, "client", client, server, envelope)
            }), budget.Token, HookProtocol.MaxFrameBytes);
            await HookProtocol.ReadLine(pipe, budget.Token);
        }
        catch (Exception)
        {
            // A host that is not running, or a malformed event, must never fail the agent's hook.
        }
    }
}

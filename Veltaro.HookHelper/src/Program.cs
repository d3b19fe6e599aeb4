/*
 * Turns the command line from an agent's hook config into one of three runs: a pipe self-check, an
 * observe-only forward of the hook event on standard input, or a held wait handed to WaitingHook.
 * Observe and wait swallow their own failures and exit 0. Only the self-check result (0 or 1) and
 * a usage error (64) show in the exit code.
 */
using System;
using System.Globalization;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Veltaro.Host;

/// <summary>
/// Entry point for the hook helper that the agents' hook configs run: the connection self-check, the
/// observed hook events, and the held approvals and questions.
/// </summary>
internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Only this exact single argument runs the self-check; among other arguments, --check-hook
        // is unknown and gives the usage error.
        if (args.Length == 1 && args[0] == "--check-hook")
        {
            return await CheckHook() ? 0 : 1;
        }

        // The forms the hook installers write: --veltaro-claude-hook, or --veltaro-agent <agent> --event
        // <Event>, either followed by --wait approval|question and --wait-seconds N.
        string? agent = null;
        string? hookEvent = null;
        string? wait = null;
        double? waitSeconds = null;
        bool valid = args.Length > 0;

        for (int i = 0; valid && i < args.Length; i++)
        {
            // Value options match only when a next argument exists and consume it with ++i. A
            // trailing option without its value, an unknown argument, a --wait other than approval
            // or question, or unparsable seconds all fall to the default case.
            bool hasValue = i + 1 < args.Length;

            switch (args[i])
            {
                case "--veltaro-claude-hook":
                    agent = "claude";
                    break;
                case "--veltaro-agent" when hasValue:
                    agent = args[++i];
                    break;
                case "--event" when hasValue:
                    hookEvent = args[++i];
                    break;
                case "--wait" when hasValue && args[i + 1] is "approval" or "question":
                    wait = args[++i];
                    break;
                // The invariant culture makes 1.5 mean one and a half seconds on any locale; i++
                // skips the value that the when clause only peeked at.
                case "--wait-seconds" when hasValue
                    && double.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds):
                    waitSeconds = seconds;
                    i++;
                    break;
                default:
                    valid = false;
                    break;
            }
        }

        if (!valid || agent is null)
        {
            Console.Error.WriteLine(
                "usage: Veltaro.HookHelper --check-hook | --veltaro-claude-hook | --veltaro-agent <agent> --event <Event>"
                + " [--wait approval|question] [--wait-seconds N]");

            return 64;
        }

        // Claude's AskUserQuestion is held until it is answered from the keys: the ask mode.
        if (wait is not null)
        {
            // question becomes the host's ask mode, while approval is passed on unchanged as the
            // mode string.
            await WaitingHook.Run(wait == "question" ? HookProtocol.WaitAsk : wait, agent, waitSeconds);

            return 0;
        }

        await Observe(agent, hookEvent);

        return 0;
    }

    /// <summary>
    /// Forwards the hook event on standard input to the host as an observe-only event. A missing host
    /// or a malformed event ends quietly, so the agent goes on.
    /// </summary>
    private static async Task Observe(string agent, string? hookEvent)
    {
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(2));

            // Empty, oversized or non-JSON input throws and is swallowed below, and valid JSON
            // that is not an object is dropped. The two-second budget covers both reading and
            // sending.
            if (JsonNode.Parse(await WaitingHook.ReadInput(timeout.Token)) is not JsonObject body)
            {
                return;
            }

            // The agent tag overwrites any same-named input field; the event name does so only
            // when --event was given.
            body["veltaro_agent"] = agent;

            if (hookEvent is not null)
            {
                body["hook_event_name"] = hookEvent;
            }

            await HookProtocol.Send(body.ToJsonString(), timeout.Token);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Diagnostics: connect to the running host's hook pipe, send a ping and expect OK.</summary>
    internal static async Task<bool> CheckHook()
    {
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(2));
            // The endpoint file supplies the pipe name and secret. A missing file, an absent host
            // or the timeout throws, and the check reports failure.
            string text = await File.ReadAllTextAsync (Veltaro.Host.HookProtocol.EndpointFile, timeout.Token);
            Veltaro.Host.HookEndpoint endpoint = JsonSerializer.Deserialize<Veltaro.Host.HookEndpoint>(text)!;
            using var pipe = new NamedPipeClientStream (
                ".",
                endpoint.Pipe,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);

            await pipe.ConnectAsync (timeout.Token);
            // Handshake: send a fresh client nonce, then read the host's nonce and proof. Continue
            // only if that proof matches one computed from the secret, the server role, both
            // nonces and an empty body.
            string client = Veltaro.Host.HookProtocol.Nonce();
            await Veltaro.Host.HookProtocol.WriteLine (pipe, client, timeout.Token);
            text = await Veltaro.Host.HookProtocol.ReadLine (pipe, timeout.Token);
            using JsonDocument hello = JsonDocument.Parse(text);
            string server = hello.RootElement.GetProperty("nonce").GetString()!;

            if (!Veltaro.Host.HookProtocol.Matches (
                    Veltaro.Host.HookProtocol.Proof (endpoint.Secret, "server", client, server, ""),
                    hello.RootElement.GetProperty("proof").GetString()!))
            {
                return false;
            }

            // The client proof is computed over this exact serialized string, which is sent
            // unchanged as the body.
            string envelope = JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, string>
            {
                ["hook_event_name"] = "VeltaroPing",
                ["veltaro_agent"] = "claude"
            });

            await Veltaro.Host.HookProtocol.WriteLine (
                pipe,
                JsonSerializer.Serialize(
                    new
                    {
                        body = envelope,
                        proof = Veltaro.Host.HookProtocol.Proof (
                            endpoint.Secret,
                            "client",
                            client,
                            server,
                            envelope)
                    }),
                timeout.Token);
            string reply = await Veltaro.Host.HookProtocol.ReadLine (pipe, timeout.Token);

            // Only an exact OK reply counts as success.
            return reply == "OK";
        }
        catch (Exception)
        {
            return false;
        }
    }
}

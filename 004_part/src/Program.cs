using System;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Entry point for the standalone helper, which only supports the connection self-check.
/// </summary>
internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--check-hook")
        {
            return await CheckHook() ? 0 : 1;
        }

        // The hook installers' command lines: --veltaro-claude-hook, or --veltaro-agent <id> with
        // --event <name>; --wait approval|question (and --wait-seconds N) mark a held request.
        string? agent = args.Contains("--veltaro-claude-hook") ? "claude" : Value(args, "--veltaro-agent");

        // Any other argument list is a usage error; 64 is returned for it, distinct from the 1 of
        // a failed check.
        if (agent is null)
        {
            Console.Error.WriteLine("usage: Veltaro.HookHelper --check-hook | --veltaro-claude-hook | --veltaro-agent <id> --event <name> [--wait approval|question [--wait-seconds N]]");

            return 64;
        }

        string? wait = Value(args, "--wait");

        if (wait is null)
        {
            await ObserveHook.Run(agent, Value(args, "--event"));
        }
        else
        {
            double? seconds = double.TryParse(Value(args, "--wait-seconds"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double parsed) ? parsed : null;
            // Claude's AskUserQuestion hook (--wait question) is held until the answer comes, which
            // is the helper's ask mode; approval is its keypad mode.
            await WaitingHook.Run(wait == "question" ? Veltaro.Host.HookProtocol.WaitAsk : wait, agent, seconds);
        }

        // A hook that fails must not block the agent, so the helper always exits 0 here.
        return 0;
    }

    private static string? Value(string[] args, string flag)
    {
        int index = Array.IndexOf(args, flag);

        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    /// <summary>Diagnostics: connect to the running host's hook pipe, send a ping and expect OK.</summary>
    internal static async Task<bool> CheckHook()
    {
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(2));
            string text = await File.ReadAllTextAsync (Veltaro.Host.HookProtocol.EndpointFile, timeout.Token);
            Veltaro.Host.HookEndpoint endpoint = JsonSerializer.Deserialize<Veltaro.Host.HookEndpoint>(text)!;
            using var pipe = new NamedPipeClientStream (
                ".",
                endpoint.Pipe,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);

            await pipe.ConnectAsync (timeout.Token);
            string client = Veltaro.Host.HookProtocol.Nonce();
            await Veltaro.Host.HookProtocol.WriteLine (pipe, client, timeout.Token);
            text = await Veltaro.Host.HookProtocol.ReadLine (pipe, timeout.Token);
            using JsonDocument hello = JsonDocument.Parse(text);
            // The host answers the client nonce with its own nonce and a proof over both; a wrong
            // proof ends the check before anything is sent.
            string server = hello.RootElement.GetProperty("nonce").GetString()!;

            if (!Veltaro.Host.HookProtocol.Matches (
                    Veltaro.Host.HookProtocol.Proof (endpoint.Secret, "server", client, server, ""),
                    hello.RootElement.GetProperty("proof").GetString()!))
            {
                return false;
            }

            // The ping envelope is signed as a string, so the proof covers exactly the bytes the
            // host will read back out of "body".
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

            return reply == "OK";
        }
        catch (Exception)
        {
            return false;
        }
    }
}

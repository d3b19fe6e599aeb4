/*
 * Holds an agent's hook while the host decides. The hook input from standard input goes over a
 * named pipe after a nonce and proof handshake, and the host's reply becomes the hook output on
 * standard output. Run sets the time budget and behavior from the mode: question only delivers the
 * input, ask prints a validated updatedInput reply, and keypad prints an allow or deny unless the
 * status file reads 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Veltaro.Host;

internal static class WaitingHook
{
    /// <summary>
    /// Tools that ask the user themselves; in keypad mode their input is sent only as the word
    /// interactive.
    /// </summary>
    private static readonly string[] Interactive =
    {
        "AskUserQuestion",
        "ExitPlanMode",
        "request_user_input",
        "request_user_input_async"
    };

    /// <summary>
    /// Default budgets in seconds for the keypad, ask and question modes. --wait-seconds replaces
    /// whichever applies, and one budget covers the input, the status file and the exchange.
    /// </summary>
    public const int MaxTime = 25;

    public const int AskMaxTime = 610;

    public const int QuestionMaxTime = 2;

    public const string DenyMessage = "Permission denied from Veltaro keypad.";

    public const string AllowOutput =
        "{\"hookSpecificOutput\":{\"hookEventName\":\"PermissionRequest\","
        + "\"decision\":{\"behavior\":\"allow\"}}}";

    public const string DenyOutput =
        "{\"hookSpecificOutput\":{\"hookEventName\":\"PermissionRequest\","
        + "\"decision\":{\"behavior\":\"deny\",\"message\":\""
        + DenyMessage
        + "\"}}}";

    public const string AskReplyPrefix =
        "{\"hookSpecificOutput\":{\"hookEventName\":\"PermissionRequest\","
        + "\"decision\":{\"behavior\":\"allow\",\"updatedInput\":{";

    /// <summary>
    /// Limits an ask reply's UTF-8 size and also sizes the stdin read chunk.
    /// </summary>
    public const int AskMaxReplyBytes = 64 * 1024;

    private static bool sent;

    public static async Task Run (
        string mode,
        string agent,
        double? waitSecondsOverride = null)
    {
        bool question = mode == HookProtocol.WaitQuestion;
        bool ask = mode == HookProtocol.WaitAsk;
        bool keypad = !question && !ask;
        bool exchanged = false;
        string payload;
        string reply;

        try
        {
            using CancellationTokenSource budget = new();
            budget.CancelAfter(
                TimeSpan.FromSeconds (
                    waitSecondsOverride ?? (question ? QuestionMaxTime : ask ? AskMaxTime : MaxTime)));
            byte[] input = await ReadInput (budget.Token);

            // Empty input, including stdin over 2 MiB, ends the hook with no output.
            if (input.Length == 0)
            {
                return;
            }

            // The raw input text is forwarded, so the host can hold the request for its session;
            // keypad mode sends only "interactive" for a tool the agent asks about itself.
            payload = question || ask || !IsInteractive (input) ? Encoding.UTF8.GetString (input) : "interactive";

            // The status file is skipped for a question, unless its input is literally
            // interactive, and for a keypad request about an interactive tool.
            if (!(question && payload != "interactive") && !(keypad && payload == "interactive"))
            {
                string? statusText = null;

                try
                {
                    statusText = await File.ReadAllTextAsync (HookProtocol.StatusFile, budget.Token);
                }
                catch (IOException)
                {
                }

                // A trimmed status of 1 turns keypad output off: the exchange still happens but no
                // decision is printed. Only IO errors are ignored here; a budget timeout ends the
                // hook silently.
                if (string.Equals (statusText?.Trim(), "1", StringComparison.Ordinal))
                {
                    keypad = false;
                }
            }

            // A null reply, from a failed proof or an unclosed pipe, becomes empty. Ask mode then
            // prints nothing and keypad mode denies.
            reply = await Exchange (mode, agent, payload, budget.Token) ?? String.Empty;
            exchanged = true;
        }
        catch (Exception)
        {
            return;
        }

        if (question)
        {
            return;
        }

        if (ask)
        {
            string? output = AskOutput (reply);

            if (output is not null)
            {
                await Console.Out.WriteAsync (output);
            }

            return;
        }

        if (!keypad)
        {
            return;
        }

        string? decision = DecisionOutput (reply);

        if (decision is not null)
        {
            await Console.Out.WriteAsync (decision);

            return;
        }

        // Only a completed exchange gets here, so a bare allow reply allows and any other text
        // denies. One example is {"decision":"allow","x":1}, which DecisionOutput rejects.
        await Console.Out.WriteAsync((exchanged ? reply == "allow" : !sent) ? AllowOutput : DenyOutput);
    }

    private static bool IsInteractive (byte[] input)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(input);

            // Any other JSON shape, a non-string tool_name or unparsable input counts as not
            // interactive; names match case-sensitively.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty (
                    "tool_name",
                    out JsonElement tool)
                && tool.ValueKind == JsonValueKind.String
                && Interactive.Contains (tool.GetString());
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal static async Task<byte[]> ReadInput (CancellationToken token)
    {
        using Stream stdin = Console.OpenStandardInput();
        using var body = new MemoryStream();
        // Reads until standard input closes. A total above 2 MiB returns an empty array, so
        // exactly 2 MiB is kept but one more byte discards everything.
        var chunk = new byte[AskMaxReplyBytes];
        int read;

        while ((read = await stdin.ReadAsync (chunk, token)) > 0)
        {
            if (body.Length + read > 2 * 1024 * 1024)
            {
                return Array.Empty<byte>();
            }

            body.Write (chunk, 0, read);
        }

        return body.ToArray();
    }

    private static async Task<string?> Exchange (
        string mode,
        string agent,
        string payload,
        CancellationToken token)
    {
        string text = await File.ReadAllTextAsync (HookProtocol.EndpointFile, token);
        HookEndpoint endpoint = JsonSerializer.Deserialize<HookEndpoint>(text)!;
        using var pipe = new NamedPipeClientStream (
            ".",
            endpoint.Pipe,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        await pipe.ConnectAsync (token);

        // The host must prove the secret over both nonces before any payload is sent; a wrong
        // proof returns null without sending.
        string client = HookProtocol.Nonce();
        await HookProtocol.WriteLine (pipe, client, token);
        text = await HookProtocol.ReadLine (pipe, token);
        using JsonDocument hello = JsonDocument.Parse(text);
        string server = hello.RootElement.GetProperty("nonce").GetString()!;

        if (!HookProtocol.Matches (
                HookProtocol.Proof (endpoint.Secret, "server", client, server, ""),
                hello.RootElement.GetProperty("proof").GetString()!))
        {
            return null;
        }

        // Relaxed escaping leaves non-ASCII characters unescaped. The proof covers this exact
        // envelope string, which travels beside it as the body field.
        var encode = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        string envelope = JsonSerializer.Serialize(
            new Dictionary<string, string>
            {
                ["veltaro_wait"] = mode,
                ["veltaro_agent"] = agent,
                ["payload"] = payload
            },
            encode);
        string proof = JsonSerializer.Serialize(
            new Dictionary<string, string>
            {
                ["body"] = envelope,
                ["proof"] = HookProtocol.Proof (endpoint.Secret, "client", client, server, envelope)
            },
            encode);

        await HookProtocol.WriteLine (pipe, proof, token, 12 * 1024 * 1024);
        // Set only after the request is fully written, before the reply is awaited.
        sent = true;

        text = await HookProtocol.ReadFrame (pipe, token, AskMaxReplyBytes);

        string reply = text;
        using CancellationTokenSource end =
            CancellationTokenSource.CreateLinkedTokenSource(token);
        // After the frame, the host must close its end within two seconds. End of stream returns
        // the reply, an extra byte returns null, and a timeout throws to Run, which then prints
        // nothing.
        end.CancelAfter(TimeSpan.FromSeconds(2));

        return await pipe.ReadAsync (new byte[1], end.Token) == 0 ? reply : null;
    }

    public static string? DecisionOutput (string reply)
    {
        // Spaces, tabs and line breaks are removed everywhere, even inside strings, so {
        // "decision": "allow" } compares as {"decision":"allow"} and allows.
        string text = new string (reply.Where (c =>
                c != ' '
                && c != '\n'
                && c != '\r'
                && c != '\t')
            .ToArray());

        if (text == "{\"decision\":\"allow\"}")
        {
            return AllowOutput;
        }

        // A deny may carry further fields after the decision; an allow must be the decision alone.
        if (text == "{\"decision\":\"deny\"}"
            || text.StartsWith ("{\"decision\":\"deny\",", StringComparison.Ordinal))
        {
            return DenyOutput;
        }

        return null;
    }

    public static string? AskOutput (string reply)
    {
        // The reply is printed verbatim, so it must be one line, at most 64 KiB of UTF-8, and
        // begin with the allow-with-updatedInput prefix.
        if (reply.Contains ('\n') || reply.Contains ('\r'))
        {
            return null;
        }

        if (Encoding.UTF8.GetByteCount (reply) > AskMaxReplyBytes)
        {
            return null;
        }

        if (!reply.StartsWith (AskReplyPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        return reply;
    }
}

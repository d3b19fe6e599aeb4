using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Veltaro.Sessions;

namespace Veltaro.Host;

public sealed partial class HookPipeServer
{
    /// <summary>
    /// The held path: a request sent with veltaro_wait. A permission request the decision server
    /// holds is answered with the decision frame once the keypad decides. Every no-decision answer
    /// (not held, the empty allow of a timeout or rejection, shutdown) closes the pipe without a
    /// frame, which the hook helper takes as "leave it to the agent's own prompt".
    /// </summary>
    private async Task Wait(NamedPipeServerStream pipe, string mode, string agentId, string payload,
        CancellationToken deadline, CancellationToken token)
    {
        var body = Encoding.UTF8.GetBytes(payload);
        if (body.Length > HookProtocol.MaxWaitBodyBytes) throw new IOException("Frame too large");
        // The payload is the agent's own hook JSON; a helper that sent only a classification
        // cannot be held, because there is no session to show.
        string? eventName = null;
        bool isObject = false;
        try
        {
            using var document = JsonDocument.Parse(body);
            isObject = document.RootElement.ValueKind == JsonValueKind.Object;
            if (isObject && document.RootElement.TryGetProperty("hook_event_name", out var name)
                && name.ValueKind == JsonValueKind.String) eventName = name.GetString();
        }
        catch (JsonException) { }
        var agent = Agent(agentId);
        var route = agent is { } kind
            ? decisions.Route(kind, eventName ?? HookEventName.PermissionRequest.RawValue,
                mode != HookProtocol.WaitQuestion, mode == HookProtocol.WaitAsk, body)
            : new HookRoute(HookRouteKind.Respond);
        if (route.Kind != HookRouteKind.Respond && isObject) onHeldBody(agentId, payload);
        if (route.Kind != HookRouteKind.Hold) return;
        // The hold outlives the request deadline; only shutdown (Stop answers every client) or
        // the client going away ends it early.
        var reply = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var gone = pipe.ReadAsync(new byte[1], token).AsTask();
        var client = new HoldClient(() => pipe.IsConnected && !gone.IsCompleted, response => reply.TrySetResult(response));
        decisions.Hold(agent.Value, body, route.Question, client);
        if (await Task.WhenAny(reply.Task, gone) != reply.Task)
        {
            decisions.ClientGone(client);
            return;
        }
        if (await reply.Task is not { } response || response == DecisionServer.HookOK) return;
        await HookProtocol.WriteLine(pipe, response, token);
        await Drain(pipe);
    }
}

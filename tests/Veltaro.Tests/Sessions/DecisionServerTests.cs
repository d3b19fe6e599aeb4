/*
 * Checks that a permission request the decision server routes as Hold gets no reply while it
 * waits. It stays in the held list until a decision for its request ID arrives, then it is
 * answered with a deny message and removed.
 */
using System.Text;
using Veltaro.Sessions;
using Xunit;

namespace Veltaro.Tests.Sessions;

public class DecisionServerTests
{
    [Fact]
    public void HeldPermissionRequestIsAnsweredWhenDecided()
    {
        using var server = new DecisionServer(approvalPolicy: _ => true);
        var body = Encoding.UTF8.GetBytes("{\"session_id\":\"5b8c0f5e-1d1e-4c53-9a43-2f9f3c1e7a10\",\"hook_event_name\":\"PermissionRequest\",\"tool_name\":\"Bash\",\"tool_input\":{\"command\":\"rm -rf build\"}}");
        var route = server.Route(AgentKind.ClaudeCode, "PermissionRequest", wait: true, question: false, body);
        Assert.Equal(HookRouteKind.Hold, route.Kind);
        string? reply = null;
        server.Hold(AgentKind.ClaudeCode, body, route.Question, new HoldClient(() => true, r => reply = r));
        Assert.Null(reply);
        var held = Assert.Single(server.Held);
        // Appending a character gives an ID that no held request has, so nothing is delivered and
        // the request stays held for the next call.
        Assert.Equal(ApprovalDecisionOutcome.UnknownRequest, server.DeliverApprovalDecision(held.RequestID + "x", true));
        Assert.Equal(ApprovalDecisionOutcome.Delivered, server.DeliverApprovalDecision(held.RequestID, false));
        Assert.Equal("{\"decision\":\"deny\",\"message\":\"Permission denied from Veltaro keypad.\"}", reply);
        Assert.Empty(server.Held);
    }
}

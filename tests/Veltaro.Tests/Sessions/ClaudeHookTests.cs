/*
 * Feeds Claude hook payloads through HookPayload.Decode into a SessionTracker whose clock is a
 * local variable the test advances by one second per event. The first test checks that prompt,
 * tool and stop events move a single session through Thinking, Tool and Done, and that a payload
 * without a session id is refused with MissingSessionID. The second registers a held question
 * first, then shows that its release stays unset after the question tool's PreToolUse and becomes
 * AnsweredOnScreen after PostToolUse.
 */
using System.Text;
using Veltaro.Sessions;
using Xunit;

namespace Veltaro.Tests.Sessions;

public class ClaudeHookTests
{
    [Fact]
    public void HookPayloadsMoveASessionThroughItsStates()
    {
        var now = DateTimeOffset.Parse("2026-01-01T00:00:00Z");
        // The tracker reads time through this closure, so changing now changes what it sees.
        var tracker = new SessionTracker(now: () => now);
        tracker.Start(new SessionTrackingConfiguration());
        SessionActivity Apply(string json)
        {
            // Each payload arrives a second after the last, keeping events in order.
            now = now.AddSeconds(1);
            Assert.True(HookPayload.Decode(Encoding.UTF8.GetBytes(json), "", "local", now, AgentKind.ClaudeCode, out var e, out _));
            tracker.Ingest(e);
            // Every payload carries the same session id, so the tracker must hold exactly one
            // session.
            return Assert.Single(tracker.Sessions).Activity;
        }
        const string id = "\"session_id\":\"5b8c0f5e-1d1e-4c53-9a43-2f9f3c1e7a10\",\"cwd\":\"/tmp/p\"";
        Assert.Equal(SessionActivity.Thinking, Apply("{" + id + ",\"hook_event_name\":\"UserPromptSubmit\",\"prompt\":\"hi\"}"));
        Assert.Equal(SessionActivity.Tool, Apply("{" + id + ",\"hook_event_name\":\"PreToolUse\",\"tool_name\":\"Bash\",\"tool_use_id\":\"t1\",\"tool_input\":{\"command\":\"ls\"}}"));
        Assert.Equal(SessionActivity.Done, Apply("{" + id + ",\"hook_event_name\":\"Stop\"}"));
        // Without session_id decoding returns false and reports why through its error output.
        Assert.False(HookPayload.Decode(Encoding.UTF8.GetBytes("{\"hook_event_name\":\"Stop\"}"), "", "local", now, AgentKind.ClaudeCode, out _, out var error));
        Assert.Equal(HookDecodeError.MissingSessionID, error);
    }

    [Fact]
    public void HeldQuestionOutlivesTheQuestionToolsPreToolUse()
    {
        var now = DateTimeOffset.Parse("2026-01-01T00:00:00Z");
        var tracker = new SessionTracker(now: () => now);
        tracker.Start(new SessionTrackingConfiguration());
        const string id = "5b8c0f5e-1d1e-4c53-9a43-2f9f3c1e7a10";
        tracker.ApplyApproval(new ApprovalServerEvent.Held(new HeldApproval
        {
            RequestID = "q1", SessionUID = "claude-code/local/" + id, Agent = AgentKind.ClaudeCode, ToolName = "AskUserQuestion",
            CommandSummary = "", ReceivedAt = now, Questions = [],
        }));
        void Apply(string name)
        {
            now = now.AddSeconds(1);
            var json = "{\"session_id\":\"" + id + "\",\"hook_event_name\":\"" + name + "\",\"tool_name\":\"AskUserQuestion\"}";
            Assert.True(HookPayload.Decode(Encoding.UTF8.GetBytes(json), "", "local", now, AgentKind.ClaudeCode, out var e, out _));
            tracker.Ingest(e);
        }
        Apply("PreToolUse");
        // The tool's PreToolUse alone does not release the held question.
        Assert.Null(tracker.QuestionReleaseOf("q1"));
        Apply("PostToolUse");
        // PostToolUse of the question tool releases it as answered on screen.
        Assert.Equal(QuestionRelease.AnsweredOnScreen, tracker.QuestionReleaseOf("q1"));
    }
}

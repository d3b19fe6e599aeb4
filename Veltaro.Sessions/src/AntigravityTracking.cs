using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.Sessions;

/// <summary>
/// Static glue between the host's session tracker and the Antigravity source: snapshot filtering,
/// acknowledgement, question answering and hook routing.
/// </summary>
public static class AntigravityTracking
{
    public const string RequestPrefix = "antigravity:";

    // Activities that keep a session in the list regardless of recency — a
    // conversation can sit on one of these without news for an hour. New
    // trajectory steps refresh the recency window rather than pinning the
    // session indefinitely, so abandoned runs still age out.
    public static bool IsLive(SessionActivity a) => a is
        SessionActivity.Starting or SessionActivity.Thinking or SessionActivity.Tool or
        SessionActivity.Streaming or SessionActivity.WaitingPermission or
        SessionActivity.WaitingQuestion or SessionActivity.Compacting;

    public static List<SessionSnapshot> Snapshots(
        AntigravitySource.Output output,
        IReadOnlySet<AgentKind> enabled,
        DateTimeOffset now,
        double recencyWindow,
        IReadOnlySet<SessionKey> retentionPins,
        IReadOnlyDictionary<SessionKey, int> slots,
        IDictionary<SessionKey, DateTimeOffset> finishedAt,
        IDictionary<SessionKey, DateTimeOffset> latestActivityAt)
    {
        var result = new List<SessionSnapshot>();
        // With the agent disabled the maps are left unmodified and the list is empty.
        if (!enabled.Contains(AgentKind.Antigravity)) return result;
        foreach (var raw in output.Sessions)
        {
            var key = new SessionKey(raw.Host, raw.Id, AgentKind.Antigravity);
            // A session is dropped only when it is unpinned, not in a live activity, and older
            // than recencyWindow seconds; with a 300-second window, an Idle session last heard
            // from 301 seconds ago is skipped.
            if (!retentionPins.Contains(key) && !IsLive(raw.Activity)
                && (now - raw.LastEventAt).TotalSeconds > recencyWindow) continue;
            // Both maps are written only for sessions that survive the filter, so dropped sessions
            // leave their previous entries untouched.
            latestActivityAt[key] = raw.LastEventAt;
            if (raw.Activity == SessionActivity.Done)
                finishedAt[key] = raw.ActivitySince;
            // Sessions without an assigned slot get the default slot value.
            result.Add(raw with { Slot = slots.GetValueOrDefault(key) });
        }
        return result;
    }

    /// <summary>
    /// Returns the input unchanged when the id is unknown or belongs to another local agent;
    /// otherwise a new output where a Done session becomes Idle.
    /// </summary>
    public static AntigravitySource.Output Acknowledge(
        AntigravitySource.Output output,
        AntigravitySource? source,
        string sessionID,
        AgentKind? agent = null,
        string? host = null)
    {
        // Local ids marked for another agent are rejected before touching the
        // snapshot list.
        if (host is null or "local" && agent is AgentKind a && a != AgentKind.Antigravity) return output;
        var items = output.Sessions.ToList();
        // Only the first session with a matching id is changed; the host is not compared here.
        var index = items.FindIndex(s => s.Id == sessionID);
        if (index < 0) return output;
        if (items[index].Activity == SessionActivity.Done)
            items[index] = items[index] with { Activity = SessionActivity.Idle };
        // The source is told even when the session was not Done, so acknowledgement is forwarded
        // for any matching id.
        source?.Acknowledge(sessionID);
        return new AntigravitySource.Output(items);
    }

    // True when a request id names an Antigravity interaction.
    public static bool IsNativeRequest(string requestID) => requestID.StartsWith(RequestPrefix, StringComparison.Ordinal);

    // Tries to answer a native question. Answers are opt-in exactly like
    // permission approvals — gated by the same approve-agents toggle, so a user
    // who never trusted driving an agent's UI gets an explicit Disabled instead
    // of a silent no-op. Returns false for ids that are not native, leaving the
    // request to whichever tracker owns it.
    public static bool AnswerQuestion(
        string requestID,
        string digest,
        IReadOnlyList<IReadOnlyList<int>> picks,
        IReadOnlySet<AgentKind> approveAgents,
        IReadOnlySet<AgentKind> enabledAgents,
        AntigravitySource? source,
        Action<QuestionAnswerOutcome> completion)
    {
        if (!IsNativeRequest(requestID)) return false;
        if (!approveAgents.Contains(AgentKind.Antigravity) || !enabledAgents.Contains(AgentKind.Antigravity) || source is null)
        {
            completion(QuestionAnswerOutcome.Disabled);
            // Returns true so no other tracker picks up a native id after it has been refused.
            return true;
        }
        source.AnswerQuestion(requestID, digest, picks, completion);
        return true;
    }

    // Whether the consented question-answer path is live; false when the
    // approve-agents toggle is off.
    public static bool AnswersEnabled(IReadOnlySet<AgentKind> approveAgents) => approveAgents.Contains(AgentKind.Antigravity);

    /// <summary>
    /// Disabling the agent yields an empty snapshot list rather than stale sessions.
    /// </summary>
    public static AntigravitySource.Output Disabled => AntigravitySource.Output.Empty;

    public static bool DecodeHook(byte[] body, string eventName, DateTimeOffset receivedAt,
        out HookEvent result, out HookDecodeError error)
        => AntigravityHookPayload.Decode(body, eventName, receivedAt, out result, out error);

    /// <summary>
    /// Returns true for every Antigravity event, even when the agent is disabled and the event is
    /// discarded, so other routers never see it.
    /// </summary>
    public static bool RouteHook(HookEvent e, IReadOnlySet<AgentKind> enabled, AntigravitySource? source)
    {
        if (e.Agent != AgentKind.Antigravity) return false;
        if (enabled.Contains(AgentKind.Antigravity)) source?.Ingest(e);
        return true;
    }
}

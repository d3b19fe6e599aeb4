/*
 * Turns already-normalized Kimi Code session output into published snapshots and routes approvals,
 * question answers and hook events back to the Kimi source. Snapshots keeps only sessions that are
 * pinned, live or recent. As a side effect it writes each kept session's times into the caller's
 * finishedAt and latestActivityAt dictionaries. Request routing relies on the "kimi:" ID prefix: a
 * false return means the request belongs to another agent. Once a request is claimed, the outcome
 * is reported through the completion callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.Sessions;

/// <summary>
/// Kimi Code's liveness, pending-request routing and lifecycle, folded from
/// already-normalized events.
/// </summary>
public static class KimiCodeTracking
{
    /// <summary>
    /// Request IDs that start with this prefix, compared ordinally, belong to Kimi Code.
    /// IsKimiRequest, Snapshots, Decide and AnswerQuestion all rely on it.
    /// </summary>
    public const string RequestPrefix = "kimi:";

    public static List<SessionSnapshot> Snapshots(
        KimiCodeSource.Output output,
        IReadOnlySet<AgentKind> enabled,
        DateTimeOffset now,
        double recencyWindow,
        IReadOnlySet<SessionKey> retentionPins,
        IReadOnlyDictionary<SessionKey, int> slots,
        IDictionary<SessionKey, DateTimeOffset> finishedAt,
        IDictionary<SessionKey, DateTimeOffset> latestActivityAt)
    {
        var snapshots = new List<SessionSnapshot>();
        if (!enabled.Contains(AgentKind.KimiCode)) return snapshots;

        foreach (var s in output.Sessions)
        {
            var key = new SessionKey(s.Host, s.Id, AgentKind.KimiCode);
            // A session is dropped only when all three hold: it is not pinned, not live, and older
            // than recencyWindow seconds. For example, with a window of 300, an unpinned idle
            // session whose last event was 400 s ago is skipped.
            if (!retentionPins.Contains(key) && !AntigravityTracking.IsLive(s.Activity)
                && (now - s.LastEventAt).TotalSeconds > recencyWindow)
                continue;
            // Only kept sessions update the dictionaries, so a skipped session's earlier entries
            // stay as they were.
            latestActivityAt[key] = s.LastEventAt;
            // The finish time is ActivitySince, the moment the Done state began, not the last
            // event time.
            if (s.Activity == SessionActivity.Done) finishedAt[key] = s.ActivitySince;
            // A key without a slot gets 0. A pending entry whose request ID is null or lacks the
            // prefix is cleared.
            snapshots.Add(s with
            {
                Slot = slots.GetValueOrDefault(key),
                PendingApproval = IsKimiRequest(s.PendingApproval?.RequestID) ? s.PendingApproval : null,
                PendingQuestion = IsKimiRequest(s.PendingQuestion?.RequestID) ? s.PendingQuestion : null
            });
        }
        return snapshots;
    }

    /// <summary>
    /// Moves a finished Kimi session back to idle.
    /// </summary>
    public static KimiCodeSource.Output Acknowledge(
        KimiCodeSource.Output output,
        KimiCodeSource source,
        string sessionID,
        AgentKind? agent = null,
        string host = null)
    {
        // Only local hosts (null or "local") and a Kimi or unspecified agent are handled. Anything
        // else returns the input unchanged.
        if (!(host is null || host == "local")
            || agent is not null && agent != AgentKind.KimiCode)
            return output;

        var sessions = output.Sessions.ToList();
        // Sessions are matched by Id alone, and the first match wins.
        var index = sessions.FindIndex(session => session.Id == sessionID);
        if (index < 0) return output;

        // A session that is not Done keeps its activity, but the source is still told to
        // acknowledge it.
        if (sessions[index].Activity == SessionActivity.Done)
            sessions[index] = sessions[index] with { Activity = SessionActivity.Idle };
        source?.Acknowledge(sessionID);
        // A new Output over the copied list is returned, so the list inside the caller's output is
        // not modified.
        return new KimiCodeSource.Output(sessions);
    }

    public static bool IsKimiRequest(string requestID) =>
        requestID?.StartsWith(RequestPrefix, StringComparison.Ordinal) ?? false;

    public static bool Decide(
        string requestID,
        bool allow,
        IReadOnlySet<AgentKind> approveAgents,
        IReadOnlySet<AgentKind> enabledAgents,
        KimiCodeSource source,
        IEnumerable<SessionSnapshot> published,
        Action<ApprovalDecisionOutcome> completion)
    {
        // A false return leaves the request for another agent. Every later path returns true and
        // reports its outcome through completion.
        if (!IsKimiRequest(requestID)) return false;
        if (!approveAgents.Contains(AgentKind.KimiCode) || !enabledAgents.Contains(AgentKind.KimiCode)
            || source is null)
        {
            completion(ApprovalDecisionOutcome.Disabled);
            return true;
        }

        // Only local Kimi snapshots are searched. The first pending approval with an equal request
        // ID is chosen.
        var pending = published
            .Where(s => s.Agent == AgentKind.KimiCode && s.Host == "local")
            .Select(s => s.PendingApproval)
            .FirstOrDefault(p => p?.RequestID == requestID);
        if (pending is null) { completion(ApprovalDecisionOutcome.UnknownRequest); return true; }

        source.Decide(pending, allow, completion);
        return true;
    }

    public static bool AnswerQuestion(
        string requestID,
        string digest,
        IReadOnlyList<IReadOnlyList<int>> picks,
        IReadOnlySet<AgentKind> approveAgents,
        IReadOnlySet<AgentKind> enabledAgents,
        KimiCodeSource source,
        Action<QuestionAnswerOutcome> completion)
    {
        // Unlike Decide, no published snapshot is checked. The request goes straight to the
        // source.
        if (!IsKimiRequest(requestID)) return false;
        if (!approveAgents.Contains(AgentKind.KimiCode) || !enabledAgents.Contains(AgentKind.KimiCode)
            || source is null)
        {
            completion(QuestionAnswerOutcome.Disabled);
            return true;
        }

        source.AnswerQuestion(requestID, digest, picks, completion);
        return true;
    }

    public static KimiCodeSource.Output Disabled => KimiCodeSource.Output.Empty;

    /// <summary>
    /// Returns true for every Kimi event, even when the agent is disabled, the host is not local or
    /// source is null, so such events are consumed without being ingested.
    /// </summary>
    public static bool RouteHook(HookEvent e, IReadOnlySet<AgentKind> enabled, KimiCodeSource source)
    {
        if (e.Agent != AgentKind.KimiCode) return false;
        if (enabled.Contains(AgentKind.KimiCode) && e.Host == "local") source?.Ingest(e);
        return true;
    }
}

/*
 * Defines two session records: an immutable snapshot of one session's display data, activity,
 * pending approval or question and subagents, and a key that names a session by agent, host and
 * id. The snapshot works out from its own init-only fields a slash-joined uid, whether a pending
 * approval can be answered from here, and which status qualifier to show. The key builds the same
 * uid shape, without an identity override, and sorts ordinally.
 */
using System;
using System.Collections.Generic;

namespace Veltaro.Sessions;


/// <summary>
/// Immutable view of one tracked session, with its activity, pending
/// approval or question, subagents and pin state.
/// </summary>
public sealed record SessionSnapshot
{
    public required string Id { get; init; }

    public AgentKind Agent { get; init; } = AgentKind.ClaudeCode;

    public string Host { get; init; } = SessionSnapshot.LocalHost;

    /// <summary>
    /// IdentityID replaces Id when it is non-null, so two snapshots with different Ids but the same
    /// IdentityID share a uid.
    /// </summary>
    public string Uid => Agent.RawValue + "/" + Host + "/" + (IdentityID ?? Id);

    public string IdentityID { get; init; }

    public required string Title { get; init; }

    public string Cwd { get; init; }

    public string Project { get; init; }

    public string Model { get; init; }

    public SessionActivity Activity { get; init; } = SessionActivity.Idle;

    public required DateTimeOffset ActivitySince { get; init; }

    public string ToolLabel { get; init; }

    public ToolKind? ToolKind { get; init; }

    public string MessageText { get; init; }

    public string MessageID { get; init; }

    public string StatusDetail { get; init; }

    public int SubagentCount { get; init; }

    public int Slot { get; init; }

    public int? Pid { get; init; }

    public string CmuxWorkspaceID { get; init; }

    public string CmuxPanelID { get; init; }

    public string Entrypoint { get; init; }

    public Uri OpenURL { get; init; }

    public bool IsBackground { get; init; }

    public bool ReceivesHooks { get; init; }

    public required DateTimeOffset LastEventAt { get; init; }

    public string RequestText { get; init; }

    public bool? RequestShortenedBySource { get; init; }

    public SessionQualifier? Qualifier { get; init; }

    public PendingApprovalInfo PendingApproval { get; init; }

    public PendingQuestionInfo PendingQuestion { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate it without checking.
    /// </summary>
    public IReadOnlyList<SubagentSnapshot> Subagents { get; init; } = Array.Empty<SubagentSnapshot>();

    public bool IsPinned { get; init; }

    public bool HasApprovalRoute
    {
        get
        {
            // Without a pending approval there is never a route, whatever the agent or host.
            PendingApprovalInfo approval = PendingApproval;
            if (approval == null)
                return false;
            // A Kimi approval is answerable only on the local host and only when its request id
            // starts with "kimi:", compared ordinally.
            if (Agent == AgentKind.KimiCode)
                return Host == SessionSnapshot.LocalHost && approval.RequestID.StartsWith("kimi:", StringComparison.Ordinal);
            // An app-server target counts only if the session is Codex and the target's host,
            // thread id and identity all match this session's host, Id and the request id.
            if (approval.AppServerTarget is CodexAppServerApprovalTarget target)
                return Agent == AgentKind.Codex &&
                       target.Host == Host &&
                       target.ThreadID == Id &&
                       target.Identity == approval.RequestID;
            // Any other approval is routable only for a local session.
            return Host == SessionSnapshot.LocalHost;
        }
    }

    /// <summary>Topic-pin context of the session.</summary>
    public TopicPinContext TopicPinContext { get; init; }

    // The qualifier to show: an unavailable host comes first, then a waiting
    // session that cannot be answered from here, else the stored qualifier.
    public SessionQualifier? StatusQualifier
    {
        get
        {
            // The host is unavailable: the qualifier says so, or a non-local row
            // reports its host as disconnected or offline.
            if (Qualifier == SessionQualifier.HostDisconnected || (Host != SessionSnapshot.LocalHost && (StatusDetail == "host disconnected" || StatusDetail == "host offline")))
                return SessionQualifier.HostDisconnected;

            // A waiting session that cannot be answered here turns into AnswerOnScreen and
            // overrides any stored qualifier.
            if (Activity.IsWaiting())
            {
                bool NeedsYou;
                // A permission wait needs the user exactly when HasApprovalRoute is false.
                if (Activity == SessionActivity.WaitingPermission)
                    NeedsYou = !HasApprovalRoute;
                else
                    NeedsYou = Host == SessionSnapshot.LocalHost ? PendingQuestion == null || !PendingQuestion.Answerable : true;

                if (NeedsYou)
                    return SessionQualifier.AnswerOnScreen;
            }

            // May be null when nothing is stored and no earlier rule applied.
            return Qualifier;
        }
    }

    /// <summary>
    /// Default for Host, and the value the route and qualifier checks compare against to tell local
    /// sessions from remote ones.
    /// </summary>
    public const string LocalHost = "local";
}

/// <summary>
/// Full identity of a session. Ordered ordinally by agent, then host, then id;
/// a key sorts after null.
/// </summary>
public sealed record SessionKey : IComparable<SessionKey>
{
    public AgentKind Agent { get; }

    public string Host { get; }

    public string Id { get; }

    public string Uid => Agent.RawValue + "/" + Host + "/" + Id;

    /// <summary>
    /// A null agent falls back to ClaudeCode, the same default SessionSnapshot uses. Host and id
    /// are stored as given.
    /// </summary>
    public SessionKey(string host, string id, AgentKind? agent = null)
    {
        AgentKind? agentKind = agent;
        this.Agent = agentKind.HasValue ? agentKind.GetValueOrDefault() : AgentKind.ClaudeCode;
        this.Host = host;
        this.Id = id;
    }

    public int CompareTo(SessionKey other)
    {
        if ((object)other != null)
        {
            // Compares agent, then host, then id, moving on only when the earlier parts are equal.
            // Keys that differ only in host, such as "alpha" and "beta", give a negative result
            // without looking at the ids. Ordinal comparison puts "B" before "a".
            int num = string.CompareOrdinal(Agent.RawValue, other.Agent.RawValue);
            int num2;
            if (num == 0)
            {
                num2 = string.CompareOrdinal(Host, other.Host);
                if (num2 == 0)
                {
                    return string.CompareOrdinal(Id, other.Id);
                }

                return num2;
            }

            return num;
        }

        return 1;
    }
}

/*
 * Holds agent permission-request hooks open until a keypad decision, a question answer, a timeout
 * or a cleanup releases them, and decodes hook bodies into display fields, digests and answer
 * envelopes. Route decides whether a hook is held; Hold parses the body outside the lock, and
 * Register then files it in `pending` and `order` with a timer that is armed only after the entry
 * is stored. Every exit path ends in Release, which removes an entry once and queues both the
 * client's response and a Released event. All shared state sits behind `gate`, and each public
 * mutator collects its effects in a list and runs them after leaving the lock, so client
 * completion and the onApproval callback never run while `gate` is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Veltaro.Sessions;

/// The held-hook decision machinery shared by the approval server and relay sessions.
/// Parameterised over a `HoldClient`, not a socket. Effects collected under the lock are
/// registered as `Action`s and run, in order, after the lock releases.
public sealed partial class DecisionServer : IDisposable
{
    /// <summary>
    /// Codex is not in this set, so Route and ApprovalRegistrationAllowed never hold a Codex
    /// request for a decision.
    /// </summary>
    public static readonly HashSet<AgentKind> ApprovableAgents = new() { AgentKind.ClaudeCode, AgentKind.ZCode };
    public const int MaxPendingApprovals = 16;
    public const int MaxPendingApprovalsPerSession = 1;
    /// <summary>
    /// Hold and age values here are in seconds; DefaultApprovalHold drives the timer, while
    /// ApprovalMaxAge limits how old a request may be when a local keypad decision arrives.
    /// </summary>
    public const double DefaultApprovalHold = 25;
    public const double ApprovalMaxAge = 120;
    public const string DenyMessage = "Permission denied from Veltaro keypad.";
    public const double DefaultQuestionHold = 600;
    public const double QuestionMaxAge = 600;
    public const int MaxPendingQuestions = 8;
    public const string QuestionTool = "AskUserQuestion";
    /// <summary>
    /// Per-body cap for both keeping an approval body and hashing it; MaxTotalApprovalBodyBytes is
    /// the default cap on all retained bodies together.
    /// </summary>
    public const int MaxApprovalBodyBytes = 512 * 1024;
    public const int MaxTotalApprovalBodyBytes = 8 * 1024 * 1024;
    public const double AwayApprovalHold = 600;
    /// <summary>
    /// The empty allow sent when a request is declined, replaced, expired or released early.
    /// </summary>
    public const string HookOK = "{}";
    /// <summary>
    /// Opens three objects (outer, hookSpecificOutput, decision); AnswerResponse appends the
    /// re-serialised input and then closes them with "}}}".
    /// </summary>
    public const string AnswerEnvelopePrefix =
        "{\"hookSpecificOutput\":{\"hookEventName\":\"PermissionRequest\"," +
        "\"decision\":{\"behavior\":\"allow\",\"updatedInput\":";

    /// <summary>
    /// These tools fall back to a plain hook only when the agent is ZCode; InteractiveTools applies
    /// to every agent.
    /// </summary>
    public static readonly HashSet<string> ZCodeInteractiveTools = new(new[]
    {
        "AskUserQuestion", "ExitPlanMode", "CreateWorkflow", "AmendWorkflow"
    });

    /// <summary>
    /// Guards pending, order, both parse counters, nonce and stopped.
    /// </summary>
    private readonly object gate = new();
    private readonly Func<AgentKind, bool> approvalPolicy;
    private readonly Action<ApprovalServerEvent> onApproval;
    private readonly TimeSpan approvalHold;
    private readonly TimeSpan questionHold;
    /// <summary>
    /// Injected clock used for receivedAt stamps, age checks and timer rescheduling.
    /// </summary>
    private readonly Func<DateTimeOffset> now;
    private readonly Func<string, AgentKind, string, string, bool> sessionGrantMatcher;
    private readonly int maxTotalBodyBytes;
    /// <summary>
    /// One held request: its public snapshot, its deadline, its timer and the connection waiting
    /// for the answer.
    /// </summary>
    private sealed class Pending
    {
        public required HeldApproval Info;
        /// <summary>
        /// Starts at receivedAt plus the hold; relay deliveries compare the clock against it, and
        /// ExtendPendingApproval only ever moves it later.
        /// </summary>
        public DateTimeOffset Deadline;
        public required Timer Timer;   // the armed deadline
        public required HoldClient Client;
        public byte[] Body = [];         // raw hook body; empty once shed or over the body cap
    }

    /// <summary>
    /// pending and order always hold the same IDs, because Register adds to both and Release
    /// removes from both; order keeps arrival order for Held, Stop, ReleaseAll and ClientGone.
    /// </summary>
    private readonly Dictionary<string, Pending> pending = new();
    private readonly List<string> order = new();
    private int approvalsInParse;   // `MaxPendingApprovals` reservations held by requests still
    private int questionsInParse;   // parsing, released when they decide/release (never leaked)
    /// <summary>
    /// A fresh uppercase GUID per instance, so request IDs from different instances differ even
    /// though each nonce starts again at zero.
    /// </summary>
    private readonly string generation = Guid.NewGuid().ToString("D").ToUpperInvariant();
    private ulong nonce;   // makes approval request IDs unique
    private bool stopped;

    public DecisionServer(Func<AgentKind, bool>? approvalPolicy = null,
                          Action<ApprovalServerEvent>? onApproval = null,
                          double approvalHold = DefaultApprovalHold,
                          double questionHold = DefaultQuestionHold,
                          Func<DateTimeOffset>? now = null,
                          Func<string, AgentKind, string, string, bool>? sessionGrantMatcher = null,
                          int maxTotalBodyBytes = MaxTotalApprovalBodyBytes)
    {
        // With the default policy no agent is approvable, so Route never returns Hold and Hold
        // declines every request in its second phase.
        this.approvalPolicy = approvalPolicy ?? (_ => false);
        this.onApproval = onApproval ?? (_ => { });
        this.approvalHold = TimeSpan.FromSeconds(approvalHold);
        this.questionHold = TimeSpan.FromSeconds(questionHold);
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        // The default matcher grants nothing, so every approval that passes the checks is
        // registered and waits.
        this.sessionGrantMatcher = sessionGrantMatcher ?? ((_, _, _, _) => false);
        this.maxTotalBodyBytes = maxTotalBodyBytes;
    }

    // MARK: routing — pure; the caller performs the response effects.

    public HookRoute Route(AgentKind agent, string eventName, bool wait, bool question,
                           ReadOnlySpan<byte> body)
    {
        // Checks run in order and the first match wins; a ping is always answered directly.
        if (eventName == HookEventName.VeltaroPing.RawValue)
            return new HookRoute(HookRouteKind.Respond, false);
        // A ClaudeCode hook whose body points at a Codex transcript is answered directly, even
        // when it is a PermissionRequest that would otherwise be held.
        if (agent == AgentKind.ClaudeCode && HasCodexTranscript(body))
            return new HookRoute(HookRouteKind.Respond, false);
        if (agent == AgentKind.Codex && eventName == HookEventName.PermissionRequest.RawValue)
            return new HookRoute(HookRouteKind.Respond, false);
        // Holding needs all four conditions: the PermissionRequest event, the caller's wait flag,
        // an approvable agent and the policy; the question flag is passed on only with this route.
        if (eventName == HookEventName.PermissionRequest.RawValue && wait
            && ApprovableAgents.Contains(agent) && approvalPolicy(agent))
            return new HookRoute(HookRouteKind.Hold, question);
        return new HookRoute(HookRouteKind.Hook, false);
    }

    public static bool HasCodexTranscript(ReadOnlySpan<byte> body)
    {
        JsonValue top;
        // A body that fails to parse or is not an object counts as having no Codex transcript.
        if (!JsonValue.TryParse(body, out top) || top.Tag != JsonValue.TagKind.Object) return false;
        var path = top["transcript_path"]?.Str;
        if (path is null) return false;
        bool absolute = path.StartsWith('/') ||
            (path.Length > 2 && char.IsAsciiLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'));
        return absolute && (path.Contains("/.codex/") || path.Contains("\\.codex\\"));
    }

    // MARK: decisions (the local socket path): the request, held until the keypad resolves it.

    public void Hold(AgentKind agent, byte[] body, bool question, HoldClient client)
    {
        // Effects queued in both locked phases run together at the end, in the order they were
        // added.
        var deferred = new List<Action>();
        ulong n = 0;
        DateTimeOffset receivedAt = default;
        bool admitted = false;
        lock (gate)
        {
            // The first phase only reserves capacity and stamps the request; a stopped server, or
            // 16 requests already parsing, gets an immediate empty allow.
            if (stopped || approvalsInParse >= MaxPendingApprovals)
                deferred.Add(() => client.Complete(HookOK));
            // Only a genuine local Claude Code request can hold — never on Codex's
            // behalf — and within its pending reservation pool.
            else if (question && (agent != AgentKind.ClaudeCode || questionsInParse >= MaxPendingQuestions))
                deferred.Add(() => client.Complete(HookOK));
            else
            {
                // Reservations taken here are returned in the second phase before any other check,
                // so approvalsInParse and questionsInParse always come back down.
                if (question) questionsInParse++;
                approvalsInParse++;
                // n is fixed at admission, so request IDs follow admission order rather than the
                // order in which parsing finishes.
                nonce++;
                n = nonce;
                // receivedAt is taken before parsing; the deadline and every later age limit count
                // from it.
                receivedAt = now();
                admitted = true;
            }
        }

        if (admitted)
        {
            // Decode + hash OUTSIDE the lock, then re-validate under it.
            var fields = ApprovalFieldsOf(body);
            // Only approvals within the per-body cap get a digest here; questions carry the digest
            // that QuestionFields computes instead.
            var questionFields = question ? QuestionFields(body) : null;
            string? digest = !question && body.Length <= MaxApprovalBodyBytes
                ? ApprovalInputDigest(body) : null;
            lock (gate)
            {
                approvalsInParse--;
                if (question) questionsInParse--;
                // If the client closed or Stop ran in the meantime, nothing is queued for this
                // request here.
                if (client.IsOpen && !stopped)   // otherwise already released (and accounted) by Stop
                {
                    // The policy is read again because it may have changed while the body was
                    // parsed outside the lock.
                    if (!ApprovalRegistrationAllowed(agent))
                        deferred.Add(() => client.Complete(HookOK));
                    else if (question)
                    {
                        // A question needs both a session (fields) and a valid question set; if
                        // either is missing the client gets an empty allow.
                        if (fields is null || questionFields is null)
                            deferred.Add(() => client.Complete(HookOK));
                        else
                            Register(agent, fields, questionFields.Value.Questions, questionFields.Value.Digest,
                                     questionFields.Value.Digest, n, receivedAt, client, body, deferred);
                    }
                    else if (fields is null || InteractiveTools.Contains(fields.ToolName)
                        || (agent == AgentKind.ZCode && ZCodeInteractiveTools.Contains(fields.ToolName)))
                        deferred.Add(() => client.Complete(HookOK));
                    else
                    {
                        // Same session key that Register builds, so grants and held requests line
                        // up per session.
                        var sessionUID = $"{agent.RawValue}/local/{fields.SessionID}";
                        // A matching session grant answers allow at once, and the request is never
                        // registered or reported as held; without a digest (body over the cap, or
                        // no input object) the lookup is skipped.
                        if (agent != AgentKind.Codex && digest is not null
                            && sessionGrantMatcher(sessionUID, agent, fields.ToolName, digest))
                            deferred.Add(() => client.Complete(DecisionResponse(true)));
                        else
                            Register(agent, fields, null, null, digest, n, receivedAt, client, body, deferred);
                    }
                }
            }
        }
        // Runs even when nothing was admitted, so a declined client is still completed.
        foreach (var action in deferred) action();
    }

    public bool ApprovalRegistrationAllowed(AgentKind agent)
        => ApprovableAgents.Contains(agent) && approvalPolicy(agent);

    /// <summary>
    /// Example: sessionUID "a/local/s1", nonce 3 and generation G give "a/local/s1#G-n3"; question
    /// IDs built in Register put a "q" before the generation.
    /// </summary>
    public static string ApprovalRequestID(string sessionUID, ulong nonce, string generation)
        => $"{sessionUID}#{generation}-n{nonce}";

    private void Register(AgentKind agent, ApprovalFields fields, IReadOnlyList<QuestionSpec>? questions,
                          string? digest, string? inputDigest, ulong n, DateTimeOffset receivedAt,
                          HoldClient client, byte[] body, List<Action> deferred)
    {
        string sessionUID = $"{agent.RawValue}/local/{fields.SessionID}";
        bool isQuestion = questions is not null;
        string requestID = isQuestion ? $"{sessionUID}#q{generation}-n{n}"
                                      : ApprovalRequestID(sessionUID, n, generation);
        // Newest request per session replaces the older: its timer cancels and its
        // connection is answered with the same empty allow.
        var replaced = order.Where(id => pending.TryGetValue(id, out var p)
            && p.Info.SessionUID == sessionUID && p.Info.IsQuestion == isQuestion).ToList();
        // With one request allowed per session and kind, Take(count - 1 + 1) takes every existing
        // match. Example: one earlier approval for the same session gives Take(1), so it is
        // released with an empty allow before the new one is filed; a question and an approval
        // from one session do not replace each other.
        foreach (var id in replaced.Take(Math.Max(0, replaced.Count - MaxPendingApprovalsPerSession + 1)))
            Release(id, HookOK, deferred);
        // Capacity is checked after replacements have freed their slots; if the server is still
        // full, the new request gets an empty allow and any replaced one stays released.
        if (pending.Count >= MaxPendingApprovals
            || (isQuestion && pending.Values.Count(p => p.Info.IsQuestion) >= MaxPendingQuestions))
        {
            deferred.Add(() => client.Complete(HookOK));
            return;
        }
        byte[] retained;
        string? retainedDigest;
        // Question bodies are always kept, because AnswerResponse rebuilds the answer from them.
        if (isQuestion)
        {
            retained = body; retainedDigest = inputDigest;
        }
        else
        {
            // The total counts every retained body, questions included. Example: with 7.9 MiB
            // retained and the 8 MiB default, a 200 KiB approval is shed, so it is still held but
            // its body is empty and its InputDigest is null.
            long retainedBytes = pending.Values.Sum(p => (long)p.Body.Length);
            if (body.Length <= MaxApprovalBodyBytes && retainedBytes + body.Length <= maxTotalBodyBytes)
            { retained = body; retainedDigest = inputDigest; }
            else
            { retained = []; retainedDigest = null; }   // shed
        }
        var holdSeconds = isQuestion ? questionHold : approvalHold;
        // Deadline counts from receivedAt, but the timer armed below runs the full hold from the
        // moment of arming, so it fires later than Deadline by the parsing time.
        var deadline = receivedAt + holdSeconds;
        var info = new HeldApproval
        {
            RequestID = requestID, SessionUID = sessionUID, Agent = agent,
            AgentID = fields.AgentID, ToolName = fields.ToolName, CommandSummary = fields.Command,
            ReceivedAt = receivedAt, ToolUseID = fields.ToolUseID, TurnID = fields.TurnID,
            RequestText = fields.RequestText, ShortenedBySource = fields.ShortenedBySource,
            Questions = questions, Digest = digest, InputDigest = retainedDigest,
        };
        // Created disarmed and armed only after the entry is in pending and order; an Expire for
        // an ID not yet filed would just return.
        var timer = new Timer(_ => Expire(requestID), null, Timeout.Infinite, Timeout.Infinite);
        pending[requestID] = new Pending { Info = info, Deadline = deadline, Timer = timer,
                                           Client = client, Body = retained };
        order.Add(requestID);
        timer.Change(holdSeconds, Timeout.InfiniteTimeSpan);
        // Held is reported through the deferred list, so listeners hear of it only after the lock
        // is released.
        deferred.Add(() => onApproval(new ApprovalServerEvent.Held(info)));
    }

    /// <summary>
    /// Timer callback, also used by ReleaseEarly and CancelPendingApproval: it releases with the
    /// empty allow and does nothing if the request is already gone.
    /// </summary>
    private void Expire(string requestID)
    {
        var deferred = new List<Action>();
        lock (gate) Release(requestID, HookOK, deferred);
        foreach (var a in deferred) a();
    }

    private void Release(string requestID, string? response, List<Action> deferred)
    {
        // Removal from pending decides who answers, so a timer racing a decision, or a double
        // cancel, still yields exactly one response.
        if (!pending.Remove(requestID, out var entry)) return;   // already released
        order.Remove(requestID);
        // Disposing the timer stops later firings; a callback already running finds the ID gone
        // and returns.
        entry.Timer.Dispose();
        // Completion is queued before the Released event, so the client is answered before
        // listeners hear of the release.
        deferred.Add(() => entry.Client.Complete(response));
        deferred.Add(() => onApproval(new ApprovalServerEvent.Released(requestID, entry.Info.SessionUID)));
    }

    // MARK: client cleanup

    /// Releases every request held by one client, and any whose client has closed.
    public void ClientGone(HoldClient client)
    {
        var deferred = new List<Action>();
        lock (gate)
        {
            // Also sweeps entries whose own client has closed, even if they belong to another
            // client; all of these get a null response.
            var ids = order.Where(id => pending[id].Client == client || !pending[id].Client.IsOpen).ToList();
            foreach (var id in ids) Release(id, null, deferred);
        }
        foreach (var a in deferred) a();
    }

    // MARK: keypad decisions and pending-request management

    /// Delivers a keypad decision to one pending request.
    /// Questions are answer-only.
    public ApprovalDecisionOutcome DeliverApprovalDecision(string requestID, bool allow)
    {
        var deferred = new List<Action>();
        ApprovalDecisionOutcome outcome;
        lock (gate)
        {
            // Questions can be settled only through DeliverQuestionAnswer, so a decision aimed at
            // one is reported as unknown; a disabled policy below returns Disabled and leaves the
            // request held with its timer running.
            if (!pending.TryGetValue(requestID, out var entry) || entry.Info.IsQuestion)
                outcome = ApprovalDecisionOutcome.UnknownRequest;
            else if (entry.Info.Agent == AgentKind.Codex)
            {
                // A Codex entry is released with an empty allow but still reported as unknown, so
                // no Codex request ever receives an explicit decision.
                Release(requestID, HookOK, deferred);
                outcome = ApprovalDecisionOutcome.UnknownRequest;
            }
            else if (!approvalPolicy(entry.Info.Agent))
                outcome = ApprovalDecisionOutcome.Disabled;
            else if ((now() - entry.Info.ReceivedAt).TotalSeconds > ApprovalMaxAge)
            {
                // Age counts from receivedAt, not Deadline. Example: with a 600-second hold, a
                // decision arriving 130 s after receipt exceeds the 120-second limit, so the
                // request is released with an empty allow and Expired is returned although its
                // timer has not fired.
                Release(requestID, HookOK, deferred);
                outcome = ApprovalDecisionOutcome.Expired;
            }
            else
            {
                // Reached only with the policy on and the age within its limit; allow or deny
                // becomes the client's response.
                Release(requestID, DecisionResponse(allow), deferred);
                outcome = ApprovalDecisionOutcome.Delivered;
            }
        }
        foreach (var a in deferred) a();
        return outcome;
    }

    public QuestionAnswerOutcome DeliverQuestionAnswer(string requestID, string digest,
                                                        IReadOnlyList<IReadOnlyList<int>> picks)
    {
        var deferred = new List<Action>();
        // Stale means the answer was made against a question set whose digest differs from the
        // held one; Stale, Disabled and Invalid all leave the request held, so a corrected answer
        // can still arrive.
        QuestionAnswerOutcome outcome;
        lock (gate)
        {
            // Entries without Questions are approvals and count as unknown on this path.
            if (!pending.TryGetValue(requestID, out var entry)
                || entry.Info.Questions is not { } questions)
                outcome = QuestionAnswerOutcome.UnknownRequest;
            else if (!approvalPolicy(entry.Info.Agent))
                outcome = QuestionAnswerOutcome.Disabled;
            else if ((now() - entry.Info.ReceivedAt).TotalSeconds > QuestionMaxAge)
            {
                // The limit here is QuestionMaxAge, counted from receivedAt; expiry releases with
                // an empty allow.
                Release(requestID, HookOK, deferred);
                outcome = QuestionAnswerOutcome.Expired;
            }
            else if (digest != entry.Info.Digest)
                outcome = QuestionAnswerOutcome.Stale;
            else if (PicksFit(picks, questions)
                     && AnswerResponse(entry.Body, questions, picks) is { } response)
            { Release(requestID, response, deferred); outcome = QuestionAnswerOutcome.Delivered; }
            else
                outcome = QuestionAnswerOutcome.Invalid;
        }
        foreach (var a in deferred) a();
        return outcome;
    }

    /// Releases a pending request from the thread pool.
    public void CancelPendingApproval(string requestID)
        => ThreadPool.QueueUserWorkItem(_ => Expire(requestID));

    /// Extends a pending request's deadline, never past `receivedAt` + the hard cap; the
    /// timer reschedules and no client response is written.
    public void ExtendPendingApproval(string requestID, DateTimeOffset newDeadline)
    {
        lock (gate)
        {
            if (!pending.TryGetValue(requestID, out var entry)) return;
            // The cap is QuestionMaxAge for approvals and questions alike. Example: a request
            // received at T with deadline T+25 s, asked to extend to T+900 s, gets T+600 s; a
            // target at or before the current deadline changes nothing.
            var cap = entry.Info.ReceivedAt.AddSeconds(QuestionMaxAge);
            var target = newDeadline < cap ? newDeadline : cap;
            if (target <= entry.Deadline) return;
            entry.Deadline = target;
            // A target already in the past gives a zero delay, so the timer fires at once and
            // releases the request.
            var remaining = target - now();
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            entry.Timer.Change(remaining, Timeout.InfiniteTimeSpan);
        }
    }

    /// Releases a pending request immediately.
    /// The requesting client receives an explicit empty allow. A stale release is a
    /// no-op, so a request released right at its deadline emits exactly one decision.
    public void ReleaseEarly(string requestID) => Expire(requestID);

    /// Relay equivalent: expiry follows the request's deadline.
    public ApprovalDecisionOutcome DeliverRelayApprovalDecision(string requestID, bool allow)
    {
        var deferred = new List<Action>();
        ApprovalDecisionOutcome outcome;
        lock (gate)
        {
            // Same order of checks as the local path; only the expiry test differs.
            if (!pending.TryGetValue(requestID, out var entry) || entry.Info.IsQuestion)
                outcome = ApprovalDecisionOutcome.UnknownRequest;
            else if (entry.Info.Agent == AgentKind.Codex)
            {
                // As on the local path, a Codex entry is released with an empty allow and reported
                // as unknown.
                Release(requestID, HookOK, deferred);
                outcome = ApprovalDecisionOutcome.UnknownRequest;
            }
            else if (!approvalPolicy(entry.Info.Agent)) outcome = ApprovalDecisionOutcome.Disabled;
            else if (now() > entry.Deadline)
            {
                // Expiry compares the clock with Deadline, so an extension through
                // ExtendPendingApproval widens this window, unlike the fixed age limit of the
                // local path.
                Release(requestID, HookOK, deferred);
                outcome = ApprovalDecisionOutcome.Expired;
            }
            else
            {
                Release(requestID, DecisionResponse(allow), deferred);
                outcome = ApprovalDecisionOutcome.Delivered;
            }
        }
        foreach (var a in deferred) a();
        return outcome;
    }

    public QuestionAnswerOutcome DeliverRelayQuestionAnswer(string requestID, string digest,
        IReadOnlyList<IReadOnlyList<int>> picks)
    {
        var deferred = new List<Action>();
        QuestionAnswerOutcome outcome;
        lock (gate)
        {
            // Entries without Questions are approvals and count as unknown here too.
            if (!pending.TryGetValue(requestID, out var entry)
                || entry.Info.Questions is not { } questions)
                outcome = QuestionAnswerOutcome.UnknownRequest;
            else if (!approvalPolicy(entry.Info.Agent)) outcome = QuestionAnswerOutcome.Disabled;
            else if (now() > entry.Deadline)
            {
                // Deadline, not receivedAt, decides expiry, as in the relay approval path.
                Release(requestID, HookOK, deferred);
                outcome = QuestionAnswerOutcome.Expired;
            }
            else if (digest != entry.Info.Digest) outcome = QuestionAnswerOutcome.Stale;
            else if (PicksFit(picks, questions)
                     && AnswerResponse(entry.Body, questions, picks) is { } response)
            { Release(requestID, response, deferred); outcome = QuestionAnswerOutcome.Delivered; }
            else outcome = QuestionAnswerOutcome.Invalid;
        }
        foreach (var a in deferred) a();
        return outcome;
    }

    public byte[]? RetainedBodyBytes(string requestID)
    {
        // Returns a copy, so callers cannot change the held body; a shed approval yields an empty
        // array and an unknown ID yields null.
        lock (gate) return pending.TryGetValue(requestID, out var p) ? p.Body.ToArray() : null;
    }

    public int TotalRetainedBodyBytes
    {
        // Sums the bodies of all held requests, questions included, which is the same total
        // Register checks against the cap.
        get { lock (gate) return pending.Values.Sum(p => p.Body.Length); }
    }

    // MARK: shutdown and state views

    public void Stop()
    {
        var deferred = new List<Action>();
        lock (gate)
        {
            // stopped is set before releasing, so later Hold calls decline in either phase; held
            // entries are released with a null response.
            stopped = true;
            // order is copied because Release removes from it during the loop.
            foreach (var id in order.ToList()) Release(id, null, deferred);
        }
        foreach (var a in deferred) a();
    }

    /// <summary>
    /// Calling Dispose again finds nothing held and releases nothing more.
    /// </summary>
    public void Dispose() => Stop();

    /// Releases every pending request to its client with an explicit empty allow.
    /// Distinct from `Stop`, which answers with the client's own no-decision path; later
    /// cancellation, timer expiry, and release are no-ops.
    public void ReleaseAll()
    {
        // Leaves stopped unset, so new requests can still be held afterwards.
        var deferred = new List<Action>();
        lock (gate)
            foreach (var id in order.ToList()) Release(id, HookOK, deferred);
        foreach (var a in deferred) a();
    }

    public IReadOnlyList<HeldApproval> Held
    {
        // A snapshot in arrival order; later changes to the server do not alter the returned list.
        get { lock (gate) return order.Select(id => pending[id].Info).ToList(); }
    }

    // MARK: field decoders

    /// Tool name and a display command for a held request, with long fields beating their
    /// shortened display form. Returns null (plain hook) for payloads without a session.
    public static ApprovalFields? ApprovalFieldsOf(ReadOnlySpan<byte> body)
    {
        JsonValue root;
        if (!JsonValue.TryParse(body, out root) || root.Tag != JsonValue.TagKind.Object) return null;
        // A payload without a non-empty session_id is not held and falls through to a plain hook.
        string? session = HookPayload.NonEmpty(root["session_id"]?.Str);
        if (session is null) return null;
        string toolName = HookPayload.NonEmpty(root["tool_name"]?.Str) ?? "Tool";
        // tool_input is tried first, then toolInput.
        JsonValue? input = root["tool_input"] ?? root["toolInput"];
        // The first non-empty of command, cmd, file_path and url becomes the display text.
        string? display = HookPayload.NonEmpty(input?["command"]?.Str) ?? HookPayload.NonEmpty(input?["cmd"]?.Str)
            ?? HookPayload.NonEmpty(input?["file_path"]?.Str) ?? HookPayload.NonEmpty(input?["url"]?.Str);
        // With display text, the label is that text passed through ToolLabel.Clean with 80;
        // otherwise it is a summary with its leading tool name removed. Example: a summary "Read
        // notes.txt" for tool "Read" gives "notes.txt", and a summary equal to "Read" gives an
        // empty label.
        string label = display is not null ? ToolLabel.Clean(display, 80)
                                           : LabelArgument(ToolLabel.Summarize(toolName, input, null, false), toolName);
        // Marked shortened when either truncated flag is true, or when there was no display field
        // but a description exists, since the label then comes from a summary.
        bool shortened = root["truncated"]?.BoolValue == true || input?["truncated"]?.BoolValue == true
            || (display is null && input?["description"] != null);
        // RequestText falls back to the display text and then the label only when there is no
        // input object.
        return new ApprovalFields
        {
            SessionID = session,
            AgentID = HookPayload.NonEmpty(root["agent_id"]?.Str),
            ToolUseID = HookPayload.NonEmpty(root["tool_use_id"]?.Str),
            ToolName = toolName, Command = label,
            TurnID = HookPayload.NonEmpty(root["turn_id"]?.Str),
            RequestText = (input != null ? ReadableRequestText(input) : null) ?? display ?? label,
            ShortenedBySource = shortened,
        };
    }

    /// The argument part of a summarized label, without its tool-name prefix.
    private static string LabelArgument(string label, string toolName)
        => label.StartsWith(toolName + "  ", StringComparison.Ordinal)
            ? label[(toolName.Length + 2)..] : label == toolName ? "" : label;

    /// <summary>
    /// Object keys are sorted ordinally. Example: {"b":"y","a":"x"} becomes "a:\nx\n\nb:\ny"; array
    /// items are joined by blank lines, and other scalars use Encoded().
    /// </summary>
    public static string ReadableRequestText(JsonValue value) => value.Tag switch
    {
        JsonValue.TagKind.String => value.Str!,
        JsonValue.TagKind.Object => string.Join("\n\n", value.Obj!.Keys.OrderBy(k => k, StringComparer.Ordinal)
            .Select(k => k + ":\n" + ReadableRequestText(value.Obj![k]))),
        JsonValue.TagKind.Array => string.Join("\n\n", value.Arr!.Select(ReadableRequestText)),
        _ => value.Encoded(),
    };

    /// The question acceptance check as a total function. Returns null to fall through to a
    /// plain hook; any malformation is a plain hook, not a crash.
    public static (IReadOnlyList<QuestionSpec> Questions, string Digest)? QuestionFields(ReadOnlySpan<byte> body)
    {
        var bodyBytes = body.ToArray();
        JsonDocument doc;
        try { doc = JsonDocument.Parse(bodyBytes); } catch (JsonException) { return null; }
        using (doc)
        {
            var root = doc.RootElement;
            // Rejected cases: a non-object root, a tool other than AskUserQuestion, any agent_id,
            // a missing or empty session_id, a non-object tool_input, an input that already has
            // answers, or questions that are not an array of objects.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("tool_name", out var name) || name.ValueKind != JsonValueKind.String
                || name.GetString() != QuestionTool
                || root.TryGetProperty("agent_id", out _)
                || !root.TryGetProperty("session_id", out var sid) || sid.ValueKind != JsonValueKind.String
                || sid.GetString()!.Length <= 0
                || !root.TryGetProperty("tool_input", out var input) || input.ValueKind != JsonValueKind.Object
                || input.TryGetProperty("answers", out _)
                || !input.TryGetProperty("questions", out var array) || array.ValueKind != JsonValueKind.Array
                || array.EnumerateArray().Any(q => q.ValueKind != JsonValueKind.Object))
                return null;
            int count = array.GetArrayLength();
            // Allows 1 to 4 questions, each with non-empty text and 2 to 4 object options with
            // non-empty labels; header and description default to "", and multiSelect counts only
            // a literal true.
            if (count < 1 || count > 4) return null;
            var list = new List<QuestionSpec>();
            foreach (var q in array.EnumerateArray())
            {
                if (!q.TryGetProperty("question", out var qt) || qt.ValueKind != JsonValueKind.String
                    || qt.GetString()!.Length <= 0)
                    return null;
                if (!q.TryGetProperty("options", out var options) || options.ValueKind != JsonValueKind.Array
                    || options.EnumerateArray().Any(o => o.ValueKind != JsonValueKind.Object))
                    return null;
                if (options.GetArrayLength() < 2 || options.GetArrayLength() > 4) return null;
                var options2 = new List<QuestionOption>();
                foreach (var o in options.EnumerateArray())
                {
                    if (!o.TryGetProperty("label", out var lbl) || lbl.ValueKind != JsonValueKind.String
                        || lbl.GetString()!.Length <= 0)
                        return null;
                    options2.Add(new QuestionOption(lbl.GetString()!,
                        o.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String
                            ? d.GetString()! : ""));
                }
                list.Add(new QuestionSpec
                {
                    Text = qt.GetString()!,
                    Header = q.TryGetProperty("header", out var h) && h.ValueKind == JsonValueKind.String
                        ? h.GetString()! : "",
                    MultiSelect = q.TryGetProperty("multiSelect", out var m) && m.ValueKind == JsonValueKind.True,
                    Options = options2,
                });
            }
            // Duplicate question texts are refused because AnswerResponse keys answers by text, so
            // two equal texts would collide.
            if (list.Select(q => q.Text).Distinct().Count() != list.Count) return null;
            // The digest covers the whole tool_input, so any change to the questions or to other
            // input fields makes a later answer Stale.
            return (list, InputDigest(input));
        }
    }

    /// <summary>
    /// Hashes the SortedJson.Write form of the element with SHA-256 and returns 64 lowercase hex
    /// digits.
    /// </summary>
    public static string InputDigest(JsonElement input)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(SortedJson.Write(input))))
            .ToLowerInvariant();

    /// SHA-256 of the re-serialised `tool_input` (or `toolInput`) object, lowercase hex,
    /// or null when undecodable, non-object, or without such a property.
    public static string? ApprovalInputDigest(ReadOnlySpan<byte> body)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(body.ToArray()); } catch (JsonException) { return null; }
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // tool_input is used when it is an object; toolInput is consulted only otherwise.
            if (doc.RootElement.TryGetProperty("tool_input", out var p) && p.ValueKind == JsonValueKind.Object)
                return InputDigest(p);
            if (doc.RootElement.TryGetProperty("toolInput", out var q) && q.ValueKind == JsonValueKind.Object)
                return InputDigest(q);
            return null;
        }
    }

    public static bool PicksFit(IReadOnlyList<IReadOnlyList<int>> picks,
                                IReadOnlyList<QuestionSpec> questions)
    {
        // Example: for a single-select question with three options, [2] fits, while [], [0,1] and
        // [3] do not; for multi-select, [1,1] fails the duplicate test.
        if (picks.Count != questions.Count) return false;
        for (int i = 0; i < picks.Count; i++)
        {
            var p = picks[i]; var q = questions[i];
            if (p.Count == 0 || (!q.MultiSelect && p.Count != 1) || p.Distinct().Count() != p.Count
                || p.Any(x => x < 0 || x >= q.Options.Count))
                return false;
        }
        return true;
    }

    public static string AnswerValue(QuestionSpec q, IReadOnlyList<int> picks)
    {
        // Picks are sorted by index. Example: multi-select picks [2,0] over labels "A","B","C"
        // give "A, C"; a label containing ", " or a double quote is quoted with SortedJson.Quote,
        // so the joined items stay separable.
        var labels = picks.OrderBy(x => x).Select(i => q.Options[i].Label).ToList();
        if (!q.MultiSelect) return labels[0];
        return string.Join(", ", labels.Select(label =>
            label.Contains(", ") || label.Contains('"') ? SortedJson.Quote(label, false) : label));
    }

    /// The allow-with-answer response, re-serialised from the original input; null when
    /// undecodable or over 64 KB.
    public static string? AnswerResponse(byte[] body, IReadOnlyList<QuestionSpec> questions,
                                         IReadOnlyList<IReadOnlyList<int>> picks)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(body); } catch (JsonException) { return null; }
        using (doc)
        {
            // Only tool_input is read here, matching QuestionFields, which accepts questions only
            // from tool_input.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("tool_input", out var input)
                || input.ValueKind != JsonValueKind.Object)
                return null;
            // Ordinal sorting fixes the order of answers regardless of the order of the questions.
            var answers = new SortedDictionary<string, string>(StringComparer.Ordinal);
            // Bounded by both lists; callers check with PicksFit first, so the counts match.
            for (int i = 0; i < questions.Count && i < picks.Count; i++)
                answers[questions[i].Text] = AnswerValue(questions[i], picks[i]);
            // The answers map is written into the original input through SortedJson.Write, and the
            // result becomes updatedInput.
            var encodedChoice = SortedJson.Write(input, ("answers", answers));
            string json = AnswerEnvelopePrefix + encodedChoice + "}}}";
            // The limit is on UTF-8 bytes of the whole envelope; over it the caller reports
            // Invalid and the question stays held.
            return Encoding.UTF8.GetByteCount(json) <= 64 * 1024 ? json : null;
        }
    }

    /// <summary>
    /// Allow is a bare decision; deny adds DenyMessage quoted with SortedJson.Quote.
    /// </summary>
    public static string DecisionResponse(bool allow)
        => allow ? "{\"decision\":\"allow\"}" : "{\"decision\":\"deny\",\"message\":" + SortedJson.Quote(DenyMessage, true) + "}";
}

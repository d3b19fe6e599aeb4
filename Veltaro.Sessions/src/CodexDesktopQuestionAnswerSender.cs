/*
 * Tracks which remote client owns each thread's pending user-input requests, lets this client
 * answer each request once, and reports how each answer ended through a completion callback.
 * Connect sets the client id. Observe records the owner's snapshot as the thread's authority and
 * checks in-flight attempts against it. Submit sends a follower-submit request and stores an
 * Attempt under a new request id. Acknowledge, Observe and Expire then settle the attempt. Finish
 * reports Delivered or Sent once an attempt is both acknowledged and seen removed. Disconnect and
 * Invalidate fail any outstanding attempts.
 */
using System.Text;

namespace Veltaro.Sessions;

/// <summary>The core-owned projection of a Codex app's exact request-user-input owner.</summary>
public sealed class CodexDesktopQuestionAnswerSender
{
    /// <summary>
    /// One parsed request-user-input message, with a fingerprint that identifies it within its
    /// thread.
    /// </summary>
    public sealed class Pending
    {
        public string Identity { get; }
        public string ThreadID { get; }
        public CodexDesktopQuestionAnswer Question { get; }
        internal JsonValue NativeID { get; }
        internal string Fingerprint { get; }
        internal string NativeKey { get; }

        private Pending(string identity, string thread, CodexDesktopQuestionAnswer question, JsonValue nativeID, string key, string fingerprint)
        {
            Identity = identity;
            ThreadID = thread;
            Question = question;
            NativeID = nativeID;
            NativeKey = key;
            Fingerprint = fingerprint;
        }

        public static Pending? Make(JsonValue obj, string identity) =>
            Make(obj, identity, CodexDesktopQuestionAnswer.From(obj["params"]?["questions"]));

        public static Pending? Make(JsonValue obj, string identity, CodexDesktopQuestionAnswer? question)
        {
            if (CodexDesktopQuestionAnswer.String(JsonValue.String(identity), 512) == null || obj["method"]?.Str != "item/tool/requestUserInput") return null;
            // Flag must return exactly false, so a completed flag that is missing or not a boolean
            // also rejects the message.
            if (CodexDesktopQuestionAnswer.Flag(obj["completed"]) != false) return null;
            var parameters = obj["params"];
            // isBlocking must be present and readable as a flag, but its value is not used.
            if (parameters?.Tag != JsonValue.TagKind.Object || CodexDesktopQuestionAnswer.String(parameters["threadId"], 256) is not {} thread || CodexDesktopQuestionAnswer.String(parameters["turnId"], 256) is not {} turn || CodexDesktopQuestionAnswer.String(parameters["itemId"], 256) is not {} item || parameters["isBlocking"] == null || CodexDesktopQuestionAnswer.Flag(parameters["isBlocking"]) == null || question == null) return null;
            var key = CodexDesktopBusSource.NativeKey(obj["id"]);
            if (key == null) return null;
            // The fingerprint hashes the JSON array of thread, turn, item and native key. The same
            // item arriving under a different request id therefore gets a different fingerprint.
            var fingerprint = CodexDesktopQuestionAnswer.Hash(Encoding.UTF8.GetBytes(JsonValue.Array(JsonValue.String(thread), JsonValue.String(turn), JsonValue.String(item), JsonValue.String(key)).Encoded()));
            return new(identity, thread, question, obj["id"], key, fingerprint);
        }
    }

    private sealed record Authority(string Owner, string HostID, int Revision, IReadOnlyList<Pending> Requests);

    private sealed class Attempt
    {
        public required string ThreadID, Owner, Fingerprint, Digest, NativeKey;
        public required int Revision;
        public required double Deadline;
        public bool Acknowledged, Removed;
        public required Action<CodexDesktopBusSource.AnswerOutcome> Completion;
    }

    /// <summary>
    /// Counts in-flight answer attempts, not pending questions.
    /// </summary>
    public int PendingCount => attempts.Count;
    private string? clientID;
    private Dictionary<string, Authority> authorities = new(StringComparer.Ordinal);
    /// <summary>
    /// Fingerprints already submitted; nothing here ever clears them, not even Disconnect.
    /// </summary>
    private readonly HashSet<string> attempted = new(StringComparer.Ordinal);
    private Dictionary<string, Attempt> attempts = new(StringComparer.Ordinal);

    public void Connect(string client)
    {
        // Disconnect runs first, so attempts from an earlier connection fail before the new id is
        // set.
        Disconnect();
        clientID = CodexDesktopQuestionAnswer.String(JsonValue.String(client), 256);
    }

    public void Disconnect()
    {
        clientID = null;
        authorities = new(StringComparer.Ordinal);
        // The attempts are copied and the map replaced before any callbacks run, so a callback
        // that re-enters this class sees an empty map.
        var failed = attempts.Values.ToList();
        attempts = new(StringComparer.Ordinal);
        foreach (var attempt in failed) attempt.Completion(CodexDesktopBusSource.AnswerOutcome.Failed);
    }

    /// <summary>
    /// Unlike Invalidate, this keeps in-flight attempts alive.
    /// </summary>
    public void Suspend(string threadID) => authorities.Remove(threadID);

    public void Invalidate(string threadID)
    {
        authorities.Remove(threadID);
        var identities = attempts.Where(kv => kv.Value.ThreadID == threadID).Select(kv => kv.Key).ToList();
        foreach (var identity in identities) if (attempts.Remove(identity, out var attempt)) attempt.Completion(CodexDesktopBusSource.AnswerOutcome.Failed);
    }

    public void Observe(string threadID, string owner, string hostID, int revision, IReadOnlyList<Pending> requests, IReadOnlyList<JsonValue>? nativeIDs = null, double now = 0)
    {
        // Any invalid snapshot invalidates the thread. That includes a snapshot owned by this
        // client, more than 32 requests, a request from another thread or duplicate fingerprints.
        if (clientID == null || owner == clientID || CodexDesktopQuestionAnswer.String(JsonValue.String(owner), 256) == null || revision < 0 || requests.Count > 32 || requests.Any(r => r.ThreadID != threadID) || requests.Select(r => r.Fingerprint).Distinct().Count() != requests.Count) { Invalidate(threadID); return; }
        // A change of owner or host invalidates the thread. A revision that is not newer is
        // ignored, so with current revision 3, another 3 returns here and only 4 goes on.
        if (authorities.TryGetValue(threadID, out var current)) { if (current.Owner != owner || current.HostID != hostID) { Invalidate(threadID); return; } if (revision <= current.Revision) return; }
        HashSet<string> present;
        // nativeIDs can list every outstanding native request, including ones that did not parse
        // as questions. Without it, only the parsed requests' keys count as present.
        if (nativeIDs != null)
        {
            if (nativeIDs.Count > 32) { Invalidate(threadID); return; }
            var keys = nativeIDs.Select(CodexDesktopBusSource.NativeKey).ToList();
            if (keys.Any(k => k == null) || keys.Distinct().Count() != keys.Count) { Invalidate(threadID); return; }
            present = keys.Select(k => k!).ToHashSet(StringComparer.Ordinal);
        }
        else present = requests.Select(r => r.NativeKey).ToHashSet(StringComparer.Ordinal);
        if (!requests.All(r => present.Contains(r.NativeKey))) { Invalidate(threadID); return; }
        authorities[threadID] = new(owner, hostID, revision, requests);
        // Each attempt on this thread is checked against the new snapshot.
        foreach (var (identity, attempt) in attempts.ToList()) if (attempt.ThreadID == threadID)
        {
            if (attempt.Owner != owner) { attempts.Remove(identity); attempt.Completion(CodexDesktopBusSource.AnswerOutcome.Failed); continue; }
            // A snapshot no newer than the one the attempt was sent against cannot show its
            // outcome.
            if (revision <= attempt.Revision) continue;
            var matching = requests.FirstOrDefault(r => r.Fingerprint == attempt.Fingerprint);
            // The question is still pending, so the attempt keeps waiting unless its content
            // digest changed.
            if (matching != null) { if (matching.Question.Digest != attempt.Digest) { attempts.Remove(identity); attempt.Completion(CodexDesktopBusSource.AnswerOutcome.Failed); } continue; }
            // The native request is still outstanding but no longer parses as this question, so
            // the answer cannot have landed.
            if (present.Contains(attempt.NativeKey)) { attempts.Remove(identity); attempt.Completion(CodexDesktopBusSource.AnswerOutcome.Failed); continue; }
            // The request is gone entirely. Finish completes the attempt once it is also
            // acknowledged.
            attempt.Removed = true;
        }
        Finish(now);
    }

    /// <summary>
    /// Requires a "local" host, a request matching both identity and digest, and a fingerprint that
    /// was never attempted. At most 4096 fingerprints are accepted over the object's lifetime.
    /// </summary>
    public bool CanAnswer(string threadID, string identity, string digest) =>
        clientID != null &&
        authorities.TryGetValue(threadID, out var authority) && authority.HostID == "local" &&
        authority.Requests.FirstOrDefault(r => r.Identity == identity && r.Question.Digest == digest) is {} pending &&
        attempted.Count < 4096 && !attempted.Contains(pending.Fingerprint);

    public void Submit(string threadID, string identity, string digest, IReadOnlyList<IReadOnlyList<int>> selections, double now, Action<JsonValue> send, Action<CodexDesktopBusSource.AnswerOutcome> completion, double timeout = 5)
    {
        // Any failed check, or selections that Response cannot turn into an answer, reports
        // Refused at once without sending.
        if (!CanAnswer(threadID, identity, digest) || clientID is not {} client || !authorities.TryGetValue(threadID, out var authority) || authority.Requests.FirstOrDefault(r => r.Identity == identity) is not {} pending || pending.Question.Response(selections) is not {} answer) { completion(CodexDesktopBusSource.AnswerOutcome.Refused); return; }
        // The fingerprint is recorded before sending, so a repeat Submit is refused even if this
        // attempt later fails.
        attempted.Add(pending.Fingerprint);
        var request = Guid.NewGuid().ToString().ToUpperInvariant();
        // Owner and revision are taken as of sending. With now 100 and the default timeout, the
        // deadline is 105.
        attempts[request] = new() { ThreadID = threadID, Owner = authority.Owner, Revision = authority.Revision, Fingerprint = pending.Fingerprint, Digest = digest, NativeKey = pending.NativeKey, Deadline = now + timeout, Completion = completion };
        send(JsonValue.Object(("type", JsonValue.String("request")), ("requestId", JsonValue.String(request)), ("sourceClientId", JsonValue.String(client)), ("targetClientId", JsonValue.String(authority.Owner)), ("version", JsonValue.Number(1)), ("method", JsonValue.String("thread-follower-submit-user-input")), ("params", JsonValue.Object(("conversationId", JsonValue.String(threadID)), ("requestId", pending.NativeID), ("response", answer)))));
    }

    /// <summary>
    /// Returns false for ids not issued by Submit or already settled, so unrelated replies can be
    /// passed on.
    /// </summary>
    public bool Acknowledge(string id, bool success, double now)
    {
        if (!attempts.TryGetValue(id, out var attempt)) return false;
        // A rejected reply also drops the thread's authority, so CanAnswer stays false until a
        // newer Observe.
        if (success) { attempt.Acknowledged = true; Finish(now); }
        else { attempts.Remove(id); authorities.Remove(attempt.ThreadID); attempt.Completion(CodexDesktopBusSource.AnswerOutcome.Failed); }
        return true;
    }

    public void Expire(double now)
    {
        // The comparison is strict: with a deadline of 105, now 105 is still live and 105.1
        // expires.
        var expired = attempts.Where(kv => now > kv.Value.Deadline).Select(kv => kv.Key).ToList();
        // An acknowledged attempt that was never seen removed reports Sent and
        // keeps its authority. An unacknowledged one times out and drops the authority.
        foreach (var identity in expired) if (attempts.Remove(identity, out var attempt)) { if (!attempt.Acknowledged) authorities.Remove(attempt.ThreadID); attempt.Completion(attempt.Acknowledged ? CodexDesktopBusSource.AnswerOutcome.Sent : CodexDesktopBusSource.AnswerOutcome.Failed); }
    }

    /// <summary>
    /// Acknowledgement and removal can arrive in either order, which is why both Acknowledge and
    /// Observe call this.
    /// </summary>
    private void Finish(double now)
    {
        var complete = attempts.Where(kv => kv.Value.Acknowledged && kv.Value.Removed).Select(kv => kv.Key).ToList();
        // If removal is observed after the deadline, the result is Sent, matching
        // what Expire would have reported.
        foreach (var identity in complete) if (attempts.Remove(identity, out var attempt)) attempt.Completion(now <= attempt.Deadline ? CodexDesktopBusSource.AnswerOutcome.Delivered : CodexDesktopBusSource.AnswerOutcome.Sent);
    }
}

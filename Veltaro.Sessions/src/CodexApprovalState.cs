/*
 * Keeps a bounded, in-memory picture of message-stream threads: each thread's current turn,
 * whether it is waiting on approval or user input, and the approval or input requests still
 * pending. Raw bytes or parsed JSON enter through Receive, which routes on the "method" field;
 * Observe applies a thread snapshot's status. Request keys are "threadId:" plus a typed request
 * ID, and two replay fences remember resolved request keys and completed "threadId:turnId" pairs
 * so that late or repeated messages cannot revive them. Disconnect forgets everything, fences
 * included.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Veltaro.Sessions;

public sealed class CodexApprovalState
{
    /// <summary>
    /// Caps on tracked threads, on pending requests across all threads, and on entries per replay
    /// fence; messages that would exceed the first two are dropped.
    /// </summary>
    public const int MaxThreads = 128, MaxRequests = 128, MaxTombstones = 4096;
    public enum WaitKind : byte { Approval, UserInput }
    public enum RequestKind : byte { Command, File, Permissions, Question }
    /// <summary>
    /// TurnID stays null until a turn or request is seen; a null Wait means the thread is not
    /// blocked.
    /// </summary>
    public sealed record ThreadState(string? TurnID, WaitKind? Wait);
    public sealed record Request
    {
        public required string RequestID { get; init; }
        public required string WireID { get; init; }
        /// <summary>
        /// True when the wire ID was a JSON number; WireID then holds its NumberText form.
        /// </summary>
        public required bool NumericID { get; init; }
        public required string ThreadID { get; init; }
        public required string TurnID { get; init; }
        public required string ItemID { get; init; }
        public required RequestKind Kind { get; init; }
        public required string ToolName { get; init; }
        public required string Summary { get; init; }
        public required DateTimeOffset ReceivedAt { get; init; }
        /// <summary>
        /// "decline" if offered, else "cancel", else null.
        /// </summary>
        public string? DenyDecision { get; init; }
        /// <summary>
        /// True only for command and file requests that offer "accept" together with a deny option.
        /// </summary>
        public required bool CanDecide { get; init; }
    }
    public IReadOnlyDictionary<string, ThreadState> Threads => threads;
    public IReadOnlyDictionary<string, Request> Requests => requests;
    private readonly Dictionary<string, ThreadState> threads = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Request> requests = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds request keys that were resolved or cleared, so a replay of the same request is
    /// refused.
    /// </summary>
    private ReplayFence retired = new();
    private ReplayFence endedTurns = new();

    /// <summary>
    /// New fences mean IDs retired before the reset can be accepted again.
    /// </summary>
    public void Disconnect() { threads.Clear(); requests.Clear(); retired = new(); endedTurns = new(); }
    /// <summary>
    /// Pending requests are retired before the thread goes, so their replays stay refused if the
    /// thread comes back.
    /// </summary>
    public void RemoveThread(string id) { ClearRequests(id); threads.Remove(id); }
    public void Observe(JsonValue thread)
    {
        // A thread object without a valid id or an object-valued status is ignored.
        if (thread["id"]?.Str is not { } id || !Valid(id) || thread["status"] is not { Tag: JsonValue.TagKind.Object } status) return;
        ApplyStatus(id, status);
    }
    public void Receive(ReadOnlySpan<byte> data, DateTimeOffset? now = null)
    {
        // Bodies over 1 MiB are dropped before parsing; malformed JSON is dropped silently.
        if (data.Length > 1048576) return;
        JsonValue body;
        try { body = JsonValue.Parse(data); } catch (JsonException) { return; }
        Receive(body, now ?? DateTimeOffset.UtcNow);
    }
    public void Receive(JsonValue body, DateTimeOffset now)
    {
        // Anything without an object body, a string method, object params and a valid threadId is
        // ignored.
        if (body.Tag != JsonValue.TagKind.Object || body["method"]?.Str is not { } method || body["params"] is not { Tag: JsonValue.TagKind.Object } p ||
            p["threadId"]?.Str is not { } threadID || !Valid(threadID)) return;
        switch (method)
        {
            case "thread/status/changed": if (p["status"] is { Tag: JsonValue.TagKind.Object } status) ApplyStatus(threadID, status); break;
            case "turn/started" or "turn/completed":
                if (p["turn"]?["id"]?.Str is not { } turn || !Valid(turn)) break;
                var ended = threadID + ":" + turn;
                if (method == "turn/completed")
                {
                    endedTurns.Insert(ended);
                    // An unknown thread is created if the cap allows; a known one is reset only
                    // when the completed turn is its current turn or it has none, so a stale
                    // completion cannot clear a newer turn's requests.
                    if (!threads.TryGetValue(threadID, out var known) ? EnsureThread(threadID) : known.TurnID == turn || known.TurnID is null)
                    { ClearRequests(threadID); threads[threadID] = new(turn, null); }
                    break;
                }
                // A start for a turn already completed is ignored, so a late start cannot reopen
                // it.
                if (endedTurns.Contains(ended) || !EnsureThread(threadID)) break;
                if (threads[threadID].TurnID != turn) ClearRequests(threadID);
                threads[threadID] = new(turn, null);
                break;
            case "serverRequest/resolved":
                if (Identity(p["requestId"]) is not { } resolved) break;
                Retire(threadID + ":" + resolved.Key); requests.Remove(threadID + ":" + resolved.Key);
                // The wait flag is cleared only once no request for this thread remains.
                if (!requests.Values.Any(r => r.ThreadID == threadID) && threads.TryGetValue(threadID, out var current)) threads[threadID] = current with { Wait = null };
                break;
            case "item/commandExecution/requestApproval" or "item/fileChange/requestApproval" or "item/permissions/requestApproval" or "item/tool/requestUserInput":
                if (Identity(body["id"]) is not { } identity || p["turnId"]?.Str is not { } turnID || p["itemId"]?.Str is not { } itemID ||
                    !Valid(turnID) || !Valid(itemID) || !EnsureThread(threadID)) break;
                var key = threadID + ":" + identity.Key;
                // Refused when already resolved, when its turn has ended, when the thread is on
                // another turn, or when at capacity; an existing key may still be refreshed at
                // capacity.
                if (retired.Contains(key) || endedTurns.Contains(threadID + ":" + turnID) || (threads[threadID].TurnID is { } activeTurn && activeTurn != turnID) || (!requests.ContainsKey(key) && requests.Count >= MaxRequests)) break;
                var kind = method.Contains("commandExecution") ? RequestKind.Command : method.Contains("fileChange") ? RequestKind.File : method.Contains("permissions") ? RequestKind.Permissions : RequestKind.Question;
                var offered = (p["availableDecisions"]?.Arr ?? Array.Empty<JsonValue>()).Select(d => d.Str).Where(d => d is not null).ToList();
                var deny = offered.Contains("decline") ? "decline" : offered.Contains("cancel") ? "cancel" : null;
                bool accepted = kind is RequestKind.Command or RequestKind.File && offered.Contains("accept") && deny is not null;
                string text = p["reason"]?.Str ?? p["command"]?.Str ?? "Answer in Codex";
                requests[key] = new()
                {
                    RequestID = "codex-native:" + key, WireID = identity.Wire, NumericID = identity.Numeric, ThreadID = threadID, TurnID = turnID, ItemID = itemID,
                    Kind = kind, ToolName = kind switch { RequestKind.Command => "Bash", RequestKind.File => "Edit", RequestKind.Question => "Question", _ => "Permissions" },
                    Summary = Prefix(text, 240), ReceivedAt = requests.TryGetValue(key, out var old) ? old.ReceivedAt : now,
                    DenyDecision = deny, CanDecide = accepted,
                };
                // A request for a thread with no current turn makes its turn the current one.
                threads[threadID] = new((string?)turnID, kind == RequestKind.Question ? WaitKind.UserInput : WaitKind.Approval);
                break;
        }
    }
    private void ApplyStatus(string threadID, JsonValue status)
    {
        if (!EnsureThread(threadID) || status["type"]?.Str is not { } type) return;
        var flags = (status["activeFlags"]?.Arr ?? Array.Empty<JsonValue>()).Select(f => f.Str).ToList();
        var wait = type == "active" && flags.Contains("waitingOnUserInput") ? WaitKind.UserInput :
                   type == "active" && flags.Contains("waitingOnApproval") ? WaitKind.Approval : (WaitKind?)null;
        // Any status other than active with a waiting flag retires all of the thread's requests.
        if (wait is null) ClearRequests(threadID);
        threads[threadID] = threads[threadID] with { Wait = wait };
    }
    /// <summary>
    /// Returns false for an unknown thread once 128 are tracked, which makes callers drop the
    /// message.
    /// </summary>
    private bool EnsureThread(string id) { if (threads.ContainsKey(id)) return true; if (threads.Count >= MaxThreads) return false; threads[id] = new(null, null); return true; }
    private void ClearRequests(string threadID)
    {
        foreach (var key in requests.Where(kv => kv.Value.ThreadID == threadID).Select(kv => kv.Key).ToList()) { Retire(key); requests.Remove(key); }
    }
    private void Retire(string key) => retired.Insert(key);
    private static bool Valid(string id) => id.Length > 0 && Encoding.UTF8.GetByteCount(id) <= 256;
    private static string Prefix(string s, int characters)
    {
        // Cuts by text elements rather than chars, so a surrogate pair or combining sequence is
        // never split.
        var e = StringInfo.GetTextElementEnumerator(s); var builder = new StringBuilder();
        for (int i = 0; i < characters && e.MoveNext(); i++) builder.Append((string)e.Current);
        return builder.ToString();
    }
    private static (string Key, string Wire, bool Numeric)? Identity(JsonValue? value)
    {
        // The "s:" and "n:" prefixes keep the string "5" and the number 5 as different keys.
        if (value?.Str is { } s && s.Length > 0 && Encoding.UTF8.GetByteCount(s) <= 256) return ("s:" + s, s, false);
        if (value?.DoubleValue is not { } d) return null;
        var text = NumberText(d); return ("n:" + text, text, true);
    }
    /// <summary>
    /// Whole numbers below 9.2e18 in magnitude fit a long and print without a fraction, so 7.0
    /// gives "7"; others such as 1.5 use round-trip formatting.
    /// </summary>
    internal static string NumberText(double d) => d == Math.Floor(d) && Math.Abs(d) < 9.2e18
        ? ((long)d).ToString(CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>Up to MaxTombstones recent completed IDs.  Duplicate insertions do not refresh age.</summary>
    private sealed class ReplayFence
    {
        private readonly HashSet<string> keys = new(StringComparer.Ordinal);
        private List<string> order = new();
        private int head;
        public bool Contains(string key) => keys.Contains(key);
        public void Insert(string key)
        {
            if (!keys.Add(key)) return;
            order.Add(key);
            // Past the cap, the oldest live key is evicted and head moves past it; e.g. the 4097th
            // distinct insert evicts the first.
            if (keys.Count > MaxTombstones) { keys.Remove(order[head]); head++; }
            // Once head reaches the cap, the consumed prefix is dropped so order stays bounded;
            // after 8192 distinct inserts, 4096 entries remain and head is 0.
            if (head >= MaxTombstones) { order = order.Skip(head).ToList(); head = 0; }
        }
    }
}

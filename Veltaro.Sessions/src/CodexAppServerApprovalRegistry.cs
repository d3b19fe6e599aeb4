/*
 * Filters Codex app-server JSON messages down to approval requests from subscribed threads and
 * turns each accepted one into a pending approval that a caller can answer once. Receive validates
 * a request and fingerprints it, then stores it by wire id. Lifecycle messages such as resolution,
 * status change and turn start or end remove stored entries. HasAuthority and Consume both need an
 * unattempted matching entry that is still within its age window, and Consume marks it attempted
 * and builds the reply using the original wire id. Receive returns false on a conflicting replay,
 * a resolution thread conflict or a filled fence set, and in most other cases it returns true.
 */
using System.Security.Cryptography;
using System.Text;

namespace Veltaro.Sessions;

/// <summary>Validates Codex app-server approval metadata before surfacing one complete decision.</summary>
public sealed class CodexAppServerApprovalRegistry
{
    public string? LastDiagnostic { get; private set; }
    public IReadOnlyDictionary<string, Entry> Entries => entries;
    /// <summary>
    /// Attempted entries are left out, and the result is keyed by the generated RequestID rather
    /// than by the wire id.
    /// </summary>
    public Dictionary<string, PendingApprovalInfo> Approvals => entries.Values.Where(e => !e.Attempted).ToDictionary(e => e.Info.RequestID, e => e.Info, StringComparer.Ordinal);
    public sealed class Entry { public required JsonValue WireID { get; init; } public required PendingApprovalInfo Info { get; init; } public required byte[] Fingerprint { get; init; } public required double ReceivedUptime { get; init; } public bool Attempted { get; set; } }

    /// <summary>
    /// The "s:" and "n:" prefixes keep the string "5" and the number 5 apart. A value of 5.0 gives
    /// "n:5", while 5.5 or an empty id gives null. A string over 256 UTF-8 bytes falls through to
    /// the numeric test.
    /// </summary>
    public static string? Key(JsonValue? id)
    {
        var s = id?.Str;
        if (!string.IsNullOrEmpty(s) && Encoding.UTF8.GetByteCount(s) <= 256) return "s:" + s;
        // The upper bound is strict because long.MaxValue as a double rounds up to 2^63, which the
        // cast cannot hold.
        if (id?.DoubleValue is { } d && d == Math.Floor(d) && d >= long.MinValue && d < long.MaxValue) return "n:" + ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return null;
    }
    /// <summary>Consumes correlated metadata.</summary>
    public bool Receive(JsonValue message, string host, IReadOnlySet<string> subscribed, IReadOnlySet<string>? attemptedFingerprints = null, double uptime = 0)
    {
        LastDiagnostic = null;
        var method = message["method"]?.Str; var thread = message["params"]?["threadId"]?.Str;
        // A message with no method is skipped without a diagnostic.
        if (method == null || message["params"] is not { Tag: JsonValue.TagKind.Object } p || thread == null || !subscribed.Contains(thread)) { if (message["method"] != null) LastDiagnostic = "missing-metadata-or-unsubscribed"; return true; }
        // A resolution seen on a different thread from the stored entry is refused. Otherwise the
        // id is fenced in seen, so a later request reusing it is ignored. If requestId gives no
        // key, the chain ends in the unsupported branch.
        if (method == "serverRequest/resolved" && Key(p["requestId"]) is { } rk) { if (entries.TryGetValue(rk, out var resolvedEntry) && resolvedEntry.Info.AppServerTarget?.ThreadID != thread) { LastDiagnostic = "resolution-thread-conflict"; return false; } seen.Add(rk); resolved.Add(rk); entries.Remove(rk); LastDiagnostic = "resolved"; }
        else if (method == "thread/status/changed" && p["status"] is { Tag: JsonValue.TagKind.Object } st) { if (!(st["type"]?.Str == "active" && (st["activeFlags"]?.Arr ?? Array.Empty<JsonValue>()).Any(f => f.Str == "waitingOnApproval"))) { LastDiagnostic = "status-revoked"; foreach (var k in entries.Where(kv => kv.Value.Info.AppServerTarget?.ThreadID == thread).Select(kv => kv.Key).ToList()) entries.Remove(k); } }
        else if (method is "turn/completed" or "turn/started") { if (p["turn"]?["id"]?.Str is not { } turn) return true; LastDiagnostic = "turn-lifecycle-revoked"; if (method == "turn/completed") ended.Add(thread + ":" + turn); foreach (var (k, e) in entries.ToList()) if (e.Info.AppServerTarget?.ThreadID == thread && (method == "turn/completed" ? e.Info.AppServerTarget?.TurnID == turn : e.Info.AppServerTarget?.TurnID != turn)) entries.Remove(k); }
        else if (method is "item/commandExecution/requestApproval" or "item/fileChange/requestApproval")
        {
            string? encoded = null;
            // The character-length test comes first because a string over 1048576 chars always
            // exceeds that many UTF-8 bytes.
            if (Key(message["id"]) is not { } internalID || message["id"] is not { } wireID || p["turnId"]?.Str is not { } turn || p["itemId"]?.Str is not { } item || !new[] { thread, turn, item }.All(s => s.Length > 0 && Encoding.UTF8.GetByteCount(s) <= 256) || ended.Contains(thread + ":" + turn) || (encoded = p.Encoded()).Length > 1048576 || Encoding.UTF8.GetByteCount(encoded) > 1048576) { LastDiagnostic = "invalid-identity-ended-turn-or-oversized"; return true; }
            // The zero byte separates method from params, so the same params under the other
            // method hash differently.
            var fp = SHA256.HashData([..Encoding.UTF8.GetBytes(method), 0, ..Encoding.UTF8.GetBytes(encoded)]);
            if (entries.TryGetValue(internalID, out var retained)) { var same = retained.Fingerprint.AsSpan().SequenceEqual(fp); LastDiagnostic = same ? "identical-replay" : "conflicting-replay"; return same; }
            if (seen.Contains(internalID)) { LastDiagnostic = "retired-id"; return true; }
            seen.Add(internalID); var fpText = Convert.ToHexString(fp);
            // The id is already fenced in seen, so this request stays rejected when replayed.
            if (attemptedFingerprints != null && attemptedFingerprints.Contains(fpText)) { LastDiagnostic = "previously-attempted-fingerprint"; return seen.Count <= 4096; }
            var ds = ((p["availableDecisions"]?.Arr ?? Array.Empty<JsonValue>()).Select(d => d.Str).Where(d => d != null).Cast<string>()).ToList();
            // Because && binds tighter than ||, this reads as (neither accept nor decline offered)
            // or (128 entries already held).
            if (!ds.Contains("accept") && !ds.Contains("decline") || entries.Count >= 128) { LastDiagnostic = entries.Count >= 128 ? "entry-capacity" : "no-offered-ordinary-decision"; return seen.Count <= 4096; }
            var command = p["command"]?.Str; var reason = p["reason"]?.Str; var cwd = p["cwd"]?.Str;
            // Combining the per-instance incarnation with a fresh Guid keeps the wire id internal,
            // and it is echoed back only by Consume.
            var requestID = "codex-app-server:" + incarnation + ":" + Guid.NewGuid().ToString().ToUpperInvariant();
            var target = new CodexAppServerApprovalTarget(host, thread, turn, item, requestID);
            var lines = new List<string>(); if (command != null) lines.Add(command);
            // Each optional field that is present and not JSON null is added as a labelled,
            // indented JSON block.
            foreach (var field in new[] { ("grantRoot", "File access"), ("networkApprovalContext", "Network access"), ("additionalPermissions", "Additional permissions"), ("requestedPermissions", "Requested permissions") }) if (p[field.Item1] is { Tag: not JsonValue.TagKind.Null } v) lines.Add($"{field.Item2}: {Pretty(v)}");
            // The summary falls back from command to reason to fixed text, truncated to 240 text
            // elements.
            var info = new PendingApprovalInfo { RequestID = requestID, ToolName = method.Contains("commandExecution") ? "Bash" : "Edit", CommandSummary = Prefix(command ?? reason ?? "File changes in Codex", 240), RequestedAt = DateTimeOffset.UtcNow, RequestText = string.Join("\n\n", lines), ShortenedBySource = false, Command = command, Reason = reason, Cwd = cwd, AvailableDecisions = ds, AppServerTarget = target };
            LastDiagnostic = "accepted";
            entries[internalID] = new Entry { WireID = wireID, Info = info, Fingerprint = fp, ReceivedUptime = uptime };
        }
        else LastDiagnostic = "unsupported-method-or-invalid-lifecycle";
        if (seen.Count > 4096 || ended.Count > 4096) LastDiagnostic = "fence-exhausted";
        return seen.Count <= 4096 && ended.Count <= 4096;
    }
    /// <summary>
    /// Every entry built by Receive has a target, so the null-forgiving access holds for them.
    /// </summary>
    public void Retain(IReadOnlySet<string> threads) { foreach (var k in entries.Where(kv => !threads.Contains(kv.Value.Info.AppServerTarget!.ThreadID)).Select(kv => kv.Key).ToList()) entries.Remove(k); }
    public string? Fingerprint(string requestID) => entries.Values.FirstOrDefault(e => e.Info.RequestID == requestID)?.Fingerprint is { } bytes ? Convert.ToHexString(bytes) : null;
    public bool IsPending(string identity) => entries.Values.Any(e => e.Info.RequestID == identity);
    public bool WasResolved(string key) => resolved.Contains(key);
    /// <summary>
    /// For example, an entry received at uptime 100 with MaxAgeSeconds 300 has authority at 350
    /// (250 ≤ 300) but not at 90 or 401.
    /// </summary>
    public bool HasAuthority(PendingApprovalInfo info, double uptime) => entries.Values.FirstOrDefault(e => SameRequest(e.Info, info)) is { } e && !e.Attempted && info.IsFresh(DateTimeOffset.UtcNow) && uptime >= e.ReceivedUptime && uptime - e.ReceivedUptime <= info.MaxAgeSeconds;
    public JsonValue? Consume(PendingApprovalInfo info, bool allow, double uptime)
    {
        // When nothing matches, the default pair's Value is null, which the next check rejects.
        var kv = entries.FirstOrDefault(kv => SameRequest(kv.Value.Info, info)); var e = kv.Value;
        if (e == null || e.Attempted || !info.IsFresh(DateTimeOffset.UtcNow) || uptime < e.ReceivedUptime || uptime - e.ReceivedUptime > info.MaxAgeSeconds || info.NativeDecision(allow) is not { } d) return null;
        // The entry is kept but marked, so a second Consume returns null and Approvals hides it.
        e.Attempted = true;
        return JsonValue.Object(("id", e.WireID), ("result", JsonValue.Object(("decision", JsonValue.String(d)))));
    }
    /// <summary>
    /// The last clause keeps a null decision list distinct from an empty one, which SequenceEqual
    /// alone treats as equal.
    /// </summary>
    public static bool SameRequest(PendingApprovalInfo a, PendingApprovalInfo b) => a.RequestID == b.RequestID && a.ToolName == b.ToolName && a.CommandSummary == b.CommandSummary && a.RequestText == b.RequestText && a.ShortenedBySource == b.ShortenedBySource && a.RequestedAt == b.RequestedAt && a.MaxAgeSeconds == b.MaxAgeSeconds && a.DesktopTarget == b.DesktopTarget && a.AppServerTarget == b.AppServerTarget && a.Command == b.Command && a.Reason == b.Reason && a.Cwd == b.Cwd && (a.AvailableDecisions ?? Array.Empty<string>()).SequenceEqual(b.AvailableDecisions ?? Array.Empty<string>()) && (a.AvailableDecisions == null) == (b.AvailableDecisions == null);
    static string Pretty(JsonValue value) { using var ms = new System.IO.MemoryStream(); using (var w = new System.Text.Json.Utf8JsonWriter(ms, new() { Indented = true })) System.Text.Json.JsonDocument.Parse(value.Encoded()).RootElement.WriteTo(w); return Encoding.UTF8.GetString(ms.ToArray()); }
    /// <summary>
    /// Text elements are counted so an emoji or combining sequence is never split at the cut.
    /// </summary>
    static string Prefix(string s, int characters) { var e = System.Globalization.StringInfo.GetTextElementEnumerator(s); var b = new StringBuilder(); for (var i = 0; i < characters && e.MoveNext(); i++) b.Append((string)e.Current); return b.ToString(); }
    readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds every id past the replay checks in Receive, plus resolved ids. Above 4096 it makes
    /// Receive return false.
    /// </summary>
    readonly HashSet<string> seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds "thread:turn" pairs for completed turns, and later requests for those turns are
    /// rejected.
    /// </summary>
    readonly HashSet<string> ended = new(StringComparer.Ordinal);
    readonly HashSet<string> resolved = new(StringComparer.Ordinal);
    readonly string incarnation = Guid.NewGuid().ToString().ToUpperInvariant();
}

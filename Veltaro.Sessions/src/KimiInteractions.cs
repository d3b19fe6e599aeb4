/*
 * Decodes pending multiple-choice questions from JSON and turns them into rendering info with a
 * digest and request ID. Answers come back as option indexes for each question, which
 * KimiQuestionPayload.Build maps to option IDs in a JSON reply; approvals get a fixed two-key
 * reply. Decode and Build both require one to four questions with ordinally distinct IDs.
 * KimiWSInteractionFrame parses websocket interaction frames into optional enum fields.
 */
using System.Text.Json;
using System.Linq;

namespace Veltaro.Sessions;

public sealed record KimiPendingQuestion
{
    public string QuestionID { get; }
    public string SessionID { get; }
    public string AgentID { get; }
    public int? TurnID { get; }
    public string ToolCallID { get; }
    public DateTimeOffset? CreatedDate { get; }
    public DateTimeOffset? ExpiresDate { get; }
    public IReadOnlyList<KimiQuestionItem> Questions { get; }

    public KimiPendingQuestion(string questionID, string sessionID, string agentID, int? turnID, string toolCallID,
        DateTimeOffset? createdDate, DateTimeOffset? expiresDate, IReadOnlyList<KimiQuestionItem> questions)
    {
        QuestionID = questionID;
        SessionID = sessionID;
        AgentID = agentID;
        TurnID = turnID;
        ToolCallID = toolCallID;
        CreatedDate = createdDate;
        ExpiresDate = expiresDate;
        Questions = questions;
    }

    /// <summary>
    /// Returns null rather than partial data. A missing or empty question_id or session_id, a
    /// non-array questions value, any item that fails to decode, a count outside 1–4, or duplicate
    /// IDs each reject the whole entry. Example: item IDs a, b, a give a distinct count of 2
    /// against 3 items, so the result is null.
    /// </summary>
    internal static KimiPendingQuestion? Decode(JsonElement element)
    {
        var id = KimiSnapshotResponse.Text(element, "question_id");
        var sessionID = KimiSnapshotResponse.Text(element, "session_id");
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(sessionID)
            || !element.TryGetProperty("questions", out var raw) || raw.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        var decoded = new List<KimiQuestionItem>();
        foreach (var value in raw.EnumerateArray())
        {
            var item = KimiQuestionItem.Decode(value);
            if (item == null) return null;
            decoded.Add(item);
        }
        var count = decoded.Count;
        if (count is < 1 or > 4 || decoded.Select(q => q.ID).Distinct(StringComparer.Ordinal).Count() != decoded.Count)
        {
            return null;
        }
        // turn_id stays null unless it is a JSON number that fits Int32, so 3.5 yields null
        // instead of throwing.
        var turn = element.TryGetProperty("turn_id", out var rawTurn) && rawTurn.ValueKind == JsonValueKind.Number && rawTurn.TryGetInt32(out var value2) ? value2 : (int?)null;
        return new KimiPendingQuestion(id, sessionID, KimiSnapshotResponse.Text(element, "agent_id"), turn, KimiSnapshotResponse.Text(element, "tool_call_id"),
            KimiPendingApproval.ParseTimestamp(element, "created_at"), KimiPendingApproval.ParseTimestamp(element, "expires_at"), decoded);
    }

    /// <summary>
    /// Returns null when CreatedDate is missing, when any question allows a free-form answer, or
    /// when any question has fewer than 2 or more than 4 options. Callers therefore only get
    /// questions that can be answered by picking options.
    /// </summary>
    public PendingQuestionInfo? AsPendingQuestionInfo(string owner, int generation = 1)
    {
        if (CreatedDate is not { } createdDate
            || Questions.Any(q => q.AllowOther == true || q.Options.Count is < 2 or > 4))
        {
            return null;
        }
        // The digest is computed once and used both as Digest and as an input to RequestID.
        var renderingDigest = KimiInteractionIdentity.QuestionDigest(owner, SessionID, QuestionID, AgentID, TurnID, ToolCallID, Questions);
        // The lifetime is expiry minus creation, clamped to 1..600 seconds, or 600 when there is
        // no expiry. Example: a gap of 900 seconds is capped to 600, and an expiry before creation
        // is raised to 1.
        var age = ExpiresDate is { } expiry ? Math.Min(600, Math.Max(1, (expiry - createdDate).TotalSeconds)) : 600;
        return new PendingQuestionInfo
        {
            RequestID = KimiInteractionIdentity.RequestID(owner, SessionID, QuestionID, renderingDigest, generation),
            Digest = renderingDigest,
            RequestedAt = createdDate,
            MaxAgeSeconds = age,
            Questions = [.. Questions.Select(q => new QuestionSpec
            {
                Text = q.Question,
                Header = q.Header ?? "",
                MultiSelect = q.MultiSelect == true,
                Options = [.. q.Options.Select(o => new QuestionOption(o.Label, o.Description ?? ""))]
            })]
        };
    }
}

public static class KimiApprovalPayload
{
    /// <summary>
    /// Produces a JSON object whose decision is approved or rejected and whose kind is approval.
    /// </summary>
    public static byte[] Make(bool allow) => JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
    {
        ["decision"] = allow ? "approved" : "rejected",
        ["kind"] = "approval"
    });
}

public static class KimiQuestionPayload
{
    /// <summary>
    /// picks[i] holds zero-based option indexes for nativeQuestions[i]. The method returns null
    /// when the list lengths differ, the count is outside 1–4, or question IDs repeat.
    /// </summary>
    public static byte[]? Build(IReadOnlyList<KimiQuestionItem> nativeQuestions, IReadOnlyList<IReadOnlyList<int>> picks)
    {
        var count = nativeQuestions.Count;
        if (count != picks.Count || count is < 1 or > 4 || nativeQuestions.Select(q => q.ID).Distinct(StringComparer.Ordinal).Count() != count)
        {
            return null;
        }
        var answers = new Dictionary<string, object>();
        for (var i = 0; i < nativeQuestions.Count; i++)
        {
            var question = nativeQuestions[i];
            var selected = picks[i];
            // Each pick list must be non-empty, free of duplicates and within range, and free-form
            // questions are rejected. Example: with 3 options, picks [0, 3] fail because 3 is not
            // below 3.
            if (question.AllowOther == true || selected.Count == 0 || selected.Distinct().Count() != selected.Count || selected.Any(p => p < 0 || p >= question.Options.Count))
            {
                return null;
            }
            if (question.MultiSelect == true)
            {
                // IDs follow option order, not pick order, so picks [2, 0] emit option 0's ID,
                // then option 2's.
                var ids = question.Options.Where((_, index) => selected.Contains(index)).Select(o => o.ID).ToArray();
                answers[question.ID] = new Dictionary<string, object> { ["kind"] = "multi", ["option_ids"] = ids };
            }
            else
            {
                // A single-select question needs exactly one pick, so [1, 2] returns null.
                if (selected.Count != 1) return null;
                answers[question.ID] = new Dictionary<string, object> { ["kind"] = "single", ["option_id"] = question.Options[selected[0]].ID };
            }
        }
        return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["kind"] = "question",
            ["answers"] = answers,
            ["method"] = "number_key"
        });
    }
}

public sealed record KimiWSInteractionFrame(string Type, string SessionID, string AgentID, string InteractionID,
    KimiWSInteractionStatus? Status, KimiWSInteractionOutcome? Outcome, KimiWSInteractionKind? Kind, string ToolCallID)
{
    public static KimiWSInteractionFrame? Decode(byte[] bytes)
    {
        // Payloads over 1 MiB are rejected before parsing and nesting is limited to 64. Malformed
        // JSON falls into the catch and yields null.
        if (bytes.Length > 1048576) return null;
        try
        {
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
            var root = document.RootElement;
            // Only type is required; every other field may be null.
            return KimiSnapshotResponse.Text(root, "type") is not { } type ? null : new KimiWSInteractionFrame(
                type,
                KimiSnapshotResponse.Text(root, "session_id"), KimiSnapshotResponse.Text(root, "agent_id"), KimiSnapshotResponse.Text(root, "interaction_id"),
                Enum<KimiWSInteractionStatus>(KimiSnapshotResponse.Text(root, "status")), Enum<KimiWSInteractionOutcome>(KimiSnapshotResponse.Text(root, "outcome")), Enum<KimiWSInteractionKind>(KimiSnapshotResponse.Text(root, "kind")), KimiSnapshotResponse.Text(root, "tool_call_id"));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Parsing ignores case. IsDefined rejects numeric strings that TryParse accepts but that match
    /// no named member.
    /// </summary>
    private static T? Enum<T>(string? value) where T : struct
        => value != null && System.Enum.TryParse<T>(value, true, out var parsed) && System.Enum.IsDefined(typeof(T), parsed) ? parsed : null;
}

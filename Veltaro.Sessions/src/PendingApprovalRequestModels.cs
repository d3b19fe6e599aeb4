namespace Veltaro.Sessions;

/// <summary>
/// The most recent pending shell-command or file-change approval observed for a session.
/// Surfaced as awareness ("a session is waiting on you") plus, where a native target is
/// attached, a path to answer it.
/// </summary>
public sealed record PendingApprovalInfo
{
    public required string RequestID { get; init; }
    public required string ToolName { get; init; }
    public required string CommandSummary { get; init; }
    /// <summary>
    /// The user-visible request body this approval is asking about, if the source handed one
    /// over, as opposed to <see cref="CommandSummary"/>. When present this must be the complete,
    /// untruncated text; sources that only get a shortened form leave it <c>null</c>.
    /// </summary>
    public string? RequestText { get; init; }
    /// <summary>
    /// Whether the source shortened <c>RequestText</c>. <c>null</c> means unknown or not
    /// applicable.
    /// </summary>
    public bool? ShortenedBySource { get; init; }
    public required DateTimeOffset RequestedAt { get; init; }
    /// <summary>Max age before this record is treated as stale and ignored — a request that's been
    /// sitting unanswered this long is almost certainly forgotten/abandoned.</summary>
    public double MaxAgeSeconds { get; init; } = 120.0;
    public CodexDesktopApprovalTarget? DesktopTarget { get; init; }
    /// <summary>The app-server endpoint and pending-request id, when this approval is owned by a
    /// spawned session rather than the desktop app — null otherwise.</summary>
    public CodexAppServerApprovalTarget? AppServerTarget { get; init; }
    /// <summary>
    /// Command text when the source provides it.
    /// </summary>
    public string? Command { get; init; }
    /// <summary>Human-readable reason text, when the source provides it.</summary>
    public string? Reason { get; init; }
    /// <summary>
    /// Working-directory path this request is scoped to, when the source provides one.
    /// </summary>
    public string? Cwd { get; init; }
    /// <summary>
    /// The decisions this request offers (e.g. <c>["accept","decline","cancel"]</c>).
    /// </summary>
    public IReadOnlyList<string>? AvailableDecisions { get; init; }
    public bool CanAllow => Permits(allow: true);
    public bool CanDeny => Permits(allow: false);

    /// <summary>Whether this direction may be offered: always when no native target is
    /// attached, otherwise only when <see cref="NativeDecision"/> yields a decision.
    /// </summary>
    public bool Permits(bool allow)
    {
        // With no native target, both directions are offered whatever AvailableDecisions holds,
        // because there is nothing native to validate against.
        if (DesktopTarget == null && AppServerTarget == null)
        {
            return true;
        }
        return NativeDecision(allow) != null;
    }

    /// <summary>
    /// The one decision value a native answer should send for <paramref name="allow"/>,
    /// taken from <see cref="AvailableDecisions"/>; <c>null</c> when none fits.
    /// </summary>
    public string? NativeDecision(bool allow)
    {
        if (!allow)
        {
            if (AvailableDecisions != null &&
                AvailableDecisions.Contains("decline", StringComparer.Ordinal))
            {
                return "decline";
            }
            // Cancellation is a last resort, only when decline isn't on offer.
            if (AppServerTarget == null &&
                AvailableDecisions != null &&
                AvailableDecisions.Contains("cancel", StringComparer.Ordinal))
            {
                return "cancel";
            }
            return null;
        }

        // Allow maps only to an exact, case-sensitive "accept". A null list or one without it
        // yields null, which hides allow whenever a native target is attached.
        if (AvailableDecisions != null &&
            AvailableDecisions.Contains("accept", StringComparer.Ordinal))
        {
            return "accept";
        }
        return null;
    }

    /// <summary>
    /// True when this approval's own <c>requestedAt</c> is still within <see cref="MaxAgeSeconds"/>
    /// of <paramref name="now"/> — callers should hide the record when this returns false.
    /// </summary>
    public bool IsFresh(DateTimeOffset now) => (now - RequestedAt).TotalSeconds <= MaxAgeSeconds;
}

/// <summary>
/// Options compare by Label and Description through record equality, which QuestionSpec's
/// SequenceEqual relies on.
/// </summary>
public sealed record QuestionOption(string Label, string Description = "");

public sealed record QuestionSpec
{
    public required string Text { get; init; }
    public string Header { get; init; } = "";
    public bool MultiSelect { get; init; }
    public required IReadOnlyList<QuestionOption> Options { get; init; }

    /// <summary>Manual, order-aware value equality (a record's synthesized <c>Equals</c>
    /// on a list property checks reference identity, not structural equality).</summary>
    public bool Equals(QuestionSpec? other)
    {
        if (other == null) return false;
        return Text == other.Text && Header == other.Header &&
               MultiSelect == other.MultiSelect &&
               Options.SequenceEqual(other.Options);
    }

    /// <summary>
    /// Hashing only the option count keeps this consistent with Equals, since equal specs have
    /// equal counts. Specs that differ only in option text share a hash.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Text, Header, MultiSelect, Options.Count);
}

public sealed record PendingQuestionInfo
{
    /// <summary>Per-answer body cap, UTF-8 bytes.</summary>
    public const int MaxAnswerBytes = 65_536;
    public const int MaxQuestions = 4;
    public const int MaxOptions = 4;

    public string? RequestID { get; init; }
    public string? Digest { get; init; }
    public required IReadOnlyList<QuestionSpec> Questions { get; init; }
    public required DateTimeOffset RequestedAt { get; init; }
    /// <summary>The user-facing question body this card restates. Never acted upon;
    /// <c>Questions</c> remains the only actionable data. Null for sources that don't
    /// carry it.</summary>
    public string? RequestText { get; init; }
    /// <summary>Whether the source shortened <c>RequestText</c> — see
    /// <c>PendingApprovalInfo.ShortenedBySource</c>.</summary>
    public bool? ShortenedBySource { get; init; }
    /// <summary>10 minutes.</summary>
    public double MaxAgeSeconds { get; init; } = 600;

    /// <summary>
    /// A card is answerable only with both ids present, 1 to 4 questions, and 2 to 4 options per
    /// question. A single-option question disables the whole card.
    /// </summary>
    public bool Answerable =>
        RequestID != null && Digest != null &&
        Questions.Count is >= 1 and <= MaxQuestions &&
        Questions.All(q => q.Options.Count is >= 2 and <= MaxOptions);

    /// <summary>
    /// The bound is inclusive: requested at 10:00:00 and checked at 10:10:00 gives 600 seconds,
    /// which is still fresh. A RequestedAt later than now gives a negative age and also counts as
    /// fresh.
    /// </summary>
    public bool IsFresh(DateTimeOffset now) => (now - RequestedAt).TotalSeconds <= MaxAgeSeconds;

    /// <summary>Manual, order-aware value equality.</summary>
    public bool Equals(PendingQuestionInfo? other)
    {
        if (other == null) return false;
        return RequestID == other.RequestID && Digest == other.Digest &&
               RequestedAt == other.RequestedAt &&
               RequestText == other.RequestText &&
               ShortenedBySource == other.ShortenedBySource &&
               MaxAgeSeconds == other.MaxAgeSeconds &&
               Questions.SequenceEqual(other.Questions);
    }

    /// <summary>
    /// Same approach: only the question count stands in for the list, and every other field in the
    /// hash is also compared in Equals.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(RequestID, Digest, RequestedAt, Questions.Count);
}

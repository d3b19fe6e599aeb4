namespace Veltaro.Sessions;

/// <summary>
/// Typed view over the Codex rollout events the watcher cares about. The adapter yields a closed set
/// instead of string-switched raw event types, so missions, labels, and completion logic all pattern
/// match on real cases.
/// </summary>
public abstract record CodexRolloutEvent
{
    /// <summary>
    /// The nested records form the closed set of cases; being sealed, none can be extended outside
    /// this type.
    /// </summary>
    public sealed record SessionMeta(CodexThreadMeta Meta) : CodexRolloutEvent;

    public sealed record TurnContext(string Cwd, string Model) : CodexRolloutEvent;

    public sealed record TaskStarted(string TurnID) : CodexRolloutEvent;

    /// <summary>
    /// LastMessage and Error are non-nullable strings, so callers rely on them being set even when
    /// empty.
    /// </summary>
    public sealed record TaskComplete(string TurnID, string LastMessage, string Error) : CodexRolloutEvent;

    public sealed record TurnAborted(string TurnID, string Reason) : CodexRolloutEvent;

    public sealed record ToolStarted(
        string CallID,
        string Label,
        string? Question,
        bool BlocksOnUser,
        ToolKind Kind,
        // Present when BlocksOnUser: the prompt whole, so a batched prompt shows as a batch.
        IReadOnlyList<QuestionSpec>? Questions = null)
        : CodexRolloutEvent
    {
        /// <summary>
        /// A null Questions reads as an empty list, so an event with null and one with an empty
        /// list compare equal.
        /// </summary>
        public IReadOnlyList<QuestionSpec> QuestionList => Questions ?? Array.Empty<QuestionSpec>();

        // Questions are compared by content, not by list reference.
        public bool Equals(ToolStarted? o) =>
            o is not null && CallID == o.CallID && Label == o.Label && Question == o.Question
            && BlocksOnUser == o.BlocksOnUser && Kind == o.Kind && QuestionList.SequenceEqual(o.QuestionList);

        /// <summary>
        /// Hashes only the question count rather than each question, which stays consistent with
        /// Equals: lists with equal content always have equal counts, so equal events always hash
        /// alike.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(CallID, Label, Question, BlocksOnUser, Kind, QuestionList.Count);
    }

    public sealed record ToolFinished(string CallID) : CodexRolloutEvent;

    public sealed record CommandCompleted(string Label) : CodexRolloutEvent;

    /// <summary>
    /// A non-command event that still counts as rollout activity: reasoning, a web search, or a
    /// <c>turn/started</c> frame.
    /// </summary>
    public sealed record ActivityRecord : CodexRolloutEvent;

    public sealed record AgentMessage(string Id, string Text) : CodexRolloutEvent;

    /// <summary>
    /// Shared instance for activity events, which carry no data.
    /// </summary>
    public static readonly CodexRolloutEvent Activity = new ActivityRecord();
}

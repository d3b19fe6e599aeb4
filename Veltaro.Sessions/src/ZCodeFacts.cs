namespace Veltaro.Sessions;

/// <summary>
/// Veltaro's own groupings over <c>zcode-history.db</c> (its <c>sessions</c>
/// table, which zcode writes and owns) — the facts a live read leaves
/// behind, decoupled from where SQLite put them (<see cref="ZCodeHistory"/>).
/// <para>
/// A pure reading over rows: no connection, no watching, no process check.
/// Everything here is a claim about <i>recorded evidence</i>, to be
/// corroborated elsewhere (sequence, liveness), not observed ground truth.
/// </para>
/// </summary>
public sealed record ZCodeSessionFacts
{
    /// <summary>
    /// The task types Veltaro ever adopts. <c>sub_session</c> rows (a child
    /// turn's wrapper, its own row) and <c>chat</c> rows are not among them.
    /// </summary>
    public static readonly HashSet<string> ListedTaskTypes =
        ["interactive", "fork", "workflow_parent"];

    /// <summary>
    /// The last writer's task type — <c>interactive</c>, <c>fork</c> (a
    /// fork child's own row; see <see cref="Children"/> for the live ones),
    /// or <c>workflow_parent</c>.
    /// </summary>
    public required string TaskType { get; init; }

    /// <summary>The work dir it ran in (<c>dir</c>).</summary>
    public string? Directory { get; init; }

    /// <summary>The zcode UI title (<c>content.title</c>).</summary>
    public string? Title { get; init; }

    /// <summary>
    /// Max over the updated_at trail — our best answer to revision and
    /// activity time. Compaction's own marker (<see cref="CompactingSince"/>)
    /// is a separate field below; readers should prefer
    /// <see cref="TurnStartedAt"/> when the quoted turn is in flight.
    /// </summary>
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>
    /// When the <c>content.compact_state</c> marker was left behind with no
    /// <c>compact_end</c> after it — a compaction zcode is running, or (like
    /// any row fact) left running by a writer that later died.
    /// </summary>
    public DateTimeOffset? CompactingSince { get; init; }

    /// <summary>
    /// zcode's own, explicit archive flag. An archived row is never listed
    /// (<see cref="IsListed"/>).
    /// </summary>
    public bool Archived { get; init; }

    /// <summary>
    /// The quoted response record's id (<c>content.turn.id</c>) when zcode
    /// was doing anything it recorded.
    /// </summary>
    public string? TurnID { get; init; }

    /// <summary>When <see cref="TurnID"/> was recorded, if at all.</summary>
    public DateTimeOffset? TurnStartedAt { get; init; }

    /// <summary>
    /// How the recorded turn finished, if it has — <c>completed</c> or
    /// <c>failed</c>. <c>failed</c> with no <see cref="ErrorDetail"/> is what
    /// zcode's crash-recovery writes for a streamer that died mid-response
    /// — a cascade, never a real error.
    /// </summary>
    public string? TurnStatus { get; init; }

    /// <summary>When <see cref="TurnStatus"/> was recorded, if it has finished.</summary>
    public DateTimeOffset? TurnEndedAt { get; init; }

    /// <summary>A real error's detail (<c>content.turn.error.detail</c>).</summary>
    public string? ErrorDetail { get; init; }

    /// <summary>The turn's own, un-ended tool calls, in order issued.</summary>
    public IReadOnlyList<ZCodeRunningTool> Tools { get; init; } = [];

    /// <summary>
    /// Last recorded model (<c>content.model.id</c>). A conversation can
    /// change it mid-flight.
    /// </summary>
    public string? Model { get; init; }

    /// <summary>
    /// The turn's own assistant text, as far as it has arrived — a ring
    /// frame's own quote.
    /// </summary>
    public string? Text { get; init; }

    /// <summary><c>Text</c>'s own turn (<c>content.turn.activeTurnId</c>).</summary>
    public string? TextID { get; init; }

    /// <summary>
    /// When the text block's loop stopped streaming — <c>Text</c>'s own turn
    /// ended and nothing followed; a caption's "thinking" rule.
    /// </summary>
    public DateTimeOffset? TextEndedAt { get; init; }

    /// <summary>
    /// Open child turns of this session (aux rows zcode writes with our
    /// session string in <c>metadata.parent_session_id</c> and <c>task_type =
    /// 'sub_session'</c>), by their recorded times.
    /// </summary>
    public IReadOnlyList<DateTimeOffset> OpenChildTurns { get; init; } = [];

    /// <summary>
    /// Open <c>fork</c> rows of this session — the child-agent rows themselves.
    /// </summary>
    public IReadOnlyList<ZCodeChildFacts> Children { get; init; } = [];

    /// <summary>A turn is recorded and its <c>TurnStatus</c> isn't yet.</summary>
    public bool TurnOpen => TurnID is not null && TurnStatus is null;

    /// <summary>
    /// Whether our own live trail should be following this row: one of our
    /// own task types (<see cref="ListedTaskTypes"/>) and not archived.
    /// Ours-vs-theirs is ownership, checked elsewhere, and not this
    /// property's job.
    /// </summary>
    public bool IsListed => ListedTaskTypes.Contains(TaskType) && !Archived;

    /// <summary>Value equality, with the lists compared element by element.</summary>
    public bool Equals(ZCodeSessionFacts? o) =>
        o is not null
        && TaskType == o.TaskType
        && Directory == o.Directory
        && Title == o.Title
        && UpdatedAt == o.UpdatedAt
        && CompactingSince == o.CompactingSince
        && Archived == o.Archived
        && TurnID == o.TurnID
        && TurnStartedAt == o.TurnStartedAt
        && TurnStatus == o.TurnStatus
        && TurnEndedAt == o.TurnEndedAt
        && ErrorDetail == o.ErrorDetail
        && Tools.SequenceEqual(o.Tools)
        && Model == o.Model
        && Text == o.Text
        && TextID == o.TextID
        && TextEndedAt == o.TextEndedAt
        && OpenChildTurns.SequenceEqual(o.OpenChildTurns)
        && Children.SequenceEqual(o.Children);

    /// <summary>
    /// Hashes only a few of the fields that Equals compares, which is allowed because records that
    /// are equal always agree on these. Any field added here must also be compared in Equals, or
    /// two equal records could hash differently. The lists are left out because Equals compares
    /// them element by element, while a plain combine of the list objects would hash by reference.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(TaskType, TurnID, TurnStatus, Text);
}

/// <summary>An open spawned-child row: the child's own turn, per-worker.</summary>
public sealed record ZCodeChildFacts
{
    /// <summary>The child's own zcode session id (the row's <c>id</c>).</summary>
    public required string Id { get; init; }

    /// <summary>The child's own zcode title (the row's <c>content.title</c>).</summary>
    public string? Title { get; init; }

    /// <summary>Trail evidence, like <see cref="ZCodeSessionFacts.UpdatedAt"/>.</summary>
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>The child's own, current turn id.</summary>
    public string? TurnID { get; init; }

    /// <summary>When <see cref="TurnID"/> was recorded.</summary>
    public DateTimeOffset? TurnStartedAt { get; init; }

    /// <summary><c>ZCodeSessionFacts.TurnStatus</c>, per-child.</summary>
    public string? TurnStatus { get; init; }

    /// <summary>When <see cref="TurnStatus"/> was recorded, if it has finished.</summary>
    public DateTimeOffset? TurnEndedAt { get; init; }

    /// <summary>A real error's detail, per-child.</summary>
    public string? ErrorDetail { get; init; }

    /// <summary>The child's own persona (<c>content.agent_id</c>).</summary>
    public string? Agent { get; init; }

    /// <summary>The child's own accumulated text — a caption's own face, and a ring frame's.</summary>
    public string? Text { get; init; }

    /// <summary><c>ZCodeSessionFacts.TextEndedAt</c>, per-child — a caption's "thinking" rule.</summary>
    public DateTimeOffset? TextEndedAt { get; init; }

    /// <summary>The child's own un-ended tool calls, in order issued.</summary>
    public IReadOnlyList<ZCodeRunningTool> Tools { get; init; } = [];

    /// <summary>Its own turn recorded and unfinished — what "open" means.</summary>
    public bool TurnOpen => TurnID is not null && TurnStatus is null;

    /// <summary>Value equality, with the tool list compared element by element.</summary>
    public bool Equals(ZCodeChildFacts? o) =>
        o is not null
        && Id == o.Id
        && Title == o.Title
        && UpdatedAt == o.UpdatedAt
        && TurnID == o.TurnID
        && TurnStartedAt == o.TurnStartedAt
        && TurnStatus == o.TurnStatus
        && TurnEndedAt == o.TurnEndedAt
        && ErrorDetail == o.ErrorDetail
        && Agent == o.Agent
        && Text == o.Text
        && TextEndedAt == o.TextEndedAt
        && Tools.SequenceEqual(o.Tools);

    /// <summary>
    /// Same rule as the session record. Id, TurnID and TurnStatus are a subset of what Equals
    /// compares, so equal children always hash alike. Tools stays out because its
    /// element-by-element comparison would not match a reference-based hash.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, TurnID, TurnStatus);
}

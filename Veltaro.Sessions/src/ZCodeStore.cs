using System.Text.Json;

namespace Veltaro.Sessions;

/// <summary>
/// Reader for the Z Code desktop app's local state. Two SQLite databases, opened read-only:
/// - <c>v2/tasks-index.sqlite</c>: <c>tasks</c> — one row per tab of the sidebar; every optional
///   column is probed before it is read.
/// - <c>cli/db/db.sqlite</c>: <c>session</c>, <c>message</c> and <c>part</c> rows, whose
///   <c>data</c> column is one JSON object per row (<c>role</c>, <c>modelId</c>, <c>error</c>,
///   <c>anchor.turnId</c> on messages; <c>type</c>, <c>text</c>, <c>callID</c>, <c>state.input</c>
///   on parts), plus <c>turn_usage</c> and <c>tool_usage</c> for the state of turns and tools.
/// </summary>
public sealed class ZCodeStore
{
    /// <summary>Most recently updated tabs the browser will consider.</summary>
    public const int MaxTasks = 400;

    /// <summary>Newest messages searched for running tools' input and the latest text part.</summary>
    public const int RecentMessages = 16;

    /// <summary>Most running tools and nested sessions read per session.</summary>
    public const int MaxRows = 16;

    public string Root { get; }
    public ZCodeStore(string root) => Root = root;

    public string CliPath => Path.Combine(Root, "cli", "db", "db.sqlite");
    public string IndexPath => Path.Combine(Root, "v2", "tasks-index.sqlite");

    private static string? NonEmpty(string? s) => HookPayload.NonEmpty(s);

    /// <summary>
    /// Substitutes the literal NULL for a column this schema lacks, so one query works across
    /// schema versions. Only fixed column names from this file are interpolated. A missing column
    /// reads back as null; in ORDER BY it leaves the row order unspecified.
    /// </summary>
    private static string Fragment(string name, HashSet<string> columns) => columns.Contains(name) ? name : "NULL";

    /// <summary>
    /// The sidebar: newest first, deleted and archived tabs out. Null when the database can't be
    /// read or its <c>tasks</c> table has no <c>task_id</c> column.
    /// </summary>
    public List<ZCodeTaskRow>? Tasks() => SqliteReadOnly.WithDatabase(IndexPath, db =>
    {
        var columns = db.Columns("tasks");
        if (!columns.Contains("task_id")) return null;
        var sql = $"""
            SELECT task_id, {Fragment("workspace_key", columns)}, {Fragment("workspace_path", columns)}, {Fragment("title", columns)}, {Fragment("task_status", columns)},
                   {Fragment("model", columns)}, {Fragment("created_at", columns)}, {Fragment("updated_at", columns)}, {Fragment("unread_at", columns)},
                   {Fragment("cron_automation_id", columns)}
            FROM tasks
            WHERE COALESCE({Fragment("deleted", columns)}, 0) = 0 AND COALESCE({Fragment("archived", columns)}, 0) = 0
            ORDER BY {Fragment("updated_at", columns)} DESC
            LIMIT {MaxTasks}
            """;
        var rows = new List<ZCodeTaskRow>();
        // A failed query discards the rows gathered so far and returns null, so callers never see
        // a partial sidebar.
        if (!db.Query(sql, s =>
        {
            var id = NonEmpty(s.Text(0));
            // Rows with a null or empty task_id are dropped rather than keyed by an empty id.
            if (id == null) return;
            rows.Add(new ZCodeTaskRow
            {
                Id            = id,
                WorkspaceKey  = NonEmpty(s.Text(1)),
                WorkspacePath = NonEmpty(s.Text(2)),
                Title         = NonEmpty(s.Text(3)),
                TaskStatus    = NonEmpty(s.Text(4)),
                Model         = NonEmpty(s.Text(5)),
                CreatedAt     = s.MillisDate(6),
                UpdatedAt     = s.MillisDate(7),
                UnreadAt      = s.MillisDate(8),
                AutomationID  = NonEmpty(s.Text(9)),
            });
        })) return null;
        return rows;
    });

    /// <summary>
    /// The session facts for the tab ids <paramref name="ids" />; listed sessions are filled with
    /// their turn, text, tools and nested sessions. Ids without a session row are left out.
    ///
    /// Null on a read failure or when the <c>session</c> table has no <c>id</c> column — distinct
    /// from a readable database that simply contains none of the tabs it was asked about, which is
    /// an empty dictionary.
    /// </summary>
    public Dictionary<string, ZCodeSessionFacts>? Facts(IReadOnlyList<string> ids) =>
        SqliteReadOnly.WithDatabase(CliPath, db =>
        {
            var columns = db.Columns("session");
            if (!columns.Contains("id")) return null;
            var sql = $"""
                SELECT {Fragment("task_type", columns)}, {Fragment("directory", columns)}, {Fragment("title", columns)}, {Fragment("time_updated", columns)},
                       {Fragment("time_compacting", columns)}, {Fragment("time_archived", columns)}
                FROM session WHERE id = ?1
                """;
            var output = new Dictionary<string, ZCodeSessionFacts>();
            foreach (var id in ids)
            {
                ZCodeSessionFacts? facts = null;
                // The callback runs only when a session row exists, leaving facts null otherwise.
                // A query failure for any one id makes the whole result null, not a dictionary
                // missing that id.
                if (!db.Query(sql, new[] { id }, s => facts = new ZCodeSessionFacts
                {
                    TaskType       = NonEmpty(s.Text(0)) ?? "interactive",
                    Directory      = NonEmpty(s.Text(1)),
                    Title          = NonEmpty(s.Text(2)),
                    UpdatedAt      = s.MillisDate(3),
                    CompactingSince = s.MillisDate(4),
                    Archived       = !s.IsNull(5),
                })) return null;
                if (facts == null) continue;
                // Only listed sessions pay for the extra per-session queries in Fill.
                if (facts.IsListed) facts = Fill(facts, id, db);
                output[id] = facts;
            }
            return output;
        });

    /// <summary>
    /// The model, error detail, assistant text, running tools, and nested sessions of a listed
    /// session.
    /// </summary>
    private static ZCodeSessionFacts Fill(ZCodeSessionFacts f, string id, SqliteReadOnly db)
    {
        var turn = TurnState(id, db);
        f = f with
        {
            TurnID      = turn.Id,
            TurnStartedAt = turn.StartedAt,
            TurnStatus  = turn.Status,
            TurnEndedAt = turn.EndedAt,
            ErrorDetail = turn.ErrorDetail,
        };

        // The model of this session's own latest assistant row.
        db.Query("""
            SELECT json_extract(data, '$.modelId'), json_extract(data, '$.error.data.code'), json_extract(data, '$.error.name')
            FROM message WHERE session_id = ?1 AND json_extract(data, '$.role') = 'assistant'
            ORDER BY time_created DESC, id DESC LIMIT 1
            """, new[] { id }, s =>
        {
            // Runs at most once because of LIMIT 1. With no assistant row, Model stays null and
            // ErrorDetail keeps the turn_usage value.
            f = f with
            {
                Model = NonEmpty(s.Text(0)),
                // Without an error code from turn_usage, the message error's code is used, with
                // the bare error name as the fallback.
                ErrorDetail = f.TurnStatus == "error" && f.ErrorDetail == null
                    ? NonEmpty(s.Text(1)) ?? NonEmpty(s.Text(2))
                    : f.ErrorDetail,
            };
        });

        // This session's own latest text.
        if (LatestText(id, db) is var (text, textID, textEnd)) f = f with { Text = text, TextID = textID, TextEndedAt = textEnd };

        // Running tools are read only while the turn is open and has an id, because tool_usage
        // rows are matched by turn_id.
        if (f.TurnOpen && turn.Id is { } current) f = f with { Tools = RunningTools(id, current, db) };

        // Every nested session this one spawned, with its own latest turn; the start times of
        // their unfinished turns are collected as well.
        var children = new List<(string Id, string? Title, DateTimeOffset? UpdatedAt)>();
        // Only the MaxRows most recently updated children are examined. Each child costs several
        // further queries, so this bounds the work at 16 children.
        db.Query($"SELECT id, title, time_updated FROM session WHERE parent_id = ?1 ORDER BY time_updated DESC LIMIT {MaxRows}",
            new[] { id },
            s => { if (NonEmpty(s.Text(0)) is { } childID) children.Add((childID, NonEmpty(s.Text(1)), s.MillisDate(2))); });
        var open = new List<DateTimeOffset>();
        var childFacts = new List<ZCodeChildFacts>();
        foreach (var (childID, childTitle, childUpdated) in children)
        {
            var childTurn = TurnState(childID, db);
            // A child turn counts as open only when it has an id and no terminal status. A session
            // whose latest user message lacks anchor.turnId has a start time but is not counted.
            if (childTurn.Id != null && childTurn.Status == null && childTurn.StartedAt is { } openSince) open.Add(openSince);
            var child = new ZCodeChildFacts
            {
                Id            = childID,
                Title         = childTitle,
                UpdatedAt     = childUpdated,
                TurnID        = childTurn.Id,
                TurnStartedAt = childTurn.StartedAt,
                TurnStatus    = childTurn.Status,
                TurnEndedAt   = childTurn.EndedAt,
                ErrorDetail   = childTurn.ErrorDetail,
            };
            db.Query("""
                SELECT json_extract(data, '$.agent') FROM message
                WHERE session_id = ?1 AND json_extract(data, '$.role') = 'user'
                ORDER BY time_created DESC, id DESC LIMIT 1
                """, new[] { childID }, s => child = child with { Agent = NonEmpty(s.Text(0)) });
            // The child's text part id is dropped; only the text and its end time are kept.
            if (LatestText(childID, db) is var (childText, _, childEnd)) child = child with { Text = childText, TextEndedAt = childEnd };
            if (child.TurnOpen && childTurn.Id is { } childCurrent) child = child with { Tools = RunningTools(childID, childCurrent, db) };
            childFacts.Add(child);
        }

        return f with { OpenChildTurns = open, Children = childFacts };
    }

    /// <summary>
    /// The newest text part among a session's newest messages, truncated to 2048 characters, with
    /// its part id and the <c>time.end</c> of the part.
    /// </summary>
    private static (string Text, string? Id, DateTimeOffset? EndedAt)? LatestText(string id, SqliteReadOnly db)
    {
        (string Text, string? Id, DateTimeOffset? EndedAt)? output = null;
        // The parent is limited to the RecentMessages newest messages. A text part older than
        // those 16 messages is never found.
        db.Query($"""
            SELECT id, json_extract(data, '$.text'), json_extract(data, '$.time.end')
            FROM part
            WHERE message_id IN (SELECT id FROM message WHERE session_id = ?1 ORDER BY time_created DESC, id DESC
                                 LIMIT {RecentMessages})
              AND json_extract(data, '$.type') = 'text' AND json_extract(data, '$.text') IS NOT NULL
            ORDER BY time_created DESC, id DESC LIMIT 1
            """, new[] { id }, s =>
        {
            // The SQL excludes a NULL text but not an empty one. If the newest text part is empty,
            // the result is null, and older non-empty parts are not tried because of LIMIT 1.
            if (NonEmpty(s.Text(1)) is not { } text) return;
            output = (HookPayload.TruncateTail(text, 2048), NonEmpty(s.Text(0)), s.MillisDate(2));
        });
        return output;
    }

    private static List<ZCodeRunningTool> RunningTools(string id, string turnID, SqliteReadOnly db)
    {
        var tools = new List<(string CallID, string Name, string? Approval, DateTimeOffset? StartedAt)>();
        db.Query($"""
            SELECT tool_call_id, tool_name, approval_status, started_at FROM tool_usage
            WHERE session_id = ?1 AND turn_id = ?2 AND status = 'running'
            ORDER BY started_at DESC LIMIT {MaxRows}
            """,
            new[] { id, turnID },
            s =>
            {
                if (NonEmpty(s.Text(0)) is not { } callID) return;
                if (NonEmpty(s.Text(1)) is not { } name) return;
                tools.Add((callID, name, NonEmpty(s.Text(2)), s.MillisDate(3)));
            });
        // Each running tool issues its own ToolInput query, so up to MaxRows extra queries run per
        // session.
        return tools.Select(t =>
        {
            var input = ToolInput(id, t.CallID, db);
            return new ZCodeRunningTool
            {
                CallID    = t.CallID,
                Name      = t.Name,
                Approval  = t.Approval,
                StartedAt = t.StartedAt,
                Label     = ToolLabel.Summarize(t.Name, input, null, false),
                Question  = ToolLabel.Question(t.Name, input),
                Questions = ToolLabel.QuestionTools.Contains(t.Name) ? HookPayload.QuestionSpecs(input?["questions"]) ?? [] : [],
            };
        }).ToList();
    }

    /// <summary>
    /// The current turn of a session and its terminal state, if any, from <c>turn_usage</c>;
    /// <c>Status</c> is null when the turn has no row yet or is still running.
    /// </summary>
    private static (string? Id, DateTimeOffset? StartedAt, string? Status, DateTimeOffset? EndedAt, string? ErrorDetail) TurnState(string id, SqliteReadOnly db)
    {
        string? turn = null;
        DateTimeOffset? startedAt = null;
        db.Query("""
            SELECT json_extract(data, '$.anchor.turnId'), time_created FROM message
            WHERE session_id = ?1 AND json_extract(data, '$.role') = 'user'
            ORDER BY time_created DESC, id DESC LIMIT 1
            """, new[] { id }, s => { turn = NonEmpty(s.Text(0)); startedAt = s.MillisDate(1); });
        // Without a turn id, turn_usage can't be matched, but the user message's start time is
        // still returned.
        if (turn == null) return (null, startedAt, null, null, null);

        string? status = null, code = null;
        DateTimeOffset? endedAt = null;
        // If no turn_usage row exists yet, status, endedAt and code all stay null.
        db.Query("SELECT status, completed_at, error_code FROM turn_usage WHERE session_id = ?1 AND turn_id = ?2",
            new[] { id, turn }, s => { status = NonEmpty(s.Text(0)); endedAt = s.MillisDate(1); code = NonEmpty(s.Text(2)); });
        // "running" is folded into null, so callers see a single "not finished" state. Any other
        // status, such as "error", passes through unchanged.
        if (status == "running") status = null;
        return (turn, startedAt, status, endedAt, code);
    }

    /// <summary>The tool part's own parsed <c>state.input</c>.</summary>
    private static JsonValue? ToolInput(string session, string callID, SqliteReadOnly db)
    {
        JsonValue? input = null;
        db.Query($"""
            SELECT json_extract(data, '$.state.input') FROM part
            WHERE message_id IN (SELECT id FROM message WHERE session_id = ?1 ORDER BY time_created DESC, id DESC
                                 LIMIT {RecentMessages})
              AND json_extract(data, '$.callID') = ?2
            LIMIT 1
            """, new[] { session, callID }, s =>
        {
            // Invalid JSON leaves input null; callers then summarize the tool without its
            // arguments.
            if (NonEmpty(s.Text(0)) is { } json && JsonValue.TryParse(System.Text.Encoding.UTF8.GetBytes(json), out var v)) input = v;
        });
        return input;
    }

    /// <summary>
    /// A cheap change stamp over the stores that drive the browser (for the model's repoll): the
    /// length and last write time of both databases and their WAL files, "-" for a missing file.
    /// </summary>
    public string Signature()
    {
        // The WAL files are included because committed writes land in them before a checkpoint,
        // while the main file's length and time may stay unchanged. A result looks like
        // "8192:<ticks>|-|4096:<ticks>|-" when neither WAL exists.
        var stamps = new[] { CliPath, CliPath + "-wal", IndexPath, IndexPath + "-wal" }
            .Select(p => new FileInfo(p))
            .Select(f => f.Exists ? $"{f.Length}:{f.LastWriteTimeUtc.Ticks}" : "-");
        return string.Join("|", stamps);
    }
}

/// <summary>
/// Whether the Z Code desktop app's engine is running, and since when.
/// </summary>
public sealed record ZCodeEngineStatus(bool Running, DateTimeOffset? StartedAt)
{
    public static readonly ZCodeEngineStatus NotRunning = new(false, null);
}

public sealed record ZCodeRunningTool
{
    public required string CallID { get; init; }
    public required string Name { get; init; }
    public string? Approval { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public required string Label { get; init; }
    public string? Question { get; init; }
    public IReadOnlyList<QuestionSpec> Questions { get; init; } = [];

    /// <summary>True when the agent is waiting on an approval (<c>tool_usage.approval_status = requested</c>), not merely running.</summary>
    public bool AwaitsPermission => Approval == "requested";

    public bool IsQuestion => ToolLabel.QuestionTools.Contains(Name);
    public ToolKind Kind => ToolLabel.Kind(Name, null);

    /// <summary>
    /// Value equality is overridden so Questions is compared element by element; the default record
    /// equality would compare the list by reference.
    /// </summary>
    public bool Equals(ZCodeRunningTool? o) =>
        o != null && CallID == o.CallID && Name == o.Name && Approval == o.Approval && StartedAt == o.StartedAt
        && Label == o.Label && Question == o.Question && Questions.SequenceEqual(o.Questions);

    /// <summary>
    /// Hashes only a subset of the fields Equals compares. Equal tools always share these three, so
    /// hashing stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(CallID, Name, Approval);
}

namespace Veltaro.Sessions;

/// <summary>
/// Read-only view of Antigravity's conversation metadata, `conversation_summaries.db` under
/// <see cref="LiveRoot"/>. One row per top-level conversation; the `raw_summary` blob adds
/// whether the conversation waits for the user and the pending ask-question prompt. The file
/// is never written: <see cref="SqliteReadOnly"/> opens it immutable or read-only.
/// </summary>
public sealed class AntigravityStore
{
    private const string Table = "conversation_summaries";
    private readonly Func<DateTimeOffset> now;
    private string? cachedRevision;
    private IReadOnlyList<AntigravityConversation>? cached;

    public AntigravityStore(string root, Func<DateTimeOffset> now)
    {
        Root = root;
        this.now = now;
    }

    /// <summary>~/.gemini/antigravity, where the desktop app keeps its metadata.</summary>
    public static string LiveRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini", "antigravity");

    public string Root { get; }

    public string IndexPath => Path.Combine(Root, "conversation_summaries.db");

    /// <summary>
    /// Every top-level, live conversation, newest first; null when the file is missing or
    /// unreadable. An unchanged revision returns the previous read without opening the file.
    /// </summary>
    public IReadOnlyList<AntigravityConversation>? Conversations()
    {
        var revision = Revision(IndexPath);
        if (revision is null)
        {
            cachedRevision = null; cached = null;
            return null;
        }
        if (cached is not null && !revision.StartsWith('?') && revision == cachedRevision)
            return cached;

        var read = SqliteReadOnly.WithDatabase(IndexPath, Read);
        // Only a read that the revision still vouches for may be reused.
        if (read is not null && !revision.StartsWith('?') && Revision(IndexPath) == revision)
        {
            cachedRevision = revision; cached = read;
        }
        else
        {
            cachedRevision = null; cached = null;
        }
        return read;
    }

    /// <summary>One conversation by id, from the current read; null when absent or unreadable.</summary>
    public AntigravityConversation? Conversation(string id) =>
        Conversations()?.FirstOrDefault(c => c.Id == id);

    private List<AntigravityConversation>? Read(SqliteReadOnly db)
    {
        var columns = db.Columns(Table);
        if (!columns.Contains("conversation_id") || !columns.Contains("status"))
            return null;
        // Columns the app added over time are read only when this file has them.
        string Optional(string name) => columns.Contains(name) ? name : "NULL";
        var filters = new List<string>();
        if (columns.Contains("parent_conversation_id")) filters.Add("COALESCE(parent_conversation_id,'')=''");
        if (columns.Contains("nesting_depth")) filters.Add("COALESCE(nesting_depth,0)=0");
        if (columns.Contains("killed")) filters.Add("COALESCE(killed,0)=0");
        var sql = "SELECT rowid, conversation_id, " + Optional("title") + ", status, " + Optional("last_modified_time") + ", "
            + Optional("last_user_input_time") + ", " + Optional("not_fully_idle") + ", " + Optional("step_count") + ", "
            + Optional("last_user_input_step_index") + ", " + Optional("workspace_path") + ", "
            + (columns.Contains("raw_summary") ? "raw_summary IS NOT NULL" : "0")
            + " FROM " + Table + (filters.Count > 0 ? " WHERE " + string.Join(" AND ", filters) : "")
            + " ORDER BY " + Optional("last_modified_time") + " DESC LIMIT 256";
        var rows = new List<(long RowID, AntigravityConversation Row, bool Summary)>();
        var complete = db.Query(sql, r =>
        {
            if (r.Long(0) is not { } rowID || r.Text(1) is not { Length: > 0 } id
                || HookPayload.UuidValue(JsonValue.String(id)) is null)
                return;
            var steps = r.Long(7);
            var input = r.Long(8);
            rows.Add((rowID, new AntigravityConversation
            {
                Id = id,
                Title = r.Text(2) ?? "",
                Status = r.Text(3) ?? "",
                UpdatedAt = r.MillisDate(4) ?? DateTimeOffset.UnixEpoch,
                LastUserInputAt = r.MillisDate(5),
                NotFullyIdle = r.Long(6) is > 0,
                StepCount = steps is >= 0 and <= int.MaxValue ? (int)steps : null,
                LastUserInputStepIndex = input is >= -1 and <= int.MaxValue ? (int)input : null,
                Cwd = r.Text(9),
            }, r.Long(10) is > 0));
        });
        if (!complete)
            return null;
        // The summary blob is read row by row after the listing, through incremental blob I/O,
        // so a large summary is never copied whole.
        return rows.Select(x =>
        {
            if (!x.Summary)
                return x.Row with { MetadataValid = false };
            var waiting = AntigravitySummaryMetadata.Waiting(db, x.RowID);
            return x.Row with
            {
                MetadataValid = waiting is not null,
                WaitingForUser = waiting == true,
                Question = waiting == true ? AntigravityQuestion.Read(db, x.RowID, x.Row.Id) : null,
            };
        }).ToList();
    }

    /// <summary>JSON bytes parsed into a <see cref="JsonValue"/>; null on bad JSON.</summary>
    public static JsonValue? ParseJson(byte[] data) => JsonValue.TryParse(data, out var value) ? value : null;

    /// <summary>
    /// A cheap revision of the database from the sizes and write times of the file and its
    /// write-ahead log, taken without opening SQLite. Null when the file is missing. A revision
    /// starting with '?' was taken while a write may still be landing within the file system's
    /// time resolution, so it must never be cached.
    /// </summary>
    public static string? Revision(string dbPath)
    {
        try
        {
            var db = new FileInfo(dbPath);
            if (!db.Exists)
                return null;
            var wal = new FileInfo(dbPath + "-wal");
            var newest = wal.Exists && wal.LastWriteTimeUtc > db.LastWriteTimeUtc ? wal.LastWriteTimeUtc : db.LastWriteTimeUtc;
            var stamp = $"{db.Length}:{db.LastWriteTimeUtc.Ticks}|{(wal.Exists ? wal.Length : -1)}:{(wal.Exists ? wal.LastWriteTimeUtc.Ticks : 0)}";
            return (DateTime.UtcNow - newest).TotalSeconds < 2 ? "?" + stamp : stamp;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}

using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Veltaro.Sessions;

/// <summary>
/// Reads Codex's own thread state: one SQLite file under the Codex home
/// holding every thread (its path, working directory, title, and the archived
/// flag), plus the side files next to it. Reading it surfaces every Codex
/// session on the machine. It is strictly a passive input: the database is
/// only ever read.
/// </summary>
public sealed class CodexStateStore
{
    /// <summary>Refuses to slurp an unbounded sidecar; state never gets near this.</summary>
    public const int MaxSideFileBytes = 8 << 20;

    /// <summary>Caps a scan of a pathologically large threads table.</summary>
    public const int MaxRows = 400;

    public string Home { get; }

    public CodexStateStore(string home) => Home = home;

    /// <summary>
    /// The highest-numbered <c>state_&lt;n&gt;.sqlite</c> in the Codex home.
    /// The winner is chosen on the database version alone.
    /// </summary>
    public string? DatabasePath()
    {
        string[] names;
        try { names = Directory.Exists(Home) ? [.. Directory.GetFiles(Home).Select(f => Path.GetFileName(f) ?? "")] : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }

        (int Version, string Name)? best = null;
        foreach (var n in names)
            if (n.StartsWith("state_", StringComparison.Ordinal) && n.EndsWith(".sqlite", StringComparison.Ordinal))
            {
                // The range strips the fixed prefix and suffix. "state_5.sqlite" gives "5".
                var digits = n["state_".Length..^".sqlite".Length];
                // AllowLeadingSign accepts "state_-1.sqlite" as version -1. A name whose middle is
                // not an int is ignored. Ties keep the first name seen.
                if (int.TryParse(digits, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v) && (best is null || v > best.Value.Version))
                    best = (v, n);
            }
        return best is { } b ? Path.Combine(Home, b.Name) : null;
    }

    /// <summary>
    /// Threads no older than <paramref name="since"/>, newest first. Returns
    /// null -- never an empty list -- when the database or its threads table is
    /// missing, so the caller can say the Codex side is genuinely unknown
    /// instead of that the user has no sessions.
    /// </summary>
    public List<CodexThreadRow>? Threads(DateTimeOffset since)
    {
        var path = DatabasePath();
        return path is null ? null : SqliteReadOnly.WithDatabase(path, db => Threads(db, since));
    }

    private static List<CodexThreadRow>? Threads(SqliteReadOnly db, DateTimeOffset since)
    {
        var columns = db.Columns("threads");
        if (!columns.Contains("id")) return null;     // the schema always has one; if not, do not guess

        // Prefer the activity clock Codex itself maintains: recency_at_ms,
        // else updated_at_ms, else the second-resolution updated_at.
        string Optional(string name) => columns.Contains(name) ? name : "NULL";
        // The fallback order depends on which columns exist, because the schema varies between
        // databases. A missing column is read as NULL, never as a query error.
        var recency = columns.Contains("recency_at_ms")
            ? (expr: $"COALESCE(recency_at_ms, {Optional("updated_at_ms")})", toUnix: 1000.0)
            : columns.Contains("updated_at_ms") ? (expr: "updated_at_ms", toUnix: 1000.0)
            : columns.Contains("updated_at") ? (expr: "updated_at", toUnix: 1.0)
            : (expr: "NULL", toUnix: 1.0);
        var sql = $"""
            SELECT id, {Optional("rollout_path")}, {Optional("name")}, {Optional("title")}, {Optional("cwd")}, {Optional("model")},
                   {Optional("originator")}, {Optional("source")}, {Optional("archived")}, {recency.expr}, {Optional("thread_source")}
            FROM threads
            WHERE {recency.expr} IS NULL OR {recency.expr} >= CAST(?1 AS REAL)
            ORDER BY {recency.expr} DESC
            LIMIT {MaxRows}
            """;
        // Converts the cutoff into the unit of the chosen column. For since = 1,700,000,000,000
        // ms, this gives 1,700,000,000,000 against a *_ms column and 1,700,000,000 against
        // updated_at.
        var cutoff = since.ToUnixTimeMilliseconds() / 1000.0 * recency.toUnix;
        // The sentinel "no lower bound" must admit every row, so it bypasses the conversion.
        if (since == Dates.DistantPast) cutoff = double.MinValue;

        var rows = new List<CodexThreadRow>();
        // Query's bool result together with zero rows yields null ("unknown") rather than an empty
        // list. A successful query that fails to run returns the empty list.
        if (!db.Query(sql, [cutoff.ToString("R", CultureInfo.InvariantCulture)], r =>
        {
            if (Text(r, 0) is not { } id) return;     // a thread the caller cannot name is useless
            var title = Text(r, 3);
            var recent = r.Double(9);
            rows.Add(new()
            {
                Id = id,
                RolloutPath = Text(r, 1), Name = Text(r, 2), Title = title, Cwd = Text(r, 4),
                Model = Text(r, 5), Originator = Text(r, 6),
                Kind = CodexThreadKind.From(Text(r, 7) is { } s ? JsonValue.String(s) : null,
                                            Text(r, 10) is { } t ? JsonValue.String(t) : null),
                Archived = (r.Long(8) ?? 0) != 0,
                RecencyAt = recent is > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(0).AddMilliseconds(recent.Value / recency.toUnix * 1000) : null,
            });
        }) && rows.Count == 0)
            return null;
        return rows;
    }

    private static string? Text(SqliteRow r, int i) => HookPayload.NonEmpty(r.Text(i));

    /// <summary>
    /// The user-assigned names Codex's own switcher displays, keyed by thread
    /// id -- <c>session_index.jsonl</c>, one object per line carrying
    /// <c>id</c>, <c>thread_name</c>, <c>updated_at</c>. Torn lines are
    /// expected (a write can race a read) and simply skipped.
    /// </summary>
    public Dictionary<string, string> IndexNames()
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        var data = ReadSmall(Path.Combine(Home, "session_index.jsonl"));
        if (data is null) return names;

        // Runs to i == data.Length so a last line without a trailing newline is still handled as
        // one line.
        for (int i = 0, start = 0; i <= data.Length; i++)
        {
            if (i < data.Length && data[i] != (byte)'\n') continue;
            var line = data.AsSpan(start, i - start);
            // A CRLF line keeps its '\r'; the JSON parser treats it as whitespace.
            start = i + 1;
            if (line.IsEmpty) continue;

            JsonValue obj;
            try { obj = JsonValue.Parse(line); }
            catch (JsonException) { continue; }

            if (HookPayload.NonEmpty(obj["id"]?.Str) is not { } id) continue;
            // An entry with an empty name leaves any earlier name for that id in place; it does
            // not clear it.
            if (HookPayload.NonEmpty(obj["thread_name"]?.Str) is { } name) names[id] = name;   // later lines win
        }
        return names;
    }

    /// <summary>
    /// Thread ids Codex imported into itself from an external agent. They are
    /// its own copies of real sessions: relaying both would show one session
    /// twice.
    /// </summary>
    public HashSet<string> ImportedThreadIDs()
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var data = ReadSmall(Path.Combine(Home, "external_agent_session_imports.json"));
        if (data is null) return ids;

        JsonValue root;
        try { root = JsonValue.Parse(data); }
        catch (JsonException) { return ids; }

        // A missing or non-array "records" yields no ids, not an error.
        foreach (var rec in root["records"]?.Arr ?? [])
            if (HookPayload.NonEmpty(rec["imported_thread_id"]?.Str) is { } id) ids.Add(id);
        return ids;
    }

    /// <summary>
    /// A file's signature -- mtime ticks and size -- or null when it is
    /// missing or unreadable.
    /// </summary>
    public string? Signature(string name)
    {
        try
        {
            var info = new FileInfo(Path.Combine(Home, name));
            // Ticks and length together change whenever the file is rewritten or grows. Callers
            // can compare strings to skip rereading.
            return info.Exists ? $"{info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)}:{info.Length.ToString(CultureInfo.InvariantCulture)}" : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Reads passively against a file Codex may be appending to, and refuses
    /// anything it did not expect to have to slurp (bounded by
    /// <see cref="MaxSideFileBytes"/>).
    /// </summary>
    private static byte[]? ReadSmall(string path)
    {
        try
        {
            // Sharing write and delete lets Codex keep appending, or replace the file, while it is
            // being read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            if (stream.Length > MaxSideFileBytes) return null;
            var buffer = new byte[stream.Length];
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) break;
                read += n;
            }
            // The file can shrink between Length and the reads; only the bytes actually read are
            // returned.
            return read == buffer.Length ? buffer : buffer[..read];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}

public sealed record CodexEngineStatus(bool Running, DateTimeOffset? StartedAt = null)
{
    public static readonly CodexEngineStatus NotRunning = new(false, null);
}

/// <summary>
/// Answers one question for the Codex runtime: is the user's Codex engine
/// actually alive right now, and when did it start? A <c>codex.exe</c> counts
/// only when it lives under the app's <c>resources</c> folder and its parent
/// runs from the app folder above it, not from inside <c>resources</c>.
/// </summary>
public sealed class CodexEngineProbe
{
    public const string EngineFolder = "\\resources\\";

    /// <summary>
    /// A negative answer is cached for a while too: during the genuine absence
    /// after Codex quits, the presence poll would otherwise run a full
    /// process-tree snapshot on every poll tick, all day.
    /// </summary>
    public const long NegativeCacheMs = 30_000;

    private readonly Func<long> clockMs;
    private readonly Func<(int Pid, DateTimeOffset StartedAt)?>? scanForTesting;
    (int Pid, DateTimeOffset StartedAt)? cached;
    long nextScanMs;

    /// <summary>Counts full process-tree scans, so tests can pin event coalescing without timing or a live process tree.</summary>
    public int Scans;

    private const uint ProcessQueryLimitedInformation = 0x1000;

    public CodexEngineProbe() : this(() => Environment.TickCount64, scan: null) { }

    public CodexEngineProbe(Func<long> clockMs, Func<(int Pid, DateTimeOffset StartedAt)?>? scan)
    {
        this.clockMs = clockMs;
        scanForTesting = scan;
    }

    private readonly object gate = new();

    /// <summary>Drops the negative cache, so the next <see cref="Status"/> scans again instead of waiting it out.</summary>
    public void Invalidate()
    {
        lock (gate) nextScanMs = 0;
    }

    public static readonly CodexEngineProbe Shared = new();

    public CodexEngineStatus Status()
    {
        (int Pid, DateTimeOffset StartedAt)? hit;
        lock (gate)
        {
            hit = cached;
            var now = clockMs();
            // Only a negative cache short-circuits here; a positive one is rechecked against a
            // fresh snapshot on every call.
            if (hit is null && now < nextScanMs) return CodexEngineStatus.NotRunning;
        }
        if (hit is { } known)
        {
            // the cached engine still counts while the same process, started at the same instant, passes the ancestry check
            var all = Snapshot();
            var proc = all.FirstOrDefault(p => p.Pid == known.Pid);
            // Pid 0 from FirstOrDefault means the cached pid left the snapshot. The start-time
            // check stops a reused pid from passing as the engine it once was.
            if (proc.Pid > 0 && StartTime(known.Pid) == known.StartedAt && IsEngine(proc, all))
                return new(true, known.StartedAt);
        }
        // Reached when there is nothing cached or the cached engine failed its recheck. The scan
        // runs outside the lock, so two callers may both scan and the last writer sets the cache.
        var found = ScanCounted();
        lock (gate)
        {
            cached = found;
            // A hit clears the deadline, so once the engine is lost the next call scans at once,
            // not after the negative window.
            nextScanMs = found is null ? clockMs() + NegativeCacheMs : 0;
        }
        return found is { } f ? new(true, f.StartedAt) : CodexEngineStatus.NotRunning;
    }

    private (int Pid, DateTimeOffset StartedAt)? ScanCounted()
    {
        // Interlocked, because the scan runs outside the lock and may run from several callers at
        // once.
        Interlocked.Increment(ref Scans);
        return scanForTesting is null ? Scan() : scanForTesting();
    }

    /// <summary>
    /// True when the engine sits in a <c>resources</c> folder and its parent
    /// runs from the app folder above it, but not from inside <c>resources</c>.
    /// </summary>
    public static bool IsEngine(string? enginePath, string? parentPath)
    {
        if (enginePath is null || parentPath is null) return false;
        int at = enginePath.IndexOf(EngineFolder, StringComparison.OrdinalIgnoreCase);
        // Rejects a path that starts with "\resources\" (at == 0) as well as one without it: the
        // engine needs a non-empty app folder in front. The image must also be named codex.exe
        // itself.
        if (at is <= 0 || !enginePath.EndsWith("\\codex.exe", StringComparison.OrdinalIgnoreCase)) return false;
        var folder = enginePath[..(at + 1)];                       // the app folder, up to the backslash before resources
        return parentPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase) &&
               !parentPath.StartsWith(enginePath[..(at + EngineFolder.Length)], StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsEngine((int Pid, int Parent, string Exe) proc, List<(int Pid, int Parent, string Exe)> all) =>
        IsEngine(ImagePath(proc.Pid), all.Any(x => x.Pid == proc.Parent) ? ImagePath(proc.Parent) : null);

    private static (int Pid, DateTimeOffset StartedAt)? Scan()
    {
        // take the first codex.exe that passes the ancestry check
        var all = Snapshot();
        foreach (var proc in all)
        {
            if (!string.Equals(proc.Exe, "codex.exe", StringComparison.OrdinalIgnoreCase)) continue;
            if (!IsEngine(proc, all)) continue;
            if (StartTime(proc.Pid) is { } start) return new(proc.Pid, start);
        }
        return null;
    }

    private static DateTimeOffset? StartTime(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return new DateTimeOffset(p.StartTime.ToUniversalTime(), TimeSpan.Zero); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException) { return null; }
    }

    private static string? ImagePath(int pid)
    {
        // The limited-query right is the least needed for the image name, so processes of other
        // users can still answer. Failure gives null, and IsEngine then treats that as not the
        // engine.
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, (uint)pid);   // no access rights to open -> no answer, never a crash
        if (handle == nint.Zero) return null;
        try
        {
            var buffer = new char[1024];
            var size = buffer.Length;
            // size is in and out: on success it holds the character count written. Paths longer
            // than 1024 characters fail and give null.
            return QueryFullProcessImageNameW(handle, 0, buffer, ref size) ? new string(buffer, 0, size) : null;
        }
        finally { CloseHandle(handle); }
    }

    private static List<(int Pid, int Parent, string Exe)> Snapshot()
    {
        var list = new List<(int, int, string)>();
        // Toolhelp is Windows' own; elsewhere there is no codex.exe to find.
        if (!OperatingSystem.IsWindows()) return list;
        var snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        // Both zero and INVALID_HANDLE_VALUE (-1) are checked, so a failed snapshot returns an
        // empty list.
        if (snapshot == nint.Zero || snapshot == new nint(-1)) return list;
        try
        {
            // dwSize must be set before the first call, or Process32FirstW rejects the structure.
            var entry = new ProcessEntry32W { dwSize = (uint)Marshal.SizeOf<ProcessEntry32W>() };
            if (!Process32FirstW(snapshot, ref entry)) return list;
            do { list.Add(((int)entry.th32ProcessID, (int)entry.th32ParentProcessID, entry.szExeFile)); }
            while (Process32NextW(snapshot, ref entry));
        }
        finally { CloseHandle(snapshot); }
        return list;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32W
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        /// <summary>
        /// Matches MAX_PATH in the native PROCESSENTRY32W layout; the field order and sizes must
        /// not change.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    private const uint Th32csSnapProcess = 0x0000_0002;

    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool Process32FirstW(nint hSnapshot, ref ProcessEntry32W lppe);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool Process32NextW(nint hSnapshot, ref ProcessEntry32W lppe);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageNameW(nint hProcess, uint dwFlags, [Out] char[] lpExeName, ref int lpdwSize);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(nint hObject);
}

/// <summary>
/// One open tool call, normalized past Codex's ResponseItem shape -- shared
/// by the live overlay and the refinement pass.
/// </summary>
public sealed record CodexOpenTool
{
    public required string CallID { get; init; }
    public required string Label { get; init; }
    public string? Question { get; init; }
    public IReadOnlyList<QuestionSpec> Questions { get; init; } = [];

    /// <summary>
    /// What the agent asked for, verbatim -- carried over from the open record.
    /// Null means this row carries nothing the overlay can show;
    /// <see cref="BlocksOnUser"/> still decides whether the session counts as
    /// waiting.
    /// </summary>
    public string? RequestText { get; init; }

    public bool BlocksOnUser { get; init; }
    public bool Refinable { get; init; }

    /// <inheritdoc cref="ToolKind"/>
    public ToolKind Kind { get; init; }

    /// <summary>
    /// Questions is compared by content because the default record equality would compare the list
    /// by reference.
    /// </summary>
    public bool Equals(CodexOpenTool? o) =>
        o is not null && CallID == o.CallID && Label == o.Label && Question == o.Question &&
        Questions.SequenceEqual(o.Questions) && RequestText == o.RequestText &&
        BlocksOnUser == o.BlocksOnUser && Refinable == o.Refinable && Kind == o.Kind;

    /// <summary>
    /// Uses only a subset of the fields Equals compares. Equal records still hash equal; the rest
    /// are left out, including the list.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(CallID, Label, BlocksOnUser, Kind);
}

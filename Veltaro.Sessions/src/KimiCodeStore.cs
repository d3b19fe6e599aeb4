/*
 * Reads a sessions folder (an index of JSON lines, plus a state.json and an agents/main/wire.jsonl
 * for each session) into KimiCodeSession values. Listing prefers the index and falls back to
 * enumerating the sessions directory when the index is missing or empty. Every read passes through
 * SafePath, which rejects paths outside Root and any component that is a reparse point or, on
 * Windows, not owned by the current user; a SafetyPass memoizes those checks for one listing.
 * Files get a revision string from their identity, size and timestamps. The shared Cache keeps
 * bytes, decoded responses and parsed results only for revisions whose last write is at least
 * CacheSettleSeconds old, and a read that sees its file change underneath is retried before
 * counting as malformed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace Veltaro.Sessions;

public sealed class KimiCodeStore
{
    /// <summary>
    /// Minimum age in seconds of a file's last write before FileIdentity.SettledAt reports it
    /// settled and its contents may be cached.
    /// </summary>
    public const double CacheSettleSeconds = 2;
    /// <summary>
    /// First character must be an ASCII letter or digit, and later ones letters, digits, dots,
    /// underscores or dashes; ValidSessionID adds the length and trailing-dot rules.
    /// </summary>
    private static readonly Regex IdPattern = new("^[A-Za-z0-9][A-Za-z0-9._-]*$");
    /// <summary>
    /// Win32 access and flag values for CreateFileW in Identity(string): read attributes only, open
    /// a reparse point itself rather than its target, and allow directories to be opened.
    /// </summary>
    private const uint FileReadAttributes = 0x80;
    private const uint FileFlagOpenReparsePoint = 0x00200000;
    private const uint FileFlagBackupSemantics = 0x02000000;
    /// <summary>
    /// Fills ByHandleFileInformation for an open handle; Identity(SafeFileHandle) turns the result
    /// into a FileIdentity.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out ByHandleFileInformation lpFileInformation);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        nint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);
    /// <summary>
    /// UnsafeException marks containment, reparse-point or ownership failures, MalformedException
    /// marks bad content or reads that never stabilised, and ChangedException marks a file that
    /// changed during one read so ReadRevisionedFile can retry.
    /// </summary>
    private sealed class UnsafeException : Exception;
    private sealed class MalformedException : Exception;
    private sealed class ChangedException : Exception;
    /// <summary>
    /// Thread-safe cache that can be shared between stores through the constructor. Every entry
    /// carries a revision string, and a lookup hits only when the caller's current revision matches
    /// it exactly, so a changed file never gets old data back. Path keys compare
    /// case-insensitively.
    /// </summary>
    public sealed class Cache
    {
        private readonly object gate = new();
        /// <summary>
        /// Raw file bytes from whole-file reads, keyed by path.
        /// </summary>
        private readonly Dictionary<string, (string Revision, byte[] Data)> values = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Decoded wire.jsonl responses, keyed by wire path.
        /// </summary>
        private readonly Dictionary<string, (string Revision, KimiCodeResponse Response)> responses = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds "id:revision" strings already traced, so a failing session is logged once per
        /// state.json revision; the set only grows.
        /// </summary>
        private readonly HashSet<string> loggedFailures = [];
        /// <summary>
        /// Parsed index rows (keyed by index path) and per-session entries (keyed by "session:"
        /// plus id), stored as object and cast back on lookup.
        /// </summary>
        private readonly Dictionary<string, (string Revision, object Value)> parsed = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Work counters, raised with Interlocked by the store; a read answered from the cache
        /// returns before DiskReads is incremented, so unchanged counts show cache hits.
        /// </summary>
        public int DiskReads;
        public int Decodes;
        public int IndexParses;
        public int StateParses;
        public int PathChecks;

        /// <summary>
        /// A revision mismatch returns null but leaves the old entry in place until Put or Remove
        /// replaces it.
        /// </summary>
        public byte[]? Get(string path, string revision)
        {
            lock (gate)
            {
                return values.TryGetValue(path, out var cached) && cached.Revision == revision
                    ? cached.Data
                    : null;
            }
        }

        public void Put(string path, string revision, byte[] data)
        {
            lock (gate) values[path] = (revision, data);
        }

        public KimiCodeResponse? GetResponse(string path, string revision)
        {
            lock (gate)
            {
                return responses.TryGetValue(path, out var cached) && cached.Revision == revision ? cached.Response : null;
            }
        }

        public void PutResponse(string path, string revision, KimiCodeResponse response)
        {
            lock (gate) responses[path] = (revision, response);
        }

        /// <summary>
        /// A matching revision whose stored value is a different type still yields null, through
        /// the as cast.
        /// </summary>
        public T? GetParsed<T>(string key, string revision) where T : class
        {
            lock (gate)
            {
                return parsed.TryGetValue(key, out var cached) && cached.Revision == revision
                    ? cached.Value as T : null;
            }
        }

        public void PutParsed<T>(string key, string revision, T value) where T : class
        {
            lock (gate) parsed[key] = (revision, value);
        }

        /// <summary>
        /// Drops bytes and responses for path but leaves parsed entries, which stop matching once
        /// their revision changes.
        /// </summary>
        public void Remove(string path)
        {
            lock (gate)
            {
                values.Remove(path);
                responses.Remove(path);
            }
        }

        /// <summary>
        /// True only the first time a given id and revision pair is seen.
        /// </summary>
        public bool ShouldLogFailure(string id, string revision)
        {
            lock (gate) return loggedFailures.Add(id + ":" + revision);
        }
    }
    public string Root { get; }
    public string IndexPath => Path.Combine(Root, "session_index.jsonl");
    public string SessionsPath => Path.Combine(Root, "sessions");
    /// <summary>
    /// Time source for the settle check; replacing it lets callers control when files count as
    /// settled.
    /// </summary>
    public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
    public Cache FileCache { get; }
    /// <summary>
    /// Runs right after each file's bytes are read and before the post-read identity checks, so a
    /// change can be injected into that window.
    /// </summary>
    public Action<string>? AfterReadForTesting { get; set; }
    public KimiCodeStore(string root, Cache? cache = null)
    {
        // Root is kept absolute with no trailing separator, because SafePath compares paths
        // against Root plus one separator.
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        FileCache = cache ?? new Cache();
    }
    public static string LiveRoot
    {
        get
        {
            // The variable is used only when absolute and at most 4096 UTF-8 bytes; otherwise the
            // root is .kimi-code under the user profile.
            var value = Environment.GetEnvironmentVariable("KIMI_CODE_HOME");
            return value != null && AntigravityHookPayload.IsAbsolute(value) && Encoding.UTF8.GetByteCount(value) <= 4096
                ? value : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".kimi-code");
        }
    }
    public static bool ValidSessionID(string id)
    {
        // Length is counted in UTF-8 bytes. For example "a.b" passes, "a." fails the trailing-dot
        // rule and ".a" fails the pattern.
        var length = Encoding.UTF8.GetByteCount(id);
        return length is >= 1 and <= 160 && IdPattern.IsMatch(id) && !id.EndsWith('.');
    }
    public static DateTimeOffset? Date(double milliseconds)
    {
        // NaN, infinities, negatives and values above the bound give null; 1.5 ms becomes the
        // epoch plus 15000 ticks, so fractional milliseconds survive.
        return double.IsFinite(milliseconds) && milliseconds is >= 0 and <= 253402300799999
            ? DateTimeOffset.UnixEpoch.AddTicks((long)(milliseconds * TimeSpan.TicksPerMillisecond))
            : null;
    }
    /// <summary>
    /// Null means the listing as a whole failed.
    /// </summary>
    public List<KimiCodeSession>? Sessions() => Listing()?.Sessions;
    /// <summary>
    /// Null when reading or parsing the index, or a safety check on it, fails; a failure of a
    /// single session only adds its id to Malformed.
    /// </summary>
    public (List<KimiCodeSession> Sessions, HashSet<string> Malformed)? Listing()
    {
        // One pass for the whole listing, so each path component is checked once across the index
        // and all sessions.
        var pass = new SafetyPass();
        try
        {
            // An index over 1 MiB fails the size check in ReadRevisioned with UnsafeException, so
            // the listing returns null.
            var index = ReadRevisionedFile(IndexPath, 1_048_576, pass);
            // A missing index gives null and an empty one zero bytes; both fall through to the
            // directory scan.
            if (index is { Data.Length: > 0 })
            {
                // Parsed rows are reused only for a settled index whose revision still matches.
                var records = index.Value.Settled ? FileCache.GetParsed<List<IndexRow>>(IndexPath, index.Value.Revision) : null;
                if (records == null)
                {
                    records = ParseIndex(index.Value.Data, pass);
                    if (index.Value.Settled) FileCache.PutParsed(IndexPath, index.Value.Revision, records);
                }
                // The index revision becomes part of every per-session cache key, so an index
                // change invalidates them all.
                return IndexedSessions(records, index.Value.Revision, pass);
            }
            return DirectorySessions(pass);
        }
        catch (Exception error) when (error is UnsafeException or MalformedException or IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// One bad line throws MalformedException and fails the whole index, not just that row.
    /// </summary>
    private List<IndexRow> ParseIndex(byte[] data, SafetyPass pass)
    {
        Interlocked.Increment(ref FileCache.IndexParses);
        var text = Encoding.UTF8.GetString(data);
        var lines = text.Split('\n').ToList();
        // A final line without a newline is dropped: "a\nb" splits into a and b and keeps only a,
        // while "a\n" leaves an empty last line that is skipped below.
        if (!text.EndsWith('\n') && lines.Count > 0) lines.RemoveAt(lines.Count - 1);
        var records = new List<IndexRow>();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0) continue;
            // Lines over 64 KiB are not parsed, so they count as malformed.
            JsonValue? value = Encoding.UTF8.GetByteCount(line) <= 65_536 ? AntigravityStore.ParseJson(Encoding.UTF8.GetBytes(line)) : null;
            // A row needs a valid sessionId not seen before (ignoring case), a sessionDir that
            // SessionDirectory accepts, and an absolute workDir of at most 4096 bytes; title and
            // timestamps are optional.
            if (value?.Tag != JsonValue.TagKind.Object || value["sessionId"]?.Str is not { } id || !ValidSessionID(id)
                || value["sessionDir"]?.Str is not { } sessionDir || SessionDirectory(sessionDir, id) is not { } directory
                || value["workDir"]?.Str is not { } cwd || !AntigravityHookPayload.IsAbsolute(cwd) || Encoding.UTF8.GetByteCount(cwd) > 4096 || !ids.Add(id))
                throw new MalformedException();
            var title = HookPayload.NonEmpty(value["title"]?.Str);
            // An unsafe session directory throws here, out of ParseIndex, and so fails the whole
            // listing.
            SafePath(directory, pass);
            // Out-of-range timestamps become null through Date, and titles are cut to 200 by
            // TruncateHead.
            records.Add(new(id, directory, cwd, title == null ? null : HookPayload.TruncateHead(title, 200),
                value["createdAt"]?.DoubleValue is { } c ? Date(c) : null,
                value["updatedAt"]?.DoubleValue is { } u ? Date(u) : null));
        }
        return records;
    }

    /// <summary>
    /// A failing session is recorded in the malformed set and logged while the rest still load.
    /// </summary>
    private (List<KimiCodeSession> Sessions, HashSet<string> Malformed) IndexedSessions(List<IndexRow> records, string indexRevision, SafetyPass pass)
    {
        var sessions = new List<KimiCodeSession>();
        var malformed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            try { sessions.Add(LoadCached(record, indexRevision, pass)); }
            catch (Exception error) when (error is UnsafeException or MalformedException or IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException or System.Security.SecurityException)
            {
                malformed.Add(record.Id);
                LogLoadFailure(record.Id, error, record.Dir);
            }
        }
        return (sessions, malformed);
    }

    /// <summary>
    /// The cache key revision joins the index, state.json and wire.jsonl revisions, with "absent"
    /// for a missing file. Cached results are used and stored only when both files are settled, and
    /// a failed load is cached as a null session, so a broken session is not parsed again until one
    /// of its files changes but still throws each time.
    /// </summary>
    private KimiCodeSession LoadCached(IndexRow record, string indexRevision, SafetyPass pass)
    {
        SafePath(record.Dir, pass);
        var state = PathState(Path.Combine(record.Dir, "state.json"));
        var wire = PathState(Path.Combine(record.Dir, "agents", "main", "wire.jsonl"));
        var stateRevision = state.Revision ?? "absent";
        var wireRevision = wire.Revision ?? "absent";
        var stable = state.Settled && wire.Settled;
        var revision = $"{indexRevision}|{stateRevision}|{wireRevision}";
        var key = "session:" + record.Id;
        // A cached null session records an earlier failure and is rethrown as MalformedException.
        if (stable && FileCache.GetParsed<SessionEntry>(key, revision) is { } cached)
            return cached.Session ?? throw new MalformedException();
        try
        {
            var loaded = Load(record.Id, record, record.Dir, pass);
            // Stored under the revisions Load actually read, which can differ from those sampled
            // above if a file changed in between.
            if (stable && loaded.Settled)
                FileCache.PutParsed(key, $"{indexRevision}|{loaded.StateRevision}|{loaded.WireRevision}",
                    new SessionEntry(loaded.Session));
            return loaded.Session;
        }
        catch (Exception error) when (error is UnsafeException or MalformedException or IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // A failure is cached under the revision sampled before the load.
            if (stable) FileCache.PutParsed<SessionEntry>(key, revision, new(null));
            throw;
        }
    }
    private sealed record IndexRow(string Id, string Dir, string? Cwd, string? Title, DateTimeOffset? CreatedAt,
        DateTimeOffset? UpdatedAt);
    private sealed record SessionEntry(KimiCodeSession? Session);

    /// <summary>
    /// Maps sessionDir to the canonical sessions/id folder when it names that folder ignoring case.
    /// Otherwise it accepts any deeper path under sessions whose last component equals id exactly,
    /// so Root/sessions/x/abc is kept as given for id abc. Relative, invalid or outside paths give
    /// null.
    /// </summary>
    private string? SessionDirectory(string sessionDir, string id)
    {
        try
        {
            if (!AntigravityHookPayload.IsAbsolute(sessionDir)) return null;
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sessionDir));
            var sessions = Path.TrimEndingDirectorySeparator(Path.GetFullPath(SessionsPath));
            if (SamePath(full, Path.Combine(sessions, id))) return Path.Combine(sessions, id);
            return full.StartsWith(sessions + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetFileName(full), id, StringComparison.Ordinal) ? full : null;
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>
    /// Compares full paths ignoring case and trailing separators; paths that cannot be resolved
    /// compare unequal.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        try { return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    private (List<KimiCodeSession> Sessions, HashSet<string> Malformed) DirectorySessions(SafetyPass pass)
    {
        SafePath(SessionsPath, pass);
        var malformed = new HashSet<string>(StringComparer.Ordinal);
        // A missing sessions folder yields an empty listing, not a failure.
        if (!Directory.Exists(SessionsPath)) return ([], malformed);
        var sessions = new List<KimiCodeSession>();
        foreach (var directory in Directory.EnumerateDirectories(SessionsPath))
        {
            var id = Path.GetFileName(directory);
            if (!ValidSessionID(id) || id.StartsWith('.')) continue;
            var info = new DirectoryInfo(directory);
            // Reparse-point or unowned directories, and those without a plain owned state.json,
            // are skipped silently rather than marked malformed.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || !Owned(info)) continue;
            var state = new FileInfo(Path.Combine(directory, "state.json"));
            if (!state.Exists || (state.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || !Owned(state))
                continue;
            // No index row here, so state.json alone must supply createdAt and updatedAt.
            try { sessions.Add(Load(id, null, pass: pass).Session); }
            catch (Exception error) when (error is UnsafeException or MalformedException or IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException or System.Security.SecurityException)
            {
                malformed.Add(id);
                LogLoadFailure(id, error);
            }
        }
        return (sessions, malformed);
    }
    private void LogLoadFailure(string id, Exception e, string? dir = null)
    {
        // The log is keyed by the state.json revision: "absent" when it is missing, and "unsafe"
        // when taking the revision throws.
        var state = Path.Combine(dir ?? Path.Combine(SessionsPath, id), "state.json");
        string revision;
        try { revision = Revision(state) ?? "absent"; } catch { revision = "unsafe"; }
        if (FileCache.ShouldLogFailure(id, revision))
            Trace.WriteLine($"KimiCodeStore: session {id} failed to load: {e.GetType().Name} {e.Message}");
    }
    /// <summary>
    /// Memo of checked path components for one listing; each listing starts a new one, so ownership
    /// changes are seen on the next listing.
    /// </summary>
    private sealed class SafetyPass
    {
        public readonly Dictionary<string, bool> Checked = new(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Settled is true only when both state.json and wire.jsonl were settled.
    /// </summary>
    private readonly record struct LoadedSession(KimiCodeSession Session, string StateRevision, string WireRevision, bool Settled);

    private LoadedSession Load(string id, IndexRow? index, string? dir = null, SafetyPass? pass = null)
    {
        var directory = dir ?? Path.Combine(SessionsPath, id);
        // state.json is capped at 64 KiB, and a missing one is malformed.
        var stateRead = ReadRevisionedFile(Path.Combine(directory, "state.json"), 65_536, pass)
            ?? throw new MalformedException();
        Interlocked.Increment(ref FileCache.StateParses);
        var state = AntigravityStore.ParseJson(stateRead.Data);
        // The id inside state.json must equal the folder's id exactly, case included.
        if (state?.Tag != JsonValue.TagKind.Object || state["id"]?.Str != id) throw new MalformedException();
        var created = state["createdAt"]?.DoubleValue is { } c ? Date(c) : null;
        // Values in state.json win, index values fill gaps, and with neither the session is
        // malformed.
        var fileCreated = created ?? index?.CreatedAt ?? throw new MalformedException();
        var updated = state["updatedAt"]?.DoubleValue is { } u ? Date(u) : null;
        var fileUpdated = updated ?? index?.UpdatedAt ?? throw new MalformedException();
        // A cwd from either source gets the same checks as in the index: absolute and at most 4096
        // bytes.
        var cwd = HookPayload.NonEmpty(state["cwd"]?.Str) ?? index?.Cwd;
        if (cwd != null && (!AntigravityHookPayload.IsAbsolute(cwd) || Encoding.UTF8.GetByteCount(cwd) > 4096)) throw new MalformedException();
        string? reason = state["lastTurnReason"]?.Str;
        var stateEnd = KimiCodeResponse.EndReason(reason);
        // Falls back to the last cwd component, so "/home/u/proj" gives proj, while "C:\" gives
        // C:, which is refused for its trailing colon, leading to "Untitled session".
        var title = HookPayload.NonEmpty(state["title"]?.Str) ?? index?.Title ?? LastComponent(cwd) ?? "Untitled session";
        var wirePath = Path.Combine(directory, "agents", "main", "wire.jsonl");
        var (response, wireRevision, wireStable) = WireResponse(wirePath, id, pass);
        var wireInfo = new FileInfo(wirePath);
        // The wire file's last write time is read separately from its revision, after decoding.
        var wireTimestamp = wireInfo.Exists ? new DateTimeOffset(wireInfo.LastWriteTimeUtc, TimeSpan.Zero) : (DateTimeOffset?)null;
        // When bookkeeping is later than the last real event, the earlier of that event and the
        // file time is used: event 10:00, bookkeeping 10:05 and file 10:05 give 10:00. Otherwise
        // the file time is used.
        var lastWireEvent = wireTimestamp is { } t && response.LastEventAt is { } e && response.BookkeepingAt is { } b && b > e
            ? (e < t ? e : t) : wireTimestamp;
        var activity = response.Activity;
        // A response still Starting is resolved by the end reason in state.json: completed gives
        // Done if there was activity and Idle if not, cancelled gives Idle, and any other reason
        // gives Error.
        if (activity == SessionActivity.Starting && stateEnd != null)
        {
            activity = stateEnd == "completed" ? (response.HadActivity ? SessionActivity.Done : SessionActivity.Idle)
                : stateEnd == "cancelled" ? SessionActivity.Idle : SessionActivity.Error;
        }
        // With no end reason, a Starting session that had activity and has no open turn is Idle.
        if (activity == SessionActivity.Starting && !response.TurnOpen && response.HadActivity && stateEnd == null)
            activity = SessionActivity.Idle;
        // LastEventAt is raised to at least fileUpdated; an event at 09:00 with updatedAt 09:30
        // gives 09:30.
        var merged = response with { Activity = activity, LastEventAt = response.LastEventAt is { } last ? (last > fileUpdated ? last : fileUpdated) : fileUpdated };
        return new(new KimiCodeSession(id, HookPayload.TruncateHead(title, 200), cwd, fileCreated, merged.LastEventAt!.Value > fileUpdated ? merged.LastEventAt.Value : fileUpdated, reason, merged, lastWireEvent),
            stateRead.Revision, wireRevision, stateRead.Settled && wireStable);
    }

    /// <summary>
    /// A cached response is returned only for a settled wire file with a matching revision. A
    /// missing wire file yields an empty response, revision "absent" and stable true, after
    /// clearing its cached entries.
    /// </summary>
    private (KimiCodeResponse Response, string Revision, bool Stable) WireResponse(string path, string id, SafetyPass? pass = null)
    {
        SafePath(path, pass);
        var first = PathState(path);
        if (first.Revision is { } revision && first.Settled && FileCache.GetResponse(path, revision) is { } cached)
            return (cached, revision, true);
        // Tail read of the last 2 MiB; a partial first line is dropped in ReadRevisioned.
        var read = ReadRevisionedFile(path, 2_097_152, pass, tail: true);
        if (read == null)
        {
            FileCache.Remove(path);
            return (new KimiCodeResponse(), "absent", true);
        }
        Interlocked.Increment(ref FileCache.Decodes);
        // Undecodable data becomes an empty response rather than an error.
        var decoded = KimiCodeResponse.Decode(read.Value.Data, id) ?? new KimiCodeResponse();
        if (read.Value.Settled) FileCache.PutResponse(path, read.Value.Revision, decoded);
        return (decoded, read.Value.Revision, read.Value.Settled);
    }

    /// <summary>
    /// Last path component split on either slash; empty results and drive roots give null.
    /// </summary>
    private static string? LastComponent(string? path) => path?.TrimEnd('/', '\\').Split('/', '\\').LastOrDefault() is { Length: > 0 } part && !part.EndsWith(':') ? part : null;

    private string? Revision(string path) => PathState(path).Revision;
    private readonly record struct PathRevision(string? Revision, bool Settled);
    /// <summary>
    /// A missing path is absent and settled, and a directory at the path is unsafe. On Windows the
    /// revision comes from a handle, with volume and file index; elsewhere both are 0, so only size
    /// and times distinguish revisions.
    /// </summary>
    private PathRevision PathState(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            if (Directory.Exists(path)) throw new UnsafeException();
            return new(null, true);
        }
        if ((info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || !Owned(info) || info.Length < 0)
            throw new UnsafeException();
        if (OperatingSystem.IsWindows())
        {
            // A file that vanished after the check above is treated as absent.
            if (Identity(path) is not { } identity) return new(null, true);
            return new(identity.Revision, identity.SettledAt(Clock()));
        }
        var revision = new FileIdentity(0, 0, info.Length, info.Attributes, info.CreationTimeUtc.Ticks, info.LastWriteTimeUtc.Ticks);
        return new(revision.Revision, revision.SettledAt(Clock()));
    }

    /// <summary>
    /// Retries only on ChangedException: attempts 0 to 3 run, and a change on the fourth becomes
    /// MalformedException. Other exceptions pass through at once.
    /// </summary>
    private (byte[] Data, string Revision, bool Settled)? ReadRevisionedFile(string path, int maximum, SafetyPass? pass, bool tail = false)
    {
        for (var attempt = 0;; attempt++)
        {
            try { return ReadRevisioned(path, maximum, tail, pass); }
            catch (ChangedException)
            {
                if (attempt >= 3) throw new MalformedException();
            }
        }
    }
    /// <summary>
    /// A whole read needs the size within maximum and confirms afterwards that the path revision
    /// did not change. A tail read takes the last maximum bytes, checks that handle and path still
    /// name the same file without shrinking, and drops bytes before the first newline when it
    /// started mid-file.
    /// </summary>
    private (byte[] Data, string Revision, bool Settled)? ReadRevisioned(string path, int maximum, bool tail, SafetyPass? pass = null)
    {
        SafePath(path, pass);
        var first = PathState(path);
        if (first.Revision is not { } revision)
        {
            FileCache.Remove(path);
            return null;
        }
        var settled = first.Settled;
        // A file that vanished between PathState and this identity check throws UnsafeException,
        // not null.
        if (Identity(path) is not { } initial || !(tail || initial.Size <= maximum)) throw new UnsafeException();
        // Only whole reads use the byte cache; tail reads always go to disk.
        if (!tail && settled && FileCache.Get(path, revision) is { } cached) return (cached, revision, true);
        byte[] data;
        long offset;
        FileIdentity handleIdentity;
        try
        {
            // The share modes let other processes keep writing, renaming or deleting the file
            // during the read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.SequentialScan);
            handleIdentity = Identity(stream);
            // Attributes, ownership and size are checked again on the opened handle, because the
            // path could have been replaced after the earlier checks.
            if ((handleIdentity.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || !Owned(stream)
                || handleIdentity.Size < 0 || (!tail && handleIdentity.Size > maximum))
                throw new UnsafeException();
            // For example a 5 MiB file with a 2 MiB maximum is read from offset 3 MiB.
            offset = tail ? Math.Max(0, handleIdentity.Size - maximum) : 0;
            if (offset > 0) stream.Seek(offset, SeekOrigin.Begin);
            // Whole reads ask for maximum+1 bytes, so a file that grew past the cap after the size
            // check shows more than maximum bytes and is rejected.
            data = ReadUpTo(stream, tail ? maximum : maximum + 1);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        AfterReadForTesting?.Invoke(path);
        if (data.Length > maximum) throw new MalformedException();
        if (tail)
        {
            // Different volume or index between the first check and the handle means the path now
            // names another file.
            if (initial.Volume != handleIdentity.Volume || initial.Index != handleIdentity.Index
                || Identity(path) is not { } pathIdentity)
                throw new MalformedException();
            if ((pathIdentity.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0
                || !Owned(new FileInfo(path))) throw new UnsafeException();
            // A path that is now smaller than the handle saw was truncated or rewritten during the
            // read.
            if (pathIdentity.Volume != handleIdentity.Volume || pathIdentity.Index != handleIdentity.Index
                || pathIdentity.Size < handleIdentity.Size)
                throw new MalformedException();
            // A tail read counts as settled only if both the handle and the path identity are
            // settled as well.
            settled = settled && handleIdentity.SettledAt(Clock()) && pathIdentity.SettledAt(Clock());
        }
        Interlocked.Increment(ref FileCache.DiskReads);
        if (!tail)
        {
            // Any revision change during a whole read throws ChangedException, so
            // ReadRevisionedFile retries.
            var after = PathState(path);
            if (after.Revision != revision) throw new ChangedException();
            settled = settled && after.Settled;
        }
        if (offset > 0)
        {
            // "ext\n{...}" keeps the bytes from "{"; data with no newline at all becomes empty.
            var newline = Array.IndexOf(data, (byte)0x0A);
            data = newline >= 0 ? data[(newline + 1)..] : [];
        }
        // Components are checked again after the read; within one pass this only re-runs checks
        // for paths not yet memoized.
        SafePath(path, pass);
        if (!tail && settled) FileCache.Put(path, revision, data);
        // Tail reads report the handle revision, which describes the bytes read; whole reads
        // report the revision checked before and after.
        return (data, tail ? handleIdentity.Revision : revision, settled);
    }

    /// <summary>
    /// Loops because Read can return fewer bytes than asked; stopping early at end of file returns
    /// a shorter copy.
    /// </summary>
    private static byte[] ReadUpTo(Stream stream, int count)
    {
        var data = new byte[count];
        var length = 0;
        while (length < count)
        {
            var n = stream.Read(data, length, count - length);
            if (n == 0) break;
            length += n;
        }
        return length == count ? data : data[..length];
    }

    /// <summary>
    /// Any change in volume, index, creation time, size or last write time gives a new Revision
    /// string. With a 2 second settle time, a write at T is unsettled at T+1.9 s and settled at T+2
    /// s.
    /// </summary>
    private readonly record struct FileIdentity(uint Volume, ulong Index, long Size, FileAttributes Attributes, long CreationTicks, long LastWriteTicks)
    {
        public string Revision => $"{Volume}:{Index}:{CreationTicks}:{Size}:{LastWriteTicks}";
        public bool SettledAt(DateTimeOffset now) => now.UtcTicks - LastWriteTicks >= CacheSettleSeconds * TimeSpan.TicksPerSecond;
    }

    /// <summary>
    /// Mirrors the native BY_HANDLE_FILE_INFORMATION; Pack 4 keeps the 64-bit FILETIME fields at
    /// the 4-byte-aligned offsets the native struct uses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByHandleFileInformation
    {
        public uint dwFileAttributes;
        public long ftCreationTime;
        public long ftLastAccessTime;
        public long ftLastWriteTime;
        public uint dwVolumeSerialNumber;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint nNumberOfLinks;
        public uint nFileIndexHigh;
        public uint nFileIndexLow;
    }
    private static FileIdentity Identity(SafeFileHandle handle)
    {
        if (!GetFileInformationByHandle(handle, out var information))
            throw new IOException("GetFileInformationByHandle failed", Marshal.GetHRForLastWin32Error());
        // Size and file index are each rebuilt from high and low 32-bit halves.
        var size = ((long)information.nFileSizeHigh << 32) | information.nFileSizeLow;
        // FromFileTimeUtc converts the native 100-ns counts since 1601 into DateTime ticks, so the
        // numbers match FileInfo values on other platforms.
        return new(information.dwVolumeSerialNumber,
            ((ulong)information.nFileIndexHigh << 32) | information.nFileIndexLow,
            size,
            (FileAttributes)(int)information.dwFileAttributes,
            DateTime.FromFileTimeUtc(information.ftCreationTime).Ticks,
            DateTime.FromFileTimeUtc(information.ftLastWriteTime).Ticks);
    }
    private static FileIdentity Identity(FileStream stream)
    {
        // Off Windows, volume and index are 0 and the size comes from the open stream.
        if (OperatingSystem.IsWindows()) return Identity(stream.SafeFileHandle);
        var info = new FileInfo(stream.Name);
        return new(0, 0, stream.Length, info.Attributes, info.CreationTimeUtc.Ticks, info.LastWriteTimeUtc.Ticks);
    }

    private static FileIdentity? Identity(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            var info = new FileInfo(path);
            return info.Exists ? new(0, 0, info.Length, info.Attributes, info.CreationTimeUtc.Ticks, info.LastWriteTimeUtc.Ticks) : null;
        }
        // Creation disposition 3 is OPEN_EXISTING; with the reparse-point flag a link's own
        // identity is read, not its target's.
        using var handle = CreateFileW(path, FileReadAttributes,
            (uint)(FileShare.ReadWrite | FileShare.Delete), nint.Zero, 3, FileFlagOpenReparsePoint | FileFlagBackupSemantics, nint.Zero);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastPInvokeError();
            // Win32 errors 2 and 3 (file or path not found) mean absent; other failures throw
            // IOException.
            if (error is 2 or 3) return null;
            throw new IOException($"CreateFileW failed ({error})", Marshal.GetHRForLastWin32Error());
        }
        return Identity(handle);
    }

    /// <summary>
    /// The path must equal Root or lie under it, ignoring case, after GetFullPath. Then Root and
    /// each component are checked in order, so Root/sessions/abc/state.json checks Root,
    /// Root/sessions, Root/sessions/abc and then the file.
    /// </summary>
    private void SafePath(string path, SafetyPass? pass = null)
    {
        var full = Path.GetFullPath(path);
        if (!string.Equals(full, Root, StringComparison.OrdinalIgnoreCase) && !full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UnsafeException();
        pass ??= new();
        CheckComponent(Root, pass);
        if (full.Length == Root.Length) return;
        var current = Root;
        foreach (var part in full[(Root.Length + 1)..].Split(Path.DirectorySeparatorChar))
        {
            current = Path.Combine(current, part);
            CheckComponent(current, pass);
        }
    }
    private void CheckComponent(string path, SafetyPass pass)
    {
        if (pass.Checked.ContainsKey(path)) return;
        Interlocked.Increment(ref FileCache.PathChecks);
        // A component that does not exist passes and is memoized, so one created later in the same
        // pass is not checked again.
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        if (info.Exists && ((info.Attributes & FileAttributes.ReparsePoint) != 0 || !Owned(info)))
            throw new UnsafeException();
        pass.Checked[path] = true;
    }

    /// <summary>
    /// Off Windows this always returns true. On Windows the owner SID must equal the current user
    /// or the token owner, and any error reading it gives false.
    /// </summary>
    private static bool Owned(FileSystemInfo info)
    {
        if (!OperatingSystem.IsWindows()) return true;
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var owner = info is DirectoryInfo directory
                ? directory.GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner).GetOwner(typeof(System.Security.Principal.SecurityIdentifier))
                : ((FileInfo)info).GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner).GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
            return owner != null && (owner == identity.User || owner == identity.Owner);
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException or InvalidOperationException or System.SystemException) { return false; }
    }
    private static bool Owned(FileStream stream)
    {
        if (!OperatingSystem.IsWindows()) return true;
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var owner = stream.GetAccessControl().GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
            return owner != null && (owner == identity.User || owner == identity.Owner);
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException or InvalidOperationException or System.SystemException) { return false; }
    }
}

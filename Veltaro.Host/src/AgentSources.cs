using System.Security.Cryptography;
using System.Text.Json;

namespace Veltaro.Host;

/// <summary>
/// Holds one pending flag for codex only; every other agent name is ignored and gets a null
/// message.
/// </summary>
public static class AgentReviewState
{
    private static int codexReviewPending;
    /// <summary>
    /// Set once codex hooks were rewritten, cleared by the first hook that arrives; Interlocked
    /// keeps the flag consistent across threads.
    /// </summary>
    public static void MarkRewritten(string agent) { if (agent == "codex") Interlocked.Exchange(ref codexReviewPending, 1); }
    public static void NoteHookArrived(string agent) { if (agent == "codex") Interlocked.Exchange(ref codexReviewPending, 0); }
    /// <summary>
    /// CompareExchange with equal values is an atomic read that never changes the flag.
    /// </summary>
    public static string? NeedsReviewMessage(string agent) => agent == "codex" && Interlocked.CompareExchange(ref codexReviewPending, 0, 0) == 1 ? "Trust Veltaro in Codex › Settings › Hooks" : null;
}

/// <summary>No-poke intake for Antigravity/Zcode: summary DBs opened read-only per tick (SQLite copies nothing into our files).</summary>
public sealed class AgentSources
{
    /// <summary>
    /// Per-rollout read cursor, kept between polls so each tick decodes only bytes appended since
    /// the last one.
    /// </summary>
    private sealed class Tail
    {
        public long Offset;
        /// <summary>
        /// Creation ticks detect a file replaced at the same path, which a shorter length alone
        /// would miss.
        /// </summary>
        public long Creation;
        public string Partial = "", Id = "", Cwd = "", Model = "";
        // Persistent decoder: a UTF-8 sequence can straddle read boundaries, and
        // Encoding.UTF8.GetString() would silently turn it into U+FFFD.
        public System.Text.Decoder Decoder = System.Text.Encoding.UTF8.GetDecoder();
    }
    private readonly Dictionary<string, Tail> tails = new();
    /// <summary>
    /// Suppresses repeat events: a summary row emits only when its title or status differs from the
    /// last seen pair.
    /// </summary>
    private readonly Dictionary<string, string> last = new();           // conversation id → "title|status"
    private readonly Dictionary<string, string> lastStoreRevision = new(StringComparer.OrdinalIgnoreCase);

    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int sqlite3_open_v2(byte[] name, out nint db, int flags, nint vfs);
    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int sqlite3_prepare_v2(nint db, byte[] sql, int len, out nint stmt, nint tail);
    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int sqlite3_step(nint stmt);
    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern nint sqlite3_column_text(nint stmt, int column);
    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int sqlite3_finalize(nint stmt);
    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int sqlite3_close(nint db);
    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int sqlite3_busy_timeout(nint db, int ms);
    /// <summary>
    /// Counters let callers see how often the revision check avoided opening SQLite.
    /// </summary>
    private long antigravitySqlOpens, antigravityRevisionHits;
    public long AntigravitySqlOpens => Interlocked.Read(ref antigravitySqlOpens);
    public long AntigravityRevisionHits => Interlocked.Read(ref antigravityRevisionHits);

    public IEnumerable<string> Poll()
    {
        var events = new List<string>();
        // Codex CLI/app: rollouts are JSONL, and the last line's `type` is the whole state — no parsing timeline.
        string sessions = Path.Combine(AgentHooks.CodexHome, "sessions");
        if (Directory.Exists(sessions))
        {
            // EnumerateFiles with native paging: Directory.GetFiles materializes the entire
            // history into an array -- a Host with tens of thousands of rollouts could then
            // OOM. Draining a bounded enumerator allocates paths proportional to SESSIONS,
            // and real users have thousands, not millions.
            IEnumerable<string> files = Directory.EnumerateFiles(sessions, "rollout-*.jsonl",
                new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true });
            // Only rollouts written in the last 12 hours, newest 96 first, are tailed; older
            // sessions are dropped from the cursor table below.
            string[] codex = files.Where(p => File.GetLastWriteTimeUtc(p) > DateTime.UtcNow.AddHours(-12))
                .OrderByDescending(File.GetLastWriteTimeUtc).Take(96).ToArray();
            // Forgetting dropped paths bounds the table to 96 entries; a path that returns is
            // reread from offset zero.
            foreach (string gone in tails.Keys.Except(codex).ToArray()) tails.Remove(gone);
            foreach (string path in codex)
            {
                try
                {
                    FileInfo file = new(path);
                    // Enumeration skips reparse points only by directory attribute, so each file
                    // is checked again before opening.
                    if ((file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if (!tails.TryGetValue(path, out Tail? tail))
                        tails[path] = tail = new Tail();
                    // A shrunk or recreated file restarts from byte zero with empty carry, session
                    // id and a fresh decoder, so stale bytes never prefix new lines.
                    if (file.Length < tail.Offset || file.CreationTimeUtc.Ticks != tail.Creation)
                    {
                        tail.Offset = 0;
                        tail.Partial = "";
                        tail.Id = "";
                        tail.Creation = file.CreationTimeUtc.Ticks;
                        tail.Decoder = System.Text.Encoding.UTF8.GetDecoder();
                    }
                    // FileShare.ReadWrite|Delete, NOT ReadShare: Codex keeps the rollout open for
                    // append with share Delete only. With ReadShare the Host could not open the
                    // live session file at all and Codex intake would be dead exactly when needed.
                    using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    fs.Position = tail.Offset;
                    const int MaxPartialLine = 1 << 20;
                    // Reads at most 1 MiB per tick; a 5 MiB backlog drains over five polls.
                    byte[] bytes = new byte[(int)Math.Min(MaxPartialLine, fs.Length - tail.Offset)];
                    int got = fs.Read(bytes);
                    // The offset advances by bytes actually read, which can be fewer than
                    // requested.
                    tail.Offset += got;
                    // A reader long offline must not allocate file-size memory for one
                    // never-terminated line; cap the bytes to decode per tick as well as
                    // the partial-line carry between ticks.
                    char[] decoded = new char[System.Text.Encoding.UTF8.GetMaxCharCount(got)];
                    // flush false keeps a trailing incomplete UTF-8 sequence inside the decoder
                    // for the next read.
                    int chars = tail.Decoder.GetChars(bytes, 0, got, decoded, 0, flush: false);
                    string[] lines = (tail.Partial + new string(decoded, 0, chars)).Split('\n');
                    // The last split element is an unterminated line carried to the next tick; one
                    // already 1 MiB or longer is dropped to bound memory.
                    tail.Partial = lines[^1].Length < MaxPartialLine ? lines[^1] : "";
                    foreach (string line in lines.Take(lines.Length - 1))
                    {
                        // Overlong completed lines are skipped rather than parsed.
                        if (line.Length > MaxPartialLine) continue;
                        try
                    {
                        // Codex turn events are system state: fold them directly rather than
                        // pretending a user hook fired.
                        using JsonDocument doc = JsonDocument.Parse(line);
                        JsonElement root = doc.RootElement;
                        if (!root.TryGetProperty("payload", out JsonElement p)) continue;
                        // session_meta supplies the id and cwd; no event is emitted until an id
                        // has been seen in this file.
                        if (Get(root, "type") == "session_meta") { tail.Id = Get(p, "id"); tail.Cwd = Get(p, "cwd"); }
                        if (Get(root, "type") == "turn_context") tail.Model = Get(p, "model");
                        // Only these three payload types map to events; anything else yields an
                        // empty name and is ignored.
                        string ev = Get(p, "type") switch { "task_started" => "UserPromptSubmit", "task_complete" => "Stop", "turn_aborted" => "Interrupt", _ => "" };
                        if (Get(root, "type") == "event_msg" && tail.Id.Length > 0 && ev.Length > 0)
                            events.Add(JsonSerializer.Serialize(new
                            {
                                agent = "codex",
                                session_id = tail.Id,
                                evt = ev,
                                cwd = tail.Cwd,
                                model = tail.Model,
                            }));
                    }
                    catch (JsonException) { /* partial write */ }
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { continue; }
            }
        }
        // Missing or non-string properties read as an empty string, never null.
        static string Get(JsonElement e, string k) => e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        ReadAntigravity(events);
        return events;
    }

    private void ReadAntigravity(List<string> events)
    {
        foreach ((string db, string sql) in new[] {
            (Path.Combine(AgentHooks.Home, ".gemini", "antigravity", "conversation_summaries.db"), "SELECT conversation_id, substr(title,1,80), status FROM conversation_summaries WHERE COALESCE(parent_conversation_id,'')='' AND nesting_depth=0 AND killed=0 ORDER BY last_modified_time DESC LIMIT 16")})
        {
            // Antigravity's unlocked status table changes on every conversation
            // write. Revision skips the snapshot plus summaries SQLite reads when
            // that revision is unchanged and known to have encoded no events.
            string? revision = Veltaro.Sessions.AntigravityStore.Revision(db);
            // A null revision means the store is unavailable; forgetting the cached revision
            // forces a full read once it returns.
            if (revision is null) { lastStoreRevision.Remove(db); continue; }
            // A revision starting with '?' is never cached, so such stores are always queried.
            if (!revision.StartsWith('?') && lastStoreRevision.TryGetValue(db, out string? previous)
                && previous == revision)
            {
                Interlocked.Increment(ref antigravityRevisionHits);
                continue;
            }
            IntPtr dbh = IntPtr.Zero, stmt = IntPtr.Zero;
            string Col(int i) => System.Runtime.InteropServices.Marshal.PtrToStringUTF8(sqlite3_column_text(stmt, i)) ?? "";
            bool readCompleted = false;
            try
            {
                Interlocked.Increment(ref antigravitySqlOpens);
                // Flag 1 opens read-only; a nonzero result skips this database, and finally still
                // closes any handle set.
                if (sqlite3_open_v2(System.Text.Encoding.UTF8.GetBytes(db + "\0"), out dbh, 1 /* readonly */, IntPtr.Zero) != 0) continue;   // never migrates their DB
                // Waits up to 100 ms on a locked database instead of failing at once.
                sqlite3_busy_timeout(dbh, 100);
                if (sqlite3_prepare_v2(dbh, System.Text.Encoding.UTF8.GetBytes(sql + "\0"), -1, out stmt, IntPtr.Zero) != 0) continue;
                int step;
                // 100 is SQLITE_ROW; the loop ends on done, busy or any error.
                while ((step = sqlite3_step(stmt)) == 100)
                {
                    // Only the summaries path yields antigravity; any other path is labelled
                    // zcode.
                    string agent = db.EndsWith("conversation_summaries.db") ? "antigravity" : "zcode";
                    string id = Col(0), key = Col(1) + "|" + Col(2);
                    // An unchanged title and status pair emits nothing; the key includes the
                    // title, so a rename alone re-emits.
                    if (last.TryGetValue(id, out string? prev) && prev == key) continue;
                    last[id] = key;
                    // Antigravity's status column is what the whole turn looks like
                    // from outside: PreInvocation fires when a run takes the
                    // conversation, PostInvocation when a run gives it back.
                    // Other hosts keep the old two-way coalescing.
                    string ev = Col(2).ToLowerInvariant() switch
                    {
                        "completed" or "done" => "Stop",
                        // Gemini's Active status for a backgrounded Antigravity run.
                        "running" or "thinking" or "cascade_run_status_running" or "cascade_run_status_busy" => agent == "antigravity" ? "PreInvocation" : "UserPromptSubmit",
                        "cascade_run_status_idle" => "PostInvocation",
                        _ => agent == "antigravity" ? "Stop" : "SessionStart",
                    };
                    events.Add(JsonSerializer.Serialize(new { agent, session_id = id, title = Col(1), evt = ev }));
                }
                // 101 is SQLITE_DONE; only a fully stepped result set may let the revision be
                // cached.
                readCompleted = step == 101;
            }
            catch (DllNotFoundException) { continue; }
            finally
            {
                if (stmt != IntPtr.Zero) sqlite3_finalize(stmt);
                if (dbh != IntPtr.Zero) sqlite3_close(dbh);
            }
            // The live revision is authoritative. A locked SQLite read may have
            // skipped a newer committed row even though the unlocked revision
            // still equals the snapshot's revision on both sides of the read.
            if (readCompleted && !revision.StartsWith('?')
                && Veltaro.Sessions.AntigravityStore.Revision(db) == revision)
                lastStoreRevision[db] = revision;
        }
    }
}

/*
 * Builds a fake Codex home on disk and checks what the session layer reads from it. The first test
 * writes a rollout file in today's dated folder and a state database row for the same thread, then
 * starts a CodexAppSource without timers, file watcher or process scan, attached to a
 * SessionTracker, and expects the thread as one session with the database title and Tool activity.
 * The second applies hook payloads straight to a CodexThreadState and resolves it as waiting for
 * permission. The Sqlite helper writes the database through the system library by P/Invoke.
 */
using System.Runtime.InteropServices;
using Veltaro.Sessions;
using Xunit;

namespace Veltaro.Tests.Sessions;

public class CodexFilesTests
{
    [Fact]
    public void RolloutAndStateDatabaseAreReadIntoSessions()
    {
        const string id = "019b0000-0000-7000-8000-00000000c0de";
        var home = Directory.CreateTempSubdirectory("codex-home-").FullName;
        try
        {
            // The rollout goes under sessions, then year, month and day of today's local date.
            var day = DateTime.Now.Date;
            var dir = Path.Combine(home, "sessions", day.ToString("yyyy"), day.ToString("MM"), day.ToString("dd"));
            Directory.CreateDirectory(dir);
            // The file name holds the date and the thread id.
            var rollout = Path.Combine(dir, $"rollout-{day:yyyy-MM-dd}T00-00-00-{id}.jsonl");
            // Five seconds ago, in UTC with milliseconds.
            var at = DateTimeOffset.UtcNow.AddSeconds(-5).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            // Three records: session metadata, a started turn, and a function call with no output
            // yet, which leaves the thread in a tool call.
            File.WriteAllLines(rollout, [
                $"{{\"timestamp\":\"{at}\",\"type\":\"session_meta\",\"payload\":{{\"id\":\"{id}\",\"cwd\":\"/work/demo\",\"originator\":\"codex_cli_rs\",\"source\":\"exec\"}}}}",
                $"{{\"timestamp\":\"{at}\",\"type\":\"event_msg\",\"payload\":{{\"type\":\"task_started\",\"turn_id\":\"t1\"}}}}",
                $"{{\"timestamp\":\"{at}\",\"type\":\"response_item\",\"payload\":{{\"type\":\"function_call\",\"name\":\"shell\",\"call_id\":\"c1\",\"arguments\":\"{{}}\"}}}}",
            ]);
            // The row links the thread id to the rollout path and supplies the title; ?3 is bound
            // as a long, the rest as text.
            Sqlite.Exec(Path.Combine(home, "state_5.sqlite"),
                "CREATE TABLE threads (id TEXT PRIMARY KEY, rollout_path TEXT, title TEXT, cwd TEXT, source TEXT, updated_at_ms INTEGER, archived INTEGER);",
                "INSERT INTO threads VALUES (?1, ?2, 'Fix the build', '/work/demo', 'exec', ?3, 0);",
                id, rollout, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

            var tracker = new SessionTracker();
            tracker.Start(new SessionTrackingConfiguration());
            // Timers and the file watcher are off, so source.Start reads the files once and the
            // assertions right after it see the result.
            using var source = new CodexAppSource(new CodexAppSource.Options
            {
                Home = home, RunTimers = false, UseFileWatcher = false,
                // An exec thread counts as running on its own; no process scan in a test.
                EngineStatus = () => CodexEngineStatus.NotRunning, EngineInvalidate = () => { },
            }, output => { if (output is not null) tracker.ApplyCodex(output); });
            // The tracker is attached before Start, so the first output lands on it.
            tracker.AttachCodex(source);
            source.Start();

            // Exactly one session must have the thread id.
            var session = Assert.Single(tracker.Sessions, s => s.Id == id);
            Assert.Equal(AgentKind.Codex, session.Agent);
            Assert.Equal("Fix the build", session.Title);
            // The title comes from the database row and the activity from the unfinished function
            // call.
            Assert.Equal(SessionActivity.Tool, session.Activity);
        }
        finally { Directory.Delete(home, true); }
    }

    [Fact]
    public void PermissionRequestHookShowsTheThreadWaiting()
    {
        var now = DateTimeOffset.Parse("2026-01-01T00:00:00Z");
        var thread = new CodexThreadState("019b0000-0000-7000-8000-00000000c0de", now);
        // A prompt and then a permission request, applied in that order, each of which must be
        // accepted.
        foreach (var name in new[] { "UserPromptSubmit", "PermissionRequest" })
        {
            var json = $"{{\"session_id\":\"{thread.Id}\",\"hook_event_name\":\"{name}\",\"turn_id\":\"t1\",\"tool_name\":\"Bash\"}}";
            Assert.True(HookPayload.Decode(System.Text.Encoding.UTF8.GetBytes(json), "", "local", now, AgentKind.Codex, out var e, out _));
            Assert.True(thread.ApplyHook(e, now));
        }
        // Resolved with the engine reported as running, the thread shows as waiting for
        // permission.
        Assert.Equal(SessionActivity.WaitingPermission, thread.Resolve(now, new CodexEngineStatus(true), new SessionTimings()).Activity);
    }

    /// <summary>Writes a SQLite file through the system library, as Codex itself would.</summary>
    private static class Sqlite
    {
        /// <summary>
        /// Loaded from the Linux shared library name, so the test needs libsqlite3 installed.
        /// </summary>
        [DllImport("libsqlite3.so.0")] private static extern int sqlite3_open(string path, out IntPtr db);
        [DllImport("libsqlite3.so.0")] private static extern int sqlite3_exec(IntPtr db, string sql, IntPtr callback, IntPtr arg, out IntPtr error);
        [DllImport("libsqlite3.so.0")] private static extern int sqlite3_close(IntPtr db);
        [DllImport("libsqlite3.so.0")] private static extern int sqlite3_prepare_v2(IntPtr db, string sql, int bytes, out IntPtr statement, IntPtr tail);
        [DllImport("libsqlite3.so.0")] private static extern int sqlite3_bind_text(IntPtr statement, int index, string text, int bytes, IntPtr destructor);
        [DllImport("libsqlite3.so.0")] private static extern int sqlite3_bind_int64(IntPtr statement, int index, long value);
        [DllImport("libsqlite3.so.0")] private static extern int sqlite3_step(IntPtr statement);
        [DllImport("libsqlite3.so.0")] private static extern int sqlite3_finalize(IntPtr statement);

        /// <summary>Runs the schema, then the insert with its values bound as parameters (text or long).</summary>
        public static void Exec(string path, string schema, string insert, params object[] values)
        {
            // Every call must return 0, SQLite's success code.
            Assert.Equal(0, sqlite3_open(path, out var db));
            try
            {
                Assert.Equal(0, sqlite3_exec(db, schema, IntPtr.Zero, IntPtr.Zero, out _));
                // A byte count of -1 makes SQLite read the statement up to its terminating NUL.
                Assert.Equal(0, sqlite3_prepare_v2(db, insert, -1, out var statement, IntPtr.Zero));
                try
                {
                    // -1 as the destructor is SQLITE_TRANSIENT: SQLite copies the marshalled text.
                    for (var i = 0; i < values.Length; i++)
                        Assert.Equal(0, values[i] is long n ? sqlite3_bind_int64(statement, i + 1, n)
                            : sqlite3_bind_text(statement, i + 1, (string)values[i], -1, new IntPtr(-1)));
                    // One step runs the insert to completion.
                    Assert.Equal(101, sqlite3_step(statement)); // SQLITE_DONE
                }
                finally { sqlite3_finalize(statement); }
            }
            finally { sqlite3_close(db); }
        }
    }
}

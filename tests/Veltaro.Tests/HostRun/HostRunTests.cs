using System.Diagnostics;
using Veltaro.PhonePad.Windows;
using Veltaro.Sessions;
using Veltaro.Stubs.WindowsStandIns;
using Xunit;

namespace Veltaro.Tests.HostRun;

/// <summary>
/// The host started as Program starts it, with its state directory and the keypad stand-in set as a
/// person sets them; the hook helper runs as the agents run it, and keys are pressed on the stand-in.
/// </summary>
[Collection("VELTARO_STATE_DIR")]
public class HostRunTests
{
    /// <summary>
    /// Starts the hook helper assembly from the test output folder under the dotnet host and
    /// returns everything it wrote to standard output.
    /// </summary>
    private static async Task<string> Helper(string state, string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Veltaro.HookHelper.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // The child gets the state directory through its own environment, so the helper and the
        // host in this process agree on one folder.
        start.Environment["VELTARO_STATE_DIR"] = state;
        using var helper = Process.Start(start)!;
        await helper.StandardInput.WriteAsync(input);
        // Closing standard input marks the end of the payload; a helper that reads its input to
        // the end would otherwise keep waiting.
        helper.StandardInput.Close();
        var output = await helper.StandardOutput.ReadToEndAsync();
        // Output is read to the end first, then the exit is awaited with a 60 second limit, so a
        // helper that never exits fails with a TimeoutException instead of hanging the run.
        await helper.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return output;
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 300 times at 100 ms, about 30 seconds in all, stopping early once the
        // condition holds.
        for (int i = 0; i < 300 && !done(); i++) await Task.Delay(100);
        // Checks once more after the loop, so a condition that never became true fails the test
        // rather than passing silently.
        Assert.True(done());
    }

    /// <summary>Runs the host (as Program starts it, unless made otherwise) on fresh folders until the job is done, then stops it.</summary>
    private static async Task WithHost(Func<Veltaro.Host.HostService, string, string, Task> job, Func<string, Veltaro.Host.HostService>? make = null)
    {
        // Fresh temporary folders give each run its own state and keypad files, so nothing carries
        // over between tests.
        var state = Directory.CreateTempSubdirectory("veltaro-run-").FullName;
        var keys = Directory.CreateTempSubdirectory("veltaro-keys-").FullName;
        Environment.SetEnvironmentVariable("VELTARO_STATE_DIR", state);
        Environment.SetEnvironmentVariable("VELTARO_KEYPAD_STANDIN", keys);
        try
        {
            // The host is built after the variables are set, so Program.NewHost or the custom
            // factory sees this run's folders.
            using var host = make?.Invoke(state) ?? Program.NewHost();
            using var stop = new CancellationTokenSource();
            // The run task is started but not awaited here; it keeps the host working while the
            // job runs.
            var run = host.Run(stop.Token);
            await Until(() => File.Exists(Path.Combine(state, "endpoint.json")) && File.Exists(Path.Combine(keys, "key-1.jpg")));
            await job(host, state, keys);
            stop.Cancel();
            // Cancelling must end the run with an OperationCanceledException (or a subtype such as
            // TaskCanceledException); any other ending fails the test.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        }
        finally
        {
            // Cleared in finally so later tests never inherit this run's folders, even when the
            // job throws.
            Environment.SetEnvironmentVariable("VELTARO_STATE_DIR", null);
            Environment.SetEnvironmentVariable("VELTARO_KEYPAD_STANDIN", null);
        }
    }

    /// <summary>A line for the stand-in's press file: a key, or down/up and a key.</summary>
    private static void Press(string keys, string line) => File.AppendAllText(Path.Combine(keys, "press"), line + "\n");

    /// <summary>Taps the hub key (focus the waiting session) until the keypad is focused on it.</summary>
    private static async Task Focus(Veltaro.Host.HostService host, string keys)
    {
        // Taps at most 20 times, 500 ms apart, about 10 seconds before giving up.
        for (int i = 0; i < 20 && !host.Keypad.IsFocused; i++)
        {
            Press(keys, "8");
            await Task.Delay(500);
        }
        Assert.True(host.Keypad.IsFocused);
        // An extra second after focus before the caller presses further keys.
        await Task.Delay(1000);
    }

    [Fact]
    public async Task AHookSessionShowsOnTheStandInAndItsKeysDecideAHeldApproval()
    {
        await WithHost(async (host, state, keys) =>
        {
            // Key 1's first image is kept as the picture of an unused key; key 0 differing from it
            // shows the session has been drawn.
            var blank = File.ReadAllBytes(Path.Combine(keys, "key-1.jpg"));
            await Helper(state, """{"session_id":"s1","hook_event_name":"UserPromptSubmit","prompt":"hi","cwd":"/tmp/demo"}""", "--veltaro-claude-hook");
            await Until(() => host.TrackerSessions.Any(s => s.Id == "s1" && s.Activity == SessionActivity.Thinking)
                && !File.ReadAllBytes(Path.Combine(keys, "key-0.jpg")).SequenceEqual(blank));

            // Not awaited: with --wait the helper stays running until the approval is decided, so
            // this task completes only after the key presses below.
            var wait = Helper(state, """{"session_id":"s1","hook_event_name":"PermissionRequest","tool_name":"Bash","tool_input":{"command":"ls"},"cwd":"/tmp/demo"}""",
                "--veltaro-claude-hook", "--wait", "approval");
            // The key presses only make sense once the host holds the request as pending.
            await Until(() => host.TrackerSessions.Any(s => s.PendingApproval is not null));
            await Focus(host, keys);
            // Allow is a hold of the hub key in focus.
            Press(keys, "down 8");
            // 1.5 seconds between down and up makes this a hold rather than a tap.
            await Task.Delay(1500);
            Press(keys, "up 8");
            // The decision reaches the agent as the helper's output, which must carry allow.
            Assert.Contains("\"behavior\":\"allow\"", await wait.WaitAsync(TimeSpan.FromSeconds(60)));
        });
    }

    [Fact]
    public async Task AHeldQuestionIsAnsweredFromTheStandInsKeys()
    {
        await WithHost(async (host, state, keys) =>
        {
            // A question with two options, SQLite first and Postgres second, held open by the
            // helper until answered.
            var wait = Helper(state, """{"session_id":"s2","hook_event_name":"PermissionRequest","tool_name":"AskUserQuestion","tool_input":{"questions":[{"question":"Which database?","header":"DB","multiSelect":false,"options":[{"label":"SQLite","description":"file"},{"label":"Postgres","description":"server"}]}]},"cwd":"/tmp/shop"}""",
                "--veltaro-claude-hook", "--wait", "question");
            await Until(() => host.TrackerSessions.Any(s => s.PendingQuestion is not null));
            await Focus(host, keys);
            // Focusing a session with a pending question must switch the keypad to its question
            // view.
            Assert.True(host.Keypad.QuestionViewActive);
            // Key 1 picks the second option; holding the hub key sends.
            Press(keys, "1");
            // Gives the pick a second to register before the hold that sends it.
            await Task.Delay(1000);
            Press(keys, "down 8");
            await Task.Delay(1500);
            Press(keys, "up 8");
            // The answer is keyed by the question text and carries the picked option's label.
            Assert.Contains("\"answers\":{\"Which database?\":\"Postgres\"}", await wait.WaitAsync(TimeSpan.FromSeconds(60)));
        });
    }

    [Fact]
    public async Task AKimiCodeSessionIsPickedUpFromTheFolderItsSettingNames()
    {
        // A fake home holding one session folder with a state.json, pointed to by KIMI_CODE_HOME.
        var kimi = Directory.CreateTempSubdirectory("veltaro-kimi-").FullName;
        var session = Directory.CreateDirectory(Path.Combine(kimi, "sessions", "kimi1")).FullName;
        // Creation and update times are set to now, in Unix milliseconds, as the file stores them.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        File.WriteAllText(Path.Combine(session, "state.json"),
            $$"""{"id":"kimi1","title":"Kimi demo","cwd":"/work/kimi-demo","createdAt":{{now}},"updatedAt":{{now}},"lastTurnReason":"completed"}""");
        Environment.SetEnvironmentVariable("KIMI_CODE_HOME", kimi);
        try
        {
            // The state and keypad folders are unused here; the test only waits for the session to
            // show with its title.
            await WithHost(async (host, _, _) =>
                await Until(() => host.TrackerSessions.Any(s => s.Agent == AgentKind.KimiCode && s.Title == "Kimi demo")));
        }
        finally { Environment.SetEnvironmentVariable("KIMI_CODE_HOME", null); }
    }

    [Fact]
    public async Task ABackgroundSessionShowsWhenTheSettingTurnsItOn()
    {
        // A fake configuration folder named through CLAUDE_CONFIG_DIR, cleared again in finally.
        var claude = Directory.CreateTempSubdirectory("veltaro-claude-").FullName;
        // Claude Code's registry row for a background session, named by a process that runs (this one).
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(claude, "sessions")).FullName, $"{Environment.ProcessId}.json"),
            """{"sessionId":"bg1","kind":"background","cwd":"/tmp/bg"}""");
        // Set before WithHost so the host finds this folder when it starts.
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", claude);
        try
        {
            await WithHost((host, _, _) => Until(() => host.TrackerSessions.Any(s => s.Id == "bg1")),
                state => new Veltaro.Host.HostService(displayValue: name => name == "showBackgroundSessions" ? 1 : null, stateDirectory: state,
                    phonePad: new Veltaro.Host.PhonePadRuntime(awayKeyStorage: new MemoryRelayKeys(), hostConfiguration:
                        new PhonePadHostConfiguration { NetworkCategories = new NoNetworkList(), Policy = new NoPolicyRegistry() })));
        }
        finally { Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", null); }
    }
}

using System.Diagnostics;
using System.IO.Pipelines;
using System.Text;
using Veltaro.Host;
using Veltaro.PhonePad.Windows;
using Veltaro.Sessions;
using Veltaro.Stubs.WindowsStandIns;
using Xunit;

namespace Veltaro.Tests.Host;

public class RemoteHostsTests
{
    /// <summary>Stands in for ssh: each launch is one connection whose spool lines the test writes until it drops.</summary>
    private sealed class Ssh : IRemoteProcessLauncher
    {
        public volatile Connection? Current;

        public IRemoteProcess Launch(string executable, string[] arguments, byte[] standardInput) => Current = new Connection();

        public sealed class Connection : IRemoteProcess
        {
            private readonly Pipe output = new();
            private readonly TaskCompletionSource<int> exit = new();
            public Stream Stdout => output.Reader.AsStream();
            public Stream Stderr => Stream.Null;
            public void FeedStandardInput() { }
            public Task<int> WaitForExitAsync(CancellationToken token) => exit.Task.WaitAsync(token);
            public void Line(string line) => output.Writer.WriteAsync(Encoding.UTF8.GetBytes(line + "\n")).AsTask().Wait();
            public void Drop() { output.Writer.Complete(); exit.TrySetResult(255); }
            public void Dispose() => Drop();
        }
    }

    private static string Spool(string name) =>
        $$$"""{"v":1,"host":"devbox","agent":"claude-code","event":"{{{name}}}","payload":{"session_id":"r1","hook_event_name":"{{{name}}}","cwd":"/work/api","prompt":"hi","tool_name":"Bash"}}""";

    [Fact]
    public async Task ARemoteSessionIsLiveAgainAfterItsHostReconnects()
    {
        var state = Directory.CreateTempSubdirectory("veltaro-remote-").FullName;
        var ssh = new Ssh();
        using var host = new HostService(displayValue: _ => null, stateDirectory: state,
            remoteHosts: new RemoteHostsController(new RemoteHostsStore(Path.Combine(state, "remote-hosts.json")),
                launcher: ssh, executable: "ssh", connectedAfter: 0.2),
            // The stand-ins Program.NewHost hands in off Windows, where COM, the registry and DPAPI are missing.
            phonePad: new PhonePadRuntime(awayKeyStorage: new MemoryRelayKeys(), hostConfiguration:
                new PhonePadHostConfiguration { NetworkCategories = new NoNetworkList(), Policy = new NoPolicyRegistry() }));
        SessionActivity? Activity() => host.TrackerSessions.FirstOrDefault(s => s.Host == "devbox" && s.Id == "r1")?.Activity;
        async Task Until(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) await Task.Delay(50);
            Assert.True(done());
        }

        Assert.Null(host.AddRemoteHost("devbox"));
        await Until(() => ssh.Current is not null);
        ssh.Current!.Line(Spool("UserPromptSubmit"));
        await Until(() => Activity() == SessionActivity.Thinking);

        // The connection drops; the stream relaunches ssh after its backoff and counts as connected again.
        var first = ssh.Current;
        first.Drop();
        await Until(() => Activity() == SessionActivity.Offline);
        await Until(() => ssh.Current != first && host.RemoteRows().Single().State == "connected");
        ssh.Current!.Line(Spool("PreToolUse"));
        await Until(() => Activity() == SessionActivity.Tool);
    }

    [Fact]
    public void TheCodexInstallScriptRunsUnderAPosixShell()
    {
        var home = Directory.CreateTempSubdirectory("veltaro-remote-home-").FullName;
        Sh(home, "-s", RemoteCodexInstaller.InstallScript("devbox"));
        Assert.Contains("veltaro-codex-hook", File.ReadAllText(Path.Combine(home, ".codex", "hooks.json")));
    }

    [Fact]
    public void TheClaudePluginInstallsUnderAPosixShellAndItsSpoolHookAppendsALine()
    {
        var home = Directory.CreateTempSubdirectory("veltaro-remote-home-").FullName;
        var cli = Path.Combine(Directory.CreateDirectory(Path.Combine(home, ".local", "bin")).FullName, "claude");
        File.WriteAllText(cli, "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(cli, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var plugin = Path.Combine(home, ".local", "share", "veltaro", "claude-plugin", RemotePluginGenerator.SpoolScriptPath);
        Sh(home, "-s", RemotePluginGenerator.InstallScript("devbox"));
        Sh(home, $"\"{plugin}\" UserPromptSubmit", """{"session_id":"s1","cwd":"/tmp/api"}""");
        Assert.Contains("\"session_id\":\"s1\"", File.ReadAllText(Path.Combine(home, ".local", "state", "veltaro", "events.ndjson")));
    }

    // Runs sh with the given arguments, input on stdin and HOME, as ssh runs a script on a remote host.
    private static void Sh(string home, string arguments, string input)
    {
        var start = new ProcessStartInfo("sh", arguments) { RedirectStandardInput = true, RedirectStandardError = true };
        start.Environment["HOME"] = home;
        using var shell = Process.Start(start)!;
        shell.StandardInput.BaseStream.Write(Encoding.UTF8.GetBytes(input));
        shell.StandardInput.Close();
        var errors = shell.StandardError.ReadToEnd();
        shell.WaitForExit();
        Assert.True(shell.ExitCode == 0, errors);
    }

    [Fact]
    public void ARolloutLineWithAPlainStringSegmentIsSkipped()
    {
        const string line = """{"v":1,"agent":"codex","event":"VeltaroRollout","payload":{"session_id":"s1","rollout":{"type":"event_msg","payload":{"type":"item_completed","item":{"type":"AgentMessage","id":"m1","content":["hi"]}}}}}""";
        Assert.Null(RemoteSpoolParser.Parse(Encoding.UTF8.GetBytes(line), "devbox"));
    }

    [Fact]
    public void RolloutLinesPastOneTicksCapsComeInLaterTicks()
    {
        var home = Directory.CreateTempSubdirectory("veltaro-codex-home-").FullName;
        var day = Directory.CreateDirectory(Path.Combine(home, "sessions", "2026", "01", "01")).FullName;
        File.WriteAllLines(Path.Combine(day, "rollout-a.jsonl"), Enumerable.Range(0, 300)
            .Select(i => $$$"""{"type":"event_msg","payload":{"type":"task_started","turn_id":"t{{{i}}}"}}""")
            .Prepend("""{"type":"session_meta","payload":{"id":"s1","source":"cli"}}"""));
        var library = Encoding.UTF8.GetString(RemoteHostsController.ReaderScript(null)).Replace("\nrun()\n", "\n");
        using var python = Process.Start(new ProcessStartInfo("python3", "-") { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        python.StandardInput.Write(library + $"\nr=Reader('{home}'); items=r.discover()\nprint(sum(len(r.poll(items)) for _ in range(4)))\n");
        python.StandardInput.Close();
        // The session's header envelope and all 300 lines, over three ticks of at most 128 lines.
        Assert.Equal("301", python.StandardOutput.ReadToEnd().Trim());
    }
}

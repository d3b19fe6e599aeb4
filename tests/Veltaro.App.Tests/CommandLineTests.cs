/*
 * Tests call Program.Main with command-line flags against a temporary home folder, with
 * environment variables pointing into it. Sandbox repoints the process-wide variables for each
 * test. One test installs and then removes hooks over settings the user already has. The other
 * runs the headless host for one second and checks what it prints.
 */
using System.Text.Json.Nodes;
using Veltaro.App;
using Xunit;

namespace Veltaro.App.Tests;

/// <summary>The App's command-line jobs, through Program.Main. They share the process environment,
/// so they stay in one class and run one after another.</summary>
public class CommandLineTests
{
    /// <summary>
    /// Each call makes a fresh temp folder, so a test sees no files left by an earlier one. The
    /// empty helper file gives VELTARO_HELPER_PATH a path that exists.
    /// </summary>
    private static string Sandbox()
    {
        var dir = Directory.CreateTempSubdirectory("veltaro-app-").FullName;
        Environment.SetEnvironmentVariable("VELTARO_HOME", dir);
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", Path.Combine(dir, ".claude"));
        Environment.SetEnvironmentVariable("CODEX_HOME", Path.Combine(dir, ".codex"));
        Environment.SetEnvironmentVariable("KIMI_CODE_HOME", Path.Combine(dir, ".kimi-code"));
        Environment.SetEnvironmentVariable("VELTARO_STATE_DIR", Path.Combine(dir, "state"));
        var helper = Path.Combine(dir, "Veltaro.HookHelper.exe");
        File.WriteAllText(helper, "");
        Environment.SetEnvironmentVariable("VELTARO_HELPER_PATH", helper);
        return dir;
    }

    [Fact]
    public void UninstallAllHooksRemovesOnlyVeltarosEntries()
    {
        var dir = Sandbox();
        Directory.CreateDirectory(Path.Combine(dir, ".claude"));
        Directory.CreateDirectory(Path.Combine(dir, ".codex"));
        // This is the user's own Stop hook, written before install; it must come through the
        // uninstall unchanged.
        const string own = """{"hooks":{"Stop":[{"hooks":[{"type":"command","command":"notify-send done"}]}]}}""";
        File.WriteAllText(Path.Combine(dir, ".claude", "settings.json"), own);
        File.WriteAllText(Path.Combine(dir, ".codex", "hooks.json"), own);
        Program.Main(["--install-claude-hooks"]);
        Program.Main(["--install-codex-hooks"]);
        // This checks that install really wrote entries, so the later absence of HookHelper shows
        // they were removed rather than never added.
        Assert.Contains("HookHelper", File.ReadAllText(Path.Combine(dir, ".codex", "hooks.json")));

        Program.Main(["--uninstall-all-hooks"]);

        foreach (var file in new[] { Path.Combine(dir, ".claude", "settings.json"), Path.Combine(dir, ".codex", "hooks.json") })
        {
            var text = File.ReadAllText(file);
            Assert.DoesNotContain("HookHelper", text);
            Assert.Equal("notify-send done", (string?)JsonNode.Parse(text)!["hooks"]!["Stop"]![0]!["hooks"]![0]!["command"]);
        }
    }

    [Fact]
    public void HeadlessRunsTheHostForTheGivenSeconds()
    {
        Sandbox();
        var started = DateTime.UtcNow;
        var output = new StringWriter();
        var console = Console.Out;
        // Output is captured and the old writer restored in finally, so a throw from Main does not
        // leave later code writing into this buffer.
        Console.SetOut(output);
        try { Program.Main(["--headless", "--seconds", "1"]); }
        finally { Console.SetOut(console); }
        // The one-second lower bound shows the host waited for --seconds; the 30-second upper
        // bound leaves room for a slow startup.
        Assert.InRange(DateTime.UtcNow - started, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(30));
        // The host came up with its hook pipe and was stopped by the timer.
        Assert.Contains("HOST_READY", output.ToString());
        Assert.Contains("HOST_STOPPED", output.ToString());
    }
}

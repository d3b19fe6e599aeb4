using System.Text.Json.Nodes;
using Veltaro.Host;
using Xunit;

namespace Veltaro.Tests.Host;

public class ClaudeHooksTests
{
    [Fact]
    public void EditInstallsAndRemovesTheHooksKeepingTheUsersOwn()
    {
        var dir = Directory.CreateTempSubdirectory("veltaro-claude-").FullName;
        var helper = Path.Combine(dir, "Veltaro.HookHelper.exe");
        File.WriteAllText(helper, "");
        var settings = Path.Combine(dir, "settings.json");
        const string own = """{"model":"opus","hooks":{"Stop":[{"matcher":"","hooks":[{"type":"command","command":"notify-send done"}]}]}}""";
        File.WriteAllText(settings, own);

        ClaudeHooks.Edit(dir, helper, true, approve: true, guardMissing: false, awayHold: false);
        var installed = JsonNode.Parse(File.ReadAllText(settings))!;
        Assert.Equal("opus", (string?)installed["model"]);
        Assert.All(ClaudeHooks.Events, e => Assert.NotNull(installed["hooks"]![e]));
        Assert.Contains("notify-send done", installed["hooks"]!["Stop"]!.ToJsonString());
        Assert.Contains("--veltaro-claude-hook", installed["hooks"]!["PermissionRequest"]!.ToJsonString());
        Assert.True(ClaudeHooks.CheckStatus(dir, helper, HookVariants.Current, approve: true, guardMissing: false, awayHold: false).IsInstalled);

        ClaudeHooks.Edit(dir, helper, false, approve: true, guardMissing: false, awayHold: false);
        var removed = JsonNode.Parse(File.ReadAllText(settings))!;
        Assert.DoesNotContain("veltaro", removed.ToJsonString(), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("notify-send done", removed["hooks"]!["Stop"]!.ToJsonString());
        Assert.Equal("opus", (string?)removed["model"]);
    }
}

namespace Veltaro.Host;

/// <summary>The health of one agent's integration; Kind carries it, Message says why it is outdated.</summary>
public sealed record IntegrationStatus(IntegrationStatusKind Kind, string? Message = null)
{
    public bool IsInstalled => Kind == IntegrationStatusKind.Installed;
    public bool IsOutdated => Kind == IntegrationStatusKind.Outdated;
}

/// <summary>The generic reason shown for an integration written by an older Veltaro.</summary>
public static class IntegrationOutdated
{
    public static string Message(string agentId) => agentId == "claude"
        ? "The Claude Code plugin was installed by an older Veltaro version; reinstall it"
        : $"The {AgentHooks.Name(agentId)} hooks were installed by an older Veltaro version; reinstall them";
}

/// <summary>One agent whose Veltaro hooks could not be removed.</summary>
public sealed record HookRemovalFailure(string Agent, string Message);

/// <summary>
/// One face over the per-agent installers: ClaudeHooks for Claude Code, AgentHooks (and through
/// it KimiCodeHooks) for the rest, always for this variant and the configured helper.
/// </summary>
public static class InstalledHooks
{
    private static readonly string[] AgentIds = ["claude", "codex", "zcode", "antigravity", "kimi-code"];

    public static IntegrationStatus Status(string agentId) => agentId switch
    {
        "claude" => ClaudeHooks.CheckStatus(ClaudeHooks.ConfigDirectory, ClaudeHooks.HelperPath, HookVariants.Current),
        _ when AgentIds.Contains(agentId) => AgentHooks.CheckStatus(agentId, AgentHooks.ConfigPath(agentId),
            ClaudeHooks.HelperPath, HookVariants.Current),
        // External adapters have nothing Veltaro installs.
        _ => new(IntegrationStatusKind.NotInstalled)
    };

    public static bool IsInstalled(string agentId) => Status(agentId).IsInstalled;

    /// <summary>
    /// Removes this variant's hooks from every agent whose config exists, going on past a
    /// failure so one broken config does not keep the others installed.
    /// </summary>
    public static IReadOnlyList<HookRemovalFailure> RemoveOwned()
    {
        var failures = new List<HookRemovalFailure>();
        foreach (var id in AgentIds)
        {
            try
            {
                if (id == "claude")
                {
                    if (File.Exists(Path.Combine(ClaudeHooks.ConfigDirectory, "settings.json")))
                        ClaudeHooks.Edit(ClaudeHooks.ConfigDirectory, ClaudeHooks.HelperPath, false);
                }
                else if (File.Exists(AgentHooks.ConfigPath(id)))
                    AgentHooks.Edit(id, AgentHooks.ConfigPath(id), ClaudeHooks.HelperPath, false);
            }
            catch (Exception exception)
            {
                failures.Add(new HookRemovalFailure(AgentHooks.Name(id), exception.Message));
            }
        }
        return failures;
    }

    /// <summary>
    /// The file that records this variant's Claude Code install (its roundtrip snapshot), when it
    /// names <paramref name="helper"/>; its write time is when the hooks last changed.
    /// </summary>
    public static string? ClaudeLedger(string directory, string helper, string variant)
    {
        var path = HookVariants.ClaudeRoundtrip(directory, variant);
        try
        {
            return File.Exists(path) && HookCommands.PathsEqual(
                System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))?["helper"]?.GetValue<string>(),
                Path.GetFullPath(helper)) ? path : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}

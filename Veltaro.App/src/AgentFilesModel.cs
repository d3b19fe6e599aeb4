using Veltaro.Sessions;

namespace Veltaro.App;

/// <summary>
/// What Files shows for one adapter: the registration it changes, then the folders its
/// bridge travels through.
/// </summary>
public static class AgentFilesModel
{
    /// <summary>The folders this adapter's registration and bridge travel through.</summary>
    public static IReadOnlyList<string> Files(string id, string claudeConfig, string support, string codexHome, string variantId,
        string? antigravityHooks = null, string? kimiConfig = null)
    {
        // The trailing separator is trimmed so that appending "\\..." never doubles the backslash.
        var trimmed = support.TrimEnd('\\');
        return id switch
        {
            "claude" => [$"{claudeConfig}\\settings.json  ·  enables {variantId}@{variantId}", trimmed + "\\claude-plugin\\"],
            "antigravity" => [(antigravityHooks ?? "~/.gemini/config/hooks.json") + "  ·  5 observational hooks", trimmed + "\\bin\\veltaro-antigravity-hook", trimmed + "\\antigravity-hooks\\*.curl"],
            "kimi-code" => [(kimiConfig ?? "~/.kimi-code/config.toml") + "  ·  12 observational hooks", trimmed + "\\bin\\veltaro-kimi-hook", trimmed + "\\kimi-hooks\\*.curl"],
            "codex" => [codexHome + "\\hooks.json  ·  12 hook groups, backup ." + variantId + "-bak", trimmed + "\\bin\\veltaro-codex-hook", trimmed + "\\codex-hooks\\*.curl", "config.toml is never written"],
            _ => [],
        };
    }
}

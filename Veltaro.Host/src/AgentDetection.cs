using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>
/// One coding-agent CLI: whether it is installed and where its MCP
/// configuration lives.
/// </summary>
public record AgentDetection(string Id, string Name, bool Installed, string ConfigPath)
{
    /// <summary>Running when one of its processes runs, otherwise Idle or Not installed.</summary>
    public string State
    {
        get
        {
            // Process names to look for per CLI id; any id not listed falls to the last pair.
            string[] names = Id switch
            {
                "claude" => ["claude"],
                "codex" => ["codex"],
                "zcode" => ["ZCode"],
                "kimi-code" => ["kimi", "Kimi Code"],
                _ => ["agy", "Antigravity"],
            };
            // Running is checked before Installed, so a running process counts as Running even
            // when Installed is false.
            return names.Any(n => Process.GetProcessesByName(n).Any())
                ? "Running"
                : Installed ? "Idle" : "Not installed";
        }
    }
}

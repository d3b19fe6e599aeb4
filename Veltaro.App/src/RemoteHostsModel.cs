namespace Veltaro.App;

/// <summary>
/// One entry of a remote host's per-row management menu. `Action` is one
/// of the <see cref="RemoteHostMenu"/> action strings; `Destructive`
/// marks entries that remove something.
/// </summary>
public sealed record RemoteHostMenuItem(string Label, string Action, bool Destructive = false);

/// <summary>
/// Action identifiers are the values dispatched from menu items; changing a string affects every
/// caller matching on it.
/// </summary>
public static class RemoteHostMenu
{
    public const string InstallClaude = "installClaude";
    public const string RemoveClaude = "removeClaude";
    public const string InstallCodex = "installCodex";
    public const string RemoveCodex = "removeCodex";
    public const string InstallZCode = "installZCode";
    public const string RemoveZCode = "removeZCode";
    public const string Reconnect = "reconnect";
    public const string RemoveHost = "removeHost";

    /// <summary>
    /// Order here is display order; install and remove entries are paired per agent, with Remove
    /// Host last.
    /// </summary>
    public static readonly IReadOnlyList<RemoteHostMenuItem> Items =
    [
        new("Install Claude Code Plugin", InstallClaude),
        new("Remove Claude Code Plugin", RemoveClaude),
        new("Install Codex Hooks", InstallCodex),
        new("Remove Codex Hooks", RemoveCodex),
        new("Install ZCode CLI Hooks", InstallZCode),
        new("Remove ZCode CLI Hooks", RemoveZCode),
        new("Reconnect", Reconnect),
        new("Remove Host", RemoveHost, Destructive: true),
    ];
}

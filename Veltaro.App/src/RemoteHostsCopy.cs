// Plain-text copy for the Remote Hosts management window.
namespace Veltaro.App;

/// <summary>
/// Holds the fixed English strings of the Remote Hosts window; only the few texts that include a
/// host alias are built by methods.
/// </summary>
public static class RemoteHostsCopy
{
    /// <summary>
    /// Intro paragraph of the window; it tells the user that permission prompts and questions are
    /// answered on the host, not through remote keys.
    /// </summary>
    public const string Intro =
        "Follow Claude Code, Codex and ZCode CLI sessions on other machines over SSH. Install each agent's tracking hooks from the host's menu, then start a new session. Remote keys show activity and the final assistant text when a Stop hook supplies it; permissions and questions stay on the host.";
    public const string HostsSectionTitle = "Hosts";
    /// <summary>
    /// Placeholder for the add-host text input; the value entered is an SSH alias such as devbox.
    /// </summary>
    public const string AddHostPlaceholder = "ssh alias, e.g. devbox";
    public const string AddHostButton = "Add host";
    public const string SshFooter =
        "Uses your ~/.ssh/config and keys (BatchMode, no prompts). Veltaro stores no passwords.";
    /// <summary>
    /// The hook count, file paths and removal behaviour here are literal text, so any change to
    /// what the Codex install writes needs a matching edit to this string.
    /// </summary>
    public const string CodexFootnote =
        "Codex install needs Python 3 on the host. It merges ~/.codex/hooks.json, keeps the first original in ~/.codex/hooks.json.veltaro-bak and the current install baseline in ~/.codex/hooks.json.veltaro-restore, writes ~/.local/share/veltaro/remote-agents/veltaro-codex-hook and uses ~/.local/state/veltaro/events.ndjson and ~/.local/state/veltaro/spool-enabled. Other hooks are kept. On the host, open interactive Codex, enter /hooks and review/trust the 12 Veltaro hooks, then start a new session. Remove Codex Hooks restores the current install baseline when untouched, otherwise preserves later user edits while removing its handlers. It removes the helper and restoration record; the first backup and shared spool remain.";
    /// <summary>
    /// The same holds for ZCode CLI: the seven hooks, the paths and the refusal cases are fixed
    /// text that must match the install and removal behaviour.
    /// </summary>
    public const string ZCodeFootnote =
        "ZCode CLI install needs Python 3 and merges ~/.zcode/cli/config.json. It keeps config.json.veltaro-bak and the current config.json.veltaro-restore beside that file, writes ~/.local/share/veltaro/remote-agents/veltaro-zcode-hook and shares the same private spool and enabled marker. Invalid config, symlinks, read-only config, detected concurrent edits and dormant user hooks are refused. Avoid editing config during install/removal. Seven lifecycle hooks show activity; title, model and final text appear only when supplied. Remote workspace stores are not read. Start a new CLI session after install. Removal restores untouched config bytes or absence; later edits and local approval hooks are kept. The helper and restoration record are removed; the first backup and shared spool remain.";

    // Default subtitle for a host row, and the label of its actions control.
    public static string DefaultSubtitle(string alias) => $"ssh {alias}";
    /// <summary>
    /// For alias devbox this gives "Actions for devbox", and DefaultSubtitle gives "ssh devbox";
    /// neither one trims or escapes the alias.
    /// </summary>
    public static string ActionsLabel(string alias) => $"Actions for {alias}";

    // Confirmation prompt for removing the Claude Code plugin from a host.
    public static string RemoveClaudeConfirmTitle(string alias) => $"Remove Claude Code Plugin from {alias}?";
    /// <summary>
    /// Pairs with RemoveClaudeConfirmTitle; this body names no host, so it can stay a constant.
    /// </summary>
    public const string RemoveClaudeConfirmMessage = "This uninstalls Veltaro's Claude Code plugin on the remote host.";

    // The SSH footer followed by the per-agent footnotes.
    public static readonly IReadOnlyList<string> Footnotes = [SshFooter, CodexFootnote, ZCodeFootnote];
}

/*
 * Installs, removes and checks helper hook entries in the JSON config files of the codex, zcode
 * and antigravity agents, and hands kimi-code to KimiCodeHooks. Edit parses the config, strips
 * every handler that Owned attributes to this helper and variant, adds fresh entries through
 * AddOwned, then writes the config and a per-variant state ledger holding whether the file
 * existed, the installed text and the helper path. Uninstall uses that ledger either to restore
 * the pre-install backup or to strip only owned entries. CheckStatus walks the config with the
 * same Owned test and compares each owned handler against the exact shape AddOwned writes,
 * returning NotInstalled, Outdated or Installed. An edit holds a lock file beside the config for
 * its whole run and passes the before and after text to the sibling variant's ledger through
 * HookVariants.UpdateSibling.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using JsonValue = System.Text.Json.Nodes.JsonValue;
using Veltaro.Sessions;

namespace Veltaro.Host;

public static class AgentHooks
{
    /// <summary>
    /// VELTARO_HOME overrides the user profile. The zcode and antigravity paths derive from this,
    /// and so does the codex path when CODEX_HOME is unset.
    /// </summary>
    public static string Home => Environment.GetEnvironmentVariable("VELTARO_HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public static string CodexHome => Environment.GetEnvironmentVariable("CODEX_HOME") ?? Path.Combine(Home, ".codex");
    // Points at the store's resolved live root so the write target is the one the
    // agent reads.
    public static string KimiCodeHome => KimiCodeStore.LiveRoot;
    /// <summary>
    /// Detect checks this install location as one of three signs that Kimi Code is present.
    /// </summary>
    public static string KimiCodeAppPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Kimi Code", "Kimi Code.exe");

    /// <summary>
    /// Agent ids are matched case-sensitively. "claude" is not accepted here, so any id other than
    /// these four throws ArgumentException.
    /// </summary>
    public static string ConfigPath(string agent) => agent switch
    {
        "codex" => Path.Combine(CodexHome, "hooks.json"),
        "zcode" => Path.Combine(Home, ".zcode", "cli", "config.json"),
        "antigravity" => Path.Combine(Home, ".gemini", "config", "hooks.json"),
        "kimi-code" => Path.Combine(KimiCodeHome, "config.toml"),
        _ => throw new ArgumentException("Unknown agent")
    };

    /// <summary>
    /// AddOwned loops over these names for codex and antigravity, and CheckStatus expects exactly
    /// these. For zcode AddOwned loops over an empty array instead, so the zcode list here is not
    /// installed. Unknown ids get an empty array, not an exception.
    /// </summary>
    public static string[] Events(string agent) => agent switch
    {
        "codex" => ["SessionStart", "UserPromptSubmit", "PreToolUse", "PermissionRequest", "PostToolUse", "PreCompact", "PostCompact", "SubagentStart", "SubagentStop", "Stop", "Interrupt", "SessionEnd"],
        "zcode" => ["SessionStart", "UserPromptSubmit", "PreToolUse", "PermissionRequest", "PostToolUse", "PostToolUseFailure", "Stop"],
        "antigravity" => ["PreInvocation", "PostInvocation", "PostToolUse", "Stop"],
        "kimi-code" => KimiCodeHookPayload.Events.ToArray(),
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// Any unlisted id falls back to "Claude Code", including "claude" itself and misspellings.
    /// </summary>
    public static string Name(string id) => id switch { "codex" => "Codex", "zcode" => "ZCode", "antigravity" => "Antigravity", "kimi-code" => "Kimi Code", _ => "Claude Code" };

    /// <summary>
    /// Splits PATH on ';' and strips surrounding double quotes from each entry. An unset PATH
    /// becomes one empty entry, so the file name is then looked up relative to the current
    /// directory.
    /// </summary>
    private static bool OnPath(string file) => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';').Any(p => File.Exists(Path.Combine(p.Trim('"'), file)));

    /// <summary>
    /// Detection only probes PATH and fixed install locations. It never opens the config, so a
    /// reported config path may not exist.
    /// </summary>
    public static AgentDetection[] Detect() => [
        new("claude", "Claude Code", OnPath("claude.exe"), Path.Combine(ClaudeHooks.ConfigDirectory, "settings.json")),
        new("codex", "Codex", OnPath("codex.cmd") || OnPath("codex.exe"), ConfigPath("codex")),
        new("zcode", "ZCode", File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZCode", "ZCode.exe")), ConfigPath("zcode")),
        new("antigravity", "Antigravity", OnPath("agy.exe") || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "antigravity", "Antigravity.exe")), ConfigPath("antigravity")),
        new("kimi-code", "Kimi Code", OnPath("kimi.exe") || OnPath("kimi.cmd") || File.Exists(KimiCodeAppPath), ConfigPath("kimi-code"))
    ];

    /// <summary>
    /// Agents are checked in fixed order, and only the first agent with a matching switch is
    /// edited. If both switches for that agent are given, install wins, because the flag passed to
    /// Edit tests only the install switch. Returns false when no switch matches, so the caller can
    /// carry on.
    /// </summary>
    public static bool TryEdit(string[] args)
    {
        foreach (var agent in new[] { "codex", "zcode", "antigravity", "kimi-code" })
        {
            if (args.Contains("--install-" + agent + "-hooks") || args.Contains("--uninstall-" + agent + "-hooks"))
            {
                // Prints whatever path Edit returns.
                Console.WriteLine(Edit(agent, ConfigPath(agent), ClaudeHooks.HelperPath, args.Contains("--install-" + agent + "-hooks")));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A missing, unreadable or non-object config counts as NotInstalled rather than as an error.
    /// The nullable parameters override the persisted settings, so a caller can check against
    /// values it is about to apply.
    /// </summary>
    public static IntegrationStatus CheckStatus(string agent, string configPath, string helper, string variant, bool? approve = null, bool? guardMissing = null, bool? awayHold = null)
    {
        if (agent == "kimi-code") return KimiCodeHooks.CheckStatus(configPath, helper, variant, guardMissing);
        if (!File.Exists(configPath)) return new(IntegrationStatusKind.NotInstalled);
        JsonObject root;
        try { if (JsonNode.Parse(File.ReadAllText(configPath)) is not JsonObject parsed) return new(IntegrationStatusKind.NotInstalled); root = parsed; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(IntegrationStatusKind.NotInstalled); }
        // Edit applies the same GetFullPath before it writes commands, so both sides compare the
        // same normalized string.
        helper = Path.GetFullPath(helper);
        // This is computed for every agent but read only on the zcode path.
        bool approveFromKeypad = approve ?? ApproveFromKeypad.Approves(AgentKind.ZCode);
        bool guarded = guardMissing ?? HookCommands.GuardMissingByDefault;
        // The two predicates are threaded through Owned into HookCommands.BelongsToVariant, to
        // decide whether a parsed helper path belongs to this variant.
        var (siblingOwns, ownOwns) = HookVariants.AgentOwnership(configPath, helper, variant);
        // Antigravity keeps hooks under a key that depends on the variant, and every entry there
        // must be owned. A single foreign or non-array entry makes the whole key read as
        // NotInstalled, not Outdated.
        if (agent == "antigravity")
        {
            var key = AntigravityKey(variant);
            if (root[key] is not JsonObject groups) return new(IntegrationStatusKind.NotInstalled);
            int ownedGroups = 0;
            bool unowned = false;
            // An entry may be a bare handler or a matcher group with a nested hooks array, the two
            // shapes AddOwned writes. ownedGroups counts handlers, not groups.
            foreach (var group in groups)
            {
                if (group.Value is not JsonArray items)
                {
                    unowned = true;
                }
                else
                {
                    foreach (var item in items)
                    {
                        if (item is JsonObject nested && nested["hooks"] is JsonArray handlers)
                        {
                            foreach (var handler in handlers)
                            {
                                if (Owned(agent, handler, helper, variant, siblingOwns, ownOwns)) ownedGroups++;
                                else unowned = true;
                            }
                        }
                        else if (Owned(agent, item, helper, variant, siblingOwns, ownOwns)) ownedGroups++;
                        else unowned = true;
                    }
                }
            }
            // No owned handler, or any foreign one, means the key is not this install.
            if (ownedGroups == 0 || unowned) return new(IntegrationStatusKind.NotInstalled);
            var expected = Events(agent);
            // The key must hold exactly one property per expected event. For example, a fifth
            // event name makes the count 5, not 4, and the result is Outdated.
            if (groups.Count != expected.Length) return new(IntegrationStatusKind.Outdated, IntegrationOutdated.Message(agent));
            foreach (var evt in expected)
            {
                if (groups[evt] is not JsonArray arr || arr.Count != 1) return new(IntegrationStatusKind.Outdated, IntegrationOutdated.Message(agent));
                // For PostToolUse this unwraps {"matcher":"*","hooks":[h]} to h. For other events
                // the single array item is the handler itself.
                var hook = evt == "PostToolUse" && arr[0]?["matcher"]?.GetValue<string>() == "*" && arr[0]?["hooks"] is JsonArray { Count: 1 } nested ? nested[0] : arr[0];
                // The command is compared as an exact, case-sensitive string. A changed helper
                // path, guard setting or event name therefore reads as Outdated. The timeout must
                // be 3, the value AddOwned writes.
                if (hook?["type"]?.GetValue<string>() != "command" || hook["command"]?.GetValue<string>() != ExpectedShellCommand(agent, evt, helper, guarded) || hook["timeout"]?.GetValue<int>() != 3) return new(IntegrationStatusKind.Outdated, IntegrationOutdated.Message(agent));
            }
            // Even a matching config is Outdated if the ledger is missing or names a different
            // helper.
            if (!StateLedgerCurrent(configPath, helper, variant)) return new(IntegrationStatusKind.Outdated, IntegrationOutdated.Message(agent));
            return new(IntegrationStatusKind.Installed);
        }
        // zcode nests events under hooks.events, while codex keeps event arrays directly under
        // hooks.
        JsonObject? events = agent == "zcode" ? (root["hooks"] as JsonObject)?["events"] as JsonObject : root["hooks"] as JsonObject;
        if (events is null) return new(IntegrationStatusKind.NotInstalled);
        // Only owned handlers are collected, each with its group's matcher. Foreign handlers
        // sharing the same events do not affect the status, unlike on the antigravity path.
        var present = new Dictionary<string, List<(string Matcher, JsonNode Hook)>>(StringComparer.Ordinal);
        int count = 0;
        foreach (var item in events)
        {
            // Non-array event values and malformed groups are skipped here, whereas RemoveOwned
            // throws on a non-array event value.
            if (item.Value is not JsonArray items) continue;
            foreach (var entry in items)
            {
                if (entry is not JsonObject group || group["hooks"] is not JsonArray handlers) continue;
                string? matcher = group["matcher"] is JsonValue mv && mv.TryGetValue<string>(out var m) ? m : null;
                foreach (var handler in handlers)
                {
                    if (handler is null || !Owned(agent, handler, helper, variant, siblingOwns, ownOwns)) continue;
                    if (!present.TryGetValue(item.Key, out var found)) present[item.Key] = found = [];
                    found.Add((matcher!, handler));
                    count++;
                }
            }
        }
        // With no owned handlers the result is normally NotInstalled. The exception is zcode
        // without keypad approval: AddOwned writes no handler for it, so that install exists only
        // as the ledger. In that case, if the ledger exists, the check goes on to the enabled flag
        // and the ledger.
        if (count == 0 && (agent != "zcode" || approveFromKeypad || !File.Exists(HookVariants.AgentState(configPath, variant)))) return new(IntegrationStatusKind.NotInstalled);
        if (agent == "codex")
        {
            // Codex must have no owned handler outside the twelve expected events, and exactly one
            // for each of them, in a "*" matcher group with the exact command and a timeout of 3.
            var expected = Events("codex"); var expectedSet = new HashSet<string>(expected, StringComparer.Ordinal);
            if (present.Keys.Any(k => !expectedSet.Contains(k))) return new(IntegrationStatusKind.Outdated, IntegrationOutdated.Message(agent));
            foreach (var evt in expected)
            {
                if (!present.TryGetValue(evt, out var found) || found.Count != 1) return new(IntegrationStatusKind.Outdated, IntegrationOutdated.Message(agent));
                var (matcher, hook) = found[0];
                if (matcher != "*" || hook["type"]?.GetValue<string>() != "command" || hook["command"]?.GetValue<string>() != ExpectedShellCommand("codex", evt, helper, guarded) || hook["timeout"]?.GetValue<int>() != 3) return new(IntegrationStatusKind.Outdated, IntegrationOutdated.Message(agent));
            }
        }
        else if (agent == "zcode")
        {
            // Every zcode install sets hooks.enabled to true, so a false or missing flag reads as
            // Outdated.
            var callbackGroup = root["hooks"];
            if (callbackGroup is null || callbackGroup["enabled"]?.GetValue<bool>() != true) return new(IntegrationStatusKind.Outdated, IntegrationOutdated.Message(agent));
            // Owned zcode handlers may sit only under PermissionRequest.
            if (present.Keys.Any(k => k != "PermissionRequest")) return new(IntegrationStatusKind.Outdated, IntegrationOutdated.Message(agent));
            // The PermissionRequest handler's shape is checked only when keypad approval is on.
            if (approveFromKeypad)
            {
                if (!present.TryGetValue("PermissionRequest", out var found) || found.Count != 1) return new(IntegrationStatusKind.Outdated, IntegrationOutdated.Message(agent));
                var (matcher, hook) = found[0];
                bool holdAway = awayHold ?? AwayHookSettings.IsAwayHoldEnabled("zcode");
                // These mirror AddOwned. With away hold, --wait-seconds 610 is added and the
                // timeout becomes 620000 ms, which is 10 seconds beyond the 610 second wait.
                // Guarded installs run through cmd.exe with HookCommands.GuardedArguments.
                string waitCommand = holdAway ? "--veltaro-agent zcode --event PermissionRequest --wait approval --wait-seconds 610" : "--veltaro-agent zcode --event PermissionRequest --wait approval";
                string[] expectedArgs = guarded ? HookCommands.GuardedArguments(helper, waitCommand) : (holdAway ? ["--veltaro-agent", "zcode", "--event", "PermissionRequest", "--wait", "approval", "--wait-seconds", "610"] : ["--veltaro-agent", "zcode", "--event", "PermissionRequest", "--wait", "approval"]);
                int expectedTimeout = holdAway ? ZCodeAwayApprovalTimeoutMs : ZCodeApprovalTimeoutMs; string expectedCommand = guarded ? "cmd.exe" : helper;
                // The command is compared case-insensitively and the args ordinally, in order. The
                // status message and the "veltaro":"1" marker must also match what AddOwned
                // writes.
                if (matcher != ZCodeApprovalMatcher || hook["type"]?.GetValue<string>() != "process" ||
                    !string.Equals(hook["command"]?.GetValue<string>(), expectedCommand, StringComparison.OrdinalIgnoreCase) ||
                    hook["args"] is not JsonArray args || !args.Select(a => a?.GetValue<string>() ?? "").SequenceEqual(expectedArgs) ||
                    hook["timeoutMs"]?.GetValue<int>() != expectedTimeout ||
                    hook["statusMessage"]?.GetValue<string>() != ZCodeStatusMessage || hook["veltaro"]?.GetValue<string>() != "1")
                    return new(IntegrationStatusKind.Outdated, IntegrationOutdated.Message(agent));
            }
        }
        if (!StateLedgerCurrent(configPath, helper, variant)) return new(IntegrationStatusKind.Outdated, IntegrationOutdated.Message(agent));
        return new(IntegrationStatusKind.Installed);
    }

    /// <summary>
    /// Uses the ledger for this config and variant. An unreadable or invalid ledger returns false,
    /// so the caller reports Outdated.
    /// </summary>
    private static bool StateLedgerCurrent(string configPath, string helper, string variant)
    {
        var ledger = HookVariants.AgentState(configPath, variant);
        if (!File.Exists(ledger)) return false;
        try
        {
            // Prefer the recorded helper identity; scan only for ledgers written before
            // the identity field existed.
            var root = JsonNode.Parse(File.ReadAllText(ledger)); var helperField = root?["helper"]?.GetValue<string>();
            if (helperField is not null) return HookCommands.PathsEqual(helperField, helper);
            // Ledgers without a helper field fall back to searching the recorded installed text
            // for the helper with Mentions.
            var installedState = root?["installed"]?.GetValue<string>(); return installedState is not null && Mentions(installedState, helper);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }

    // awayHold enables the zcode permission-hold timeout; null resolves the
    // persisted setting on every call.
    public static string Edit(string agent, string path, string helper, bool install, string variant = null, bool? approve = null, bool? guardMissing = null, bool? awayHold = null)
    {
        // Every argument that is left null is resolved here from persisted settings, so later
        // steps see concrete values.
        variant ??= HookVariants.Current; bool guarded = guardMissing ?? HookCommands.GuardMissingByDefault;
        // Kimi Code is delegated before any path checks, locking or ledger handling.
        if (agent == "kimi-code") return KimiCodeHooks.Edit(path, helper, install, variant, guarded);
        var sibling = HookVariants.Sibling(variant);
        bool approveFromKeypad = approve ?? ApproveFromKeypad.Approves(AgentKind.ZCode);
        // Normalized before the character check, so the check and every written command use the
        // same string.
        helper = Path.GetFullPath(helper);
        // Command strings are embedded within JSON/cmd/sh contexts.
        if (helper.IndexOfAny(['"', '\n', '\r', '$', '`']) >= 0) throw new ArgumentException("Unsupported helper path");
        // Only install requires the helper to exist. Hooks that point at a deleted helper can
        // still be uninstalled.
        if (install && !File.Exists(helper)) throw new FileNotFoundException("Missing helper", helper);
        // The config directory is created even on uninstall, so that the lock file beside the
        // config can be opened.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Refuses to edit a config that is a reparse point, such as a symbolic link or junction.
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Config is a reparse point");
        // This variant's ledger and backup, plus the sibling variant's pair, which are updated
        // whenever this edit changes the shared config.
        string state = HookVariants.AgentState(path, variant), backup = HookVariants.AgentBackup(path, variant), stateSibling = HookVariants.AgentState(path, sibling), backupSibling = HookVariants.AgentBackup(path, sibling);
        // Serialize the whole edit: lock, ownership, adoption, and the cross-variant
        // ledger write must not interleave between this variant and its sibling.
        using var edit = new FileStream(path + ".veltaro-lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Computed under the lock. It is recomputed after adoption, because adoption creates this
        // variant's ledger.
        var (siblingOwns, ownOwns) = HookVariants.AgentOwnership(path, helper, variant);
        // Adopt a pre-variant ledger only when it records hooks this helper owns.
        string legacyState = HookVariants.AgentStateLegacy(path), legacyBackup = HookVariants.AgentBackupLegacy(path);
        // A legacy ledger is adopted only when this variant has none yet and its recorded text
        // contains hooks this helper owns. Otherwise it is left where it is.
        if (File.Exists(legacyState) && !File.Exists(state))
        {
            if (LegacyStateContainsOwned(agent, JsonNode.Parse(File.ReadAllText(legacyState))!["installed"]!.GetValue<string>(), helper, variant, siblingOwns, ownOwns))
            {
                HookVariants.Adopt(legacyBackup, backup);
                HookVariants.Adopt(legacyState, state);
                (siblingOwns, ownOwns) = HookVariants.AgentOwnership(path, helper, variant);
            }
        }
        // A sibling ledger means both variants share this config. Uninstall then strips only this
        // variant's entries, because restoring the pre-install backup could discard entries the
        // sibling added.
        bool managed = File.Exists(stateSibling);
        string? existingText = File.Exists(path) ? File.ReadAllText(path) : null;
        if (!install)
        {
            // Without a ledger, uninstall still strips owned handlers found in the config. It
            // writes only if something was removed, and it returns the path untouched when the
            // config is absent or holds nothing owned.
            if (!File.Exists(state)) { if (existingText is null) return path; var parsed = JsonNode.Parse(existingText) as JsonObject ?? throw new IOException("Config must be an object"); if (!RemoveOwned(agent, parsed, helper, variant, siblingOwns, ownOwns)) return path; var text = parsed.ToJsonString(new() { WriteIndented = true }); ClaudeHooks.AtomicWrite(path, text); HookVariants.UpdateSibling(stateSibling, backupSibling, existingText, text, r => RemoveOwned(agent, r, helper, variant, siblingOwns, ownOwns), true, null); return path; }
            var previous = JsonNode.Parse(File.ReadAllText(state))!;
            if (!managed)
            {
                // Restores only if the config text equals exactly what was installed. Any later
                // edit, even whitespace, throws instead of discarding user changes.
                if (existingText is null || existingText != previous["installed"]!.GetValue<string>()) throw new IOException("Agent config changed; refusing to overwrite user edits. Restore owned hooks manually.");
                // Copies the backup back if a config existed before install, or deletes the config
                // if none did, returning to the pre-install state.
                if (previous["existed"]!.GetValue<bool>()) File.Copy(backup, path, true); else File.Delete(path);
                File.Delete(state); File.Delete(backup);
            }
            else
            {
                // In the shared case a missing config is treated as an empty object.
                var root = existingText is null ? new JsonObject() : JsonNode.Parse(existingText) as JsonObject;
                if (root is null) throw new IOException("Config must be an object");
                RemoveOwned(agent, root, helper, variant, siblingOwns, ownOwns);
                var removedText = root.ToJsonString(new() { WriteIndented = true });
                ClaudeHooks.AtomicWrite(path, removedText);
                // This runs before the next line deletes this variant's backup, because the backup
                // path and its existed flag are passed to UpdateSibling.
                HookVariants.UpdateSibling(stateSibling, backupSibling, existingText, removedText, r => RemoveOwned(agent, r, helper, variant, siblingOwns, ownOwns), previous["existed"]!.GetValue<bool>(), backup);
                File.Delete(state); File.Delete(backup);
            }
            return path;
        }
        // The raw bytes are kept apart from the text, so the backup is written back byte for byte.
        // The 1 MiB limit (1024 × 1024 bytes) applies only on install.
        bool existed = existingText is not null; byte[] original = existed ? File.ReadAllBytes(path) : [];
        if (original.Length > 1_048_576) throw new IOException("Config exceeds limit");
        var node = existed ? JsonNode.Parse(original) as JsonObject : new JsonObject();
        if (node is null) throw new IOException("Config must be an object");
        // Removing before adding makes reinstalling replace owned handlers rather than duplicate
        // them. awayHold falls back to this agent's persisted setting.
        RemoveOwned(agent, node, helper, variant, siblingOwns, ownOwns); AddOwned(agent, node, helper, variant, approveFromKeypad, guarded, awayHold ?? AwayHookSettings.IsAwayHoldEnabled(agent));
        // Indented output is compared as plain text with the current file to detect a no-op.
        var installedText = node.ToJsonString(new() { WriteIndented = true });
        if (File.Exists(state))
        {
            // When reinstalling yields identical text, the config is not written. At most, the
            // ledger gains or corrects its helper field.
            if (installedText == existingText)
            {
                // Already configured; still record the current helper if this ledger
                // predates helper-identity tracking so future paths compare cheaply.
                var adjusted = JsonNode.Parse(File.ReadAllText(state))!.AsObject();
                if (!HookCommands.PathsEqual(adjusted["helper"]?.GetValue<string>(), helper)) { adjusted["helper"] = helper; ClaudeHooks.AtomicWrite(state, adjusted.ToJsonString()); }
                return path;
            }
            // Keeps the ledger's original existed flag and leaves the backup untouched. A later
            // uninstall therefore still restores the config as it was before the first install.
            var updated = JsonNode.Parse(File.ReadAllText(state))!.AsObject(); updated["installed"] = installedText; updated["helper"] = helper;
            ClaudeHooks.AtomicWrite(state, updated.ToJsonString());
            // The ledger is written before the config, then the agent is marked as rewritten.
            ClaudeHooks.AtomicWrite(path, installedText); AgentReviewState.MarkRewritten(agent);
            HookVariants.UpdateSibling(stateSibling, backupSibling, existingText, installedText, null, null, null);
            return path;
        }
        // On a first install, a backup is written only if a config existed. The ledger records
        // existed, the installed text and the helper.
        if (existed) File.WriteAllBytes(backup, original);
        ClaudeHooks.AtomicWrite(state, JsonSerializer.Serialize(new { existed, installed = installedText, helper })); ClaudeHooks.AtomicWrite(path, installedText); AgentReviewState.MarkRewritten(agent);
        HookVariants.UpdateSibling(stateSibling, backupSibling, existingText, installedText, null, null, null);
        return path;
    }

    /// <summary>
    /// Case-insensitive substring search for four spellings of the helper. For C:\a b\h.exe these
    /// are the path as given, C:/a b/h.exe, the JSON-escaped C:\\a b\\h.exe, and C:/a^ b/h.exe.
    /// </summary>
    public static bool Mentions(string text, string helper) =>
        text.Contains(helper, StringComparison.OrdinalIgnoreCase) ||
        text.Contains(helper.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase) ||
        text.Contains(helper.Replace("\\", "\\\\"), StringComparison.OrdinalIgnoreCase) ||
        text.Contains(CommandToken(helper), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tools that ask the user something themselves. The approval matcher below leaves them out.
    /// </summary>
    public static readonly string[] ZCodeInteractiveTools = ["AskUserQuestion", "ExitPlanMode", "request_user_input", "request_user_input_async", "CreateWorkflow", "AmendWorkflow"];
    /// <summary>
    /// A regex with a negative lookahead that matches any tool name except exactly the listed ones.
    /// "ExitPlanMode" is not matched, while "Bash" and "ExitPlanModeX" are.
    /// </summary>
    public static readonly string ZCodeApprovalMatcher = "^(?!(" + string.Join("|", ZCodeInteractiveTools) + ")$).*";
    public const string ZCodeStatusMessage = "Waiting for Veltaro keypad";
    /// <summary>
    /// 30 seconds for a normal keypad approval. The away value is 620 seconds.
    /// </summary>
    public const int ZCodeApprovalTimeoutMs = 30_000;
    public const int ZCodeAwayApprovalTimeoutMs = 620_000;
    /// <summary>
    /// Only "enterprise" gets its own key. Every other variant shares "veltaro-status".
    /// </summary>
    public static string AntigravityKey(string variant) => variant == "enterprise" ? "veltaro-enterprise-status" : "veltaro-status";
    /// <summary>
    /// Forward slashes and caret-escaped spaces let the helper path stand as an unquoted first
    /// token. For example, C:\My Tools\h.exe becomes C:/My^ Tools/h.exe.
    /// </summary>
    private static string CommandToken(string helper) => helper.Replace('\\', '/').Replace(" ", "^ ");
    /// <summary>
    /// Rebuilds the command string AddOwned writes for codex and antigravity, so CheckStatus can
    /// compare exact strings.
    /// </summary>
    private static string ExpectedShellCommand(string agent, string evt, string helper, bool guarded)
    {
        var args = $"--veltaro-agent {agent} --event {evt}";
        return guarded ? HookCommands.GuardedShell(helper, args) : CommandToken(helper) + " " + args;
    }

    /// <summary>
    /// Any mention of the helper in the legacy text is enough. Otherwise the JSON is parsed and
    /// searched for any handler Owned accepts, and invalid JSON yields false.
    /// </summary>
    internal static bool LegacyStateContainsOwned(string agent, string installedJson, string helper, string variant, Func<string, bool> siblingOwns, Func<string, bool> ownOwns)
    {
        if (Mentions(installedJson, helper))
        {
            return true;
        }
        // Kimi Code's config is TOML, which the JSON ownership walk cannot read, so
        // the helper mention above is the whole legacy evidence.
        if (agent == "kimi-code")
        {
            return false;
        }
        try
        {
            if (JsonNode.Parse(installedJson) is not JsonObject root)
            {
                return false;
            }
            JsonObject? hooks = agent == "zcode" ? root["hooks"]?["events"] as JsonObject : root["hooks"] as JsonObject;
            if (agent == "antigravity")
            {
                var key = AntigravityKey(variant);
                // An antigravity item counts if it is an owned handler itself or a group holding
                // at least one owned nested handler.
                return root[key] is JsonObject groups && groups.Any(group => group.Value is JsonArray handlers && handlers.Any(handler => Owned(agent, handler, helper, variant, siblingOwns, ownOwns) || (handler?["hooks"] as JsonArray)?.Any(nested => Owned(agent, nested, helper, variant, siblingOwns, ownOwns)) == true));
            }
            if (hooks is null)
            {
                return false;
            }
            foreach (var item in hooks)
            {
                if (item.Value is JsonArray entries)
                {
                    foreach (var entry in entries)
                    {
                        // Only handlers inside groups are checked, the same shape RemoveOwned
                        // walks.
                        if (entry?["hooks"] is JsonArray handlers && handlers.Any(handler => Owned(agent, handler, helper, variant, siblingOwns, ownOwns)))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when the handler's command resolves to this helper and, for parsed forms,
    /// carries --veltaro-agent for this agent and belongs to this variant.
    /// </summary>
    private static bool Owned(string agent, JsonNode? handler, string helper, string variant, Func<string, bool>? siblingOwns = null, Func<string, bool>? ownOwns = null)
    {
        // A missing or non-string command is never owned.
        if (handler?["command"] is not JsonValue command || !command.TryGetValue<string>(out var value)) return false;
        // Shell-wrapped agent hook command shape from the installer.
        if (string.Equals(value, helper, StringComparison.OrdinalIgnoreCase) || value.StartsWith(CommandToken(helper) + " ", StringComparison.OrdinalIgnoreCase) || HookCommands.IsGuarded(value, helper)) return true;
        // Guarded managed commands use cmd.exe with helper and args as separate process arguments.
        if (string.Equals(value, "cmd.exe", StringComparison.OrdinalIgnoreCase) && handler["args"] is JsonArray guardedArgs && HookCommands.IsGuardedArguments(guardedArgs.Select(a => a?.GetValue<string>() ?? "").ToArray(), helper))
            return true;
        // Legacy direct process shape and any future shell-wrapper host shape. Require command/path argument structure (`-Command <helper> <command args>` or `<helper> <agent-hook command args>`), never a standalone argument equal to helper.
        if (handler["args"] is JsonArray args)
        {
            // Null args become empty strings, so parsing sees a fixed-length argv.
            var argv = args.Select(a => a?.GetValue<string>() ?? "").ToArray();
            // A parsed process form is owned only if its arguments name this agent after
            // --veltaro-agent and BelongsToVariant accepts the helper path it found.
            if (HookCommands.TryParseProcessCommand(value, argv, out var helperArg, out var arguments) && HookCommands.HasArgumentFlag(arguments, "--veltaro-agent", agent))
                return HookCommands.BelongsToVariant(helperArg, helper, variant, siblingOwns, ownOwns);
        }
        // Last resort: parse the command as one shell string and apply the same agent and variant
        // tests.
        return HookCommands.TryParseShellCommand(value, out var shellPath, out var cmd) && HookCommands.HasArgumentFlag(cmd, "--veltaro-agent", agent) && HookCommands.BelongsToVariant(shellPath, helper, variant, siblingOwns, ownOwns);
    }

    /// <summary>
    /// Returns whether anything was removed. Unexpected structure throws IOException rather than
    /// being edited.
    /// </summary>
    private static bool RemoveOwned(string agent, JsonObject root, string helper, string variant, Func<string, bool>? siblingOwns = null, Func<string, bool>? ownOwns = null)
    {
        if (agent == "antigravity")
        {
            var key = AntigravityKey(variant);
            if (!root.ContainsKey(key)) return false;
            // The antigravity key is removed only if every entry in it is owned. One foreign entry
            // throws, so a user's key is never dropped silently.
            if (root[key] is not JsonObject g || !g.All(e => e.Value is JsonArray items && items.All(i => Owned(agent, i, helper, variant, siblingOwns, ownOwns) || (i?["hooks"] is JsonArray nested && nested.All(h => Owned(agent, h, helper, variant, siblingOwns, ownOwns)))))) throw new IOException("Existing " + key + " definition");
            root.Remove(key);
            return true;
        }
        // No hooks property means nothing to remove. A non-object value under hooks throws.
        if (root["hooks"] is not JsonObject hooks) { if (root.ContainsKey("hooks")) throw new IOException("Invalid hooks"); return false; }
        var events = hooks;
        if (agent == "zcode") { if (hooks["events"] is not JsonObject zEvents) { if (hooks.ContainsKey("events")) throw new IOException("Invalid events"); return false; } events = zEvents; }
        bool changed = false;
        foreach (var item in events.ToArray())
        {
            // A non-array event value throws, whereas CheckStatus skips it.
            if (item.Value is not JsonArray entries) throw new IOException("Invalid event groups");
            // Iterates backwards so RemoveAt never shifts entries not yet visited. A group is
            // dropped only if this pass emptied it, so groups that were already empty stay.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                if (entries[i] is not JsonObject group || group["hooks"] is not JsonArray handlers) continue;
                bool groupChanged = false;
                for (int h = handlers.Count - 1; h >= 0; h--) if (Owned(agent, handlers[h], helper, variant, siblingOwns, ownOwns)) { handlers.RemoveAt(h); groupChanged = true; }
                if (groupChanged && handlers.Count == 0) entries.RemoveAt(i);
                changed |= groupChanged;
            }
        }
        // No root.Remove("hooks"): an emptied but existing hooks object is kept,
        // so a pre-existing {"hooks":{}} survives an install/uninstall round trip.
        // zcode's enabled flag is left exactly as found.
        return changed;
    }

    /// <summary>
    /// Expects RemoveOwned to have run first on the same root. waits is the zcode keypad-approval
    /// flag.
    /// </summary>
    private static void AddOwned(string agent, JsonObject root, string helper, string variant, bool waits, bool guarded, bool awayHold = false)
    {
        JsonObject hooks; string key;
        // RemoveOwned has already deleted an owned antigravity key, so any key still present is
        // foreign and throws.
        if (agent == "antigravity") { key = AntigravityKey(variant); if (root.ContainsKey(key)) throw new IOException("Existing " + key + " definition"); hooks = []; root[key] = hooks; }
        else { hooks = root["hooks"] as JsonObject ?? []; if (root.ContainsKey("hooks") && root["hooks"] is not JsonObject) throw new IOException("Invalid hooks"); root["hooks"] = hooks; }
        JsonObject events = hooks;
        // If zcode hooks are disabled while events already exist, installing would activate them
        // by setting enabled, so it throws. Otherwise enabled is set to true even when no wait
        // hook is added.
        if (agent == "zcode") { events = hooks["events"] as JsonObject ?? []; if (hooks["events"] is not null && hooks["events"] is not JsonObject) throw new IOException("Invalid events"); if (hooks["enabled"]?.GetValue<bool>() != true && events.Count > 0) throw new IOException("Refusing to enable dormant foreign hooks"); hooks["enabled"] = true; hooks["events"] = events; }
        foreach (var evt in agent == "zcode" ? Array.Empty<string>() : Events(agent))
        {
            // A missing event array is created, and a non-array value throws before anything is
            // assigned.
            if (events[evt] is not JsonArray items) { items = []; }
            if (events[evt] is not null && events[evt] is not JsonArray) throw new IOException("Invalid event groups");
            events[evt] = items;
            var args = "--veltaro-agent " + agent + " --event " + evt; string command = guarded ? HookCommands.GuardedShell(helper, args) : CommandToken(helper) + " " + args;
            // Codex and antigravity handlers are commands with timeout 3, the shape that
            // ExpectedShellCommand and CheckStatus expect.
            var handler = agent != "zcode" ? new JsonObject { ["type"] = "command", ["command"] = command, ["timeout"] = 3 } : (guarded ? new JsonObject { ["type"] = "process", ["command"] = "cmd.exe", ["args"] = new JsonArray(HookCommands.GuardedArguments(helper, args).Select(a => (JsonNode)JsonValue.Create(a)!).ToArray()), ["timeoutMs"] = 2000 } : new JsonObject { ["type"] = "process", ["command"] = helper, ["args"] = new JsonArray("--veltaro-agent", agent, "--event", evt), ["timeoutMs"] = 2000 });
            // Antigravity stores bare handlers except for PostToolUse. Every codex event is
            // wrapped in a "*" matcher group.
            if (agent == "antigravity" && evt != "PostToolUse") items.Add(handler); else items.Add(new JsonObject { ["matcher"] = "*", ["hooks"] = new JsonArray(handler) });
        }
        // With keypad approval, zcode gets one PermissionRequest group using the approval matcher.
        // It is appended beside any existing user groups.
        if (agent == "zcode" && waits)
        {
            if (events["PermissionRequest"] is not JsonArray items) items = new JsonArray();
            if (events["PermissionRequest"] is not null && events["PermissionRequest"] is not JsonArray) throw new IOException("Invalid event groups");
            events["PermissionRequest"] = items;
            string waitCommand = awayHold ? "--veltaro-agent zcode --event PermissionRequest --wait approval --wait-seconds 610" : "--veltaro-agent zcode --event PermissionRequest --wait approval";
            // Same argument lists and timeouts that CheckStatus expects, so a fresh install reads
            // as Installed.
            string[] helperArgs = guarded ? HookCommands.GuardedArguments(helper, waitCommand) : (awayHold ? ["--veltaro-agent", "zcode", "--event", "PermissionRequest", "--wait", "approval", "--wait-seconds", "610"] : ["--veltaro-agent", "zcode", "--event", "PermissionRequest", "--wait", "approval"]);
            var timeoutMs = awayHold ? ZCodeAwayApprovalTimeoutMs : ZCodeApprovalTimeoutMs;
            items.Add(new JsonObject { ["matcher"] = ZCodeApprovalMatcher, ["hooks"] = new JsonArray(guarded ? new JsonObject { ["type"] = "process", ["command"] = "cmd.exe", ["args"] = new JsonArray(helperArgs.Select(a => (JsonNode)JsonValue.Create(a)!).ToArray()), ["timeoutMs"] = timeoutMs, ["statusMessage"] = ZCodeStatusMessage, ["veltaro"] = "1" } : new JsonObject { ["type"] = "process", ["command"] = helper, ["args"] = new JsonArray(helperArgs.Select(a => (JsonNode)JsonValue.Create(a)!).ToArray()), ["timeoutMs"] = timeoutMs, ["statusMessage"] = ZCodeStatusMessage, ["veltaro"] = "1" }) });
        }
    }
}

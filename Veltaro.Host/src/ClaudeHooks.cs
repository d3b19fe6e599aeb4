/*
 * Installs, removes and checks the Veltaro hook handlers inside Claude Code's settings.json while
 * leaving other tools' handlers in place. Edit takes a lock file, migrates legacy state files,
 * strips every handler that IsOwnedCommand claims, then adds one group per event in Events (two
 * for PermissionRequest when approval is on). Alongside settings it keeps a manifest of written
 * commands, a roundtrip snapshot of the written text and a baseline copy of the pre-install file.
 * CheckStatus applies the same ownership test and compares what it finds against the strings built
 * by ObserveCommand, ApproveCommand and AskCommand, so those builders, the timeouts and Edit's
 * group shapes must change together.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using JsonValue = System.Text.Json.Nodes.JsonValue;
using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>
/// Installation and health of the Veltaro hooks in Claude Code's settings.json.
/// An empty matcher matches every tool; AskUserQuestion events wait for the
/// user's answer instead of observing it.
/// </summary>
public static class ClaudeHooks
{
    /// <summary>
    /// Edit adds a group for each of these events, and CheckStatus reports Outdated if any is
    /// missing or if an owned handler sits under a name not listed here, so editing this list makes
    /// existing installs report Outdated until Edit runs again.
    /// </summary>
    public static readonly string[] Events =
    [
        "SessionStart", "UserPromptSubmit", "PreToolUse", "PostToolUse", "PostToolUseFailure",
        "PostToolBatch", "PermissionRequest", "PermissionDenied", "Notification", "MessageDisplay",
        "SubagentStart", "SubagentStop", "PreCompact", "PostCompact", "Stop", "StopFailure",
        "Elicitation", "SessionEnd"
    ];

    /// <summary>
    /// Handler timeout written for the approval hook when away hold is off.
    /// </summary>
    public const int ApprovalHookTimeout = 30;
    /// <summary>
    /// Passed to the helper as --wait-seconds when away hold is on.
    /// </summary>
    public const int AwayApprovalWaitSeconds = 610;
    /// <summary>
    /// Used for the question hook, and for the approval hook when away hold is on; it is 10 above
    /// AwayApprovalWaitSeconds, so the handler timeout outlasts the helper's own wait.
    /// </summary>
    public const int AskHookTimeout = 620;
    /// <summary>
    /// Negative lookahead: for "Bash" the lookahead fails to find "AskUserQuestion" at the end, so
    /// the pattern matches; for "AskUserQuestion" the lookahead succeeds and the pattern fails, so
    /// the two PermissionRequest groups never both match one tool.
    /// </summary>
    public const string ApprovalMatcher = "^(?!AskUserQuestion$)";
    public const string QuestionMatcher = "AskUserQuestion";

    /// <summary>
    /// CLAUDE_CONFIG_DIR, when set, replaces the default .claude folder under the user profile.
    /// </summary>
    public static string ConfigDirectory =>
        Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");

    /// <summary>
    /// VELTARO_HELPER_PATH, when set, replaces the helper that sits next to the running
    /// application.
    /// </summary>
    public static string HelperPath =>
        Environment.GetEnvironmentVariable("VELTARO_HELPER_PATH") ??
        Path.Combine(AppContext.BaseDirectory, "Veltaro.HookHelper.exe");

    /// <summary>
    /// Without the guard the helper is made absolute and its backslashes turned into slashes, so
    /// C:\Tools\Veltaro.HookHelper.exe becomes "C:/Tools/Veltaro.HookHelper.exe"
    /// --veltaro-claude-hook; with the guard, HookCommands.GuardedShell builds the string instead.
    /// </summary>
    public static string ObserveCommand(
        string helper,
        bool? guardMissing = null) => (guardMissing ?? HookCommands.GuardMissingByDefault)
        ? HookCommands.GuardedShell(helper, "--veltaro-claude-hook")
        : $"\"{Path.GetFullPath(helper).Replace('\\', '/')}\" --veltaro-claude-hook";

    public static string ApproveCommand(
        string helper,
        bool? guardMissing = null,
        bool awayHold = false)
    {
        // With away hold the helper is told to wait 610 seconds, for example "... --wait approval
        // --wait-seconds 610".
        var mode = awayHold
            ? $"--veltaro-claude-hook --wait approval --wait-seconds {AwayApprovalWaitSeconds}"
            : "--veltaro-claude-hook --wait approval";
        // The slice drops the leading flag from mode, because ObserveCommand already ends with it.
        // For example, " --wait approval" is appended to "...\" --veltaro-claude-hook".
        return (guardMissing ?? HookCommands.GuardMissingByDefault)
        ? HookCommands.GuardedShell(helper, mode)
        : ObserveCommand(helper, false) + mode["--veltaro-claude-hook".Length..];
    }

    /// <summary>
    /// Same prefix as ObserveCommand with " --wait question" appended on the unguarded path.
    /// </summary>
    public static string AskCommand(
        string helper,
        bool? guardMissing = null) => (guardMissing ?? HookCommands.GuardMissingByDefault)
        ? HookCommands.GuardedShell(helper, "--veltaro-claude-hook --wait question")
        : ObserveCommand(helper, false) + " --wait question";

    /// <summary>
    /// The sibling manifest is checked first, so a command listed in both manifests counts as not
    /// owned; a command in neither manifest is owned only if it parses, carries the
    /// --veltaro-claude-hook flag and its path belongs to this variant.
    /// </summary>
    internal static bool IsOwnedCommand(
        string command,
        string helper,
        string variant,
        HashSet<string> ownManifest,
        HashSet<string> siblingManifest,
        Func<string, bool> siblingOwnsHelper,
        Func<string, bool> ownLedgerOwnsHelper)
    {
        if (siblingManifest.Contains(command))
        {
            return false;
        }
        if (ownManifest.Contains(command))
        {
            return true;
        }
        return HookCommands.TryParseShellCommand(command, out var path, out var args) &&
               HookCommands.HasArgumentFlag(args, "--veltaro-claude-hook") &&
               HookCommands.BelongsToVariant(
                   path, helper, variant, siblingOwnsHelper, ownLedgerOwnsHelper);
    }

    /// <summary>
    /// Health of this variant's integration. Approval delivery is settled only when
    /// the PermissionRequest group matches the committed preference shape exactly.
    /// </summary>
    public static IntegrationStatus CheckStatus(
        string directory,
        string helper,
        string variant,
        bool? approve = null,
        bool? guardMissing = null,
        bool? awayHold = null)
    {
        // No settings file means nothing can be installed.
        var settingsPath = Path.Combine(directory, "settings.json");
        if (!File.Exists(settingsPath))
        {
            return new(IntegrationStatusKind.NotInstalled);
        }

        JsonObject? settings;
        JsonObject? hooks;
        try
        {
            // An unreadable or malformed file is reported as NotInstalled rather than raised; a
            // root that is valid JSON but not an object yields null, and the hooks check below
            // catches it.
            settings = JsonNode.Parse(File.ReadAllText(settingsPath)) as JsonObject;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(IntegrationStatusKind.NotInstalled);
        }
        hooks = settings?["hooks"] as JsonObject;
        if (hooks is null)
        {
            return new(IntegrationStatusKind.NotInstalled);
        }

        // Normalized the same way Edit normalizes it, so the expected commands compare equal to
        // the written ones.
        helper = Path.GetFullPath(helper);
        var (ownManifest, siblingManifest, siblingOwnsHelper, ownLedgerOwnsHelper) =
            HookVariants.ClaudeOwnership(directory, helper, variant);
        // Owned handlers grouped by event name, each with its group's matcher and its own timeout.
        var found = new Dictionary<string, List<(string? Matcher, string Command, int? Timeout)>>(
            StringComparer.Ordinal);
        var installed = 0;
        // Malformed event values, groups and handlers are skipped here, whereas RemoveOwned throws
        // on them.
        foreach (var groupNode in hooks)
        {
            if (groupNode.Value is not JsonArray groups)
            {
                continue;
            }
            foreach (var groupValue in groups)
            {
                if (groupValue is not JsonObject group || group["hooks"] is not JsonArray handlers)
                {
                    continue;
                }
                // A matcher that is absent or not a string is recorded as null.
                var matcher = (group["matcher"] as JsonValue)
                    ?.TryGetValue<string>(out var rawMatcher) == true ? rawMatcher : null;
                foreach (var handlerValue in handlers)
                {
                    // Handlers without a string command, or not claimed by this variant, are
                    // ignored, so other tools' hooks never affect the status.
                    if ((handlerValue?["command"] as JsonValue)
                            ?.TryGetValue<string>(out var command) != true ||
                        !IsOwnedCommand(
                            command,
                            helper,
                            variant,
                            ownManifest,
                            siblingManifest,
                            siblingOwnsHelper,
                            ownLedgerOwnsHelper))
                    {
                        continue;
                    }
                    // A timeout that is missing or not an integer is recorded as null and will not
                    // match the expected value.
                    var timeout = (handlerValue?["timeout"] as JsonValue)?.TryGetValue<int>(
                        out var rawTimeout) == true
                        ? rawTimeout
                        : (int?)null;
                    if (!found.TryGetValue(groupNode.Key, out var entries))
                    {
                        entries = [];
                        found[groupNode.Key] = entries;
                    }
                    entries.Add((matcher, command, timeout));
                    installed++;
                }
            }
        }
        // Settings exist but hold no handler of ours.
        if (installed == 0)
        {
            return new(IntegrationStatusKind.NotInstalled);
        }

        // Expected shape follows the current preferences unless the caller passes them explicitly.
        bool approves = approve ?? ApproveFromKeypad.Approves(AgentKind.ClaudeCode);
        bool holding = awayHold ?? AwayHookSettings.IsAwayHoldEnabled("claude-code");
        var approveTimeout = holding ? AskHookTimeout : ApprovalHookTimeout;
        var guard = guardMissing ?? HookCommands.GuardMissingByDefault;
        var observeCommand = ObserveCommand(helper, guard);
        var approveCommand = ApproveCommand(helper, guard, holding);
        var askCommand = AskCommand(helper, guard);
        var knownEvents = new HashSet<string>(Events, StringComparer.Ordinal);
        // An owned handler under an event name not in Events marks the install as older.
        if (found.Keys.Any(value => !knownEvents.Contains(value)))
        {
            return new(
                IntegrationStatusKind.Outdated,
                "The Claude Code plugin was installed by an older Veltaro version; reinstall it");
        }
        // Every event must have at least one owned handler.
        foreach (var eventName in Events)
        {
            if (!found.TryGetValue(eventName, out var entries))
            {
                return new(
                    IntegrationStatusKind.Outdated,
                    "The Claude Code plugin was installed by an older Veltaro version; reinstall it");
            }
            // With approval on, PermissionRequest needs exactly two owned handlers: the approval
            // command under ApprovalMatcher with approveTimeout (620 when holding, else 30) and
            // the question command under QuestionMatcher with 620.
            if (approves && eventName == "PermissionRequest")
            {
                var approveOk = entries.Count == 2 &&
                    entries.Any(entry => entry.Matcher == ApprovalMatcher &&
                        entry.Command == approveCommand &&
                        entry.Timeout == approveTimeout) &&
                    entries.Any(entry => entry.Matcher == QuestionMatcher &&
                        entry.Command == askCommand &&
                        entry.Timeout == AskHookTimeout);
                if (!approveOk)
                {
                    return new(
                        IntegrationStatusKind.Outdated,
                        "The Claude Code plugin was installed by an older Veltaro version; reinstall it");
                }
            }
            else if (entries.Count != 1 ||
                entries[0].Matcher is not null ||
                entries[0].Command != observeCommand ||
                entries[0].Timeout != 2)
            {
                return new(
                    IntegrationStatusKind.Outdated,
                    "The Claude Code plugin was installed by an older Veltaro version; reinstall it");
            }
        }

        // Settings alone are not enough: the variant's roundtrip snapshot must exist and name the
        // same helper.
        var roundtripPath = HookVariants.ClaudeRoundtrip(directory, variant);
        if (!File.Exists(roundtripPath))
        {
            return new(
                IntegrationStatusKind.Outdated,
                "The Claude Code plugin was installed by an older Veltaro version; reinstall it");
        }
        try
        {
            var info = JsonNode.Parse(File.ReadAllText(roundtripPath));
            // A snapshot without a helper value yields null, which is compared against the
            // normalized helper path.
            if (!HookCommands.PathsEqual(info?["helper"]?.GetValue<string>(), helper))
            {
                return new(IntegrationStatusKind.Outdated, "The Claude Code plugin was installed by an older Veltaro version; reinstall it");
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(
                IntegrationStatusKind.Outdated,
                "The Claude Code plugin was installed by an older Veltaro version; reinstall it");
        }
        return new(IntegrationStatusKind.Installed);
    }

    /// <summary>
    /// Installs or removes Veltaro-owned Claude hooks. Other tools' hooks are
    /// preserved.
    /// </summary>
    public static string Edit(
        string directory,
        string helper,
        bool install,
        bool? approve = null,
        string? variant = null,
        bool? guardMissing = null,
        bool? awayHold = null)
    {
        // Preferences fall back to stored settings, and the variant to the current one.
        var approves = approve ?? ApproveFromKeypad.Approves(AgentKind.ClaudeCode);
        var guard = guardMissing ?? HookCommands.GuardMissingByDefault;
        variant ??= HookVariants.Current;
        var sibling = HookVariants.Sibling(variant);
        helper = Path.GetFullPath(helper);
        // The unguarded command wraps the path in double quotes, so a quote, line break, $ or
        // backtick in the path would change how a shell reads the command.
        if (helper.IndexOfAny(['"', '\n', '\r', '$', '`']) >= 0)
        {
            throw new ArgumentException("Unsupported helper path");
        }
        // Removal works even when the helper file is gone; only installing requires it.
        if (install && !File.Exists(helper))
        {
            throw new FileNotFoundException("Hook helper is missing", helper);
        }
        Directory.CreateDirectory(directory);

        // Held with FileShare.None until the method returns, so a second Edit on the same
        // directory fails to open the lock instead of interleaving writes.
        using var lockFile = new FileStream(
            Path.Combine(directory, ".veltaro-hooks.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        var path = Path.Combine(directory, "settings.json");
        var manifestPath = HookVariants.ClaudeManifest(directory, variant);
        var snapshotPath = HookVariants.ClaudeRoundtrip(directory, variant);
        var baselinePath = HookVariants.ClaudeBaseline(directory, variant);
        var siblingSnapshot = HookVariants.ClaudeRoundtrip(directory, sibling);
        var siblingBaseline = HookVariants.ClaudeBaseline(directory, sibling);
        var legacyManifest = HookVariants.ClaudeManifestLegacy(directory);
        var legacyRoundtrip = HookVariants.ClaudeRoundtripLegacy(directory);
        var legacyBaseline = HookVariants.ClaudeBaselineLegacy(directory);
        // Every settings and state file, including the sibling's and legacy ones, is checked for a
        // reparse point before anything is read or written.
        foreach (var reparse in new[]
        {
            path,
            manifestPath,
            snapshotPath,
            baselinePath,
            siblingSnapshot,
            siblingBaseline,
            legacyManifest,
            legacyRoundtrip,
            legacyBaseline
        })
        {
            if (File.Exists(reparse) && (File.GetAttributes(reparse) &
                    FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Hook configuration is a reparse point");
            }
        }
        // Runs before the manifest is read, so commands claimed from the legacy manifest count as
        // ours below.
        Migrate(helper, variant, manifestPath, snapshotPath, baselinePath,
            legacyManifest, legacyRoundtrip, legacyBaseline);

        // The sibling is taken as installed when its roundtrip snapshot exists.
        bool siblingInstalled = File.Exists(siblingSnapshot);
        // Fast uninstall: only when settings still equal, character for character, the text last
        // written and no sibling is installed; any later edit, even whitespace, falls through to
        // surgical removal.
        if (!install && File.Exists(snapshotPath) && !siblingInstalled)
        {
            var info = JsonNode.Parse(File.ReadAllText(snapshotPath))!;
            if (File.Exists(path) && File.ReadAllText(path) == info["installed"]!.GetValue<string>())
            {
                // The pre-install file is restored if there was one; otherwise the settings file
                // is deleted.
                if (info["existed"]!.GetValue<bool>())
                {
                    File.Copy(baselinePath, path, overwrite: true);
                }
                else
                {
                    File.Delete(path);
                }
                File.Delete(snapshotPath);
                File.Delete(baselinePath);
                File.Delete(manifestPath);
                return path;
            }
        }

        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Settings is a reparse point");
        }

        var existed = File.Exists(path);
        // A missing settings file is parsed as an empty object.
        var original = existed ? File.ReadAllText(path) : "{}";
        var root = JsonNode.Parse(original) as JsonObject
            ?? throw new IOException("Settings must be an object");
        // Commands written by the last install, used so handlers from an older helper command are
        // still removed.
        var previous = File.Exists(manifestPath)
            ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(manifestPath))!
            : [];
        bool holding = awayHold ?? AwayHookSettings.IsAwayHoldEnabled("claude-code");
        var approveTimeout = holding ? AskHookTimeout : ApprovalHookTimeout;
        var observeCommand = ObserveCommand(helper, guard);
        var approveCommand = ApproveCommand(helper, guard, holding);
        var askCommand = AskCommand(helper, guard);
        var ourCommands = new[] { observeCommand, approveCommand, askCommand }
            .Distinct(StringComparer.Ordinal).ToArray();

        var (ownManifest, siblingManifest, siblingOwnsHelper, ownLedgerOwnsHelper) =
            HookVariants.ClaudeOwnership(directory, helper, variant);
        // Adding both the previous and the current commands makes install repeatable: a second run
        // removes the same handlers and adds them back, producing identical text.
        foreach (var command in previous)
        {
            ownManifest.Add(command);
        }
        foreach (var command in ourCommands)
        {
            ownManifest.Add(command);
        }
        var hooks = root["hooks"] as JsonObject;
        // A hooks key holding something other than an object is refused; an absent key starts
        // empty.
        if (root.ContainsKey("hooks") && hooks is null)
        {
            throw new IOException("Invalid hooks object");
        }
        hooks ??= new JsonObject();
        bool IsOwned(string cmd) => IsOwnedCommand(
            cmd,
            helper,
            variant,
            ownManifest,
            siblingManifest,
            siblingOwnsHelper,
            ownLedgerOwnsHelper);
        // Owned handlers are removed on install as well, so no handler is duplicated.
        RemoveOwned(hooks, IsOwned);
        if (install)
        {
            foreach (var eventName in Events)
            {
                // RemoveOwned has already thrown on any non-array event value, so this only
                // creates events that are absent.
                if (hooks[eventName] is not JsonArray groups)
                {
                    groups = new JsonArray();
                    hooks[eventName] = groups;
                }
                if (approves && eventName == "PermissionRequest")
                {
                    groups.Add(new JsonObject
                    {
                        ["matcher"] = ApprovalMatcher,
                        ["hooks"] = new JsonArray
                        {
                            new JsonObject
                            {
                                ["type"] = "command",
                                ["command"] = approveCommand,
                                ["timeout"] = approveTimeout
                            }
                        }
                    });
                    groups.Add(new JsonObject
                    {
                        ["matcher"] = QuestionMatcher,
                        ["hooks"] = new JsonArray
                        {
                            new JsonObject
                            {
                                ["type"] = "command",
                                ["command"] = askCommand,
                                ["timeout"] = AskHookTimeout
                            }
                        }
                    });
                }
                else
                {
                    // No matcher, so the group matches every tool.
                    groups.Add(new JsonObject
                    {
                        ["hooks"] = new JsonArray
                        {
                            new JsonObject
                            {
                                ["type"] = "command",
                                ["command"] = observeCommand,
                                ["timeout"] = 2
                            }
                        }
                    });
                }
            }
        }
        root["hooks"] = hooks;
        // Compared as text with the original, so a reformatting-only difference still counts as a
        // change and is written.
        var updated = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // Read before the snapshot is rewritten below, then handed to UpdateSibling.
        bool? roundtripExisted = File.Exists(snapshotPath)
            ? JsonNode.Parse(File.ReadAllText(snapshotPath))!["existed"]!.GetValue<bool>()
            : null;
        if (updated != original)
        {
            if (File.Exists(path))
            {
                // A copy with a random suffix is kept before the file is overwritten.
                File.Copy(path, path + $".veltaro-backup-{Guid.NewGuid():N}");
            }
            // Re-reading just before writing detects a change made since the first read and aborts
            // before any state file is touched.
            if ((File.Exists(path) ? File.ReadAllText(path) : "{}") != original)
            {
                throw new IOException("Settings changed during installation; retry");
            }
            // On install it records the current commands; on removal it keeps the previous ones
            // until the deletions at the end.
            AtomicWrite(manifestPath, JsonSerializer.Serialize(install ? ourCommands : previous));
            if (install)
            {
                var present = File.Exists(path);
                // The baseline is copied only when no snapshot exists yet, so later installs keep
                // the content from before the first install.
                if (!File.Exists(snapshotPath) && present)
                {
                    File.Copy(path, baselinePath, overwrite: true);
                }
                // The existed flag from the first snapshot is carried forward, so fast uninstall
                // still knows whether to restore or delete.
                bool recordedExisted = File.Exists(snapshotPath)
                    ? JsonNode.Parse(File.ReadAllText(snapshotPath))!["existed"]!.GetValue<bool>()
                    : present;
                AtomicWrite(
                    snapshotPath,
                    JsonSerializer.Serialize(new
                    {
                        existed = recordedExisted,
                        installed = updated,
                        helper
                    }));
            }
            // Settings are written last, after the manifest and snapshot that describe them.
            AtomicWrite(path, updated);
            // The sibling's state files receive the before text (null when the file was absent),
            // the after text, the RemoveAll callback on removal, and the earlier existed flag.
            HookVariants.UpdateSibling(
                siblingSnapshot,
                siblingBaseline,
                existed ? original : null,
                updated,
                install ? null : RemoveAll,
                roundtripExisted,
                baselinePath);
        }
        else if (install && File.Exists(snapshotPath))
        {
            // Settings unchanged but the snapshot's recorded text differs, so it is refreshed to
            // keep the fast-uninstall comparison exact.
            var info = JsonNode.Parse(File.ReadAllText(snapshotPath))!.AsObject();
            if (info["installed"]?.GetValue<string>() != updated)
            {
                info["installed"] = updated;
                AtomicWrite(snapshotPath, info.ToJsonString());
            }
        }
        if (!install)
        {
            // File.Delete does not throw when the file is missing, so this is harmless after the
            // fast path has not run.
            File.Delete(snapshotPath);
            File.Delete(baselinePath);
            File.Delete(manifestPath);
        }
        return path;

        // Applies the ownership removal to an object's hooks property and returns false when it
        // has none.
        bool RemoveAll(JsonObject o) => o["hooks"] is JsonObject h && RemoveOwned(h, IsOwned);
    }

    /// <summary>
    /// Throws on any malformed shape rather than skipping it, so Edit never rewrites a file it
    /// cannot read fully. Both loops walk backward so RemoveAt does not shift the indexes still to
    /// visit. A group is dropped only when our removal emptied it, so groups that were already
    /// empty, and event keys left with empty arrays, stay.
    /// </summary>
    private static bool RemoveOwned(JsonObject hooks, Func<string, bool> isOwned)
    {
        var changed = false;
        // Iterates over a copied array of the properties.
        foreach (var (eventName, groupNode) in hooks.ToArray())
        {
            if (groupNode is not JsonArray groups)
            {
                throw new IOException("Invalid hook groups");
            }
            for (var g = groups.Count - 1; g >= 0; g--)
            {
                if (groups[g] is not JsonObject group || group["hooks"] is not JsonArray handlers)
                {
                    throw new IOException("Invalid hook handlers");
                }
                var groupChanged = false;
                for (var h = handlers.Count - 1; h >= 0; h--)
                {
                    var command = (handlers[h]?["command"] as JsonValue)
                        ?.TryGetValue<string>(out var value) == true ? value : null;
                    if (command is not null && isOwned(command))
                    {
                        handlers.RemoveAt(h);
                        groupChanged = true;
                    }
                }
                if (groupChanged && handlers.Count == 0)
                {
                    groups.RemoveAt(g);
                }
                changed |= groupChanged;
            }
        }
        return changed;
    }

    /// <summary>
    /// Moves legacy state that belongs to this variant into the variant's own files.
    /// </summary>
    private static void Migrate(
        string helper,
        string variant,
        string manifest,
        string roundtrip,
        string baseline,
        string legacyManifest,
        string legacyRoundtrip,
        string legacyBaseline)
    {
        if (File.Exists(legacyManifest))
        {
            var previous = JsonSerializer
                .Deserialize<string[]>(File.ReadAllText(legacyManifest)) ?? [];
            // Only legacy commands whose helper path belongs to this variant are claimed.
            var claimed = previous.Where(command =>
                HookCommands.TryParseShellCommand(command, out var path, out var args) &&
                HookCommands.HasArgumentFlag(args, "--veltaro-claude-hook") &&
                HookCommands.BelongsToVariant(path, helper, variant))
                .ToArray();
            if (claimed.Length > 0)
            {
                var own = File.Exists(manifest)
                    ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(manifest))!
                    : [];
                // Claimed commands are merged into any existing variant manifest, and the legacy
                // manifest keeps the rest or is deleted once empty.
                AtomicWrite(manifest, JsonSerializer.Serialize(own.Union(claimed).ToArray()));
                var remaining = previous.Except(claimed).ToArray();
                if (remaining.Length == 0)
                {
                    File.Delete(legacyManifest);
                }
                else
                {
                    AtomicWrite(legacyManifest, JsonSerializer.Serialize(remaining));
                }
            }
        }
        // The legacy roundtrip and baseline are adopted only when this variant has no snapshot yet
        // and the recorded helper belongs to it; the baseline is adopted before the roundtrip.
        if (File.Exists(legacyRoundtrip) && !File.Exists(roundtrip))
        {
            var helperValue = JsonNode.Parse(File.ReadAllText(legacyRoundtrip))?["helper"]
                ?.GetValue<string>();
            if (helperValue is not null &&
                HookCommands.BelongsToVariant(helperValue, helper, variant))
            {
                HookVariants.Adopt(legacyBaseline, baseline);
                HookVariants.Adopt(legacyRoundtrip, roundtrip);
            }
        }
    }

    /// <summary>
    /// Writes UTF-8 without a byte order mark to a uniquely named file beside the target, then
    /// moves it over the target; the finally block removes the temporary file if the move did not
    /// happen.
    /// </summary>
    public static void AtomicWrite(string path, string contents)
    {
        var temp = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temp, contents, new System.Text.UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}

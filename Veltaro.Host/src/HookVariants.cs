/*
 * Locates the files each of the two hook variants, "standard" and "enterprise", keeps, and works
 * out which installed hook entries each variant may unwind. Per-variant paths are built inside a
 * directory or by suffixing an agent config path, and untagged legacy names sit alongside them for
 * Adopt to move into a variant's slot. UpdateSibling rewrites the other variant's ledger and
 * baseline after one variant edits a shared config. ClaudeOwnership and AgentOwnership read both
 * variants' records, plus the legacy one, into predicates that classify a candidate command path.
 * A missing or unreadable record reads as empty or null, so the predicates match less.
 */
using System.Text.Json.Nodes;

namespace Veltaro.Host;

public static class HookVariants
{
    public static string Current => "standard";

    /// <summary>
    /// Any value other than "enterprise", including an unknown string, maps to "enterprise", so
    /// only the two known names round-trip through Sibling twice.
    /// </summary>
    public static string Sibling(string variant) => variant == "enterprise" ? "standard" : "enterprise";

    /// <summary>
    /// With "standard" this yields ".veltaro-hooks.standard.json" inside directory.
    /// </summary>
    public static string ClaudeManifest(string directory, string variant)
        => Path.Combine(directory, ".veltaro-hooks." + variant + ".json");

    public static string ClaudeRoundtrip(string directory, string variant)
        => Path.Combine(directory, ".veltaro-claude-roundtrip." + variant + ".json");

    public static string ClaudeBaseline(string directory, string variant)
        => Path.Combine(directory, ".veltaro-claude-original." + variant);

    public static string ClaudeManifestLegacy(string directory) => Path.Combine(directory, ".veltaro-hooks.json");

    public static string ClaudeRoundtripLegacy(string directory)
        => Path.Combine(directory, ".veltaro-claude-roundtrip.json");

    public static string ClaudeBaselineLegacy(string directory) => Path.Combine(directory, ".veltaro-claude-original");

    /// <summary>
    /// Agent files sit beside the config file: "settings.json" with "enterprise" becomes
    /// "settings.json.veltaro-state.enterprise.json".
    /// </summary>
    public static string AgentState(string configPath, string variant)
        => configPath + ".veltaro-state." + variant + ".json";

    public static string AgentBackup(string configPath, string variant)
        => configPath + ".veltaro-original." + variant;

    public static string AgentStateLegacy(string configPath) => configPath + ".veltaro-state.json";

    public static string AgentBackupLegacy(string configPath) => configPath + ".veltaro-original";

    /// <summary>
    /// The move happens only while the tagged file is absent, so an existing tagged file is never
    /// overwritten; in that case the legacy file stays in place, and a repeat call does nothing.
    /// </summary>
    public static void Adopt(string legacy, string mine)
    {
        if (File.Exists(legacy) && !File.Exists(mine))
        {
            File.Move(legacy, mine);
        }
    }

    /// <summary>
    /// Each flavor keeps its own ledger and baseline, so the sibling's must be updated directly.
    /// </summary>
    public static void UpdateSibling(string siblingLedger, string siblingBaseline,
        string? before, string after, Func<System.Text.Json.Nodes.JsonObject, bool>? strip,
        bool? ownExisted, string? ownBaseline)
    {
        // Without a sibling ledger the sibling baseline is left alone too, whatever strip or
        // ownExisted ask for.
        if (!File.Exists(siblingLedger))
        {
            return;
        }

        var ledger = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(siblingLedger))!.AsObject();
        // The installed value is swapped only while it still equals before, so a sibling ledger
        // recording a different install keeps its own value; a null before skips the swap.
        if (before != null && ledger["installed"]?.GetValue<string>() == before)
        {
            ledger["installed"] = after;
        }

        if (strip != null)
        {
            // Only an explicit false takes this branch; null and true both fall through to the
            // baseline strip below.
            if (ownExisted == false)
            {
                ledger["existed"] = false;
                if (File.Exists(siblingBaseline))
                {
                    File.Delete(siblingBaseline);
                }
            }
            else if (File.Exists(siblingBaseline)
                && System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(siblingBaseline)) is System.Text.Json.Nodes.JsonObject
                    siblingOriginal
                && strip(siblingOriginal))
            {
                // strip reports whether it changed the sibling baseline, and the file is rewritten
                // only then. If the own baseline matches after pruning, it is copied byte for byte
                // so both baselines stay textually identical; otherwise the stripped object is
                // written indented.
                if (ownBaseline != null && File.Exists(ownBaseline)
                    && System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(ownBaseline))
                        is System.Text.Json.Nodes.JsonObject ownOriginal
                    && System.Text.Json.Nodes.JsonNode.DeepEquals(Pruned(ownOriginal), Pruned(siblingOriginal)))
                {
                    File.Copy(ownBaseline, siblingBaseline, true);
                }
                else
                {
                    ClaudeHooks.AtomicWrite(siblingBaseline, siblingOriginal.ToJsonString(
                        new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                }
            }
        }

        // The ledger is rewritten in compact form even when nothing in it changed.
        ClaudeHooks.AtomicWrite(siblingLedger, ledger.ToJsonString());
    }

    /// <summary>
    /// Builds a comparison copy: objects are pruned key by key, array elements are pruned but never
    /// removed, and scalars and null are cloned.
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode? Pruned(System.Text.Json.Nodes.JsonNode? node) => node switch
    {
        System.Text.Json.Nodes.JsonObject obj => PrunedObject(obj),
        System.Text.Json.Nodes.JsonArray arr => new System.Text.Json.Nodes.JsonArray([.. arr.Select(Pruned)]),
        _ => node?.DeepClone(),
    };

    private static JsonObject PrunedObject(JsonObject obj)
    {
        var result = new JsonObject();
        foreach (var (key, value) in obj)
        {
            var pruned = Pruned(value);
            // Emptiness is tested after recursion, so it cascades: {"a":{"b":[]}} drops b, which
            // leaves a as {}, so a is dropped too.
            if (pruned is JsonArray { Count: 0 } || pruned is JsonObject { Count: 0 })
            {
                continue;
            }

            // A "hooks" object left holding only "enabled" counts as empty, so
            // {"hooks":{"enabled":true,"Stop":[]}} prunes to {}. Keys holding JSON null are kept.
            if (key == "hooks" && pruned is JsonObject { Count: 1 } hooks && hooks.ContainsKey("enabled"))
            {
                continue;
            }

            result[key] = pruned;
        }

        return result;
    }

    /// <summary>Ownership a variant is willing to unwind: its own record first, then the other variant's.</summary>
    public static (HashSet<string> ownedCommands, HashSet<string> ownedBatchCommands,
        Func<string, bool> isSiblingEntry, Func<string, bool> isOwnEntry) ClaudeOwnership(
        string directory, string helper, string variant)
    {
        var sibling = Sibling(variant);
        var ownedCommands = TryReadStringSet(ClaudeManifest(directory, variant));
        // ownedBatchCommands comes from the sibling's manifest, not the variant's own; both sets
        // compare ordinally.
        var ownedBatchCommands = TryReadStringSet(ClaudeManifest(directory, sibling));
        var ownRoundtripHelper = TryReadJson(ClaudeRoundtrip(directory, variant))?["helper"]?.GetValue<string>();
        var siblingRoundtripHelper = TryReadJson(ClaudeRoundtrip(directory, sibling))?["helper"]?.GetValue<string>();
        string? ownLegacyHelper = null;
        string? siblingLegacyHelper = null;
        // The legacy roundtrip record is read only when the variant has no helper of its own.
        // BelongsToVariant then assigns its helper to exactly one side. When the own record
        // exists, a legacy helper is ignored even for the sibling predicate.
        if (ownRoundtripHelper == null)
        {
            var legacyHelper = TryReadJson(ClaudeRoundtripLegacy(directory))?["helper"]?.GetValue<string>();
            if (legacyHelper != null)
            {
                if (HookCommands.BelongsToVariant(legacyHelper, helper, variant, null, null))
                {
                    ownLegacyHelper = legacyHelper;
                }
                else
                {
                    siblingLegacyHelper = legacyHelper;
                }
            }
        }

        // The predicates capture the helpers read here, so later file changes are not seen; a null
        // helper never matches a candidate.
        return (ownedCommands, ownedBatchCommands,
            candidate => (siblingRoundtripHelper != null && HookCommands.PathsEqual(siblingRoundtripHelper, candidate))
                || (siblingLegacyHelper != null && HookCommands.PathsEqual(siblingLegacyHelper, candidate)),
            candidate => (ownRoundtripHelper != null && HookCommands.PathsEqual(ownRoundtripHelper, candidate))
                || (ownLegacyHelper != null && HookCommands.PathsEqual(ownLegacyHelper, candidate)));
    }

    public static (Func<string, bool> isSiblingEntry, Func<string, bool> isOwnEntry) AgentOwnership(
        string configPath, string helper, string variant)
    {
        var sibling = Sibling(variant);
        var ownLegacy = TryReadJson(AgentState(configPath, variant));
        var ownHelper = ownLegacy?["helper"]?.GetValue<string>();
        var ownInstalled = ownLegacy?["installed"]?.GetValue<string>();
        var siblingLegacy = TryReadJson(AgentState(configPath, sibling));
        var siblingHelper = siblingLegacy?["helper"]?.GetValue<string>();
        var siblingInstalled = siblingLegacy?["installed"]?.GetValue<string>();
        // Before per-variant ledgers the record was shared; an untagged one can still claim
        // entries of its own path shape.
        var legacyInstalled = ownLegacy == null
            ? TryReadJson(AgentStateLegacy(configPath))?["installed"]?.GetValue<string>()
            : null;

        bool isSibling(string candidate)
        {
            if (siblingHelper != null && HookCommands.PathsEqual(siblingHelper, candidate))
            {
                return true;
            }

            // Installed text is used only when the sibling record has no helper: the candidate
            // must be mentioned by the sibling's installed value and not by the own one, and its
            // enterprise path shape must match the sibling variant.
            if (siblingHelper == null && siblingInstalled != null && AgentHooks.Mentions(siblingInstalled, candidate)
                && (ownInstalled == null || !AgentHooks.Mentions(ownInstalled, candidate))
                && HookCommands.IsEnterpriseHelperPath(candidate) == (sibling == "enterprise"))
            {
                return true;
            }

            // The legacy record gives the sibling only candidates whose path shape differs from
            // the current variant's.
            return legacyInstalled != null && AgentHooks.Mentions(legacyInstalled, candidate)
                && HookCommands.IsEnterpriseHelperPath(candidate) != (variant == "enterprise");
        }

        bool isOwn(string candidate)
        {
            if (ownHelper != null && HookCommands.PathsEqual(ownHelper, candidate))
            {
                return true;
            }

            // Mirrors the sibling fallback but has no path-shape test, so a candidate mentioned
            // only by the own installed value counts as own whatever its shape.
            if (ownHelper == null && ownInstalled != null && AgentHooks.Mentions(ownInstalled, candidate)
                && (siblingInstalled == null || !AgentHooks.Mentions(siblingInstalled, candidate)))
            {
                return true;
            }

            // This requires the shape to match the current variant, so for one candidate this test
            // and the sibling's legacy test cannot both hold.
            return legacyInstalled != null && AgentHooks.Mentions(legacyInstalled, candidate)
                && HookCommands.IsEnterpriseHelperPath(candidate) == (variant == "enterprise");
        }

        return (isSibling, isOwn);
    }
    /// <summary>
    /// Returns null for a missing file, for IO, access or JSON errors, and for a file holding the
    /// JSON literal null.
    /// </summary>
    private static JsonNode? TryReadJson(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static HashSet<string> TryReadStringSet(string path)
    {
        if (!File.Exists(path))
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        try
        {
            // A JSON null yields an empty set, and duplicates collapse. Content that is not a
            // string array throws JsonException, which also yields an empty set.
            return System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(path))
                is { } arr
                ? new HashSet<string>(arr, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }
}

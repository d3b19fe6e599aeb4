/*
 * Moves settings between a store and settings documents. Exportable keeps each ruled key whose
 * value validates, trimming disabledAgents to built-in agent names. Preview validates a document
 * for the chosen categories and returns only values that differ from the current ones. It also
 * merges in the custom disabled agents already stored. Apply takes a backup, runs Preview, and
 * hands each change to the caller's write callback.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Veltaro.Host;

namespace Veltaro.App;

public static class SettingsTransfer
{
    public static Dictionary<string, JsonNode> Exportable(IReadOnlyDictionary<string, JsonNode> values)
    {
        var result = new Dictionary<string, JsonNode>();
        foreach (var rule in SettingsFile.Rules)
        {
            if (!values.TryGetValue(rule.StoreKey, out var value)) continue;
            // The trimmed or validated node goes into the result, so working on a copy leaves the
            // caller's dictionary untouched.
            JsonNode retained = value.DeepClone();
            // Only string entries naming built-in agents survive. For example, ["builtIn",
            // "custom", 5] becomes ["builtIn"].
            if (rule.StoreKey == "disabledAgents"
                && retained is JsonArray disabled)
            {
                var builtIns = new JsonArray();
                foreach (JsonNode? item in disabled)
                {
                    if (item is JsonValue key && key.TryGetValue<string>(out var name)
                        && AppSettingsKeys.BuiltInAgents.Contains(name))
                        builtIns.Add(name);
                }
                retained = builtIns;
            }
            if (SettingsFile.Validate(rule, retained) is { } valid)
                result[rule.StoreKey] = valid;
        }
        return result;
    }

    public static (Dictionary<string, JsonNode> Values, string[] RejectedKeys) Preview(
        JsonObject document, IReadOnlyCollection<SettingsFileCategory> categories,
        IReadOnlyDictionary<string, JsonNode> current)
    {
        var (accepted, rejected) = SettingsFile.Validated(document, categories);
        var changes = new Dictionary<string, JsonNode>();
        foreach (var (key, value) in accepted)
        {
            var normalized = value;
            if (key == "disabledAgents")
            {
                var builtIns = AppSettingsKeys.BuiltInAgents.ToHashSet();
                // Custom names come from the current store, not the document, so an import never
                // drops them. For example, if current is ["zeta"] and the document selects
                // ["alpha"], the result is ["alpha", "zeta"]. Incoming names are not checked
                // against the built-in list.
                var preservedCustom = current.TryGetValue(key, out var stored) && stored is JsonArray storedArray
                    ? storedArray.Where(node => node is JsonValue v && v.TryGetValue<string>(out var name)
                        && !builtIns.Contains(name)).Select(node => (string)node!).ToArray()
                    : [];
                // The HashSet removes duplicates, and the ordinal sort makes the stored order
                // stable, so DeepEquals below can detect no-op imports.
                var selectedCustom = new HashSet<string>(preservedCustom, StringComparer.Ordinal);
                if (value is JsonArray selected)
                    foreach (JsonNode? item in selected)
                        if (item is JsonValue v && v.TryGetValue<string>(out var name)) selectedCustom.Add(name);
                var ordered = new JsonArray();
                foreach (var name in selectedCustom.Order(StringComparer.Ordinal)) ordered.Add(name);
                normalized = ordered;
            }
            // A key that is absent from current, or whose value differs deeply, counts as a
            // change. Identical values are left out.
            if (!current.TryGetValue(key, out var existing) || !JsonNode.DeepEquals(existing, normalized))
                changes[key] = normalized;
        }
        return (changes, rejected);
    }

    public static Result Apply(
        JsonObject document, IReadOnlyCollection<SettingsFileCategory> categories,
        Action<string, JsonNode> write, IReadOnlyDictionary<string, JsonNode> current,
        string appVersion)
    {
        // The backup is taken from current before any write, so it reflects the pre-import state.
        var backup = Exportable(current);
        var (accepted, rejected) = Preview(document, categories, current);
        foreach (var (key, value) in accepted)
        {
            // A keypad theme that currently holds a stored character is left as it is.
            if (key == "keypadTheme" && current.TryGetValue(key, out var existing)
                && existing is JsonValue v && v.TryGetValue<string>(out var character)
                && KeypadThemeSettings.IsStoredCharacter(character))
                continue;
            write(key, value);
        }
        // ChangedKeys lists every accepted key, sorted ordinally, including a keypadTheme that was
        // skipped above.
        return new Result([.. accepted.Keys.Order(StringComparer.Ordinal)], rejected, backup, [.. categories]);
    }

    public sealed record Result(
        string[] ChangedKeys, string[] RejectedKeys,
        IReadOnlyDictionary<string, JsonNode> Backup,
        IReadOnlyCollection<SettingsFileCategory> Categories);
}

/*
 * Checks, builds and prints the settings transfer file that moves preferences between installs.
 * Export calls Document to turn stored values into a canonical JSON object, then Encode to produce
 * text with keys sorted and fixed indentation. Import calls Parse to check the size, the JSON, the
 * envelope and the entry count, then Validated to run each wanted category's rules over the parsed
 * document. Both directions go through Validate with the same Rules table, so an export always
 * passes the same checks as an import. Failures in Parse are raised as SettingsFileException with
 * a short reason code.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Veltaro.Sessions;

namespace Veltaro.App;

/// <summary>
/// Carries a reason code: "tooLarge", "unsupportedSchema" or "malformed". Message turns the code
/// into user-facing text, and any code other than the first two falls to the generic message.
/// </summary>
public sealed class SettingsFileException : Exception
{
    public SettingsFileException(string reason) : base(reason) => Reason = reason;

    public string Reason { get; }

    public override string Message => Reason switch
    {
        "tooLarge" => "This settings file is too large. Export a new file from Veltaro.",
        "unsupportedSchema" => "This settings file uses a newer format. Update Veltaro to import it.",
        _ => "This file is not an Veltaro settings document.",
    };
}

/// Validation and canonical encoding for transfer. The file itself is pinned and
/// deterministic, so it does not share UserPreferences' lenient load rules.
public static class SettingsFile
{
    /// <summary>
    /// Parse accepts only a document whose schema reads as an int equal to this value, and Document
    /// writes this value on export.
    /// </summary>
    public const int Schema = 1;
    /// <summary>
    /// Parse checks this limit, 16384 bytes, on the raw input before any JSON parsing starts.
    /// </summary>
    public const int MaximumBytes = 16 * 1024;
    /// <summary>
    /// Parse checks this limit against the total number of members across all category sections
    /// together. For example, sections of 30, 30 and 5 entries give 65 and are rejected as
    /// tooLarge.
    /// </summary>
    public const int MaximumEntries = 64;

    /// <summary>
    /// These arrays are the allowed values for the pressAction and holdAction rules below.
    /// </summary>
    public static readonly string[] PressActions = { "openSession", "markRead", "nothing" };
    public static readonly string[] HoldActions = { "focus", "nothing" };

    /// <summary>
    /// The order of this table sets the order of TransferableStoreKeys and the order in which
    /// Document and Validated visit rules. Bounds given to Number and Integer rules are inclusive,
    /// and the optional last string is the store key.
    /// </summary>
    public static readonly SettingsFileRule[] Rules =
    {
        SettingsFileRule.OfKind(SettingsFileCategory.Look, "agentHues", SettingsFileRuleKind.Hues),
        SettingsFileRule.OfKind(SettingsFileCategory.Look, "keypadTheme", SettingsFileRuleKind.Theme),
        SettingsFileRule.Boolean(SettingsFileCategory.Look, "oneAlarmColour"),
        SettingsFileRule.Choice(SettingsFileCategory.Look, "colourKeysBy", new[] { "agent", "state" }),
        SettingsFileRule.OfKind(SettingsFileCategory.Look, "stateColours", SettingsFileRuleKind.StateColours),
        SettingsFileRule.Boolean(SettingsFileCategory.Look, "keyGlyphs"),
        SettingsFileRule.Boolean(SettingsFileCategory.Look, "providerAppIcons"),
        SettingsFileRule.Number(
            SettingsFileCategory.Look, "orbBrightness", 0.5, 1,
            "veltaro.app.orbBrightness"),
        SettingsFileRule.Number(SettingsFileCategory.Look, "brightness", 0, 1),
        SettingsFileRule.Boolean(
            SettingsFileCategory.Look, "followReduceMotion", "veltaro.app.followReduceMotion"),
        SettingsFileRule.Number(SettingsFileCategory.Look, "textSpeed", 5, 200),
        SettingsFileRule.Integer(SettingsFileCategory.Look, "targetFPS", 1, 30),
        SettingsFileRule.Integer(SettingsFileCategory.Keys, "recencyMinutes", 1, 1440 * 7),
        SettingsFileRule.Choice(SettingsFileCategory.Keys, "reorderOn", new[] { "turns", "all" }),
        SettingsFileRule.Choice(SettingsFileCategory.Keys, "lockedMode", new[] { "all", "orbs", "off" }),
        SettingsFileRule.Boolean(SettingsFileCategory.Keys, "showBackgroundSessions"),
        SettingsFileRule.Integer(SettingsFileCategory.Keys, "idleDimMinutes", 0, int.MaxValue),
        SettingsFileRule.Boolean(SettingsFileCategory.Keys, "keyActionsEnabled"),
        SettingsFileRule.Choice(
            SettingsFileCategory.Keys, "pressAction", PressActions, "veltaro.app.pressAction"),
        SettingsFileRule.Choice(
            SettingsFileCategory.Keys, "holdAction", HoldActions, "veltaro.app.holdAction"),
        SettingsFileRule.OfKind(
            SettingsFileCategory.Keys, "disabledBuiltIns", SettingsFileRuleKind.BuiltIns,
            "disabledAgents"),
        SettingsFileRule.Boolean(
            SettingsFileCategory.Menubar, "menuBarWaitingDot", "veltaro.app.menuBarWaitingDot"),
        SettingsFileRule.Boolean(
            SettingsFileCategory.Menubar, "menuBarWaitingCount", "veltaro.app.menuBarWaitingCount"),
        SettingsFileRule.Boolean(SettingsFileCategory.Menubar, "toggleHotKey", "veltaro.app.toggleHotKey"),
        SettingsFileRule.Boolean(SettingsFileCategory.Menubar, "menuHotKey", "veltaro.app.menuHotKey"),
        SettingsFileRule.Boolean(SettingsFileCategory.Menubar, "autoTakeOverOnLaunch"),
        SettingsFileRule.Boolean(SettingsFileCategory.Menubar, "restoreOnQuit"),
        SettingsFileRule.Boolean(SettingsFileCategory.Menubar, "handoverOnSleep", "veltaro.app.handoverOnSleep"),
        SettingsFileRule.Boolean(SettingsFileCategory.Menubar, "hideOnClickElsewhere"),
    };

    /// <summary>
    /// This follows Rules order and includes store keys that differ from wire keys, such as
    /// "disabledAgents" and the "veltaro.app." keys.
    /// </summary>
    public static IReadOnlyCollection<string> TransferableStoreKeys { get; } =
        Rules.Select(r => r.StoreKey).ToArray();

    /// Container shapes and their entries are checked in ValidateContainer.
    public static JsonNode? Validate(SettingsFileRule rule, JsonNode value)
    {
        // Objects and arrays are accepted only by the three container kinds. For example, an
        // object given for a Boolean rule returns null, and the caller reads null as invalid.
        if (value is JsonObject or JsonArray)
        {
            return rule.Kind switch
            {
                SettingsFileRuleKind.Hues or SettingsFileRuleKind.BuiltIns or SettingsFileRuleKind.StateColours =>
                    ValidateContainer(rule, value),
                _ => null,
            };
        }

        if (value is not JsonValue scalar)
        {
            return null;
        }

        switch (rule.Kind)
        {
            case SettingsFileRuleKind.Boolean:
                if (!scalar.TryGetValue<bool>(out var boolean))
                {
                    return null;
                }

                return JsonValue.Create(boolean);
            case SettingsFileRuleKind.Number:
            {
                // Bounds are inclusive. For orbBrightness, 0.5 and 1 pass, while 0.4 or a NaN or
                // infinity return null.
                if (Json.Number(scalar) is not { } number ||
                    !double.IsFinite(number) ||
                    number < rule.Minimum ||
                    number > rule.Maximum)
                {
                    return null;
                }

                return JsonValue.Create(number);
            }
            // A value passes only if it is whole, so for targetFPS 2.5 fails the Floor check, 30
            // passes and 31 fails the Maximum check. It is returned as a double, which Encode
            // still prints without a decimal point.
            case SettingsFileRuleKind.Integer:
            {
                if (Json.Number(scalar) is not { } number ||
                    !double.IsFinite(number) ||
                    number != Math.Floor(number) ||
                    number < rule.Minimum ||
                    number > rule.Maximum)
                {
                    return null;
                }

                return JsonValue.Create(number);
            }
            case SettingsFileRuleKind.Choice:
                // The incoming value must be a JSON string, so a number or boolean is rejected
                // even if its text matches a choice.
                return scalar.TryGetValue<string>(out var choice) && rule.ChoiceSet.Contains(choice)
                    ? JsonValue.Create(choice)
                    : null;
            // Any string value is accepted, and the result is always the fixed string "frosted". A
            // value that is not a string returns null.
            case SettingsFileRuleKind.Theme:
                // keypadTheme has an ignored outcome, and the value is recorded. The
                // keypad theme is a constant; the declared value cannot
                // take effect, so it round-trips as the constant and is reported.
                if (!scalar.TryGetValue<string>(out _))
                {
                    return null;
                }

                return JsonValue.Create("frosted");
            default:
                return null;
        }
    }

    private static JsonNode? ValidateContainer(SettingsFileRule rule, JsonNode value)
    {
        switch (rule.Kind)
        {
            case SettingsFileRuleKind.Hues:
            {
                // The map is all-or-nothing: more than 32 entries, one unknown agent id, or one
                // hue outside [0, 360) rejects the whole value. For example, a hue of 360 fails
                // and 359.5 passes.
                if (value is not JsonObject values || values.Count > 32)
                {
                    return null;
                }

                var result = new JsonObject();
                foreach (var (agent, hueValue) in values)
                {
                    if ((!AppSettingsKeys.BuiltInAgents.Contains(agent) &&
                         !AppSettingsKeys.IsValidExternalAgentId(agent)) ||
                        hueValue is not JsonValue number ||
                        Json.Number(number) is not { } hue ||
                        !double.IsFinite(hue) ||
                        hue < 0 || hue >= 360)
                    {
                        return null;
                    }

                    // The result is a new object with each hue rebuilt as a double, so the caller
                    // gets no nodes that are still attached to the input tree.
                    result[agent] = JsonValue.Create(hue);
                }

                return result;
            }
            case SettingsFileRuleKind.BuiltIns:
            {
                if (value is not JsonArray agents)
                {
                    return null;
                }

                // Every element is checked before any output is built, so a single non-string or
                // non-built-in entry rejects the whole array.
                foreach (var agentValue in agents)
                {
                    if (agentValue is not JsonValue { } agentScalar ||
                        !agentScalar.TryGetValue<string>(out var agent) ||
                        !AppSettingsKeys.BuiltInAgents.Contains(agent))
                    {
                        return null;
                    }
                }

                var result = new JsonArray();
                // Duplicates are removed and the rest sorted ordinally, so ["b","a","b"] becomes
                // ["a","b"]. The string cast is safe because the loop above has already checked
                // each element.
                foreach (var agent in agents.Select(n => (string)n!).Distinct(StringComparer.Ordinal)
                             .OrderBy(a => a, StringComparer.Ordinal))
                {
                    result.Add(agent);
                }

                return result;
            }
            case SettingsFileRuleKind.StateColours:
            {
                // The entry count is capped at the number of known state-colour keys. Each key
                // must be one of them, and each value must be a string that StateColours.Parse
                // accepts.
                if (value is not JsonObject values || values.Count > StateColours.Keys.Length)
                {
                    return null;
                }

                foreach (var (dimension, colour) in values)
                {
                    if (!StateColours.Keys.Contains(dimension) ||
                        colour is not JsonValue scalar ||
                        !scalar.TryGetValue<string>(out var hex) ||
                        StateColours.Parse(hex) is null)
                    {
                        return null;
                    }
                }

                // Unlike hues, the accepted colours are returned as a deep copy of the input, so
                // the hex text keeps the form it was given in.
                return values.DeepClone();
            }
            default:
                return null;
        }
    }

    /// Current values in the transfer vocabulary; keys with no stored value are
    /// omitted so the receiver keeps its own. Container values are
    /// re-validated against the same key-set rules as import so a stored value
    /// cannot produce a file the importer would reject.
    public static JsonObject Document(
        IReadOnlyDictionary<string, JsonNode?> values,
        string appVersion,
        DateTimeOffset exportedAt)
    {
        // Every category section is created up front, so a category with no stored values still
        // appears as an empty object in the export.
        var categories = new JsonObject();
        foreach (SettingsFileCategory category in Enum.GetValues<SettingsFileCategory>())
        {
            categories[WireName(category)] = new JsonObject();
        }

        foreach (var rule in Rules)
        {
            // A key that is missing or null is left out entirely, so an import leaves the
            // receiver's current value in place.
            if (!values.TryGetValue(rule.StoreKey, out var value) || value is null)
            {
                continue;
            }

            // The stored value is cloned so that filtering and validation cannot change the
            // caller's dictionary, which may still own the node.
            var stored = value.DeepClone();
            // disabledBuiltIns transfers as built-ins only; external agents
            // do not travel and keep whatever they have at the receiver.
            if (rule.StoreKey == "disabledAgents" &&
                stored is JsonArray all)
            {
                // Non-string entries and agents that are not built in are dropped. For example, a
                // stored list holding one built-in id and one external id exports only the
                // built-in id.
                var builtInsOnly = new JsonArray();
                foreach (var agent in all)
                {
                    if (agent is JsonValue agentScalar &&
                        agentScalar.TryGetValue<string>(out var agentName) &&
                        AppSettingsKeys.BuiltInAgents.Contains(agentName))
                    {
                        builtInsOnly.Add(agentName);
                    }
                }

                stored = builtInsOnly;
            }

            // A stored value that fails the import rules is left out without raising an error, so
            // one bad preference cannot block the whole export.
            if (Validate(rule, stored) is { } checkedValue)
            {
                ((JsonObject)categories[WireName(rule.Category)]!)[rule.WireKey] = checkedValue;
            }
        }

        // The timestamp is written in UTC to whole seconds with a literal Z. This is the exact
        // pattern Parse later requires.
        return new JsonObject
        {
            ["schema"] = Schema,
            ["exportedAt"] = exportedAt.UtcDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture),
            ["appVersion"] = appVersion,
            ["categories"] = categories,
        };
    }

    /// Parses and checks the envelope. Unknown keys are ignored for forward
    /// compatibility; unknown schemas are rejected.
    public static JsonObject Parse(ReadOnlySpan<byte> data)
    {
        // Checking the size first means oversized input is rejected before any parsing work is
        // done.
        if (data.Length > MaximumBytes)
        {
            throw new SettingsFileException("tooLarge");
        }

        JsonNode? root;
        try
        {
            // A depth limit of 32 and the ban on trailing commas make deeply nested or loosely
            // written JSON fail here as malformed.
            root = JsonNode.Parse(
                data,
                documentOptions: new JsonDocumentOptions { MaxDepth = 32, AllowTrailingCommas = false });
        }
        catch (JsonException)
        {
            throw new SettingsFileException("malformed");
        }

        if (root is not JsonObject document)
        {
            throw new SettingsFileException("malformed");
        }

        // A missing schema, a schema that does not read as an int, or any other version is
        // reported as unsupportedSchema rather than malformed.
        if (document["schema"] is not JsonValue schema ||
            !schema.TryGetValue<int>(out var version) ||
            version != Schema)
        {
            throw new SettingsFileException("unsupportedSchema");
        }

        // The exact pattern rejects fractional seconds and numeric offsets, so only text shaped
        // like Document's output passes. The parsed time itself is discarded.
        if (document["exportedAt"] is not JsonValue timestamp ||
            !timestamp.TryGetValue<string>(out var timestampText) ||
            !DateTimeOffset.TryParseExact(
                timestampText,
                "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out _))
        {
            throw new SettingsFileException("malformed");
        }

        // The appVersion is only checked to be a non-empty string. Its value is not used for
        // anything else.
        if (document["appVersion"] is not JsonValue origin ||
            !origin.TryGetValue<string>(out var originText) ||
            originText.Length == 0)
        {
            throw new SettingsFileException("malformed");
        }

        if (document["categories"] is not JsonObject categories)
        {
            throw new SettingsFileException("malformed");
        }

        var count = 0;
        // Every section must be an object, including sections whose names are not known
        // categories. Their members still count toward MaximumEntries.
        foreach (var (_, section) in categories)
        {
            if (section is not JsonObject values)
            {
                throw new SettingsFileException("malformed");
            }

            count += values.Count;
        }

        if (count > MaximumEntries)
        {
            throw new SettingsFileException("tooLarge");
        }

        return document;
    }

    /// Valid values keyed by store key, plus the rejected wire keys.
    /// Only rules whose category is in `categories` are taken; other sections
    /// are skipped.
    public static (Dictionary<string, JsonNode> Valid, string[] Rejected) Validated(
        JsonObject document, IReadOnlyCollection<SettingsFileCategory> categories)
    {
        // The document must have passed Parse first, because the cast and the indexing below
        // assume that "categories" exists and is an object.
        var valid = new Dictionary<string, JsonNode>();
        var rejected = new List<string>();
        var sections = (JsonObject)document["categories"]!;
        foreach (var rule in Rules)
        {
            // Categories the caller did not ask for are skipped without being checked, so their
            // values are neither valid nor rejected.
            if (!categories.Contains(rule.Category))
            {
                continue;
            }

            var sectionName = WireName(rule.Category);
            // A missing section or key counts as absent rather than rejected, and the receiver
            // keeps its own value for it.
            if (sections[sectionName] is not JsonObject section || section[rule.WireKey] is not { } candidate)
            {
                continue;
            }

            if (Validate(rule, candidate) is { } checkedValue)
            {
                // Valid values are stored under the store key, for example "disabledAgents" rather
                // than "disabledBuiltIns", while rejections are reported by wire key.
                valid[rule.StoreKey] = checkedValue;
            }
            else
            {
                rejected.Add(rule.WireKey);
            }
        }

        // Rejected keys are sorted ordinally, so the list does not depend on the order of the
        // Rules table.
        return (valid, rejected.OrderBy(k => k, StringComparer.Ordinal).ToArray());
    }

    /// Canonical text: deterministic member order, two-space indent, final
    /// newline. Category sections are alphabetical so output does not
    /// depend on the order the sections were appended.
    public static string Encode(JsonObject document)
    {
        var builder = new StringBuilder();
        WriteObject(builder, document, 0);
        return builder.ToString();
    }

    /// <summary>
    /// Members are written in ordinal key order, one per line, at (depth + 1) * 2 spaces, with " :
    /// " between name and value. Nested containers open on the same line as their key. An empty
    /// object prints as "{", a newline, indentation and "}".
    /// </summary>
    private static void WriteObject(StringBuilder builder, JsonObject values, int depth)
    {
        builder.Append("{\n");
        var first = true;
        foreach (var (name, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (!first)
            {
                builder.Append(",\n");
            }

            first = false;
            builder.Append(' ', (depth + 1) * 2).Append(JsonString(name)).Append(" : ");
            WriteValue(builder, value, depth + 1);
        }

        // A newline before the closing brace is added only when something was written, so an empty
        // object has just the one newline.
        if (values.Count > 0)
        {
            builder.Append('\n');
        }

        builder.Append(' ', depth * 2).Append('}');
    }

    private static void WriteValue(StringBuilder builder, JsonNode? value, int depth)
    {
        switch (value)
        {
            case null:
                builder.Append("null");
                return;
            case JsonObject obj:
                WriteObject(builder, obj, depth);
                return;
            case JsonArray array:
                builder.Append("[\n");
                // Each element sits on its own line with a comma after every element but the last.
                // An empty array prints as "[", a newline, indentation and "]".
                for (var index = 0; index < array.Count; index++)
                {
                    builder.Append(' ', (depth + 1) * 2);
                    WriteValue(builder, array[index], depth + 1);
                    if (index < array.Count - 1)
                    {
                        builder.Append(',');
                    }

                    builder.Append('\n');
                }

                builder.Append(' ', depth * 2).Append(']');
                return;
            case JsonValue scalar:
                // Bool is tried first, then string, then the numeric readers, and any other scalar
                // falls back to the library's own JSON text.
                if (scalar.TryGetValue<bool>(out var boolean))
                {
                    builder.Append(boolean ? "true" : "false");
                }
                else if (scalar.TryGetValue<string>(out var text))
                {
                    builder.Append(JsonString(text));
                }
                else if (Json.Number(scalar) is { } number)
                {
                    builder.Append(JsonNumber(number));
                }
                else
                {
                    builder.Append(scalar.ToJsonString());
                }

                return;
            default:
                return;
        }
    }

    /// <summary>
    /// The "R" format prints the shortest round-trip text in invariant culture. For example, 5.0
    /// prints as "5" and 0.75 as "0.75", whatever the current locale.
    /// </summary>
    private static string JsonNumber(double value) =>
        value.ToString("R", CultureInfo.InvariantCulture);

    private static string JsonString(string value)
    {
        var builder = new StringBuilder("\"");
        foreach (var character in value)
        {
            builder.Append(character switch
            {
                '\\' => "\\\\",
                '"' => "\\\"",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                < ' ' => "\\u" + ((int)character).ToString("x4", CultureInfo.InvariantCulture),
                _ => character.ToString(),
            });
        }

        return builder.Append('"').ToString();
    }

    /// <summary>
    /// Tries double first, then int, long and decimal, and returns null when none of them succeeds,
    /// for example for a string or a bool.
    /// </summary>
    internal static class Json
    {
        /// JsonValue.TryGetValue is exact-typed: a value written with a decimal
        /// point reads back as double, an integral one as long.
        public static double? Number(JsonValue value) =>
            value.TryGetValue<double>(out var floating) ? floating
            : value.TryGetValue<int>(out var integer) ? integer
            : value.TryGetValue<long>(out var wide) ? wide
            : value.TryGetValue<decimal>(out var exact) ? (double)exact
            : null;
    }

    /// <summary>
    /// Any category other than Look or Keys maps to "menubar". Parse, Validated and Document all
    /// use these names as the section keys.
    /// </summary>
    public static string WireName(SettingsFileCategory category) => category switch
    {
        SettingsFileCategory.Look => "look",
        SettingsFileCategory.Keys => "keys",
        _ => "menubar",
    };

    /// <summary>
    /// Any category other than Look or Keys falls to the last title, matching WireName's fallback.
    /// </summary>
    public static string CategoryTitle(SettingsFileCategory category) => category switch
    {
        SettingsFileCategory.Look => "Look",
        SettingsFileCategory.Keys => "Keys and sessions",
        _ => "Tray and hand-over",
    };
}

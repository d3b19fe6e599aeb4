using System.Text.Json.Nodes;
using Veltaro.Host;
using Veltaro.Sessions;

namespace Veltaro.App;

/// <summary>The external adapter API as settings data: whether it is enabled, which agents are allowed
/// or disabled, their approved fingerprints and the colours handed to the host. Managed (policy) values
/// win over the stored document where both exist.</summary>
public static class AdapterApiSettings
{
    public const string Enabled = "adapterAPIEnabled";
    public const string AllowedAgents = "allowedExternalAgents";
    public const string AllowedFingerprints = "allowedExternalFingerprints";

    public sealed record Policy(
        bool Enabled,
        string[] Allowed,
        string[] Denied,
        Dictionary<string, string> Approved,
        Dictionary<string, double> Hues,
        bool OneAlarmColour,
        ColourKeysBy ColourKeysBy,
        StateColours StateColours);

    public static Policy Read(Func<string, object?> managed, IReadOnlyDictionary<string, JsonNode?> settings)
    {
        // A managed string array wins over the stored array. Stored entries that are not strings
        // are dropped instead of failing the read, and a missing key gives an empty list.
        string[] Strings(string key) =>
            managed(key) as string[] ??
            (settings.TryGetValue(key, out var n) && n is JsonArray a
                ? a.OfType<JsonValue>().Select(x => x.TryGetValue<string>(out var s) ? s : null).OfType<string>().ToArray()
                : []);

        var approved = new Dictionary<string, string>();
        // A managed fingerprint list replaces the stored object entirely rather than merging with
        // it. Each entry is "agent=fingerprint", split at the first '=' only, so "a=x=y" approves
        // "x=y" for "a". Entries without '=' are skipped, and a later duplicate agent wins.
        if (managed(AllowedFingerprints) is string[] fp)
            foreach (var pair in fp)
            {
                var cut = pair.Split('=', 2);
                if (cut.Length == 2) approved[cut[0]] = cut[1];
            }
        else if (settings.TryGetValue(AllowedFingerprints, out var fpn) && fpn is JsonObject o)
            foreach (var kv in o)
                if (kv.Value is JsonValue s && s.TryGetValue<string>(out var v)) approved[kv.Key] = v;

        // A non-number hue is skipped rather than thrown on, and entries the engine would throw on
        // (NaN/infinity) are dropped.
        var hues = new Dictionary<string, double>();
        if (settings.TryGetValue("agentHues", out var hn) && hn is JsonObject ho)
            foreach (var kv in ho)
                if (kv.Value is JsonValue v && SettingsFile.Json.Number(v) is { } hue && double.IsFinite(hue))
                    hues[kv.Key] = hue;

        var colours = new Dictionary<string, string?>();
        if (settings.TryGetValue("stateColours", out var sc) && sc is JsonObject so)
            foreach (var key in StateColours.Keys)
                colours[key] = so[key] is JsonValue s && s.TryGetValue<string>(out var v) ? v : null;

        return new Policy(
            Enabled: managed(Enabled) is int v0 ? v0 != 0
                : settings.TryGetValue(Enabled, out var x) && x is JsonValue jv && jv.TryGetValue<bool>(out var b) && b,
            Allowed: Strings(AllowedAgents),
            Denied: SettingsDisplay.Value(managed, settings, "disabledAgents") as string[] ?? [],
            Approved: approved,
            Hues: hues,
            OneAlarmColour: SettingsDisplay.Value(managed, settings, "oneAlarmColour") is int one && one == 1,
            ColourKeysBy: ColourKeysByCodec.Read(settings.TryGetValue("colourKeysBy", out var cb) && cb is JsonValue cv && cv.TryGetValue<string>(out var cs) ? cs : null),
            StateColours: StateColours.FromStored(colours));
    }

    /// <summary>The stored keys after an agent is approved or denied: the agent moves between the allowed
    /// and disabled lists, its previously recorded fingerprint is dropped and, when approved, the
    /// presented fingerprint is recorded.</summary>
    public static IReadOnlyDictionary<string, JsonNode?>? Answer(IReadOnlyDictionary<string, JsonNode?> settings, string agent, bool allowed, string? seenFingerprint)
    {
        // Ordinal comparison keeps agent ids case-sensitive, so "Agent" and "agent" stay separate
        // entries.
        static HashSet<string> Set(IReadOnlyDictionary<string, JsonNode?> s, string key) =>
            s.TryGetValue(key, out var n) && n is JsonArray a
                ? a.OfType<JsonValue>().Select(x => x.TryGetValue<string>(out var v) ? v : null).OfType<string>().ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        // Writing the lists in ordinal order makes the stored result the same no matter what order
        // the set enumerates in.
        static JsonArray Sorted(IEnumerable<string> ids)
        {
            JsonArray a = [];
            foreach (var n in ids.Order(StringComparer.Ordinal)) a.Add(n);
            return a;
        }

        var allowedSet = Set(settings, AllowedAgents);
        var deniedSet = Set(settings, "disabledAgents");
        if (allowed) { allowedSet.Add(agent); deniedSet.Remove(agent); }
        else { allowedSet.Remove(agent); deniedSet.Add(agent); }

        JsonObject fp = [];
        if (settings.TryGetValue(AllowedFingerprints, out var fpn) && fpn is JsonObject o)
            foreach (var kv in o)
                if (kv.Key != agent && kv.Value is { } v) fp[kv.Key] = v.DeepClone();
        // When an agent is denied, or approved without a presented fingerprint, it is left with no
        // approved fingerprint at all.
        if (allowed && seenFingerprint is not null) fp[agent] = seenFingerprint;

        return new Dictionary<string, JsonNode?>
        {
            [AllowedAgents] = Sorted(allowedSet),
            ["disabledAgents"] = Sorted(deniedSet),
            [AllowedFingerprints] = fp,
        };
    }

    /// <summary>The fingerprint each listed agent announced becomes its approved fingerprint when the
    /// agent is allowed. <c>null:</c> nothing changed.</summary>
    public static JsonObject? Adopt(IReadOnlyDictionary<string, JsonNode?> settings, IEnumerable<(string Agent, bool Allowed, string Fingerprint)> listed)
    {
        // Working on a clone leaves the caller's settings untouched when the result is null.
        JsonObject approved = settings.TryGetValue(AllowedFingerprints, out var n) && n is JsonObject o
            ? (JsonObject)o.DeepClone() : [];
        var changed = false;
        foreach (var (agent, allowed, fp) in listed)
        {
            // Listed agents that are not allowed keep whatever fingerprint they already had.
            if (!allowed) continue;
            // A missing entry, a non-string value or a different fingerprint all count as a
            // change, so an unchanged approval leaves the result null and nothing needs writing.
            if (approved[agent] is not JsonValue v || !v.TryGetValue<string>(out var s) || s != fp)
            {
                approved[agent] = fp;
                changed = true;
            }
        }
        return changed ? approved : null;
    }

    /// <summary>A PowerShell snippet that reads the discovery file and calls the API's info endpoint
    /// with its bearer token.</summary>
    public static string TryItExample(string discoveryPath) =>
        "$d = Get-Content -Raw '" + discoveryPath.Replace("'", "''") + "' | ConvertFrom-Json\n" +
        "Invoke-RestMethod -Uri ($d.url + $d.basePath + '/info') -ContentType 'application/json' `\n" +
        "  -Headers @{ Authorization = 'Bearer ' + $d.token }";

    /// <summary>A copy of a per-agent map (such as agentHues) with one agent's value set, or
    /// removed when <paramref name="value"/> is null.</summary>
    public static JsonObject With(JsonObject? map, string agent, double? value)
    {
        var copy = map?.DeepClone() as JsonObject ?? new JsonObject();
        copy.Remove(agent);
        if (value is { } v) copy[agent] = v;
        return copy;
    }

    /// <summary>
    /// The argument passed as null is never taken from the policy here.
    /// </summary>
    public static void Apply(HostService host, Policy p) =>
        host.ConfigureAdapterApi(p.Enabled, p.Allowed, p.Denied, p.Approved, p.Hues, p.OneAlarmColour, null, p.ColourKeysBy, p.StateColours);
}

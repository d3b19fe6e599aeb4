/*
 * Reads, writes, sanitizes, merges and validates a group settings document that devices exchange.
 * Parse turns decrypted bytes into a document under size, depth and count limits, and reports any
 * malformed shape as one invalid-response error. Data writes the document back out with keys
 * sorted ordinally at every level, so documents with the same content produce the same bytes.
 * Merged sanitizes both sides against the same time, then combines names, the deletion stamp and
 * entries so that either merge order gives the same result. Validated then maps the surviving
 * entries to store keys through the rules it is given.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Veltaro.Host;

/// <summary>Sync update 2: one account keyed record document plus a whole-record deletion stamp.</summary>
public sealed class SyncDocument
{
    /// <summary>Our own device-local settings, never part of the group document.</summary>
    public static readonly IReadOnlySet<string> NeverSyncKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "emptyKeyURL",
    };

    /// <summary>
    /// Parse rejects values below 1, and Merged keeps the larger of the two versions.
    /// </summary>
    public int V { get; set; } = 1;
    public required string Group { get; set; }
    /// <summary>
    /// Keyed by device id. When two sides hold different names for one id, Merged keeps the
    /// ordinally larger name.
    /// </summary>
    public Dictionary<string, string> Names { get; set; } = [];
    public Dictionary<string, SyncEntry> Entries { get; set; } = [];
    /// <summary>
    /// When set after a merge, every entry is dropped.
    /// </summary>
    public SyncStamp? Deleted { get; set; }

    private static readonly JsonNodeOptions Bounded = new() { PropertyNameCaseInsensitive = false };

    /// <summary>Receive side: strict 16 KiB parse of a decrypted remote document.</summary>
    public static SyncDocument Parse(byte[] data)
    {
        // The raw byte count is checked before parsing, using the same 16384 limit that Data
        // enforces. It is reported as TooLarge rather than as an invalid response.
        if (data.Length > 16384) throw new SyncException("the settings are too large to sync", SyncError.TooLarge);
        JsonObject root;
        try
        {
            // MaxDepth bounds nesting. A root that is valid JSON but not an object, such as an
            // array, becomes a JsonException here.
            root = JsonNode.Parse(data, documentOptions: new JsonDocumentOptions { MaxDepth = 32 }) as JsonObject
                ?? throw new JsonException();
        }
        catch (JsonException) { throw SyncException.InvalidResponse(); }
        try
        {
            // A missing v or group makes the null-forgiven access throw NullReferenceException. A
            // wrong JSON type throws InvalidOperationException or FormatException. The filter
            // below catches both kinds. An absent or non-object names, entries or deleted reads as
            // empty or null.
            var document = new SyncDocument
            {
                V = root["v"]!.GetValue<int>(),
                Group = root["group"]!.GetValue<string>(),
                Names = ReadNames(root["names"] as JsonObject),
                Entries = ReadEntries(root["entries"] as JsonObject),
                Deleted = ReadStamp(root["deleted"] as JsonObject),
            };
            // These limits mirror Data: group is 1 to 64 UTF-8 bytes, and there are at most 64
            // entries and 64 names.
            if (document.V < 1 || document.Group.Length == 0 || Encoding.UTF8.GetByteCount(document.Group) > 64
                || document.Entries.Count > 64 || document.Names.Count > 64)
                throw SyncException.InvalidResponse();
            return document;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException or KeyNotFoundException or NullReferenceException)
        {
            throw SyncException.InvalidResponse();
        }
    }

    private static Dictionary<string, string> ReadNames(JsonObject? node)
    {
        var names = new Dictionary<string, string>();
        if (node is null) return names;
        foreach (var (key, value) in node)
        {
            // An explicit JSON null name is rejected. A non-string value throws from GetValue, and
            // Parse catches that.
            if (value is null) throw SyncException.InvalidResponse();
            var name = value.GetValue<string>();
            // Limits are in UTF-8 bytes, not characters, so a 22-character key of three-byte
            // characters (66 bytes) fails.
            if (Encoding.UTF8.GetByteCount(key) > 64 || Encoding.UTF8.GetByteCount(name) > 256)
                throw SyncException.InvalidResponse();
            names[key] = name;
        }
        return names;
    }

    private static Dictionary<string, SyncEntry> ReadEntries(JsonObject? node)
    {
        var entries = new Dictionary<string, SyncEntry>();
        if (node is null) return entries;
        foreach (var (key, value) in node)
        {
            if (value is not JsonObject record) throw SyncException.InvalidResponse();
            entries[key] = new SyncEntry
            {
                Val = record["val"]?.DeepClone() ?? throw SyncException.InvalidResponse(),
                T = record["t"]!.GetValue<long>(),
                N = record["n"]!.GetValue<int>(),
                D = record["d"]!.GetValue<string>(),
            };
        }
        return entries;
    }

    /// <summary>
    /// An absent deleted object means no deletion. A present object with a missing field throws
    /// NullReferenceException, which Parse turns into an invalid response.
    /// </summary>
    private static SyncStamp? ReadStamp(JsonObject? node) => node is null
        ? null
        : new SyncStamp(node["t"]!.GetValue<long>(), node["n"]!.GetValue<int>(), node["d"]!.GetValue<string>());

    private static JsonObject WriteStamp(SyncStamp stamp) => new()
    {
        ["d"] = stamp.D,
        ["n"] = stamp.N,
        ["t"] = stamp.T,
    };

    // MARK: Canonical wire format (sorted keys, no whitespace)

    /// <summary>At most 16 KiB, at most 64 entries and 64 names; oversize fails rather than evicting.</summary>
    public byte[] Data()
    {
        var root = new JsonObject();
        // Properties are added in ordinal order: deleted, entries, group, names, v. This keeps the
        // written root sorted like every nested object.
        if (Deleted is { } deleted) root["deleted"] = WriteStamp(deleted);
        var entriesNode = new JsonObject();
        foreach (var (storeKey, entry) in Entries.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            if (NeverSyncKeys.Contains(storeKey)) continue;
            entriesNode[storeKey] = new JsonObject
            {
                ["d"] = entry.D,
                ["n"] = entry.N,
                ["t"] = entry.T,
                ["val"] = Canonical(entry.Val),
            };
        }
        root["entries"] = entriesNode;
        root["group"] = Group;
        var namesNode = new JsonObject();
        foreach (var (deviceId, name) in Names.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            namesNode[deviceId] = name;
        }
        root["names"] = namesNode;
        root["v"] = V;
        // The size is measured on the final bytes. The count checks use the whole dictionaries, so
        // never-synced entries skipped above still count toward the 64.
        var data = Encoding.UTF8.GetBytes(root.ToJsonString(Json.NoSpaces));
        if (Entries.Count > 64 || Names.Count > 64 || data.Length > 16384)
            throw new SyncException("the settings are too large to sync", SyncError.TooLarge);
        return data;
    }

    /// <summary>Drops entries of keys never synced and entries whose stamp is not valid. Does not validate known values; see <see cref="Validated"/>.</summary>
    public SyncDocument Sanitized(long now)
    {
        // The copy gets its own Entries dictionary, filtered so that only keys outside
        // NeverSyncKeys whose stamps are valid at now remain.
        var copy = Clone();
        copy.Entries = Entries.Where(pair => !NeverSyncKeys.Contains(pair.Key) && pair.Value.Stamp.Valid(now)).ToDictionary(pair => pair.Key, pair => pair.Value);
        // A deletion stamp that is not valid at now is discarded rather than applied.
        if (copy.Deleted is { } deleted && !deleted.Valid(now)) copy.Deleted = null;
        return copy;
    }

    /// <summary>Two complete documents merge; the larger wins the whole-record deletion; entries are per key last-writer-wins.</summary>
    public SyncDocument Merged(SyncDocument other, long now)
    {
        // A document from another group replaces this one outright, after sanitizing. Nothing
        // local carries over.
        if (Group != other.Group) return other.Sanitized(now);
        var merged = Sanitized(now);
        var incoming = other.Sanitized(now);
        merged.V = Math.Max(V, incoming.V);
        foreach (var (deviceId, name) in incoming.Names)
        {
            // Taking the ordinally larger name keeps the merge order-independent. For example,
            // "Kitchen" against "kitchen" keeps "kitchen", because lowercase letters sort higher.
            if (!merged.Names.TryGetValue(deviceId, out var held) || string.CompareOrdinal(name, held) > 0)
            {
                merged.Names[deviceId] = name;
            }
        }
        // The deletion with the larger stamp wins. A stamp that compares equal leaves the local
        // one.
        if (incoming.Deleted is { } deleted && (merged.Deleted is null || deleted.CompareTo(merged.Deleted.Value) > 0))
        {
            merged.Deleted = deleted;
        }
        if (merged.Deleted is not null)
        {
            // Any surviving deletion clears the entries of both sides, so entries are never merged
            // past a deletion.
            merged.Entries = [];
            return merged;
        }
        foreach (var (storeKey, entry) in incoming.Entries)
        {
            // The later stamp wins. On equal stamps, the value whose canonical text sorts higher
            // wins. For example, values 1 and 2 compare as "1" against "2", so 2 is kept on both
            // devices.
            if (!merged.Entries.TryGetValue(storeKey, out var local)) merged.Entries[storeKey] = entry;
            else if (local.Stamp.CompareTo(entry.Stamp) < 0
                     || (local.Stamp.CompareTo(entry.Stamp) == 0 && string.CompareOrdinal(Canonical(local.Val).ToJsonString(Json.NoSpaces), Canonical(entry.Val).ToJsonString(Json.NoSpaces)) < 0))
                merged.Entries[storeKey] = entry;
        }
        return merged;
    }

    /// <summary>Apply side: wire key to store key, value validated by its own rule, a rejected known key behaves as absent.</summary>
    public Dictionary<string, JsonNode> Validated(IEnumerable<SettingsRule> rules)
    {
        var applied = new Dictionary<string, JsonNode>();
        foreach (var rule in rules)
        {
            // Rules are skipped when either key is never synced or the document holds no entry
            // under the wire key.
            if (NeverSyncKeys.Contains(rule.WireKey) || NeverSyncKeys.Contains(rule.StoreKey) || !Entries.TryGetValue(rule.WireKey, out var entry)) continue;
            // A rule returning null leaves the store key out, just as if it were absent. The clone
            // keeps the returned node separate from the document.
            if (rule.Validate(entry.Val) is { } value) applied[rule.StoreKey] = value.DeepClone();
        }
        return applied;
    }

    // MARK: Canonical JSON

    /// <summary>Sorted keys at every depth, no whitespace; known scalars keep their exact JSON type; unknown nested values sort and are never interpreted.</summary>
    public static JsonNode Canonical(JsonNode node) => node switch
    {
        JsonObject jsonObject => new JsonObject(jsonObject
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => KeyValuePair.Create(pair.Key, pair.Value is null ? null : Canonical(pair.Value)))),
        JsonArray jsonArray => new JsonArray(jsonArray.Select(item => item is null ? null : Canonical(item)).ToArray()),
        _ => node.DeepClone(),
    };

    // MARK: Equality

    public bool SameAs(SyncDocument? other) => other is not null
        && V == other.V && Group == other.Group && Deleted == other.Deleted
        && Names.Count == other.Names.Count && Names.All(pair => other.Names.TryGetValue(pair.Key, out var name) && name == pair.Value)
        && Entries.Count == other.Entries.Count && Entries.All(pair => other.Entries.TryGetValue(pair.Key, out var entry) && entry.SameAs(pair.Value));

    /// <summary>
    /// Names and Entries get new dictionaries, so adding or removing keys on the clone leaves this
    /// document's dictionaries unchanged.
    /// </summary>
    public SyncDocument Clone() => new()
    {
        V = V,
        Group = Group,
        Names = new Dictionary<string, string>(Names),
        Entries = Entries.ToDictionary(pair => pair.Key, pair => pair.Value),
        Deleted = Deleted,
    };
}

/*
 * Holds the local replica of the synced settings document and its hybrid clock, and persists them
 * with dead groups and receipt times to a JSON state file. Local changes enter through Seed, which
 * builds a first document when none exists yet, and Record, which stamps each changed value with a
 * new clock tick. Remote documents enter through Receive, which either adopts a new group after
 * backing up local values or merges into the current one, then returns the values to apply. A
 * group deleted locally or remotely goes into DeadGroups and turns sync off.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Veltaro.Host;

public sealed class SyncEngine
{
    public SyncStatus Status { get; private set; }

    public bool Enabled { get; private set; }

    public IReadOnlyList<SettingsRule> Rules { get; set; }

    public IReadOnlySet<string> Categories { get; set; }

    /// <summary>
    /// A rule with an empty category is always selected, and a null Categories set selects every
    /// rule.
    /// </summary>
    public IEnumerable<SettingsRule> SelectedRules =>
        Rules.Where(rule => Categories == null || rule.Category.Length == 0 || Categories.Contains(rule.Category));

    public SyncDocument Document { get; private set; }

    public HybridClock Clock { get; private set; }

    /// <summary>
    /// Groups whose document was deleted; Record, Receive and WritableDocument refuse documents of
    /// these groups.
    /// </summary>
    public HashSet<string> DeadGroups { get; private set; } = new HashSet<string>();

    /// <summary>
    /// Per wire key, the time its entry was last changed locally or arrived changed from the
    /// server.
    /// </summary>
    public Dictionary<string, DateTimeOffset> ReceiptTimes { get; private set; } = new Dictionary<string, DateTimeOffset>();

    public bool InitialDownloadComplete { get; set; }

    private readonly string statePath;
    private readonly string backupPath;
    private readonly Func<DateTimeOffset> now;
    private long Milliseconds => now().ToUnixTimeMilliseconds();

    /// <summary>
    /// Serialized form of the engine's persisted fields, written by Persist and read back by the
    /// constructor.
    /// </summary>
    public sealed class State
    {
        public SyncDocument Document { get; set; }

        public HybridClock Clock { get; set; }

        public string[] DeadGroups { get; set; } = Array.Empty<string>();

        public Dictionary<string, DateTimeOffset> Receipts { get; set; }
    }

    public SyncEngine(string statePath, string backupPath, string deviceID,
        IReadOnlyList<SettingsRule> rules = null, Func<DateTimeOffset> now = null)
    {
        this.statePath = statePath;
        this.backupPath = backupPath;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        Rules = rules ?? WindowsSettings.Rules;

        Clock = new HybridClock(deviceID);
        // With no state file the engine starts with a fresh clock, no document and
        // InitialDownloadComplete false.
        if (!File.Exists(statePath)) return;
        if ((File.GetAttributes(statePath) & FileAttributes.ReparsePoint) != 0) throw new IOException("Sync state is a reparse point");
        State state;
        try
        {
            // A JSON null or malformed file is reported as InvalidResponse.
            state = JsonSerializer.Deserialize<State>(File.ReadAllBytes(statePath)) ?? throw new JsonException();
        }
        catch (JsonException) { throw SyncException.InvalidResponse(); }
        Document = state.Document;
        // Missing clock or receipts fall back to fresh values, so older or partial state files
        // still load.
        Clock = state.Clock ?? new HybridClock(deviceID);
        DeadGroups = new HashSet<string>(state.DeadGroups);
        ReceiptTimes = state.Receipts ?? new Dictionary<string, DateTimeOffset>();
        // A saved document means the first download already finished.
        InitialDownloadComplete = Document != null;
    }

    public void Persist()
    {
        // DeadGroups is stored as an array and rebuilt into a set by the constructor.
        var state = new State
        {
            Document = Document,
            Clock = Clock,
            DeadGroups = DeadGroups.ToArray(),
            Receipts = ReceiptTimes,
        };
        Directory.CreateDirectory(Path.GetDirectoryName(statePath));
        ClaudeHooks.AtomicWrite(statePath, JsonSerializer.Serialize(state, Json.NoSpaces));
    }

    public void Enable()
    {
        Enabled = true;
        Status = SyncStatus.Waiting;
    }

    public void Disable()
    {
        Enabled = false;
        Status = SyncStatus.Off;
        // Dropping the document and the download flag means a later enable must download again
        // before Seed or Record can act.
        Document = null;
        InitialDownloadComplete = false;
        Persist();
    }

    public void Seed(Dictionary<string, JsonNode> values, Dictionary<string, JsonNode> defaults = null)
    {
        // Seeding needs sync enabled, the first download marked complete and no document yet;
        // otherwise it does nothing.
        if (!Enabled || !InitialDownloadComplete || Document != null) return;
        defaults ??= new Dictionary<string, JsonNode>();
        var entries = new Dictionary<string, SyncEntry>();
        var localValues = Validated(values);
        foreach (var rule in SelectedRules)
        {
            if (!localValues.TryGetValue(rule.StoreKey, out var value)) continue;
            // Values equal to the supplied default are left out, so only customised settings enter
            // the new document, each with a zero stamp rather than a clock tick.
            if (!JsonNode.DeepEquals(value, defaults.GetValueOrDefault(rule.StoreKey)))
            {
                var validated = rule.Validate(value);
                if (validated != null) entries[rule.WireKey] = new SyncEntry
                {
                    Val = validated.DeepClone(),
                    T = 0L,
                    N = 0,
                    D = Clock.DeviceID,
                };
            }
        }
        Document = new SyncDocument
        {
            Group = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant()[..22],
            Entries = entries,
        };
        Status = SyncStatus.Ready;
        Persist();
    }

    /// <summary>
    /// Keeps each value whose rule accepts it, keyed by store key; keys with no rule are dropped.
    /// </summary>
    private Dictionary<string, JsonNode> Validated(Dictionary<string, JsonNode> values)
    {
        var validated = new Dictionary<string, JsonNode>();
        foreach (var rule in Rules)
        {
            if (!values.TryGetValue(rule.StoreKey, out var value)) continue;
            var checkedValue = rule.Validate(value);
            if (checkedValue != null) validated[rule.StoreKey] = checkedValue;
        }
        return validated;
    }

    public void Overwrite(Dictionary<string, JsonNode> values) => Record(values, force: true);

    public void Record(Dictionary<string, JsonNode> values, bool force = false)
    {
        // Only a live version 1 document of a group that is not dead can take local changes.
        if (!Enabled || Document is not { V: 1, Deleted: null } || DeadGroups.Contains(Document.Group)) return;
        var validated = Validated(values);
        foreach (var rule in SelectedRules)
        {
            if (!validated.TryGetValue(rule.StoreKey, out var sourceValue)) continue;
            var value = rule.Validate(sourceValue);
            if (value == null) continue;
            // Unchanged values are skipped unless forced; Overwrite forces a new stamp for every
            // selected value even when equal.
            if (!force && Document.Entries.TryGetValue(rule.WireKey, out var existingEntry) &&
                JsonNode.DeepEquals(existingEntry.Val, value)) continue;
            // Each written key gets a clock tick from the current wall time in milliseconds.
            var stamp = Clock.Tick(Milliseconds);
            Document.Entries[rule.WireKey] = new SyncEntry
            {
                Val = value.DeepClone(),
                T = stamp.T,
                N = stamp.N,
                D = stamp.D,
            };
            ReceiptTimes[rule.WireKey] = now();
        }
        Document.Data();
        Persist();
    }

    public Dictionary<string, JsonNode> Receive(SyncDocument remote, Dictionary<string, JsonNode> localValues)
    {
        if (!Enabled) return new Dictionary<string, JsonNode>();
        remote.Data();
        // The remote copy is sanitized against the current time before it is used.
        remote = remote.Sanitized(Milliseconds);
        // A document of a group already deleted here turns sync off instead of being applied.
        if (DeadGroups.Contains(remote.Group))
        {
            Enabled = false;
            Status = SyncStatus.Removed;
            Persist();
            return new Dictionary<string, JsonNode>();
        }
        // Also true when there is no local document yet, so the first download takes the backup
        // path.
        bool switching = Document?.Group != remote.Group;
        if (switching)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
            // The backup keeps every validated local value, not just selected ones, with an ISO
            // 8601 UTC date that MaintainBackup later reads.
            var backup = new JsonObject
            {
                ["date"] = now().UtcDateTime.ToString("O"),
                ["values"] = ValuesNode(ValidatedAll(localValues)),
            };
            File.WriteAllText(backupPath, backup.ToJsonString(Json.NoSpaces));
        }
        // A new group is adopted wholesale; the same group is merged using the current time.
        var merged = switching ? remote : Document.Merged(remote, Milliseconds);
        merged.Data();
        // Observing the deletion stamp and every entry stamp keeps later local ticks ahead of what
        // was received.
        if (merged.Deleted is { } deleted) Clock.Observe(deleted);
        foreach (var (key, entry) in merged.Entries)
        {
            Clock.Observe(entry.Stamp);
            // Receipt times move only for keys that are new or whose entry differs from the
            // previous document.
            if (Document?.Entries.TryGetValue(key, out var old) != true || !old.SameAs(entry))
                ReceiptTimes[key] = now();
        }
        Document = merged;
        InitialDownloadComplete = true;
        // A remote deletion marks the group dead and turns sync off, and nothing is returned to
        // apply.
        if (merged.Deleted != null)
        {
            DeadGroups.Add(merged.Group);
            Enabled = false;
            Status = SyncStatus.Removed;
            Persist();
            return new Dictionary<string, JsonNode>();
        }
        // A version above 1 is kept as-is and reported as ReadOnly. Record and WritableDocument
        // only act on version 1.
        Status = merged.V > 1 ? SyncStatus.ReadOnly : SyncStatus.Ready;
        Persist();
        // The values to apply locally are those of the selected rules that pass validation.
        return merged.Validated(SelectedRules);
    }

    private Dictionary<string, JsonNode> ValidatedAll(Dictionary<string, JsonNode> values)
    {
        var validated = new Dictionary<string, JsonNode>();
        foreach (var rule in Rules)
        {
            if (!values.TryGetValue(rule.StoreKey, out var value)) continue;
            var checkedValue = rule.Validate(value);
            if (checkedValue != null) validated[rule.StoreKey] = checkedValue;
        }
        return validated;
    }

    private static JsonNode ValuesNode(Dictionary<string, JsonNode> values)
    {
        var node = new JsonObject();
        // Ordinal key order gives the backup file a stable layout.
        foreach (var pair in values.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            node[pair.Key] = pair.Value.DeepClone();
        return node;
    }

    /// <summary>
    /// Returns true when a readable backup younger than 30 days exists; an older one is deleted and
    /// reported as absent.
    /// </summary>
    public static bool MaintainBackup(string backupPath, DateTimeOffset now)
    {
        if (!File.Exists(backupPath)) return false;
        try
        {
            var backup = JsonNode.Parse(File.ReadAllBytes(backupPath)) as JsonObject ?? throw new JsonException();
            var stored = backup["date"].GetValue<string>();
            if (!DateTimeOffset.TryParse(stored, out var date)) throw new JsonException();
            // A backup dated 31 days ago is deleted; one dated 29 days ago is kept.
            if (now - date >= TimeSpan.FromDays(30))
            {
                File.Delete(backupPath);
                return false;
            }
            return true;
        }
        catch (Exception error) when (error is IOException or JsonException or InvalidOperationException)
        {
            throw SyncException.InvalidResponse();
        }
    }

    public bool HasBackup
    {
        get
        {
            // A missing or unreadable backup counts as no backup.
            try { return MaintainBackup(backupPath, now()); }
            catch (SyncException) { return false; }
        }
    }

    public Dictionary<string, JsonNode> RestoreBackup()
    {
        if (!MaintainBackup(backupPath, now())) return null;
        if (JsonNode.Parse(File.ReadAllBytes(backupPath)) is not JsonObject backup)
            throw SyncException.InvalidResponse();
        var values = new Dictionary<string, JsonNode>();
        // Null values in the backup are skipped.
        foreach (var pair in backup["values"].AsObject())
            if (pair.Value != null) values[pair.Key] = pair.Value.DeepClone();
        // When sync is on the restored values are recorded with fresh stamps; they are returned
        // either way.
        if (Enabled) Overwrite(values);
        return values;
    }

    public SyncDocument RemoveSyncedSettings()
    {
        var document = Document;
        // Only a version 1 document can be removed.
        if (document?.V != 1) return null;
        var stamp = Clock.Tick(Milliseconds);
        document.Deleted = stamp;
        // The document becomes a tombstone: deletion stamp set, entries cleared, its group marked
        // dead and sync turned off.
        document.Entries = new Dictionary<string, SyncEntry>();
        Document = document;
        DeadGroups.Add(document.Group);
        Enabled = false;
        Status = SyncStatus.Removed;
        Persist();
        return document;
    }

    /// <summary>
    /// Non-null only when Record would accept changes: enabled, downloaded, a live version 1
    /// document of a group that is not dead.
    /// </summary>
    public SyncDocument WritableDocument => Enabled && InitialDownloadComplete && Document is { V: 1, Deleted: null } &&
        !DeadGroups.Contains(Document.Group) ? Document : null;
}

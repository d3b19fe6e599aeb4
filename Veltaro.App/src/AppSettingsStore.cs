/*
 * Keeps app settings as one JSON object in memory, loaded lazily from a file the first time any
 * accessor runs and rewritten in full, indented, after each local change. All reads and writes
 * take the gate lock. Returned nodes are deep clones, so callers can't mutate the stored tree. The
 * file's write time and length are recorded after writes and reads, so ReloadIfChanged can skip an
 * unchanged file cheaply when polled for edits from another process. Typed getters fall back to
 * the AppSettingsKeys defaults when a stored value is missing or of the wrong JSON kind, and
 * Changed is raised outside the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Veltaro.Host;

namespace Veltaro.App;

/// <summary>JSON key/value store for app settings. Unknown keys remain beside the known
/// desktop keys and are written back verbatim.</summary>
public sealed class AppSettingsStore : IDisposable
{
    /// <summary>
    /// Settings file location; defaults to app-settings.json under HookProtocol.StateDirectory.
    /// </summary>
    private readonly string path;
    /// <summary>
    /// Serializes access to values, loaded and stamp, and Dispose's clearing of Changed.
    /// </summary>
    private readonly object gate;
    /// <summary>
    /// In-memory copy of the file's root object; a load or reload replaces it wholesale, and other
    /// writes edit it in place.
    /// </summary>
    private JsonObject values;
    /// <summary>
    /// Set once Load has read the file or found it missing; stays false after a reparse-point
    /// refusal, so the next call tries again.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Write time and length seen at the last write or read; null before the first one or after the
    /// file vanished, so an existing file then counts as changed.
    /// </summary>
    private (DateTimeOffset LastWriteUtc, long Length)? stamp;

    public AppSettingsStore(string? path = null)
    {
        this.path = path ?? Path.Combine(HookProtocol.StateDirectory, "app-settings.json");
        gate = new object();
        values = new JsonObject();
    }

    /// <summary>Fires after a local write, or after a changed file was reloaded.</summary>
    public event Action? Changed;

    public string FilePath => path;

    /// <summary>Raw stored values, cloned; no defaults applied.</summary>
    public IReadOnlyDictionary<string, JsonNode?> Raw()
    {
        lock (gate)
        {
            Load();
            // Each value is cloned, so the returned dictionary stays independent of later Set or
            // Restore calls.
            return values.ToDictionary(p => p.Key, p => p.Value?.DeepClone());
        }
    }

    /// <summary>Stored values with the defaults dictionary of <see cref="AppSettingsKeys"/> applied under them pointwise.</summary>
    public IReadOnlyDictionary<string, JsonNode?> Resolved()
    {
        // Defaults go in first and stored entries overwrite them key by key, so stored keys
        // outside the defaults still appear and a stored JSON null replaces its default with null.
        var result = new Dictionary<string, JsonNode?>();
        foreach (var (key, value) in AppSettingsKeys.Defaults)
        {
            result[key] = value?.DeepClone();
        }

        foreach (var (key, value) in Raw())
        {
            result[key] = value?.DeepClone();
        }

        return result;
    }

    /// <summary>Stored value, cloned, or null when absent.</summary>
    public JsonNode? Get(string key)
    {
        lock (gate)
        {
            Load();
            return values[key]?.DeepClone();
        }
    }

    /// <summary>Sets or, for null, removes <paramref name="key"/>, rewriting the file;
    /// notifies <see cref="Changed"/> only when the stored value actually changed.</summary>
    public void Set(string key, JsonNode? value)
    {
        lock (gate)
        {
            Load();
            bool changed;
            if (value is null)
            {
                // Removing an absent key reports false, so deleting a missing setting writes
                // nothing and raises no event.
                changed = values.Remove(key);
            }
            else
            {
                var current = values[key];
                // A key stored as JSON null reads back as null here, so writing any non-null value
                // to it counts as a change.
                changed = current is null || !JsonNode.DeepEquals(current, value);
                // Stores a clone so the caller's node is not attached to this tree and can still
                // be changed or reused.
                values[key] = value.DeepClone();
            }

            if (!changed)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, values.ToJsonString(JsonIndented));
            // Records the fingerprint of this write so the next ReloadIfChanged does not read it
            // back as an outside change.
            NoteStamp();
        }

        // Raised after the lock is released, so handlers run without holding gate.
        Changed?.Invoke();
    }

    /// <summary>Re-reads the file only when its fingerprint moved (cheap per-snapshot poll for cross-process writes).</summary>
    public bool ReloadIfChanged()
    {
        lock (gate)
        {
            if (!File.Exists(path))
            {
                // Nothing to clear when the store was never loaded or is already empty; otherwise
                // the vanished file empties the store and Changed is raised.
                if (!loaded || values.Count == 0)
                {
                    return false;
                }
                values = new JsonObject();
                stamp = null;
            }
            else
            {
                var info = new FileInfo(path);
                var current = (info.LastWriteTimeUtc, info.Length);
                // A change is seen only when the write time or byte length differs from the
                // recorded pair; while stamp is null an existing file is always read.
                if (current == stamp)
                {
                    return false;
                }

                // On a read or parse failure the old values and stamp are kept and false is
                // returned, so the next poll retries.
                try
                {
                    values = JsonNode.Parse(File.ReadAllBytes(path),
                        documentOptions: new JsonDocumentOptions { MaxDepth = 32 }) as JsonObject ?? new JsonObject();
                }
                catch (IOException) { return false; }
                catch (JsonException) { return false; }
                catch (UnauthorizedAccessException) { return false; }

                // Reloaded content goes through the same theme migration as the first load, and
                // the stamp is taken after any rewrite the migration makes.
                MigrateLegacyValues(persist: true);
                NoteStamp();
            }
        }

        Changed?.Invoke();
        return true;
    }

    private (DateTimeOffset LastWriteUtc, long Length) StampOf()
        => (File.GetLastWriteTimeUtc(path), new FileInfo(path).Length);

    private void NoteStamp()
    {
        try
        {
            // On an IO or access error the previous stamp stays, so the next ReloadIfChanged sees
            // a difference and re-reads.
            stamp = StampOf();
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Example: stored "yes" with a default of true gives true, because the string fails the bool
    /// test and the default is used; if neither is a bool the result is false.
    /// </summary>
    public bool GetBoolean(string key) => Pick(Get(key), AppSettingsKeys.Defaults.GetValueOrDefault(key),
        v => v.TryGetValue<bool>(out _)) is { } v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// A value counts as a number when SettingsFile.Json.Number returns non-null for it; with no
    /// usable stored or default number the result is 0.
    /// </summary>
    public double GetNumber(string key)
        => Pick(Get(key), AppSettingsKeys.Defaults.GetValueOrDefault(key), v => SettingsFile.Json.Number(v) is not null) is { } v
            ? SettingsFile.Json.Number(v)!.Value : 0;

    /// <summary>
    /// A missing or non-string value falls back to the default's string, then to the empty string.
    /// </summary>
    public string GetString(string key)
        => Pick(Get(key), AppSettingsKeys.Defaults.GetValueOrDefault(key), v => v.TryGetValue<string>(out _)) is { } v
            && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>Stored value when its JSON kind matches, else the default's, else null.</summary>
    private static JsonValue? Pick(JsonNode? stored, JsonNode? fallback, Func<JsonValue, bool> matches)
    {
        // Objects and arrays are not JsonValue, so a stored object under a scalar key yields to
        // the default.
        if (stored is JsonValue sv && matches(sv))
        {
            return sv;
        }

        if (fallback is JsonValue fv && matches(fv))
        {
            return fv;
        }

        return null;
    }

    /// <summary>Restores <paramref name="previous"/>: removes transferable keys absent there, rewrites the rest.</summary>
    public void Restore(IReadOnlyDictionary<string, JsonNode?> previous)
    {
        lock (gate)
        {
            Load();
            // Keys are copied to an array first because entries are removed during the loop.
            foreach (var key in values.Select(p => p.Key).ToArray())
            {
                // A key absent from previous is dropped only if it is transferable; every other
                // current key is kept.
                if (!previous.ContainsKey(key) && SettingsFile.TransferableStoreKeys.Contains(key))
                {
                    values.Remove(key);
                }
            }

            foreach (var (key, value) in previous)
            {
                // Null entries in previous are stored as JSON null rather than removed.
                values[key] = value?.DeepClone();
            }

            // Unlike Set, this rewrites the file and raises Changed even when nothing differed.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, values.ToJsonString(JsonIndented));
            NoteStamp();
        }

        Changed?.Invoke();
    }

    private void Load()
    {
        if (loaded)
        {
            return;
        }

        // The loaded flag is set only once the file was read or found missing, so a read that
        // throws is tried again; ReloadIfChanged handles later edits.
        if (!File.Exists(path))
        {
            loaded = true;
            return;
        }

        // Refused before reading with loaded still false, so the IOException recurs on each call
        // while the path is a reparse point.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Settings file is a reparse point");
        }

        try
        {
            // A non-object root or malformed JSON leaves the store empty instead of failing;
            // nesting deeper than 32 levels also counts as malformed.
            values = JsonNode.Parse(File.ReadAllBytes(path),
                documentOptions: new JsonDocumentOptions { MaxDepth = 32 }) as JsonObject ?? new JsonObject();
        }
        catch (JsonException) { values = new JsonObject(); }

        loaded = true;
        // Migration runs before NoteStamp, so the recorded fingerprint matches the migrated file.
        MigrateLegacyValues(persist: true);
        NoteStamp();
    }

    private void MigrateLegacyValues(bool persist)
    {
        var changed = false;
        // The legacy theme value "mochi" becomes "neko", both in the global setting and in each
        // entry of agentKeypadThemes.
        if (values["keypadTheme"] is JsonValue global && global.TryGetValue<string>(out var globalTheme) && globalTheme == "mochi")
        {
            values["keypadTheme"] = JsonValue.Create("neko");
            changed = true;
        }

        if (values["agentKeypadThemes"] is JsonObject overrides)
        {
            foreach (var key in overrides.Select(p => p.Key).ToArray())
            {
                if (overrides[key] is JsonValue v && v.TryGetValue<string>(out var theme) && theme == "mochi")
                {
                    overrides[key] = JsonValue.Create("neko");
                    changed = true;
                }
            }
        }

        // The file is rewritten only when a value was migrated and persist is set.
        if (!changed || !persist)
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, values.ToJsonString(JsonIndented));
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Clearing subscribers under the lock stops later writes and reloads from notifying
            // them.
            Changed = null;
        }
    }

    private static readonly JsonSerializerOptions JsonIndented = new() { WriteIndented = true };
}

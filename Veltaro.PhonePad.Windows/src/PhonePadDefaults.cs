/*
 * Stores typed settings as a single JSON object in a file, keyed by string. Every Get and Set
 * method reloads the file under the instance lock, so values written by another instance for the
 * same path are seen. A per-path static lock keeps one instance's write from overlapping another's
 * read. Setters change the loaded dictionary and rewrite the whole file by writing a uniquely
 * named temporary file and moving it over the target. JSON and I/O errors while reading, and I/O
 * errors while writing, are absorbed rather than thrown.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace Veltaro.PhonePad.Windows;

/// <summary>The app's transferable settings.</summary>
public sealed class PhonePadDefaults
{
    public const string PortPreferenceKey = "veltaro.app.phonePadPort";
    public const string LegacyPurgedKey = "veltaro.app.phonePadV1Purged";

    private readonly string path;
    private readonly object gate = new();
    private Dictionary<string, JsonElement> values = new();

    public PhonePadDefaults(string? directory = null, string fileName = "settings.json")
    {
        path = System.IO.Path.Combine(directory ?? PhonePadPaths.PhonePadDirectory, fileName);
    }

    public string FilePath => path;

    public int GetInt(string key, int absent = 0)
    {
        lock (gate)
        {
            Load();
            // A number that is not an Int32, such as 3.5 or 5000000000, also returns absent.
            return values.TryGetValue(key, out JsonElement value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out int parsed)
                    ? parsed
                    : absent;
        }
    }

    public bool GetBool(string key, bool absent = false)
    {
        lock (gate)
        {
            Load();
            return values.TryGetValue(key, out JsonElement value)
                && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? value.GetBoolean()
                    : absent;
        }
    }

    public string? GetString(string key, string? absent = null)
    {
        lock (gate)
        {
            Load();
            // A JSON null has kind Null, so it returns absent, just like a missing key.
            return values.TryGetValue(key, out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? absent
                : absent;
        }
    }

    public void SetInt(string key, int value)
    {
        lock (gate) { Load(); values[key] = JsonSerializer.SerializeToElement(value); Persist(); }
    }

    public void SetBool(string key, bool value)
    {
        lock (gate) { Load(); values[key] = JsonSerializer.SerializeToElement(value); Persist(); }
    }

    public void SetString(string key, string? value)
    {
        lock (gate)
        {
            Load();
            // Null removes the key instead of storing JSON null, so later reads return the
            // caller's default.
            if (value == null) values.Remove(key);
            else values[key] = JsonSerializer.SerializeToElement(value);
            Persist();
        }
    }

    private static readonly ConcurrentDictionary<string, object> fileLocks = new();

    private void Load()
    {
        lock (fileLocks.GetOrAdd(path, _ => new object()))
        {
            try
            {
                // A missing file leaves the current in-memory values untouched, and a file holding
                // the literal null gives an empty dictionary.
                if (File.Exists(path))
                    values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? new();
            }
            catch (JsonException)
            {
                // Corrupt tray preferences fall back to safe built-ins. They are
                // not security state.
                values = new();
            }
            catch (IOException) { /* leave in-memory defaults */ }
        }
    }

    private void Persist()
    {
        // The directory is created before the file lock is taken, so the temporary file has a
        // directory to land in.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        lock (fileLocks.GetOrAdd(path, _ => new object()))
        {
            // A fresh name on each call keeps concurrent writers from sharing one temporary file.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    File.WriteAllText(temporary, JsonSerializer.Serialize(values));
                    File.Move(temporary, path, overwrite: true);
                    return;
                }
                catch (IOException) when (attempt < 2)
                {
                    // There are up to three attempts in total, with a 20 ms wait after each of the
                    // first two failures. After the third, the temporary file is removed and the
                    // method returns without throwing, leaving the file as it was.
                    Thread.Sleep(20);
                }
                catch (IOException)
                {
                    try { File.Delete(temporary); } catch (IOException) { /* best effort */ }
                    return;
                }
            }
        }
    }
}

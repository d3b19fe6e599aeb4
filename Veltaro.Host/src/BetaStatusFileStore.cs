/*
 * Persists the checker's three slots as one JSON object. The file is loaded lazily on the first
 * Read or Write and rewritten in full on every Write. A malformed file is treated as empty, and a
 * reparse point raises IOException. gate serializes all access.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Veltaro.Host;

// Keeps the checker's values in a JSON file in the agent's state directory.
public sealed class BetaStatusFileStore : IBetaStatusStore
{
    static readonly string[] Slots = ["envelope", "highWater", "firstLaunch"];

    private readonly string path;
    private readonly object gate = new();
    private Dictionary<string, string> values = new();
    private bool loaded;

    public BetaStatusFileStore(string? path = null)
    {
        this.path = path ?? Path.Combine(HookProtocol.StateDirectory, "beta-status.json");
    }

    public string? Read(string slot)
    {
        lock (gate)
        {
            Load();
            return values.TryGetValue(slot, out var value) ? value : null;
        }
    }

    public void Write(string slot, string? value)
    {
        lock (gate)
        {
            Load();
            if (value is null)
            {
                values.Remove(slot);
            }
            else
            {
                values[slot] = value;
            }
            var document = new JsonObject();
            // Only the known slots are serialized, in a fixed order; a value under any other name
            // stays in memory but is not saved.
            foreach (var name in Slots)
            {
                if (values.TryGetValue(name, out var held))
                {
                    document[name] = held;
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, document.ToJsonString(Json.NoSpaces));
        }
    }

    private void Load()
    {
        if (loaded)
        {
            return;
        }
        // loaded is set before the checks, so after a missing file, a parse failure or the
        // IOException below, later calls keep what is in memory and do not read the file again.
        loaded = true;
        if (!File.Exists(path))
        {
            return;
        }
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Beta status file is a reparse point");
        }
        try
        {
            if (JsonNode.Parse(File.ReadAllBytes(path)) is JsonObject document)
            {
                foreach (var slot in Slots)
                {
                    // Slots that are absent or null in the file stay unset, so Read returns null
                    // for them.
                    if ((string?)document[slot] is { } text)
                    {
                        values[slot] = text;
                    }
                }
            }
        }
        catch (JsonException)
        {
            values = new();
        }
    }
}

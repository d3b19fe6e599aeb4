using System.Text.Json;
using System.Text.Json.Nodes;
namespace Veltaro.Host;

/// <summary>The hosted service one signed-in account syncs against.</summary>
public interface ISyncTransport
{
    /// <summary>
    /// Every call names a version; Write answers with a snapshot, just as Read does.
    /// </summary>
    Task<SyncSnapshot> Read(string version);
    Task<SyncSnapshot> Write(SyncDocument document, string version);
    Task Delete(string version);
}

/// <summary>One sync code on this machine.</summary>
public interface ISyncCodeStore
{
    /// <summary>
    /// Load may return null, so callers must handle a machine with no stored code.
    /// </summary>
    SyncCode? Load();
    void Save(SyncCode code);
    void Remove();
}

/// <summary>The registered writable settings: every rule, their values and defaults, and
/// an apply entry point for one synced document.</summary>
public interface ISyncedSettings
{
    IReadOnlyList<SettingsRule> Rules { get; }
    Dictionary<string, JsonNode?> Values();
    Dictionary<string, JsonNode?> Defaults();
    /// <summary>
    /// The values arrive as a read-only view, so Apply cannot edit the caller's dictionary through
    /// it.
    /// </summary>
    void Apply(IReadOnlyDictionary<string, JsonNode?> values);
    /// <summary>
    /// Raised without arguments; handlers read Values() again to see what changed.
    /// </summary>
    event Action? Changed;
}

/// <summary>Exactly one kind per rule.</summary>
public enum SettingsRuleKind { Boolean, Number, Integer, Choice, Delegated }

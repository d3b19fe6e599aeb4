/*
 * Adapts an AppSettingsStore to the sync host's ISyncedSettings contract. Rules are projected once
 * from SettingsFile.Rules. Values and defaults are filtered through SettingsTransfer.Exportable.
 * Incoming values are wrapped in a settings document and written back to the store through
 * SettingsTransfer.Apply. Change notifications come straight from the store.
 */
using System.Text.Json.Nodes;
using Veltaro.Host;

namespace Veltaro.App;

/// <summary>
/// Exposes the app's settings to the sync host, with every settings file rule
/// marked <see cref="SettingsRuleKind.Delegated"/>.
/// </summary>
public sealed class AppSettingsSync : ISyncedSettings
{
    /// <summary>
    /// Passed to Apply so that synced values in any category are accepted.
    /// </summary>
    static readonly SettingsFileCategory[] AllCategories = Enum.GetValues<SettingsFileCategory>();

    /// <summary>The wire-settings routing table, projected from the settings file rules.</summary>
    public static IReadOnlyList<SettingsRule> SyncRules { get; } =
        [.. SettingsFile.Rules.Select(rule => new SettingsRule
        {
            WireKey = rule.WireKey, StoreKey = rule.StoreKey,
            Kind = SettingsRuleKind.Delegated, Category = SettingsFile.WireName(rule.Category),
            Validator = (JsonNode value) => SettingsFile.Validate(rule, value),
        })];

    AppSettingsStore store;

    public AppSettingsSync(AppSettingsStore store) => this.store = store;

    public IReadOnlyList<SettingsRule> Rules => SyncRules;

    public Dictionary<string, JsonNode> Values() => SettingsTransfer.Exportable(store.Resolved());

    public Dictionary<string, JsonNode> Defaults() => SettingsTransfer.Exportable(AppSettingsKeys.Defaults);

    public void Apply(IReadOnlyDictionary<string, JsonNode> values)
    {
        // The document is tagged "sync" with the current UTC time, and Apply gets the same "sync"
        // label as its appVersion.
        var document = SettingsFile.Document(values, "sync", DateTimeOffset.UtcNow);
        SettingsTransfer.Apply(document, AllCategories,
            (key, value) => store.Set(key, value), store.Raw(), appVersion: "sync");
    }

    public event Action? Changed
    {
        add => store.Changed += value;
        remove => store.Changed -= value;
    }
}

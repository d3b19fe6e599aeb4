using System.Text.Json.Nodes;

namespace Veltaro.App;

/// <summary>
/// Defaults corrections for stores written before a default flipped.
/// </summary>
public static class SettingsMigrations
{
    /// <summary>
    /// Sets restore-on-quit to <see langword="true"/> whenever a value is stored
    /// for it that is not already <see langword="true"/>.
    /// </summary>
    public static void ForceRestoreOnQuit(AppSettingsStore store)
    {
        var stored = store.Get("restoreOnQuit");
        // A missing value is left missing; anything stored that isn't the JSON boolean true,
        // including non-boolean JSON, is overwritten.
        if (stored is not null
            && (stored as JsonValue is not { } value
                || !(value.TryGetValue<bool>(out var restore) && restore)))
        {
            store.Set("restoreOnQuit", JsonValue.Create(true)!);
        }
    }
}

using System.Threading.Tasks;

namespace Veltaro.App;

/// <summary>Login-startup state wrapping <see cref="StartupEntryState"/>: on/off by our own Startup-folder entry or the user's Task Manager Startup-apps toggle, off by default.</summary>
public sealed record LaunchAtLoginState(StartupEntryState State)
{
    /// <summary>The switch position.</summary>
    public bool Enabled => State is StartupEntryState.Enabled or StartupEntryState.EnabledByPolicy;

    /// <summary>Whether the switch can toggle freely (not overridden by the user or by policy).</summary>
    public bool CanToggle => State is StartupEntryState.Enabled or StartupEntryState.Disabled;

    /// <summary>Why the switch is held where it is, or null when the app controls it.</summary>
    public string? Explanation => State switch
    {
        StartupEntryState.DisabledByUser => "Turned off in Task Manager › Startup apps",
        StartupEntryState.DisabledByPolicy => "Turned off by your organization",
        StartupEntryState.EnabledByPolicy => "Turned on by your organization",
        _ => null
    };
}

/// <summary>Seam over login-startup state so the view-model can be tested without Task Manager shell state or Startup-folder file IO.</summary>
public interface IStartupEntryStore
{
    /// <summary>Asynchronous current-state query; by default Enabled when an entry exists, else Disabled.</summary>
    System.Threading.Tasks.ValueTask<StartupEntryState> GetStateAsync()
        => System.Threading.Tasks.ValueTask.FromResult(Get() is null ? StartupEntryState.Disabled : StartupEntryState.Enabled);

    /// <summary>The <c>Run</c> value payload, or null when absent.</summary>
    string? Get();

    /// <summary>Write/overwrite the <c>Run</c> value with the given command.</summary>
    void Set(string command);

    /// <summary>Delete the <c>Run</c> value; an already-absent value is fine.</summary>
    void Remove();

    /// <summary>Asynchronous enable path; by default runs the synchronous <see cref="Set"/>.</summary>
    System.Threading.Tasks.ValueTask SetAsync(string command)
    {
        // The default wraps the synchronous Set, so a store needs to override it only for real
        // asynchronous IO.
        Set(command);
        return System.Threading.Tasks.ValueTask.CompletedTask;
    }

    /// <summary>Asynchronous disable path; by default runs the synchronous <see cref="Remove"/>.</summary>
    System.Threading.Tasks.ValueTask RemoveAsync()
    {
        // The default wraps the synchronous Remove, so a removal that is already absent is not an
        // error here either.
        Remove();
        return System.Threading.Tasks.ValueTask.CompletedTask;
    }
}

/// <summary>Login-startup toggle: on/off by our own Startup-folder entry or the user's Task Manager Startup-apps toggle, off by default.</summary>
public sealed class LaunchAtLogin
{
    private IStartupEntryStore _store;

    public LaunchAtLogin(IStartupEntryStore store)
    {
        _store = store;
    }

    /// <summary>Whether Veltaro is set to start at login (the Startup-folder entry's presence).</summary>
    public bool Enabled => _store.Get() is not null;

    /// <summary>Turn start-at-login on, writing the Startup-folder launch of <paramref name="command"/>, or off, removing our entry.</summary>
    public void Set(bool enabled, string command)
    {
        // Writes our entry only; a Task Manager or policy override can still keep startup off, so
        // check GetStateAsync for the state that takes effect.
        if (enabled)
        {
            _store.Set(command);
        }
        else
        {
            _store.Remove();
        }
    }

    /// <summary>Typed login-startup state.</summary>
    public async Task<LaunchAtLoginState> GetStateAsync()
    {
        // The state comes from the store's full query, unlike Enabled, which only checks whether
        // our entry exists.
        return new LaunchAtLoginState(await _store.GetStateAsync());
    }

    /// <summary>Enables or disables start-at-login, then returns the refreshed state.</summary>
    public async Task<LaunchAtLoginState> SetAsync(bool enabled, string command)
    {
        if (enabled)
        {
            await _store.SetAsync(command);
        }
        else
        {
            await _store.RemoveAsync();
        }

        // Reads the state back after the write, because an override can keep it different from
        // what was requested.
        return await GetStateAsync();
    }
}

/// <summary>String-valued Veltaro/update-channel preference store persisted in app-settings.json.</summary>
public sealed class PrefsUpdateSettings : Veltaro.Host.IUpdateSettings
{
    private AppSettingsStore _prefs;

    public PrefsUpdateSettings(AppSettingsStore prefs)
    {
        _prefs = prefs;
    }

    public string GetString(string key)
    {
        // A missing key, a non-string value or a null string all come back as "", never null.
        return _prefs.Get(key) is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) ? (s ?? "") : "";
    }

    public void SetString(string key, string value)
    {
        // A null value removes the key instead of storing a JSON null.
        _prefs.Set(key, value is null ? null : System.Text.Json.Nodes.JsonValue.Create(value));
    }
}

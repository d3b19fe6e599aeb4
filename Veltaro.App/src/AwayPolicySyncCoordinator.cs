/*
 * Keeps installed agent hooks in step with the away settings. Each prefs change first pushes the
 * prefs into the runtime through SyncRuntime, then ReconcileHooks compares the effective away
 * state and the sorted enabled-agent list with the last pair it saw, and calls the regenerate
 * callback only when either one differs. The constructor syncs once and records the starting pair,
 * so a later call with nothing changed does nothing.
 */
using Veltaro.Host;

namespace Veltaro.App;

/// Shared prefs+policy sync: one pure seam, reused by the settings Switches pane and live tests.
public sealed class AwayPolicySyncCoordinator
{
    private readonly AppSettingsStore prefs;
    private readonly AwayRuntime? away;
    private readonly Action<bool>? regenerateHooks;
    private bool prevAwayOn;
    private string prevAwayAgents;
    private bool reconciling;

    public AwayPolicySyncCoordinator(
        AppSettingsStore prefs,
        AwayRuntime? away,
        Action<bool>? regenerateHooks = null)
    {
        this.prefs = prefs;
        this.away = away;
        // With no callback given, regeneration runs on the thread pool and is not awaited.
        this.regenerateHooks = regenerateHooks ?? (active => Task.Run(() => AwaySettingsModel.RegenerateInstalledHooks(prefs, awayActive: active)));
        AwaySettingsModel.SyncRuntime(prefs, away);
        prevAwayOn = EffectiveAwayOn(prefs, away);
        prevAwayAgents = AgentsKey(prefs);
    }

    public void OnPrefsChanged()
    {
        AwaySettingsModel.SyncRuntime(prefs, away);
        ReconcileHooks();
    }

    /// Re-applies the gate after an authoritative away-policy refresh (health/diagnostics), without touching prefs.
    public void ReconcileHooks()
    {
        // If the regenerate callback calls back into OnPrefsChanged or ReconcileHooks on the same
        // thread, the nested call returns at once.
        if (reconciling) return;
        reconciling = true;
        try
        {
            var now = EffectiveAwayOn(prefs, away);
            var key = AgentsKey(prefs);
            // Sorting makes the key order-free: enabled agents codex and claude-code always give
            // the key "claude-code,codex", so reordering them does not regenerate hooks.
            if (now == prevAwayOn && key == prevAwayAgents) return;
            prevAwayOn = now;
            prevAwayAgents = key;
            regenerateHooks!(now);
        }
        finally { reconciling = false; }
    }

    /// <summary>
    /// This is false when there is no runtime. Otherwise the runtime must be active and both the
    /// runtime's allowed flag and the stored pref must allow it.
    /// </summary>
    private static bool EffectiveAwayOn(AppSettingsStore prefs, AwayRuntime? away) =>
        away?.IsAwayActive == true && (away.AllowedOnThisPc && AwaySettingsModel.GetAllowedOnThisPc(prefs));

    private static string AgentsKey(AppSettingsStore prefs) =>
        string.Join(",", AwaySettingsModel.GetEnabledAgents(prefs).OrderBy(x => x, StringComparer.Ordinal));
}

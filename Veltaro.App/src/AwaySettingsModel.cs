using System.Text.Json.Nodes;
using Veltaro.Host;
using System.Text.Json;

namespace Veltaro.App;

/// Pure (unit-testable without WinUI) model behind the Away section of ConnectedSettingsWindow:
/// window-mode resolution, pref read/write with clamping, hook-settings sync, policy sync,
/// and hook regeneration.
public static class AwaySettingsModel {
    /// <summary>
    /// Unverified is reached only when signed in and not entitled but the check itself failed, so a
    /// failed check is never shown as Unsubscribed.
    /// </summary>
    public enum AwaySettingsMode { SignedOut, Unsubscribed, Active, Unverified }

    /// For the four-mode Switches pane. `unavailable` should be an entitlement check failure such as timeout/network/5xx.
    public static AwaySettingsMode ResolveMode(bool signedIn, bool entitled, bool unavailable = false) =>
        !signedIn ? AwaySettingsMode.SignedOut : entitled ? AwaySettingsMode.Active : unavailable ? AwaySettingsMode.Unverified : AwaySettingsMode.Unsubscribed;

    /// The single "away feature is effectively on" predicate, two inputs at every call site.
    public static bool IsAwayActive(bool signedIn, bool entitled) => signedIn && entitled;

    /// The window-activation re-check gate: runs only on a FRESH activation while signed in.
    public static bool ShouldRefreshEntitlementOnFocus(bool activated, bool wasDeactivated, bool signedIn) =>
        activated && wasDeactivated && signedIn;

    /// Away prefs as raw JSON numbers. Defaults: ceiling 600s, every supported agent enabled.
    public static int GetHoldCeilingSeconds(AppSettingsStore prefs)
    {
        // Stored numbers may come back as int, long, double or a raw JsonElement depending on how
        // the value was parsed, so each form is tried before falling back to the default.
        if (prefs.Get("veltaro.away.holdCeilingSeconds") is JsonValue n)
        {
            if (n.TryGetValue<int>(out var i)) return AwayHoldCeilingChoice.Clamp(i);
            if (n.TryGetValue<long>(out var l)) return AwayHoldCeilingChoice.Clamp(l);
            if (n.TryGetValue<double>(out var d)) return AwayHoldCeilingChoice.Clamp(d);
            if (n.TryGetValue<JsonElement>(out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var ed))
                return AwayHoldCeilingChoice.Clamp(ed);
        }
        // A missing key, a non-number or any other JSON kind yields the 600 second default.
        return 600;
    }

    public static readonly (string Id, string Label)[] SupportedAgents = [
        ("claude-code", "Claude Code"), ("zcode", "ZCode"), ("codex", "Codex")];
    private static readonly HashSet<string> SupportedAgentIds = [.. SupportedAgents.Select(a => a.Id)];

    /// <summary>
    /// An empty stored array means no agents are enabled; only a missing or non-array value
    /// restores the all-agents default.
    /// </summary>
    public static HashSet<string> GetEnabledAgents(AppSettingsStore prefs)
    {
        if (prefs.Get("veltaro.away.enabledAgents") is JsonArray arr)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in arr)
            {
                // Unknown ids are dropped on read, so an id removed from SupportedAgents
                // disappears from the set without a migration.
                if (item is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) && SupportedAgentIds.Contains(s)) set.Add(s);
            }
            return set;
        }
        // A fresh set is returned each call, so callers may mutate it without touching
        // SupportedAgentIds.
        return new HashSet<string>(SupportedAgentIds, StringComparer.Ordinal);
    }

    public static void SetHoldCeilingSeconds(AppSettingsStore prefs, int seconds) =>
        prefs.Set("veltaro.away.holdCeilingSeconds", JsonValue.Create(AwayHoldCeilingChoice.Clamp(seconds))!);

    /// <summary>
    /// The whole array is rewritten in ordinal order, so the stored value does not depend on toggle
    /// order. An agentId outside SupportedAgents is written but filtered out on the next read.
    /// </summary>
    public static void SetAgentEnabled(AppSettingsStore prefs, string agentId, bool enabled)
    {
        var set = GetEnabledAgents(prefs);
        if (enabled) set.Add(agentId); else set.Remove(agentId);
        var arr = new JsonArray();
        foreach (var id in set.OrderBy(x => x, StringComparer.Ordinal)) arr.Add(JsonValue.Create(id)!);
        prefs.Set("veltaro.away.enabledAgents", arr);
    }

    /// Default true (least-surprise on new/unset setups).
    public static bool GetAllowedOnThisPc(AppSettingsStore prefs) =>
        prefs.Get("veltaro.away.allowedOnThisPc") is JsonValue v && v.TryGetValue<bool>(out var b) ? b : true;

    public static void SetAllowedOnThisPc(AppSettingsStore prefs, bool allowed) =>
        prefs.Set("veltaro.away.allowedOnThisPc", JsonValue.Create(allowed)!);

    /// Pushes prefs -> AwayHookSettings/AwayRuntime (session start + every success-path sync).
    public static void SyncRuntime(AppSettingsStore prefs, AwayRuntime? away)
    {
        var allowed = GetAllowedOnThisPc(prefs);
        // The runtime is told about the PC policy before IsAwayActive is read, so the effective
        // flag reflects it.
        away?.SetAllowedOnThisPc(allowed);          // policy floor applied at the runtime seam
        // With no runtime, away is always off for the hooks, whatever the prefs say.
        var effective = (away?.IsAwayActive == true) && allowed;

        var ceiling = GetHoldCeilingSeconds(prefs);
        var agents = GetEnabledAgents(prefs);
        AwayHookSettings.Configure(effective, ceiling, agents);
        away?.UpdatePolicy(ceiling, agents);
    }

    /// Regenerates the installed Claude Code and ZCode hooks for the current away state. A missing helper
    /// skips the work; a failure leaves that agent's existing hooks in place.
    /// `awayActive` defaults to `AwayHookSettings.Enabled`; pass an explicit value when the caller already decided.
    public static void RegenerateInstalledHooks(
        AppSettingsStore? prefs = null,
        string? claudeDir = null,
        string? zcodeConfig = null,
        string? helperPath = null,
        bool? awayActive = null)
    {
        var claude = claudeDir ?? ClaudeHooks.ConfigDirectory;
        var zcode = zcodeConfig ?? AgentHooks.ConfigPath("zcode");
        var helper = helperPath ?? ClaudeHooks.HelperPath;
        // Without the helper executable the hooks could not point at anything, so nothing is
        // touched.
        if (!File.Exists(helper)) return;
        var away = awayActive ?? AwayHookSettings.Enabled;

        // A null prefs passes null, leaving the away flag to the hook code rather than forcing it
        // off per agent.
        var away2 = prefs is null ? (bool?)null : (away && GetEnabledAgents(prefs).Contains("claude-code"));
        var away3 = prefs is null ? (bool?)null : (away && GetEnabledAgents(prefs).Contains("zcode"));
        // Only already-installed hooks are rewritten; a NotInstalled agent is never installed
        // here. Exceptions are swallowed so a ZCode update still runs after a Claude failure.
        try { var c = ClaudeHooks.CheckStatus(claude, helper, HookVariants.Current, awayHold: away2); if (c.Kind != IntegrationStatusKind.NotInstalled) ClaudeHooks.Edit(claude, helper, true, awayHold: away2); } catch { }
        try { var c = AgentHooks.CheckStatus("zcode", zcode, helper, HookVariants.Current, awayHold: away3); if (c.Kind != IntegrationStatusKind.NotInstalled) AgentHooks.Edit("zcode", zcode, helper, true, awayHold: away3); } catch { }
    }
}

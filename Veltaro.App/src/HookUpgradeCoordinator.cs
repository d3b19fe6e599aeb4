using Veltaro.Host;

namespace Veltaro.App;

/// <summary>One agent's upgrade attempt: upgraded, or the error that stopped it.</summary>
public sealed record HookUpgradeResult(string AgentId, bool Upgraded, string? Error = null);

/// <summary>
/// Rewrites outdated hooks of enabled agents, once per agent until that agent is switched off and
/// on again, so a failing upgrade is not retried on every settings change.
/// </summary>
public sealed class HookUpgradeCoordinator
{
    private readonly Func<string, bool> enabled;
    private readonly Func<string, IntegrationStatus> status;
    private readonly Func<string, string> upgrade;
    private readonly HashSet<string> tried = new(StringComparer.Ordinal);

    public HookUpgradeCoordinator(Func<string, bool> enabled, Func<string, IntegrationStatus> status,
        Func<string, string> upgrade)
    {
        this.enabled = enabled;
        this.status = status;
        this.upgrade = upgrade;
    }

    /// <summary>Nothing is edited when this build leaves agent configs alone at launch, or while
    /// the account does not allow use.</summary>
    public IReadOnlyList<HookUpgradeResult> UpgradeOutdated(IEnumerable<string> ids, bool upgradesAtLaunch,
        bool accountAllowsUse)
    {
        var results = new List<HookUpgradeResult>();
        if (!upgradesAtLaunch || !accountAllowsUse) return results;
        foreach (var id in ids)
        {
            if (!enabled(id) || tried.Contains(id) || !status(id).IsOutdated) continue;
            tried.Add(id);
            try
            {
                upgrade(id);
                results.Add(new(id, true));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
                                          or System.Text.Json.JsonException)
            {
                results.Add(new(id, false, e.Message));
            }
        }
        return results;
    }

    /// <summary>The agent gets another upgrade attempt.</summary>
    public void ResetTried(string id) => tried.Remove(id);
}

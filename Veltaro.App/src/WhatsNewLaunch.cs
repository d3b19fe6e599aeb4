using Veltaro.Host;

namespace Veltaro.App;

/// <summary>
/// Decides, per launch, whether "What's new" is announced: the version that ran last time is read
/// once and replaced by this one, and the shown marker is the version whose note was seen.
/// </summary>
public sealed class WhatsNewLaunch
{
    private readonly AppSettingsStore prefs;
    private readonly string version;
    private readonly bool updated;
    private readonly string? lastRunVersion;

    public WhatsNewLaunch(AppSettingsStore prefs, string version, bool updated)
    {
        this.prefs = prefs;
        this.version = version;
        this.updated = updated;
        // Read before it is overwritten, so this launch still sees the upgrade.
        lastRunVersion = prefs.GetString(AppSettingsKeys.LastRunVersion);
        prefs.Set(AppSettingsKeys.LastRunVersion, version);
    }

    public WhatsNewDecision Decision(BetaStatusDocument? document) => WhatsNewDecision.Evaluate(
        updated, lastRunVersion, version, prefs.GetString(AppSettingsKeys.WhatsNewShownVersion), document);

    /// <summary>The running version's note was seen; it is not announced again.</summary>
    public void MarkShown() => prefs.Set(AppSettingsKeys.WhatsNewShownVersion, version);
}

using Veltaro.Host;

namespace Veltaro.App;

/// <summary>The post-swap decision: which panel to show on the first launch after an
/// update swap.</summary>
public sealed record UpdateRelaunchDecision(
    UpdateRelaunchKind Kind,
    string Target = "",
    string Running = "",
    UpdateInstallOutcome? Outcome = null)
{
    /// <summary>
    /// Shared result for every case that shows no panel.
    /// </summary>
    public static readonly UpdateRelaunchDecision None = new(Kind: UpdateRelaunchKind.None);

    /// <summary>Evaluated once, at startup, before any update check. `pendingVersion` is
    /// the version named by the updater's pending receipt.</summary>
    public static UpdateRelaunchDecision Evaluate(
        string? pendingVersion,
        string runningVersion,
        UpdateInstallOutcome? outcome)
    {
        // A null or empty receipt version means no swap was pending, so no panel is shown.
        if (pendingVersion is not { Length: > 0 } target)
            return None;
        // The running build matches the receipt target, so the swap took effect; that check comes
        // before the age test.
        if (target == runningVersion)
            return new UpdateRelaunchDecision(UpdateRelaunchKind.Updated, target, runningVersion, outcome);

        // A target older than the running build: nothing to report.
        if (BetaStatus.VersionIsOlder(target, runningVersion))
            return None;
        // A newer target not yet running: a Restart outcome means the swap is staged and waits for
        // a restart, anything else reports it as not updated.
        return outcome is { Kind: UpdateInstallOutcomeKind.RestartRequired }
            ? new UpdateRelaunchDecision(UpdateRelaunchKind.RestartRequired, target, runningVersion, outcome)
            : new UpdateRelaunchDecision(UpdateRelaunchKind.NotUpdated, target, runningVersion, outcome);
    }
}

/*
 * Builds the production design state from a hub summary and formats counts capped at two digits.
 */
namespace Veltaro.Render.Keypad;

/// <summary>Production adapter from backend summaries to the accepted design state.</summary>
public sealed record HubDesignStudy(string Direction, string TargetName, string Destination, bool Remote, string EmptyName, bool Production)
{
    /// <summary>
    /// The target name falls back from the global target to the waiting target to the first waiting
    /// name; EmptyName is set only when the active topic is empty and nothing waits.
    /// </summary>
    public static HubDesignStudy ProductionOf(Veltaro.Sessions.HubSummary summary)
        => new("urgency", summary.GlobalTarget?.DisplayName ?? summary.WaitingTarget?.Name
            ?? summary.FirstWaitingName, summary.WaitingTarget?.Destination ?? "", summary.GlobalTarget?.RemoteHost != null
            || summary.WaitingTarget?.IsRemote == true, summary.ActiveTopicEmpty && summary.WaitingCount == 0 ? summary.ActiveTopicName : null, true);
    /// <summary>
    /// 100 becomes "99+".
    /// </summary>
    public static string Count(int n) => n <= 99 ? n.ToString() : "99+";
}

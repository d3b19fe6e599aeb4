namespace Veltaro.Host;

/// <summary>
/// Download progress: plain value data so the UI pane only paints what it's handed.
/// </summary>
/// <param name="Received">Bytes written so far.</param>
/// <param name="Total">The installer's size in bytes.</param>
public readonly record struct UpdateDownloadProgress(long Received, long Total);

/// <summary>
/// Throttles periodic reports to ~10/s for display responsiveness without flooding the UI
/// thread.
///
/// <para>The clock comes in as a function (the host passes the tick clock). The first
/// call to Due is always due, and the caller's obligation is simply: report the first and
/// last unconditionally, everything else through Due.</para>
/// </summary>
public sealed class UpdateProgressThrottle
{
    private readonly Func<long> clockMs;

    /// <summary>The minimum interval between throttled reports.</summary>
    public const long IntervalMs = 100; // ~10/s: smooth to the eye, harmless to a UI thread

    /// <summary>
    /// long.MinValue is the sentinel for "nothing reported yet", which makes the first Due call
    /// true.
    /// </summary>
    private long last = long.MinValue;

    /// <summary>
    /// The clock is injected so tests can drive it; the download defaults to
    /// Environment.TickCount64.
    /// </summary>
    public UpdateProgressThrottle(Func<long> clockMs) => this.clockMs = clockMs;

    /// <summary>Whether a throttled report is owed now, recording
    /// the report when it is due.</summary>
    public bool Due()
    {
        long now = clockMs();
        // The unchecked subtraction lets a clock that wraps still give a small positive difference
        // instead of throwing. A reading that steps backwards gives a negative difference, which
        // stays not due until the clock catches up.
        if (last != long.MinValue && unchecked(now - last) < IntervalMs) return false;
        last = now;
        return true;
    }

    /// <summary>An unthrottled report just happened (the first, or the last) — restart the
    /// clock so throttled reports continue from it.</summary>
    public void Reported() => last = clockMs();
}

/// <summary>A progress report for the update pane: the stage, and for a download the
/// bytes received and the total.</summary>
/// <param name="Phase">The stage the update is on.</param>
/// <param name="Received">Bytes written so far.</param>
/// <param name="Total">The installer's size in bytes.</param>
public readonly record struct UpdateProgressReport(
    UpdateProgressPhase Phase, long Received = 0, long Total = 0);

using Veltaro.Host;

namespace Veltaro.App;

/// <summary>
/// Where the updating window is.
/// </summary>
public enum UpdateWindowPhase
{
    /// <summary>
    /// Idle is the state after Reset, before any move; Restarting and Failed are final until the
    /// next Reset.
    /// </summary>
    Idle,
    Downloading,
    Verifying,
    Installing,
    Restarting,
    Failed
}

/// <summary>
/// What the window has shown so far, and which moves are legal:
/// Idle → Downloading or Verifying, Downloading → Verifying → Installing → Restarting.
/// A failure can be recorded from any phase.
/// </summary>
public sealed class UpdateProgressState
{
    /// <summary>
    /// Changed only through Reset, To and Fail, which keeps the order of the phases.
    /// </summary>
    public UpdateWindowPhase Phase { get; private set; }

    /// <summary>The determinate Download fraction, 0..1; null while the length is unknown.</summary>
    public double? Fraction { get; private set; }

    /// <summary>
    /// Received and Total are bytes; Total is 0 while the length is unknown.
    /// </summary>
    public long Received { get; private set; }

    public long Total { get; private set; }

    /// <summary>
    /// Empty means the target isn't known yet, and the copy falls back to generic wording.
    /// </summary>
    public string Version { get; private set; } = "";

    /// <summary>
    /// Raw host text, cleaned up only when shown.
    /// </summary>
    public string Reason { get; private set; } = "";

    /// <summary>
    /// Begins a new attempt, the only way back to Idle, and clears everything left by the last one.
    /// </summary>
    public void Reset(string version)
    {
        // Every field is reset so an earlier failure or fraction can't leak into the new attempt.
        Phase = UpdateWindowPhase.Idle;
        Fraction = null;
        Received = 0;
        Total = 0;
        Reason = "";
        Version = version;
    }

    /// <summary>
    /// Moves to the next phase when the move is legal. Idle is reached only by
    /// <see cref="Reset"/>, and no move leaves Restarting or Failed.
    /// </summary>
    public bool To(UpdateWindowPhase next)
    {
        // Idle may jump straight to Verifying when there is nothing to download.
        var allowed = (Phase, next) switch
        {
            (UpdateWindowPhase.Idle, UpdateWindowPhase.Downloading) => true,
            (UpdateWindowPhase.Idle, UpdateWindowPhase.Verifying) => true,
            (UpdateWindowPhase.Downloading, UpdateWindowPhase.Verifying) => true,
            (UpdateWindowPhase.Verifying, UpdateWindowPhase.Installing) => true,
            (UpdateWindowPhase.Installing, UpdateWindowPhase.Restarting) => true,
            _ => false
        };
        // A refused move leaves every field unchanged, so repeated or late events are harmless.
        if (!allowed) return false;

        Phase = next;
        // Only downloading has a determinate bar; other phases must not show a stale fraction.
        if (next != UpdateWindowPhase.Downloading) Fraction = null;
        return true;
    }

    /// <summary>
    /// Allowed from any phase, including a second Fail, which only replaces the reason; Received
    /// and Total stay.
    /// </summary>
    public void Fail(string reason)
    {
        Phase = UpdateWindowPhase.Failed;
        Fraction = null;
        Reason = reason;
    }

    /// <summary>
    /// Records download progress while downloading. An unknown length leaves the fraction
    /// unset; otherwise received bytes are held to the declared length and the fraction
    /// never moves backwards.
    /// </summary>
    public void Bytes(long received, long total)
    {
        // Late progress events after the download has ended are ignored.
        if (Phase != UpdateWindowPhase.Downloading) return;
        // A zero or negative length means unknown: the bar turns indeterminate and Received just
        // records the count.
        if (total <= 0)
        {
            Fraction = null;
            Received = Math.Max(0, received);
            Total = 0;
            return;
        }

        // Bytes beyond the declared total count as the total, so 60 of 55 MB reads as 55 of 55 MB.
        var capped = Math.Clamp(received, 0, total);
        var fraction = (double)capped / total;
        // A smaller fraction, say from a restarted transfer, is dropped so the bar never moves
        // backwards; Received and Total keep their last shown values too.
        if (Fraction is { } shown && fraction < shown) return;
        Fraction = fraction;
        Received = capped;
        Total = total;
    }
}

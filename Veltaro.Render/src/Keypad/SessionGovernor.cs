using Veltaro.Sessions;

namespace Veltaro.Render.Keypad;

/// <summary>The session-bar governor: picks the level a packet is painted at, holds it for the same session and
/// state, and releases it one level at a time once the lower level has kept fitting.</summary>
public sealed class SessionGovernor
{
  public const double ReleaseWindow = 2.0;                   // seconds the lower level must keep fitting
  public const double ReleaseSpacing = 0.25;                 // seconds between two level changes
  private double changedT = double.NegativeInfinity, lowerFailedT = double.NegativeInfinity;
  private string? uid; private OrbState? state; private int held;

  /// <summary>The level of the last decision.</summary>
  public int Level { get; private set; }

  /// <summary>The level the last decision wanted.</summary>
  public int Needed { get; private set; }

  /// <summary>Forgets the held level and its session.</summary>
  public void Reset() { held = 0; this.uid = null; this.state = null; Level = 0; Needed = 0; }

  /// <summary>Whether a level is held for this session and state.</summary>
  public bool Holds(string? u, OrbState st) => held > 0 && this.uid == u && this.state == st;

  /// <summary>The level to paint at time t: 0 when the full-light layout fits, -1 when no level up to 50 fits.
  /// A held level drops by one once the lower level has fit for ReleaseWindow seconds and ReleaseSpacing has passed
  /// since the last change; a new session or state starts unheld.</summary>
  public int Step(string? u, OrbState st, double t, bool fullLightFits, Func<int, bool> packetFits)
  {
    void Hold(int level)
    {
      held = level;
      this.changedT = t;
      this.lowerFailedT = t;
      Level = level;
      Needed = level;
    }

    // A different session or state drops any held level, so each starts unheld and re-searches
    // from level 1.
    if (u != this.uid || this.state != st) { this.uid = u; this.state = st; held = 0; }
    var current = held;
    if (current <= 0)
    {
      // Unheld and the full-light layout fits: nothing is held, so the next call re-evaluates from
      // scratch.
      if (fullLightFits) { Level = 0; Needed = 0; return 0; }
      for (var level = 1; level <= 50; level++)
        if (packetFits(level)) { Hold(level); return level; }
      // Needed 51 signals that no level up to 50 fits.
      Level = 0; Needed = 51;
      return -1;
    }

    // Any failure of the lower level restarts the release window, so it must fit continuously for
    // ReleaseWindow seconds.
    var lowerFits = packetFits(current - 1);
    if (!lowerFits) this.lowerFailedT = t;
    // Hold also resets both timers, so releases happen at most one level per window, e.g. 3 to 2
    // at t=2, then 2 to 1 no earlier than t=4.
    if (lowerFits && t - this.lowerFailedT >= ReleaseWindow && t - this.changedT >= ReleaseSpacing)
    {
      Hold(current - 1);
      return current - 1;
    }
    if (packetFits(current))
    {
      Level = current;
      // Needed reports the lower level when it fits but the window or spacing has not yet passed.
      Needed = lowerFits ? current - 1 : current;
      return current;
    }
    // The held level no longer fits, so the search climbs upward from it immediately, with no
    // hold-off.
    for (var level = current + 1; level <= 50; level++)
      if (packetFits(level)) { Hold(level); return level; }
    Level = current; Needed = 51;
    return -1;
  }
}

namespace Veltaro.PhonePad.Relay;

/// <summary>
/// A sample of the pad's own presence: whether the display went away and whether
/// the user is away (display away, or no input within the configured window).
/// </summary>
public sealed record AwayPresenceState(
    bool IsDisplayAway, double IdleSeconds, bool IsAway, DateTimeOffset EvaluatedAt);

/// <summary>
/// Presence bookkeeping for the pad's away-push gate.
/// </summary>
public sealed class AwayPresenceMonitor
{
    /// <summary>
    /// All three values are in seconds.
    /// </summary>
    public const double DefaultPresentWindow = 30.0;
    public const double ActivePollInterval = 2.0;
    public const double IdlePollInterval = 10.0;

    public double PresentWindow { get; }
    private readonly IAwayIdleTimeSource idleSource;
    private readonly Func<DateTimeOffset> now;
    private readonly object gate = new();
    private bool displayAway;
    private AwayPresenceState? lastState;

    public AwayPresenceMonitor(
        IAwayIdleTimeSource idleSource,
        double presentWindow = DefaultPresentWindow,
        Func<DateTimeOffset>? now = null)
    {
        this.idleSource = idleSource;
        // A negative window is clamped to zero, which makes every evaluation report away.
        PresentWindow = Math.Max(0, presentWindow);
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public bool IsDisplayAway { get { lock (gate) { return displayAway; } } }

    public void SetDisplayAway(bool away) { lock (gate) { displayAway = away; } }

    public AwayPresenceState Evaluate()
    {
        var time = now();
        var raw = idleSource.SecondsSinceLastUserInput();
        // An unusable idle reading counts as infinitely idle, so an unreliable source always reads
        // as away rather than present.
        var idle = double.IsNaN(raw) || double.IsInfinity(raw) || raw < 0
            ? double.PositiveInfinity
            : raw;
        lock (gate)
        {
            var state = new AwayPresenceState(displayAway, idle,
                displayAway || idle >= PresentWindow, time);
            lastState = state;
            return state;
        }
    }

    public AwayPresenceState? LastState { get { lock (gate) { return lastState; } } }

    /// <summary>
    /// A recommended poll interval while away-push is enabled: quicker while a
    /// request is held, slower while idle. Null when away-push is off.
    /// </summary>
    public double? RecommendedPollInterval(bool awayPushEnabled, bool hasHeldRequest)
    {
        if (!awayPushEnabled) return null;
        return hasHeldRequest ? ActivePollInterval : IdlePollInterval;
    }

    /// <summary>
    /// True only on an away-to-present transition; a null previous sample never counts as a return.
    /// </summary>
    public static bool DidReturnToKeyboard(AwayPresenceState? previous, AwayPresenceState current) =>
        previous is { IsAway: true } && !current.IsAway;
}

namespace Veltaro.Sessions;

/// <summary>
/// Per-state outcome durations. Waiting belongs to the shared behaviour: its
/// pad press remains open until a pointer release or keyboard timer expires.
/// </summary>
public static class DemoPressOutcome
{
    /// <summary>
    /// Waiting has no entry because its press ends on release or timer, not after a fixed duration.
    /// </summary>
    public const double Tool = 2.0;
    public const double Writing = 2.5;
    public const double Thinking = 1.5;
    public const double Done = 3.0;
}

/// <summary>The demo's private interaction shape. It is not a real approval.</summary>
public enum DemoPressPhase
{
    Playing,
    Waiting,
    Performed,
}

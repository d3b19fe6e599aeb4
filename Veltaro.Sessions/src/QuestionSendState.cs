namespace Veltaro.Sessions;

/// <summary>
/// Immutable record; value equality covers Mode, HoldProgress, Enabled and BottomLine, so two
/// states built from equal inputs compare equal.
/// </summary>
public sealed record QuestionSendState
{
    public QuestionSendState(QuestionSendMode mode, double holdProgress = 0, bool enabled = true, string bottomLine = "")
    {
        Mode = mode;
        // Boundary: callers provide derived send state; this keeps invalid progress
        // values out of the rendering code.
        HoldProgress = double.IsNaN(holdProgress) ? 0 : Math.Clamp(holdProgress, 0, 1);
        Enabled = enabled;
        BottomLine = bottomLine;
    }

    public QuestionSendMode Mode { get; }

    /// <summary>
    /// Always within 0..1; NaN becomes 0, and infinities clamp to 0 or 1.
    /// </summary>
    public double HoldProgress { get; }

    public bool Enabled { get; }

    public string BottomLine { get; }
}

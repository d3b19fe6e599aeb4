using System;

namespace Veltaro.Sessions;

/// <summary>
/// The display state of the approval key: how far its hold-to-confirm has progressed,
/// and the feedback about the approval just taken, if any.
/// </summary>
public sealed record ApprovalKeyState
{
    /// <summary>Creates the key state.</summary>
    /// <param name="holdProgress">The ring's fill fraction, 0.0 (empty) to 1.0 (full); clamped into range, NaN counts as 0.</param>
    /// <param name="feedback">The result of the approval just taken, or <see langword="null"/>.</param>
    public ApprovalKeyState(double holdProgress = 0, ApprovalFeedback? feedback = null)
    {
        // Math.Clamp passes NaN through unchanged, so NaN is mapped to 0 first; without that check
        // the documented [0.0, 1.0] range would not hold. Infinities clamp normally, e.g. -∞
        // becomes 0 and +∞ becomes 1.
        HoldProgress = double.IsNaN(holdProgress) ? 0 : Math.Clamp(holdProgress, 0, 1);
        // Feedback is stored as given; null means no result to show.
        Feedback = feedback;
    }

    /// <summary>The ring's fill fraction, within [0.0, 1.0].</summary>
    public double HoldProgress { get; }

    /// <summary>The result of the approval just taken, or <see langword="null"/>.</summary>
    public ApprovalFeedback? Feedback { get; }

    /// <summary>The quiet readout: an empty ring and no feedback.</summary>
    public static ApprovalKeyState Idle { get; } = new();
}

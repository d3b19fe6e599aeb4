namespace Veltaro.Sessions;

/// <summary>Keep outcomes legible even though the daemon responds quickly.</summary>
public enum ApprovalFeedback : byte
{
    /// <summary>
    /// Sent is value 0, so default(ApprovalFeedback) shows Sent.
    /// </summary>
    Sent,
    Allowed,
    Denied,
}

/// <summary>Press timings shared by sinks and motion.</summary>
public static class ApprovalTiming
{
    public const double AllowHold = 0.6;
    public const double Feedback = 1.0;
}

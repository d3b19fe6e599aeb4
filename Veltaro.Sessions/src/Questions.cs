namespace Veltaro.Sessions;

/// <summary>
/// Outcome of delivering an on-pad question answer to the daemon.
/// </summary>
public enum QuestionAnswerOutcome
{
    /// <summary>
    /// Disabled and Expired sit in the opposite order from ApprovalDecisionOutcome, so map between
    /// them by name, not by integer cast.
    /// </summary>
    Delivered,
    Sent,
    UnknownRequest,
    Disabled,
    Expired,
    Stale,
    Invalid,
}

/// <summary>What the question's send control currently offers.</summary>
public enum QuestionSendMode : byte
{
    Send,
    Next,
    Sent,
    Answered,
    Closed,
    NotSent,
    AnswerOnMac,
    Hidden,
}

/// <summary>Why the mount that opened a question pane is being torn down.</summary>
public enum QuestionRelease
{
    AnsweredOnScreen,
    Closed,
}

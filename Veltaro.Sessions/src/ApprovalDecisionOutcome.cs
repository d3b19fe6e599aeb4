namespace Veltaro.Sessions;

/// <summary>Outcome used by the Mac app to update visual affordances.</summary>
public enum ApprovalDecisionOutcome
{
    /// <summary>
    /// Expired precedes Disabled here, the reverse of QuestionAnswerOutcome.
    /// </summary>
    Delivered,
    Sent,
    UnknownRequest,
    Expired,
    Disabled,
}

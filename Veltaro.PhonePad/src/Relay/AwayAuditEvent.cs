namespace Veltaro.PhonePad.Relay;

/// <summary>
/// One row in the Away-mode audit log: which phone answered which tool in which session
/// with what decision, and when.
/// </summary>
public sealed record AwayAuditEvent(
    Guid Id,
    DateTimeOffset Timestamp,
    string PhoneLabel,
    string SessionUID,
    string ToolName,
    string Decision,
    bool IsSessionGrantAutoAllow = false)
{
    /// <summary>
    /// One-line display summary. The phone label is sanitized inline before it is shown.
    /// </summary>
    public string SummaryLine =>
        IsSessionGrantAutoAllow
            ? $"Auto-allowed by session grant ({PhoneApprovalPrompt.SanitizeLabel(PhoneLabel, 40)}): {ToolName}"
            : $"Last answered from {PhoneApprovalPrompt.SanitizeLabel(PhoneLabel, 40)}: {ToolName} ({Decision})";
}

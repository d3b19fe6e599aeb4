/*
 * Decides how the allow and deny buttons look once approval feedback exists: which is chosen,
 * which is dimmed and which word each shows. With no feedback neither button is chosen or dimmed,
 * and Sent marks both as chosen.
 */
using Veltaro.Sessions;

namespace Veltaro.Render;

public static class ApproveDecision
{
    public const double DimAlpha = 0.35;
    public const double DimVeil = 0.6;
    public const uint ChosenMarkInk = 0x0B0908;

    public static bool IsChosen(bool allow, ApprovalFeedback? feedback) => feedback switch
    {
        ApprovalFeedback.Allowed => allow,
        ApprovalFeedback.Denied => !allow,
        ApprovalFeedback.Sent => true,
        _ => false,
    };

    public static bool IsDimmed(bool allow, ApprovalFeedback? feedback) =>
        feedback is not null && !IsChosen(allow, feedback);

    /// <summary>
    /// After a decision, only the chosen side shows the past tense. Denied feedback gives Allow on
    /// the allow button and Denied on the deny button.
    /// </summary>
    public static string Word(bool allow, ApprovalFeedback? feedback) => feedback switch
    {
        ApprovalFeedback.Sent => "Sent",
        ApprovalFeedback.Allowed => allow ? "Allowed" : "Deny",
        ApprovalFeedback.Denied => allow ? "Allow" : "Denied",
        _ => allow ? "Allow" : "Deny",
    };
}

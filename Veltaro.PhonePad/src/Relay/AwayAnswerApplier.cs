using System;
using System.Collections.Generic;

namespace Veltaro.PhonePad.Relay;

/// <summary>One validated choice for a copied Away request.</summary>
/// <param name="Kind">Applied choice slot.</param>
/// <param name="Picks">Question selections when Kind is QuestionPicks.</param>
public sealed record AwayAnswerChoice(
    AwayAnswerChoiceKind Kind,
    IReadOnlyList<IReadOnlyList<int>>? Picks = null)
{
    public static AwayAnswerChoice Allow() => new(AwayAnswerChoiceKind.Allow);
    public static AwayAnswerChoice AllowSession() => new(AwayAnswerChoiceKind.AllowSession);
    public static AwayAnswerChoice Deny() => new(AwayAnswerChoiceKind.Deny);
    /// <summary>
    /// Only this kind carries Picks. The other factory methods leave Picks null, so readers must
    /// check Kind before using it.
    /// </summary>
    public static AwayAnswerChoice QuestionPicks(IReadOnlyList<IReadOnlyList<int>> picks) => new(AwayAnswerChoiceKind.QuestionPicks, picks);

    /// <summary>Safe phone audit wording; never a phrase source.</summary>
    public string AuditLabel => Kind switch
    {
        AwayAnswerChoiceKind.Allow => "Allowed",
        AwayAnswerChoiceKind.AllowSession => "Allowed for session",
        AwayAnswerChoiceKind.Deny => "Denied",
        _ => "Answered",
    };
}

/// <summary>Why an answer was not applied. Snapshots contain refusal codes only.</summary>
public sealed record AwayInboundRefusal(
    AwayInboundRefusalKind Kind,
    string? Detail = null,
    AwayDeliveryOutcome? DeliveryOutcome = null)
{
    /// <summary>Reason code for the refusal.</summary>
    public string ReasonCode => Kind switch
    {
        AwayInboundRefusalKind.WrongComputer => "wrong_computer",
        AwayInboundRefusalKind.SessionNotWaiting or AwayInboundRefusalKind.ReplayedNonce => "already_answered",
        AwayInboundRefusalKind.RequestMismatch or AwayInboundRefusalKind.InputDigestMismatch or AwayInboundRefusalKind.StateHashMismatch => "mismatch",
        AwayInboundRefusalKind.PolicyRefused => "policy_refused",
        AwayInboundRefusalKind.InvalidAnswerPayload => "invalid_payload",
        AwayInboundRefusalKind.DeliveryFailed => DeliveryOutcome switch
        {
            AwayDeliveryOutcome.Expired => "expired",
            AwayDeliveryOutcome.UnknownRequest => "already_answered",
            AwayDeliveryOutcome.Stale => "mismatch",
            AwayDeliveryOutcome.Invalid => "invalid_payload",
            AwayDeliveryOutcome.Disabled => "policy_refused",
            _ => "refused",
        },
        _ => "refused",
    };
}

/// <summary>Exact applied Away answer credited to a phone. No permission language.</summary>
public sealed record AwayAppliedAnswer(
    byte[] RouteId,
    string PhoneId,
    string PhoneLabel,
    string SessionUID,
    string RequestID,
    string ToolName,
    AwayAnswerChoice Choice,
    string Nonce,
    ulong Counter,
    DateTimeOffset AppliedAt,
    AwaySessionGrant? CreatedGrant);

/// <summary>Outcome of applying a phone answer to copied Away state.</summary>
public sealed record AwayInboundResult(
    bool IsApplied,
    AwayAppliedAnswer? Applied = null,
    AwayInboundRefusal? Refusal = null)
{
    /// <summary>
    /// Success always sets IsApplied to true and leaves Refusal null.
    /// </summary>
    public static AwayInboundResult Success(AwayAppliedAnswer applied) => new(true, applied);

    /// <summary>
    /// Refused always sets IsApplied to false with Applied null. The outcome is only read by
    /// ReasonCode when kind is DeliveryFailed.
    /// </summary>
    public static AwayInboundResult Refused(
        AwayInboundRefusalKind kind,
        string? detail = null,
        AwayDeliveryOutcome? outcome = null) =>
        new(false, null, new AwayInboundRefusal(kind, detail, outcome));
}

using System.Collections.Generic;

namespace Veltaro.App;

/// <summary>
/// One card in Features Center: the feature's title, caption, toggle state, status wording
/// and the tone that colours it, plus the lines describing what the feature is holding.
/// </summary>
public sealed record FeatureRowModel(
    string Feature, // nil, phonepad, help, activity
    string Title,
    string Caption,
    bool ToggleOn,
    string StatusText,
    FeatureStatusTone Tone,
    IReadOnlyList<FeatureDiagnosticLine> Diagnostics);

/// <summary>
/// A notice shown above the feature cards; Kind picks its styling, so a paused host path can be
/// reported once here rather than on every card.
/// </summary>
public sealed record FeaturesNoticeModel(FeaturesNoticeKind Kind, string Title, string Body);

/// <summary>
/// The prompt shown when a feature that still holds work is turned off. Cancelling the work
/// is offered alongside turning it off; "keep on" changes nothing.
/// </summary>
public sealed record DisableConfirmation(
    string Feature,
    string Title,
    IReadOnlyList<string> WorkLines,
    string CancelTitle = "Cancel work and turn off",
    string FinishTitle = "Turn off, let work finish",
    string KeepTitle = "Keep on")
{
    /// <summary>Used when a mutation is genuinely open (queue editor unsaved, live FX).</summary>
    public IReadOnlyList<FeaturesIntent> CancelAndDisable =>
    [
        new FeaturesIntent.SetEnabled(Feature, false),
        new FeaturesIntent.CancelAcceptedWork(Feature),
    ];

    /// <summary>Queued/waiting work keeps its existing accepted path — ordinary disable.</summary>
    public IReadOnlyList<FeaturesIntent> DisableOnly =>
    [
        new FeaturesIntent.SetEnabled(Feature, false),
    ];
}

/// <summary>
/// A toggle's intended effect, expressed as the exact Features intent(s). CancelAcceptedWork
/// rides alongside SetEnabled when an open edit is being disabled.
/// </summary>
public abstract record FeaturesIntent
{
    /// <summary>
    /// On is the target state; false alone turns the feature off without touching work it has
    /// already accepted.
    /// </summary>
    public sealed record SetEnabled(string Feature, bool On) : FeaturesIntent;

    /// <summary>
    /// Sent only together with SetEnabled false in CancelAndDisable; on its own it would cancel
    /// work while leaving the feature on.
    /// </summary>
    public sealed record CancelAcceptedWork(string Feature) : FeaturesIntent;
}

/// <summary>
/// What flipping a toggle leads to: either the intents are sent at once, or the user is
/// asked first.
/// </summary>
public abstract record FeatureToggleOutcome
{
    /// <summary>
    /// Intents go out in list order, so CancelAndDisable sends the disable before the cancel.
    /// </summary>
    public sealed record Send(IReadOnlyList<FeaturesIntent> Intents) : FeatureToggleOutcome;

    /// <summary>
    /// Nothing is sent until the user picks a choice; KeepTitle maps to no intent list.
    /// </summary>
    public sealed record Confirm(DisableConfirmation Confirmation) : FeatureToggleOutcome;
}

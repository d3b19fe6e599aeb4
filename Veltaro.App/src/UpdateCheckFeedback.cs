namespace Veltaro.App;

using Veltaro.Host;

/// <summary>
/// What a settled check reports back to the person who asked. The answer rides on the
/// single settlement: a session that didn't ask is owed nothing.
/// </summary>
public readonly record struct UpdateCheckFeedback(
    UpdateCheckFeedbackKind Kind,
    string Version = "",
    string Reason = "")
{
    /// <summary>
    /// Empty version and reason: a session that didn't ask shows nothing at all.
    /// </summary>
    public static readonly UpdateCheckFeedback None = new(UpdateCheckFeedbackKind.None);

    /// <summary>
    /// What a settlement owes a session: the ready build, an up-to-date answer with the
    /// installed version, or the failure's reason. Nothing when the person didn't ask.
    /// </summary>
    public static UpdateCheckFeedback Owed(UpdateState state, bool userInitiated, string installedVersion)
    {
        // Checks started without the person asking settle silently, whatever the outcome.
        if (!userInitiated) return None;
        // Idle counts as up to date: the check settled with nothing to offer. Checking,
        // Downloading and Applying are unsettled and owe nothing yet.
        return state.Kind switch
        {
            UpdateStateKind.Ready => new(UpdateCheckFeedbackKind.Ready, Version: state.Version),
            UpdateStateKind.UpToDate or UpdateStateKind.Idle => new(UpdateCheckFeedbackKind.UpToDate, Version: installedVersion),
            UpdateStateKind.Failed => new(UpdateCheckFeedbackKind.Failed, Reason: state.Message),
            _ => None
        };
    }
}

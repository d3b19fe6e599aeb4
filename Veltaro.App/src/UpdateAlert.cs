using System.Collections.Generic;
using System.Linq;
using Veltaro.Sessions;

namespace Veltaro.App;

/// <summary>A blocking dialog the shell asks WinUI to show, whole: its text and its buttons.
/// KeepButton is the optional third button.</summary>
public sealed record UpdateAlert(
    string Title,
    string Message,
    string PrimaryButton,
    string? SecondaryButton,
    string? KeepButton = null,
    bool PrimaryDefault = false,
    bool SecondaryIsClose = false)
{
    /// Null where the feedback shows nothing.
    public static UpdateAlert? For(UpdateCheckFeedback feedback, string? releaseMessage = null) => feedback.Kind switch
    {
        UpdateCheckFeedbackKind.Ready => new(
            UpdateFeedbackCopy.ReadyAlertTitle(feedback.Version),
            UpdateFeedbackCopy.ReadyAlertMessage(feedback.Version, releaseMessage),
            PrimaryButton: "Install and Relaunch", SecondaryButton: "Later"),
        UpdateCheckFeedbackKind.UpToDate => new(
            "Veltaro is up to date",
            UpdateFeedbackCopy.UpToDateAlertMessage(feedback.Version),
            PrimaryButton: "OK", SecondaryButton: null),
        UpdateCheckFeedbackKind.Failed when UpdateProgressCopy.RetryCanHelp(feedback.Reason) => new(
            "Could not check for updates",
            UpdateFeedbackCopy.FailedAlertMessage(feedback.Reason),
            PrimaryButton: "Try Again", SecondaryButton: "OK"),
        UpdateCheckFeedbackKind.Failed => new(
            "Could not check for updates",
            UpdateFeedbackCopy.FailedAlertMessage(feedback.Reason),
            PrimaryButton: "OK", SecondaryButton: null),
        _ => null,
    };
}

/// The install-safety ask: an update is behind a session that is waiting on Veltaro and
/// would lose what it did there when the restart closed its host.
public static class UpdateInstallGate
{
    /// One state, both the dialog and the dot: an undecided approval, an unanswered question, or a running
    /// task blocked on that same keypad answer.
    public static bool PendingInteraction(bool pendingApproval, bool pendingQuestion, bool waitingPermission, bool waitingQuestion)
        => pendingApproval || pendingQuestion || waitingPermission || waitingQuestion;

    public static bool PendingInteraction(IEnumerable<SessionSnapshot> sessions) => sessions.Any(PendingInteraction);

    /// A session waits when it holds a pending approval or question, or its activity waits on one.
    private static bool PendingInteraction(SessionSnapshot session)
        => session.PendingApproval is not null || session.PendingQuestion is not null
            || session.Activity is SessionActivity.WaitingPermission or SessionActivity.WaitingQuestion;

    /// Up to five titles are named, then a count of the rest.
    public static UpdateAlert Deferred(IEnumerable<SessionSnapshot> sessions)
    {
        var waiting = sessions.Where(PendingInteraction).Select(s => s.Title).ToArray();

        var lines = waiting.Take(5).ToList();
        if (waiting.Length > 5) lines.Add(StatusCopy.PendingInstallMore(waiting.Length - 5));
        var one = waiting.Length is 1;
        return new(
            one ? "A session is waiting for a keypad answer" : "Sessions are waiting for a keypad answer",
            string.Join("\n", lines) + "\n\n" + (one
                ? "If you install now, its keypad answer is lost when Veltaro restarts. The agent still asks on screen, so you can answer it there."
                : "If you install now, their keypad answers are lost when Veltaro restarts. Each agent still asks on screen, so you can answer there."),
            PrimaryButton: "Install Anyway", SecondaryButton: "Cancel", PrimaryDefault: true, SecondaryIsClose: true);
    }
}

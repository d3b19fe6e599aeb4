/*
 * Turns the progress state, or the post-install decision, into one page of window title, headline,
 * status, detail, bar settings and buttons. The first For reads the phase the state machine has
 * reached and the download numbers it recorded; the second builds the closing page once the
 * install has an outcome. Failure pages on both paths share FailureButtons and are flagged
 * IsError. All text comes from UpdateProgressCopy, so the view only picks which copy and which
 * mechanics fit.
 */
using Veltaro.Host;

namespace Veltaro.App;

/// <summary>
/// The buttons an updating-window page offers.
/// </summary>
[Flags]
public enum UpdateWindowButtons
{
    /// <summary>
    /// Each button is its own bit, so a page can offer several: the failure pages combine Retry and
    /// OpenDownloadPage into 3.
    /// </summary>
    None = 0,
    Retry = 1 << 0,
    OpenDownloadPage = 1 << 1,
    Ok = 1 << 2,
    Hide = 1 << 3
}

/// <summary>
/// The words and mechanics the updating window puts on one page, decided apart from the
/// window itself so renderers and tests read the same decision.
/// </summary>
public sealed record UpdateProgressView(
    string WindowTitle,
    string Headline,
    string Status,
    string Detail,
    bool ShowsBar,
    bool Indeterminate,
    double Percent,
    UpdateWindowButtons Buttons,
    bool IsError = false)
{
    /// <summary>
    /// The determinate download case is tried first and needs a Fraction; a Downloading state whose
    /// length is unknown falls to the next arm and shows an indeterminate bar. Idle, or any phase
    /// without an arm, gives a page with no status, bar or buttons.
    /// </summary>
    public static UpdateProgressView For(UpdateProgressState state)
    {
        // Built before the switch for the in-progress headlines; an empty Version, as after
        // construction, reads as the plain window title.
        var target = UpdateProgressCopy.TargetVersion(state.Version);
        // The status percent only reaches 100 once Received has reached Total, even if rounding
        // would say 100 sooner: with 54,900,000 of 55,000,000 bytes the fraction is 0.998,
        // rounding gives 100, and Min holds it to 99. The bar's Percent keeps the unrounded 99.8.
        return state.Phase switch
        {
            UpdateWindowPhase.Downloading when state.Fraction is { } fraction => new(
                UpdateProgressCopy.WindowTitle,
                target,
                UpdateProgressCopy.DownloadingPercent(
                    state.Received >= state.Total
                        ? 100
                        : Math.Min(99, (int)Math.Round(fraction * 100))),
                UpdateProgressCopy.DownloadedBytes(state.Received, state.Total),
                ShowsBar: true,
                Indeterminate: false,
                Percent: fraction * 100,
                Buttons: UpdateWindowButtons.Hide),
            UpdateWindowPhase.Downloading => new(
                UpdateProgressCopy.WindowTitle,
                target,
                UpdateProgressCopy.Downloading,
                UpdateProgressCopy.DownloadContinuesDetail,
                ShowsBar: true,
                Indeterminate: true,
                Percent: 0,
                Buttons: UpdateWindowButtons.Hide),
            UpdateWindowPhase.Verifying => new(
                UpdateProgressCopy.WindowTitle,
                target,
                UpdateProgressCopy.Verifying,
                UpdateProgressCopy.VerifyingDetail,
                ShowsBar: true,
                Indeterminate: true,
                Percent: 0,
                Buttons: UpdateWindowButtons.None),
            UpdateWindowPhase.Installing => new(
                UpdateProgressCopy.WindowTitle,
                target,
                UpdateProgressCopy.Installing,
                UpdateProgressCopy.InstallingDetail,
                ShowsBar: true,
                Indeterminate: true,
                Percent: 0,
                Buttons: UpdateWindowButtons.None),
            UpdateWindowPhase.Restarting => new(
                UpdateProgressCopy.WindowTitle,
                target,
                UpdateProgressCopy.Restarting,
                UpdateProgressCopy.RestartingDetail(state.Version),
                ShowsBar: true,
                Indeterminate: true,
                Percent: 0,
                Buttons: UpdateWindowButtons.None),
            UpdateWindowPhase.Failed => new(
                UpdateProgressCopy.FailedWindowTitle,
                UpdateProgressCopy.FailedHeadline,
                UpdateProgressCopy.FailureReason(state.Reason),
                NextStep(state.Reason),
                ShowsBar: false,
                Indeterminate: false,
                Percent: 0,
                Buttons: FailureButtons(state.Reason),
                IsError: true),
            _ => new(UpdateProgressCopy.WindowTitle, target, "", "", false, false, 0, UpdateWindowButtons.None)
        };
    }

    /// <summary>
    /// The post-install decision as the window's last page: updated, restart required, or
    /// not updated.
    /// </summary>
    public static UpdateProgressView For(UpdateRelaunchDecision decision)
        => decision.Kind switch
        {
            UpdateRelaunchKind.Updated => new(
                UpdateProgressCopy.UpdatedWindowTitle,
                UpdateProgressCopy.UpdatedHeadline(decision.Running),
                UpdateProgressCopy.UpdatedDetail,
                "",
                ShowsBar: false,
                Indeterminate: false,
                Percent: 0,
                Buttons: UpdateWindowButtons.Ok),
            UpdateRelaunchKind.RestartRequired => new(
                UpdateProgressCopy.RestartWindowTitle,
                UpdateProgressCopy.RestartHeadline(decision.Target),
                UpdateProgressCopy.RestartDetail,
                "",
                ShowsBar: false,
                Indeterminate: false,
                Percent: 0,
                Buttons: UpdateWindowButtons.Ok),
            UpdateRelaunchKind.NotUpdated => new(
                UpdateProgressCopy.NotUpdatedWindowTitle,
                UpdateProgressCopy.NotUpdatedHeadline(decision.Target, decision.Running),
                NotUpdatedReason(decision.Outcome),
                UpdateProgressCopy.FailedNextStep,
                ShowsBar: false,
                Indeterminate: false,
                Percent: 0,
                Buttons: FailureButtons(""),
                IsError: true),
            _ => new(UpdateProgressCopy.WindowTitle, "", "", "", false, false, 0, UpdateWindowButtons.None)
        };

    /// <summary>A failed page always offers a retry and the download page.</summary>
    private static UpdateWindowButtons FailureButtons(string reason)
        => UpdateWindowButtons.Retry | UpdateWindowButtons.OpenDownloadPage;

    /// <summary>
    /// Leaves the detail line empty when UpdateHostCopy judges another attempt won't help; the
    /// Failed page's buttons are set by FailureButtons, not by this check.
    /// </summary>
    private static string NextStep(string reason)
        => UpdateProgressCopy.RetryCanHelp(reason) ? UpdateProgressCopy.FailedNextStep : "";

    /// <summary>
    /// Why the install didn't go through; an installer error without an exit code reads
    /// like an unknown cause.
    /// </summary>
    private static string NotUpdatedReason(UpdateInstallOutcome? outcome)
    {
        // Without an outcome, or for an installer failure that reported no exit code, the reason
        // reads as unknown. Exit code 1625 gets the policy sentence and every other code gets the
        // general installer sentence.
        return outcome is { } result ? result.Kind switch
        {
            UpdateInstallOutcomeKind.Cancelled => UpdateProgressCopy.NotUpdatedCancelled,
            UpdateInstallOutcomeKind.AnotherInstallRunning => UpdateProgressCopy.NotUpdatedAnotherInstall,
            UpdateInstallOutcomeKind.Failed when result.ExitCode is { } code
                => UpdateProgressCopy.NotUpdatedInstallerError(code),
            UpdateInstallOutcomeKind.NotStarted => UpdateProgressCopy.NotUpdatedNotStarted,
            _ => UpdateProgressCopy.NotUpdatedUnknown
        } : UpdateProgressCopy.NotUpdatedUnknown;
    }
}

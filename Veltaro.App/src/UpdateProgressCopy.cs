using System.Globalization;
using Veltaro.Host;

namespace Veltaro.App;

/// <summary>
/// The words and numbers the updating window shows.
/// </summary>
public static class UpdateProgressCopy
{
    /// <summary>
    /// The window's title through every in-progress phase; each ending page has its own title
    /// below.
    /// </summary>
    public const string WindowTitle = "Updating Veltaro";

    public const string FailedWindowTitle = "Update failed";
    public const string UpdatedWindowTitle = "Veltaro updated";
    public const string RestartWindowTitle = "Restart to finish the update";
    public const string NotUpdatedWindowTitle = "Update didn't finish";

    /// <summary>
    /// Status lines, one per window phase; the detail lines sit under them.
    /// </summary>
    public const string Downloading = "Downloading update…";
    public const string Verifying = "Verifying update…";
    public const string VerifyingDetail = "Checking the download's signature and checksum.";
    public const string Installing = "Installing update…";
    public const string InstallingDetail = "Handing the update to Windows Installer.";
    public const string Restarting = "Restarting Veltaro…";

    /// <summary>
    /// Only downloading offers Hide, so only this detail promises the work goes on unseen.
    /// </summary>
    public const string DownloadContinuesDetail = "You can hide this window. The download continues.";
    public const string FailedHeadline = "Update failed";
    /// <summary>
    /// Shown only when RetryCanHelp allows it, and on every not-updated page.
    /// </summary>
    public const string FailedNextStep = "Try again, or download the latest version from product-site.example/download.";

    /// <summary>
    /// Failure headlines for when the app could not quit for the installer or the install never
    /// began.
    /// </summary>
    public const string QuitTimedOut = "Veltaro couldn't close for the update";

    public const string StartFailed = "The update couldn't start";

    /// <summary>
    /// Labels for the Retry and OpenDownloadPage flags of UpdateWindowButtons.
    /// </summary>
    public const string RetryButton = "Try again";
    public const string OpenDownloadPageButton = "Open download page";

    /// <summary>Offered only while downloading.</summary>
    public const string HideButton = "Hide";

    /// <summary>
    /// The one button of the updated and restart-required pages.
    /// </summary>
    public const string OkButton = "OK";

    /// <summary>
    /// Details for the post-relaunch pages: updated, or waiting for a Windows restart.
    /// </summary>
    public const string UpdatedDetail = "The update is installed. Your settings stay as they were.";
    public const string RestartDetail = "Windows Installer replaces the remaining files when Windows restarts. Until then, Veltaro stays on the current version.";

    /// <summary>Why an attempt did not update.</summary>
    public const string NotUpdatedCancelled = "The installer was cancelled.";
    /// <summary>
    /// Each matches an UpdateInstallOutcomeKind in UpdateProgressView.NotUpdatedReason; the unknown
    /// text covers any outcome without its own line.
    /// </summary>
    public const string NotUpdatedAnotherInstall = "Another installation was running. Wait for it to finish, then try again.";
    public const string NotUpdatedNotStarted = "The installer didn't run.";
    public const string NotUpdatedUnknown = "The installer didn't finish.";

    /// <summary>
    /// "Updating to…" names the target build and falls back to the plain title when no
    /// version is known yet.
    /// </summary>
    public static string TargetVersion(string version)
        => version.Length > 0 ? $"Updating to Veltaro {version}" : WindowTitle;

    /// <summary>The determinate Download state.</summary>
    public static string DownloadingPercent(int percent) => $"Downloading update… {percent}%";

    /// <summary>"12.4 of 55.0 MB", counting a megabyte as 1024 × 1024 bytes.</summary>
    public static string DownloadedBytes(long received, long total)
        => string.Format(
            CultureInfo.InvariantCulture,
            "{0:0.0} of {1:0.0} MB",
            received / 1048576d,
            total / 1048576d);

    /// <summary>What the restart moment says before the app closes for the installer.</summary>
    public static string RestartingDetail(string version)
        => $"Veltaro closes now. Windows Installer shows its own progress bar, then Veltaro opens again on {(version.Length > 0 ? version : "the new version")}.";

    /// <summary>
    /// The failure reason as one sentence: the host's "Update failed: " prefix and its
    /// next-step tail are stripped, the first letter is capitalised and a full stop added.
    /// </summary>
    public static string FailureReason(string raw)
    {
        // The prefix and tail are matched ordinally and exactly, so surrounding whitespace must go
        // first. Example: "Update failed: disk full" plus the tail becomes "Disk full.".
        var reason = raw.Trim();
        // The tail is the host's own next-step sentence, so stripping it keeps in step with the
        // host's wording.
        var tail = " " + UpdateHostCopy.FailureNextStepFor(false);
        if (reason.StartsWith("Update failed: ", StringComparison.Ordinal))
        {
            reason = reason["Update failed: ".Length..];
        }

        if (reason.EndsWith(tail, StringComparison.Ordinal))
        {
            reason = reason[..^tail.Length];
        }

        // Trims again so text left between the prefix and the tail doesn't start or end with a
        // space.
        reason = reason.Trim();
        // A reason made only of prefix and tail still yields a sentence.
        if (reason.Length == 0)
        {
            reason = "The update could not be completed";
        }

        // Only a lower-case first letter changes; digits and symbols stay.
        if (reason.Length > 0 && char.IsLower(reason[0]))
        {
            reason = char.ToUpperInvariant(reason[0]) + reason[1..];
        }

        // Existing sentence punctuation is kept, so no doubled full stop.
        return reason.EndsWith('.') || reason.EndsWith('!') || reason.EndsWith('?') ? reason : reason + ".";
    }

    /// <summary>Whether suggesting another attempt is honest for this failure.</summary>
    public static bool RetryCanHelp(string raw) => UpdateHostCopy.RetryCanHelp(raw, false);

    /// <summary>The headline of the page shown after a successful update.</summary>
    public static string UpdatedHeadline(string version) => $"Veltaro is now {version}";

    /// <summary>The headline of the page shown when Windows must restart to finish.</summary>
    public static string RestartHeadline(string version)
        => $"Restart Windows to finish updating to {version}";

    /// <summary>The not-updated headline: the installed version, then the target that wasn't reached.</summary>
    public static string NotUpdatedHeadline(string target, string installed)
        => $"Veltaro is still {installed}. The update to {target} didn't finish.";

    /// <summary>The reason an installer error did not update; 1625 is a policy block.</summary>
    public static string NotUpdatedInstallerError(int code)
        => code == 1625
            ? "Windows blocked the installer because of a policy on this computer."
            : "Windows Installer couldn't finish the update.";

    /// <summary>The message shown when the install hands over to a Windows restart.</summary>
    public const string HandoverRestartTitle = "Veltaro";

    /// <summary>
    /// Title and message of the handover alert; the title is only the app's name.
    /// </summary>
    public const string HandoverRestartMessage = "Restart Windows to finish updating Veltaro.";
}

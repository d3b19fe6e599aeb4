using Veltaro.Host;

namespace Veltaro.App;

/// <summary>
/// The words the tray and the settings page speak to the person about an update. Callers
/// pick the surface and this owns the words, so every surface reports in one voice.
/// </summary>
public static class UpdateFeedbackCopy
{
    /// <summary>Menu row to check; settings button to check again.</summary>
    public const string CheckTitle = "Check for Updates…";

    /// <summary>
    /// The in-progress captions, chosen by ProgressTitle; any other state kind gets null, so
    /// callers show no progress row.
    /// </summary>
    public const string CheckingTitle = "Checking for Updates…";
    public const string DownloadingTitle = "Downloading Update…";
    public const string InstallingTitle = "Installing Update…";

    /// <summary>Both buttons of the ready alert.</summary>
    public const string ReadyInstallButton = "Install and Relaunch";
    /// <summary>
    /// Declining only closes the alert; the ready build stays offered through the menu and settings
    /// rows.
    /// </summary>
    public const string ReadyLaterButton = "Later";

    /// <summary>The tray menu's row for an update that is ready but not yet installed.</summary>
    public const string MenuInstallButton = "Install Update and Relaunch";

    /// <summary>The settings caption's link to install a ready update.</summary>
    public const string SettingsInstallButton = "Install and relaunch";

    /// <summary>
    /// Titles and buttons of the alerts a user-initiated check ends in: up to date, or failed with
    /// a retry.
    /// </summary>
    public const string UpToDateAlertTitle = "Veltaro is up to date";
    public const string FailedAlertTitle = "Could not check for updates";
    public const string FailedRetryButton = "Try Again";
    public const string OkButton = "OK";

    /// <summary>The settings caption and the tray's disabled row while an update is in progress.</summary>
    public static string ProgressTitle(UpdateStateKind kind)
        => kind switch
        {
            UpdateStateKind.Checking => CheckingTitle,
            UpdateStateKind.Downloading => DownloadingTitle,
            UpdateStateKind.Installing => InstallingTitle,
            _ => null
        };

    /// <summary>Title of the alert offering a downloaded update.</summary>
    public static string ReadyAlertTitle(string version) => StatusCopy.ReadyAlertTitle(version);

    /// <summary>
    /// The offer alert's body when no release note applies to the ready build.
    /// </summary>
    public static string ReadyAlertMessage(string version) => StatusCopy.ReadyAlertMessage(version);

    /// <summary>The offer alert's body when a release note was written for the build.</summary>
    public static string ReadyAlertMessage(string version, string releaseMessage)
        => StatusCopy.ReadyAlertMessage(version, releaseMessage);

    /// <summary>
    /// The release note that may speak for the ready build: the one attached to this very
    /// version, and no other. <see langword="null"/> means the boilerplate alert, also when
    /// the notice was written for a different version.
    /// </summary>
    public static string ReadyReleaseMessage(BetaUpdateNotice notice, string version)
        => notice?.Version == version ? notice.Message : null;

    /// <summary>
    /// The release an alert for this feedback would quote. <see langword="null"/> when there
    /// is no version or nobody wrote a line about the build.
    /// </summary>
    public static WhatsNewRelease UpdateOffer(string readyVersion, string offeredVersion, string releaseMessage)
    {
        // A ready build wins over one merely offered, so the quoted release matches what would
        // install; with both null there is nothing to quote.
        var version = readyVersion ?? offeredVersion;
        return version is null || string.IsNullOrWhiteSpace(releaseMessage)
            ? null
            : new WhatsNewRelease(version, releaseMessage.Trim());
    }

    /// <summary>
    /// Names the installed version, which UpdateCheckFeedback.Owed carries for an up-to-date
    /// answer.
    /// </summary>
    public static string UpToDateAlertMessage(string installedVersion) => StatusCopy.UpToDateAlertMessage(installedVersion);

    /// <summary>
    /// The reason is the host's failure text as given, not reworded here.
    /// </summary>
    public static string FailedAlertMessage(string reason) => StatusCopy.FailedAlertMessage(reason);

    /// <summary>Desktop notification, warning about an install that is about to run.</summary>
    public static string InstallingNotificationTitle(string version) => StatusCopy.InstallingNotificationTitle(version);

    /// <summary>
    /// Shown before the app closes, so the person knows why it disappears.
    /// </summary>
    public static string InstallingNotificationBody(string version) => StatusCopy.InstallingNotificationBody(version);

    /// <summary>Desktop notification after an update was installed.</summary>
    public static string UpdatedNotificationTitle() => StatusCopy.UpdatedNotificationTitle();

    /// <summary>
    /// Takes the version now running; the title names none.
    /// </summary>
    public static string UpdatedNotificationBody(string version) => StatusCopy.UpdatedNotificationBody(version);
}

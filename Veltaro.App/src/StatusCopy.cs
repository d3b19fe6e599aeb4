/*
 * Holds the user-facing text for the tray, settings, keypad status and update flow, as constants
 * plus small builders that fill in counts, versions and reasons; the builders only format, with no
 * state shared between them.
 */
using System.Globalization;

namespace Veltaro.App;

public static class StatusCopy
{
    /// <summary>
    /// The keypad status lines that begin with a connected state add their detail after a " · "
    /// separator.
    /// </summary>
    public const string WaitingForApproval = "Waiting for approval";
    public const string KeypadNotConnected = "Keypad not connected";
    public const string KeypadFound = "Keypad found";
    public const string KeypadFoundButNotOpened = "Keypad found, but Veltaro couldn't open it";
    public const string KeypadInUseByAnotherApp = "Keypad connected · In use by another app";
    public const string KeypadTakingOver = "Keypad connected · Taking over…";
    public const string KeypadReleasedToOptionsPlus = "Keypad connected · Not driven by Veltaro";
    /// <summary>
    /// Formats with one decimal under the invariant culture, so 29.97 gives "30.0 fps" and the
    /// separator is a dot in every locale.
    /// </summary>
    public static string KeypadInControl(double fps) =>
        $"Keypad connected · {fps.ToString("0.0", CultureInfo.InvariantCulture)} fps · In control";

    public const string ConnectCable = "Connect the MX Creative Keypad with its USB‑C cable. Sessions are still tracked here.";
    public const string StateInControl = "In control";
    public const string StateTakingOver = "Taking over";
    public const string StateReleasedToOptionsPlus = "Not driven by Veltaro";
    public const string StateNotConnected = "Not connected";
    public const string StateTakeoverFailed = "Takeover failed";
    public const string GiveKeypadToOptionsPlus = "Release keypad";
    public const string TakeOverKeypad = "Take Over Keypad";
    public const string SettingsTakeOverKeypad = "Take over keypad";
    public const string ReleaseToOptionsPlus = "Release keypad";
    public const string HeroCaptionLive = "Live, as on your keypad";
    public const string HeroCaptionKeysDark = "Session keys off";
    public const string PhoneCaptionLive = "Live, as your phones show it";
    public const string NoSessionsHeader = "No sessions";
    public const string AllQuietHeader = "All quiet";
    public const string EmptySessionsTitle = "No agent sessions";
    public const string EmptySessionsBody = "Start one in Claude Code, Codex or ZCode.\nIt appears here and on the keypad within a second.";
    public const string ConnectAgents = "Connect Agents…";
    public const string SignInRow = "Sign in to use Veltaro…";
    public const string DeveloperModeRow = "Developer mode";
    public const string DeveloperModeOn = "Developer mode on";
    public const string DismissProblemRow = "Dismiss problem";
    /// <summary>
    /// Appended after other row text, so it starts with a space and a dash.
    /// </summary>
    public const string ReviewSuffix = " — Review…";

    public const string UpdateRequiredRow = "Update required — Download Update…";
    public const string TrialEndedRow = "Trial ended · keypad released";
    public const string BuyRow = "Buy a Licence";
    public const string SendFeedbackRow = "Send Feedback…";
    public const string ReportBugRow = "Report a Bug…";
    public const string SaveSnapshotRow = "Save Keypad Snapshot";
    public const string SettingsRow = "Settings…";
    public const string QuitRow = "Quit Veltaro";
    public const string CheckTitle = "Check for Updates…";
    public const string CheckingTitle = "Checking for Updates…";
    public const string DownloadingTitle = "Downloading Update…";
    public const string InstallingTitle = "Installing Update…";
    public const string ReadyInstallButton = "Install and Relaunch";
    public const string ReadyLaterButton = "Later";
    public const string MenuInstallButton = "Install Update and Relaunch";
    public const string SettingsInstallButton = "Install and relaunch";
    public const string UpToDateAlertTitle = "Veltaro is up to date";
    public const string FailedAlertTitle = "Could not check for updates";
    public const string FailedRetryButton = "Try Again";
    public const string OkButton = "OK";

    /// <summary>
    /// Only exactly 1 takes the singular; 0 gives "0 sessions need you" and a negative count is
    /// printed as is.
    /// </summary>
    public static string SessionsNeedYou(int waiting) =>
        waiting == 1 ? "1 session needs you" : $"{waiting} sessions need you";

    /// <summary>
    /// Same rule as SessionsNeedYou: 1 gives the singular, every other count the plural.
    /// </summary>
    public static string SessionsFailed(int errors) =>
        errors == 1 ? "1 session failed" : $"{errors} sessions failed";

    /// <summary>
    /// No singular form: 1 gives "1 working, none waiting".
    /// </summary>
    public static string WorkingNoneWaiting(int busy) =>
        $"{busy} working, none waiting";

    /// <summary>
    /// The session count always leads, even at zero; the other counts are added, in this order,
    /// only when above zero, and joined with " · ".
    /// </summary>
    public static string SummaryLine(int sessions, int working, int done, int errors)
    {
        // 1 gives "1 session", any other count "N sessions".
        var parts = new List<string> { sessions == 1 ? "1 session" : $"{sessions} sessions" };
        if (working > 0)
        {
            parts.Add($"{working} working");
        }
        if (done > 0)
        {
            parts.Add($"{done} done");
        }
        if (errors > 0)
        {
            // The word is not pluralised: SummaryLine(3, 1, 0, 2) gives "3 sessions · 1 working ·
            // 2 error".
            parts.Add($"{errors} error");
        }
        return string.Join(" · ", parts);
    }

    public static string InstallHint(string agent) => $"Set up {agent}…";
    /// <summary>
    /// The days text comes from TrialCopy.TrayDaysLeft rather than being built here.
    /// </summary>
    public static string TrialRow(int days) => TrialCopy.TrayDaysLeft(days);
    public static string ReadyAlertTitle(string version) => $"Veltaro {version} is ready";

    public static string ReadyAlertMessage(string version) =>
        $"Veltaro closes, Windows Installer shows its progress bar, then Veltaro opens again on {version}. Your settings stay.";

    /// <summary>
    /// A null release message returns the instructions alone; any other value, even an empty
    /// string, comes first, followed by a blank line and then the instructions.
    /// </summary>
    public static string ReadyAlertMessage(string version, string? releaseMessage)
    {
        var instructions = ReadyAlertMessage(version);
        return releaseMessage is null ? instructions : $"{releaseMessage}\n\n{instructions}";
    }

    public static string UpToDateAlertMessage(string installedVersion) =>
        $"You have {installedVersion}, the latest version.";

    /// <summary>
    /// The raw reason is first passed through UpdateProgressCopy.FailureReason, then the retry
    /// advice is appended after a space.
    /// </summary>
    public static string FailedAlertMessage(string reason) =>
        $"{UpdateProgressCopy.FailureReason(reason)} Try again later, or download the latest version from updates.example/download.";

    public static string InstallingNotificationTitle(string version) => $"Installing Veltaro {version}";

    public static string InstallingNotificationBody(string version) =>
        "Veltaro closes while Windows Installer updates it, then opens again.";

    public static string UpdatedNotificationTitle() => "Veltaro updated";

    public static string UpdatedNotificationBody(string version) => $"You are now on {version}.";

    public static string WhatsNewTitle(string version) => $"What's new in {version}";
    /// <summary>
    /// Counts the further items, so 3 gives "and 3 more"; there is no singular form.
    /// </summary>
    public static string PendingInstallMore(int count) => $"and {count} more";

    /// <summary>
    /// The One and Many constants pair up by wording: singular text for a single waiting session,
    /// plural for several.
    /// </summary>
    public const string PendingInstallTitleOne = "A session is waiting for a keypad answer";
    public const string PendingInstallTitleMany = "Sessions are waiting for a keypad answer";
    public const string PendingInstallBodyOne = "If you install now, its keypad answer is lost when Veltaro restarts. The agent still asks on screen, so you can answer it there.";
    public const string PendingInstallBodyMany = "If you install now, their keypad answers are lost when Veltaro restarts. Each agent still asks on screen, so you can answer there.";
    public const string InstallAnyway = "Install Anyway";
    public const string Cancel = "Cancel";

    public const string InstallFailedNoticeTitle = "Update did not install";
    /// <summary>
    /// Plain concatenation with one space between the two parts; a null reason yields " Veltaro
    /// keeps running." on its own.
    /// </summary>
    public static string InstallFailedNoticeBody(string reason) => reason + " Veltaro keeps running.";

    public const string WhatsNewMore = "More…";
    public const string WhatsNewClose = "Close What's new";

    public const string InstallFailedNoticeIdentifier = "veltaro.update.failed";

    /// <summary>
    /// Eleven entries in a fixed order; readonly fixes only the array reference, so entries can
    /// still be overwritten at run time, and "Waiting for approval" repeats the WaitingForApproval
    /// text.
    /// </summary>
    public static readonly string[] SessionStatusWords =
    [
        "Idle",
        "Starting",
        "Thinking",
        "Tool",
        "Writing",
        "Waiting for approval",
        "Question",
        "Done",
        "Error",
        "Compacting",
        "Offline",
    ];
}

using Microsoft.UI.Xaml;

namespace Veltaro.App;

/// <summary>
/// The order the app's run-scoped resources are torn down, by enterprise mode and by whether the
/// session is ending. The steps name the work; the app dispatches.
/// </summary>
public static class QuitOrder
{
    /// <summary>
    /// Once the session is ending, Settings and Prefs move near the front so they are saved before
    /// Windows can end the process; telemetry also skips its report.
    /// </summary>
    public static IReadOnlyList<QuitStep> Of(bool enterprise, bool sessionEnding) => (enterprise, sessionEnding) switch {
        (false, false) => new[] { QuitStep.Policy, QuitStep.DemoPoll,
            QuitStep.Telemetry, QuitStep.Feedback, QuitStep.Updates, QuitStep.Gate, QuitStep.SyncResume,
            QuitStep.Sync, QuitStep.Account, QuitStep.Settings, QuitStep.Hotkeys, QuitStep.Popover,
            QuitStep.Prefs, QuitStep.Tray, QuitStep.Log, QuitStep.Exit },
        (false, true) => new[] { QuitStep.Policy, QuitStep.DemoPoll, QuitStep.Settings, QuitStep.Prefs,
            QuitStep.TelemetryNoReport, QuitStep.Feedback, QuitStep.Updates, QuitStep.Gate,
            QuitStep.SyncResume, QuitStep.Sync, QuitStep.Account, QuitStep.Hotkeys, QuitStep.Popover,
            QuitStep.Tray, QuitStep.Log, QuitStep.Exit },
        (true, false) => new[] { QuitStep.Policy, QuitStep.DemoPoll, QuitStep.EnterpriseUi,
            QuitStep.EnterpriseTick, QuitStep.Updates, QuitStep.PowerUpdates, QuitStep.Hotkeys,
            QuitStep.Popover, QuitStep.Prefs, QuitStep.Tray, QuitStep.Log, QuitStep.Exit },
        (true, true) => new[] { QuitStep.Policy, QuitStep.DemoPoll, QuitStep.Prefs, QuitStep.EnterpriseUi,
            QuitStep.EnterpriseTick, QuitStep.Updates, QuitStep.PowerUpdates, QuitStep.Hotkeys,
            QuitStep.Popover, QuitStep.Tray, QuitStep.Log, QuitStep.Exit },
    };
}

/// <summary>
/// The two once-only flags the quit work keeps, so a second run no-ops rather than the work
/// double-firing.
/// </summary>
public sealed class QuitGuard
{
    private bool quitting, finished;

    public bool Quitting => quitting;
    public bool Finished => finished;

    /// <summary>
    /// The first call wins; any later call returns false while quitting stays set.
    /// </summary>
    public bool BeginQuit()
    {
        if (quitting) return false;
        quitting = true;
        return true;
    }

    /// <summary>The synchronous path: refused once the work has finished, otherwise marks quitting.</summary>
    public bool BeginQuitNow()
    {
        if (finished) return false;
        quitting = true;
        return true;
    }

    public bool BeginFinish()
    {
        if (finished) return false;
        finished = true;
        return true;
    }
}

/// <summary>
/// The two session-ending messages: Windows asks before it ends the user's session and then confirms
/// the session ending. The question is agreed to; the confirmed end behaves as a quit.
/// </summary>
public static class EndSession
{
    public const uint QueryEndSession = 0x0011;
    public const uint EndSessionMessage = 0x0016;
    public const long CloseApp = 0x0001;
    /// <summary>
    /// 11 is handed on to other code as is.
    /// </summary>
    public const int RestartFlags = 11;

    public static bool IsCloseApp(long lparam) => (lparam & CloseApp) != 0;

    public static EndSessionStep Of(uint message, long wparam) => message switch {
        QueryEndSession => EndSessionStep.Agree,
        EndSessionMessage when wparam != 0 => EndSessionStep.Quit,
        _ => EndSessionStep.None,
    };
}

/*
 * Two enums: outcomes of a focus attempt and the UI Automation control kinds distinguished.
 */
namespace Veltaro.Sessions;

public enum AntigravityFocusOutcome
{
    Selected,
    NotRunning,
    NoDevTools,
    NoWindow,
    NotFound,
    Rejected,
    Failed,
    TimedOut,
}

public enum AntigravityUiaControl
{
    Other,
    Window,
    Document,
    Hyperlink,
    ListItem,
}

/*
 * Builds the short status lines for an agent and for the tray tooltip from detection data, session
 * lists and waiting counts.
 */
using System;
using System.Linq;

namespace Veltaro.Host;

public static class StatusText
{
    public static string DescribeAgent(
        AgentDetection detection,
        AgentSession[] sessions,
        DateTimeOffset? lastEvent
    )
    {
        var own = sessions.Where(session => session.Agent == detection.Id).ToArray();
        // With no sessions for this agent, the text falls back to its installed state. Otherwise
        // the sessions are joined with "; ", and the host is shown only when it is not "local".
        var running = own.Length == 0
            ? detection.Installed ? "Detected — idle" : "Not installed"
            : string.Join(
                "; ",
                own.Select(s => s.Host == "local"
                    ? s.Title + " · " + s.Status
                    : $"{s.Title} · {s.Status} · {s.Host}")
            );
        return lastEvent is { } at
            ? $"{detection.Name} · {running} · last event {at.ToLocalTime():HH:mm:ss}"
            : detection.Name + " · " + running;
    }

    // Build the tray tooltip text. The waiting count appears only with the
    // opt-in tray waiting count.
    public static string Tip(string productName, string deviceState, int waitingCount = 0, ManagedDisplayOptions? options = null)
    {
        string baseTip = productName + " 1.4.2 — Keypad: " + deviceState;
        bool dot = options?.TrayWaitingDot ?? true;
        bool count = options?.TrayWaitingCount ?? false;
        // The dot defaults on and the count defaults off. With 3 waiting and both on, the result
        // is " · •3 waiting"; with only the count on, it is " · 3 waiting"; with 0 waiting, the
        // base text is returned unchanged.
        string tip =
            waitingCount > 0 && dot
                ? baseTip + (count ? $" · •{waitingCount} waiting" : " · •")
            : waitingCount > 0 && count
                ? baseTip + $" · {waitingCount} waiting"
                : baseTip;
        return tip;
    }
}

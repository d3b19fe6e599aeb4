namespace Veltaro.Host;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Veltaro.Sessions;

/// <summary>
/// Local Claude Code sessions from which Veltaro has received no hook event, and the
/// callout that explains them.
/// </summary>
public static class ClaudeHookHealth
{
    public const string NoEventsTitle = "No hook events received";
    public const string NoEventsText =
        "These sessions started after the plugin was installed, but Veltaro has not received " +
        "a hook event from them. Their hooks run where Claude Code runs. In a sandbox or " +
        "remote shell that cannot reach Veltaro, the keys show their state but no live text, " +
        "and restarting them does not help. To check, copy the test command and run it where " +
        "your agent runs (its shell, sandbox or remote host). It sends a harmless test event " +
        "and prints 200 when the hooks can reach Veltaro. Any other result means that " +
        "environment cannot reach Veltaro: 000 means no connection, and a curl error usually " +
        "means the plugin's config file is not on that host.";
    public const string CopyTestButton = "Copy test command";

    /// <summary>
    /// The command the user is told to run, against the given helper or else the helper
    /// this install deployed.
    /// </summary>
    public static string TestCommand(string? helperPath = null) =>
        "\"" + (helperPath ?? ClaudeHooks.HelperPath) + "\" --veltaro-ping";

    /// <summary>
    /// Splits the local Claude Code sessions that receive no hooks. Without a pid set all of
    /// them land in the first list; otherwise a session whose pid is outside the set lands in
    /// the second list, and every other session in the first.
    /// </summary>
    public static (IReadOnlyList<SessionSnapshot> NeedRestart, IReadOnlyList<SessionSnapshot> NoEvents)
        Split(IEnumerable<SessionSnapshot> sessions, IReadOnlySet<int>? predatingPids)
    {
        // Only local Claude Code sessions without hooks are considered. Other agents, remote hosts
        // and sessions already receiving hooks are ignored.
        var claude = sessions.Where(s => s.Agent == AgentKind.ClaudeCode
            && s.Host == "local" && !s.ReceivesHooks).ToList();
        // A null set means there was no judgement to make, so every session stays in the first
        // list.
        if (predatingPids is null) return (claude, Array.Empty<SessionSnapshot>());
        var needRestart = new List<SessionSnapshot>();
        var noEvents = new List<SessionSnapshot>();
        foreach (var session in claude)
        {
            (session.Pid is int pid && !predatingPids.Contains(pid) ? noEvents : needRestart).Add(session);
        }
        return (needRestart, noEvents);
    }

    /// <summary>
    /// The pids that started before the hooks were written, or whose start time cannot be read.
    /// </summary>
    public static IReadOnlySet<int>? PredatingPids(
        IEnumerable<int> pids, DateTimeOffset? hooksWrittenAt,
        Func<int, DateTimeOffset?>? startedAt = null)
    {
        // Unknown install time: abstain rather than guess.
        if (hooksWrittenAt is not { } installedAt) return null;
        startedAt ??= ProcessStart;
        var predating = new HashSet<int>();
        foreach (var pid in pids)
        {
            // The default reader is ProcessStart, which returns null for a process that has exited
            // or cannot be read.
            var started = startedAt(pid);
            // A start at or after the install date is not predated; a failed read counts as predated.
            if (started is not { } time || time < installedAt) predating.Add(pid);
        }
        return predating;
    }

    private static DateTimeOffset? ProcessStart(int pid)
    {
        // The process handle is disposed. StartTime is local time, and it is converted with the
        // local offset.
        try { using var process = Process.GetProcessById(pid); return new DateTimeOffset(process.StartTime); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The no-events text, followed by the latest hook error when there is one.
    /// </summary>
    public static string CalloutText(HookDeliveryLog.Entry? lastError, DateTimeOffset? now = null) =>
        NoEventsText + (lastError is { } e ? " " + HookDeliveryLog.LastErrorLine(e, now) + "." : "");
}

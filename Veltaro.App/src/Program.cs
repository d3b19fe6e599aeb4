/*
 * Handles startup by branching on command-line flags. Hook maintenance, headless and diagnostic
 * modes each finish and return before any UI is created. Otherwise a URL activation is first
 * offered to a running instance, and a single-instance gate decides whether this process is
 * primary. Only the primary listens for forwarded activations and queues its own. It then starts
 * the WinUI application on a dispatcher-backed synchronization context. StartupLog appends
 * timestamped markers to a log file in the state directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Veltaro.Host;

namespace Veltaro.App;

internal static class Program
{
    /// <summary>
    /// Filled by the pipe listener and by the launch activation, so activations arriving before the
    /// shell exists are held here.
    /// </summary>
    internal static readonly StoreActivationQueue StoreActivations = new();
    /// <summary>
    /// Set only for a primary instance, or null when the settings screenshot runs without a gate.
    /// </summary>
    internal static SingleInstanceGate? Gate;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Contains("--uninstall-all-hooks"))
        {
            // Each failure becomes one "agent: message" line in the thrown exception, so a partial
            // removal ends the process with an error.
            var failures = InstalledHooks.RemoveOwned();
            if (failures.Count > 0)
            {
                throw new IOException(string.Join("\n",
                    failures.Select(f => $"{f.Agent}: {f.Message}")));
            }

            return;
        }

        if (AgentHooks.TryEdit(args))
        {
            return;
        }

        // If both flags are present, install wins, because only the install flag is passed as the
        // mode.
        if (args.Contains("--install-claude-hooks") || args.Contains("--uninstall-claude-hooks"))
        {
            ClaudeHooks.Edit(
                ClaudeHooks.ConfigDirectory,
                ClaudeHooks.HelperPath,
                args.Contains("--install-claude-hooks"));
            return;
        }

        if (args.Contains("--headless"))
        {
            HeadlessHost.Run(args).GetAwaiter().GetResult();
            return;
        }

        if (args.Contains("--diagnostic-host"))
        {
            DiagnosticHost.Run(args).GetAwaiter().GetResult();
            return;
        }

        // The screenshot route moves the state directory to a sandbox, so it is read before the
        // first startup log line is written.
        var shot = Array.IndexOf(args, "--settings-shot");
        if (shot >= 0) SettingsScreenshot.Prepare(args[shot..]);
        StartupLog("UI_START version=1.4.2");
        var launchActivation = UrlCommandRouter.FromArgs(args);
        // A running instance that accepts the link within 250 ms handles it, and this process
        // exits before taking the gate.
        if (launchActivation is not null && StoreActivationPipe.TryForward(launchActivation, 250))
        {
            StartupLog(InstallLink.TryParse(launchActivation, out _)
                ? "UI_LINK_FORWARDED install=true"
                : "UI_LINK_FORWARDED command=true");
            return;
        }

        var isDiagnosticScreenshot = SettingsScreenshot.Active;
        // Screenshot runs skip the gate, so no pipe listener is started and they can run next to a
        // normal instance.
        using var gate = isDiagnosticScreenshot
            ? null
            : SingleInstanceGate.Acquire("com.veltaro.app");
        if (gate is not null && !gate.IsPrimary)
        {
            if (launchActivation is not null)
            {
                // A secondary instance retries the forward with a longer timeout before exiting.
                StoreActivationPipe.TryForward(launchActivation, 1000);
            }

            StartupLog("UI_SECOND_INSTANCE focus_requested=true");
            return;
        }

        Gate = gate;
        if (gate is not null && gate.IsPrimary)
        {
            // The listener is registered before the launch activation is queued.
            StoreActivationPipe.Listen(StoreActivations.Enqueue);
            if (launchActivation is not null)
            {
                StoreActivations.Enqueue(launchActivation);
            }
        }

        SetCurrentProcessExplicitAppUserModelID("com.veltaro.app");
        WinRT.ComWrappersSupport.InitializeComWrappers();

        Application.Start(_ =>
        {
            StartupLog("UI_DISPATCHER_READY");
            // Lets awaited work started from the UI resume on the UI thread.
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new Shell();
        });
    }

    internal static void StartupLog(string value)
    {
        PrivatePipe.ProtectDirectory(HookProtocol.StateDirectory);
        var path = Path.Combine(HookProtocol.StateDirectory, "startup.log");
        // A log path that is a reparse point is refused rather than appended through.
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Startup log is a reparse point");
        }

        // Each line is a UTC round-trip ("O") timestamp followed by the marker text.
        File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {value}\n");
    }
}

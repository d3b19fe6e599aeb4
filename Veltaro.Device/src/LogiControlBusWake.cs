/*
 * Runs a sleep-then-wake command pair through an external tool and logs the outcome instead of
 * throwing. WakeOptionsPlus resolves the tool path, reads the file's signing-certificate subject
 * and requires it to contain a fixed vendor name. It then runs the sleep verb, pauses, and runs
 * the wake verb, stopping at the first failure. Each step is a child process with a timeout, and
 * it counts as success only on exit code 0. The internal constructor injects every dependency and
 * uses the defaults for null arguments, so tests can replace process launching and sleeping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Veltaro.Device;

/// <summary>
/// Issues Logi's own LogiControlBus wake (<c>gotosleep</c> then
/// <c>wakeup</c>) through the signed LogiPluginServiceTool.exe, as a
/// best-effort step after a handback.
/// </summary>
public sealed class LogiControlBusWake : ILogiControlBusWake
{
    internal const string SleepVerb = "gotosleep";
    internal const string WakeVerb = "wakeup";
    /// <summary>
    /// Each step process gets this long before it is killed and reported as timed out.
    /// </summary>
    internal const int DefaultStepTimeoutMs = 2500;
    /// <summary>
    /// Pause between the sleep step and the wake step.
    /// </summary>
    internal const int DefaultGapMs = 150;

    private readonly Func<string> resolveToolPath;
    private readonly Func<string, string> readSignerSubject;
    private readonly Func<string, string, int, (bool Ok, string Why)> runStep;
    private readonly Action<int> sleepMs;
    private readonly int stepTimeoutMs;
    private readonly int gapMs;

    public LogiControlBusWake()
        : this(
            DefaultToolPath,
            DefaultReadSignerSubject,
            DefaultRunStep,
            Thread.Sleep,
            DefaultStepTimeoutMs,
            DefaultGapMs)
    {
    }

    /// <summary>
    /// Null delegates fall back to the defaults. A stepTimeoutMs of 0 or less becomes 2500 and a
    /// negative gapMs becomes 150, while a gapMs of 0 is kept and skips the pause.
    /// </summary>
    internal LogiControlBusWake(
        Func<string>? resolveToolPath = null,
        Func<string, string>? readSignerSubject = null,
        Func<string, string, int, (bool Ok, string Why)>? runStep = null,
        Action<int>? sleepMs = null,
        int stepTimeoutMs = DefaultStepTimeoutMs,
        int gapMs = DefaultGapMs)
    {
        this.resolveToolPath = resolveToolPath ?? DefaultToolPath;
        this.readSignerSubject = readSignerSubject ?? DefaultReadSignerSubject;
        this.runStep = runStep ?? DefaultRunStep;
        this.sleepMs = sleepMs ?? Thread.Sleep;
        this.stepTimeoutMs = stepTimeoutMs > 0 ? stepTimeoutMs : DefaultStepTimeoutMs;
        this.gapMs = gapMs >= 0 ? gapMs : DefaultGapMs;
    }

    /// <summary>
    /// Best-effort: runs the gotosleep+wakeup pair once, then returns.
    /// Never throws into the caller's restore path; a missing/untrusted
    /// tool or a failed step is recorded
    /// (<c>LOGI_HANDBACK controlbus skipped/failed: ...</c>).
    /// </summary>
    public void WakeOptionsPlus(Action<string>? log = null)
    {
        try
        {
            var toolPath = resolveToolPath();
            // Also catches the empty path that DefaultToolPath returns when the Program Files
            // folder cannot be resolved.
            if (string.IsNullOrWhiteSpace(toolPath) || !File.Exists(toolPath))
            {
                log?.Invoke($"LOGI_HANDBACK controlbus skipped/failed: tool not found at '{toolPath}'");
                return;
            }

            string subject;
            // Has its own catch so that a failed signature read, for example on an unsigned file,
            // gets a distinct log message.
            try
            {
                subject = readSignerSubject(toolPath);
            }
            catch (Exception signError)
            {
                log?.Invoke(
                    $"LOGI_HANDBACK controlbus skipped/failed: signer check failed ({signError.GetType().Name}: {signError.Message})");
                return;
            }

            // The subject must contain the vendor name in any letter case. An empty subject is
            // rejected.
            if (string.IsNullOrWhiteSpace(subject)
                || !subject.Contains("Logitech", StringComparison.OrdinalIgnoreCase))
            {
                log?.Invoke($"LOGI_HANDBACK controlbus skipped/failed: untrusted signer '{subject ?? "<none>"}'");
                return;
            }

            // The wake step runs only if the sleep step succeeded.
            var sleep = InvokeAllowedVerb(toolPath, SleepVerb);
            if (!sleep.Ok)
            {
                log?.Invoke($"LOGI_HANDBACK controlbus skipped/failed: gotosleep {sleep.Why}");
                return;
            }

            if (gapMs > 0)
            {
                sleepMs(gapMs);
            }

            var wake = InvokeAllowedVerb(toolPath, WakeVerb);
            if (!wake.Ok)
            {
                log?.Invoke($"LOGI_HANDBACK controlbus skipped/failed: wakeup {wake.Why}");
                return;
            }

            log?.Invoke("LOGI_HANDBACK controlbus sleep+wakeup ok");
        }
        catch (Exception error)
        {
            // Catches anything else, such as an exception from resolveToolPath or runStep, so the
            // caller's restore path keeps going.
            log?.Invoke($"LOGI_HANDBACK controlbus skipped/failed: {error.GetType().Name}: {error.Message}");
        }
    }

    private (bool Ok, string Why) InvokeAllowedVerb(string toolPath, string verb)
    {
        // Only the two verb constants pass. Any other verb is refused without starting a process.
        if (verb is not (SleepVerb or WakeVerb))
        {
            return (false, $"disallowed verb '{verb}'");
        }

        return runStep(toolPath, verb, stepTimeoutMs);
    }

    internal static string DefaultToolPath()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (string.IsNullOrWhiteSpace(programFiles))
        {
            return string.Empty;
        }

        return Path.Combine(programFiles, "Logi", "LogiPluginService", "LogiPluginServiceTool.exe");
    }

    internal static string DefaultReadSignerSubject(string toolPath)
    {
        // Reads the certificate embedded in the file's signature and wraps it in X509Certificate2
        // to get the Subject distinguished-name string.
        using var certificate = X509Certificate.CreateFromSignedFile(toolPath);
        using var x509 = new X509Certificate2(certificate);
        return x509.Subject;
    }

    private static (bool Ok, string Why) DefaultRunStep(string toolPath, string verb, int timeoutMs)
    {
        // Repeats the allow-list check so the default runner itself never launches any other verb.
        if (verb is not (SleepVerb or WakeVerb))
        {
            return (false, $"disallowed verb '{verb}'");
        }

        // With shell execute off, the tool starts directly, and ArgumentList passes the verb as a
        // single argument.
        var psi = new ProcessStartInfo(toolPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add(verb);

        using var process = Process.Start(psi);
        if (process is null)
        {
            return (false, "process failed to start");
        }

        if (!process.WaitForExit(timeoutMs))
        {
            try
            {
                // Kills the whole process tree so a timed-out step leaves no child processes
                // running. Errors from Kill are ignored.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Nothing useful to do if the process is already gone.
            }

            return (false, $"timed out after {timeoutMs} ms");
        }

        return process.ExitCode == 0
            ? (true, "ok")
            : (false, $"exit code {process.ExitCode}");
    }
}

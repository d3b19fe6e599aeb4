using System.Globalization;
using System.Text;

namespace Veltaro.Host;

/// <summary>The PowerShell script and process handoff for a downloaded release installer.</summary>
public static class UpdateHandover
{
    /// <summary>How long the helper waits for the visible application to release its program files.</summary>
    public const int WaitForExitMs = 120_000;

    /// <summary>How long it then waits for Veltaro's running companions to leave the install folder.</summary>
    public const int WaitForFolderMs = 30_000;

    /// <summary>
    /// PowerShell single-quoted strings take no escapes except a doubled quote, so O'Brien becomes
    /// 'O''Brien' and no path or message can end the literal early.
    /// </summary>
    static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>The upgrade foreground, minimal UI, no restart, and a file the next launch can read to settled MSI truth.</summary>
    public static string InstallerArguments(string msiPath, string logPath) =>
        "/i \"" + msiPath + "\" /passive /norestart /l*v \"" + logPath + "\"";

    /// <summary>The script waits for this process and the install folder, runs the installer, records its exit code, and
    /// starts the app again unless a restart is pending.</summary>
    public static string Script(int processId, string msiPath, string logPath, string resultPath, string appPath, UpdateHandoverCopy copy,
                                string installer = "msiexec.exe")
    {
        // The trailing backslash makes the prefix match only files inside the folder, so a sibling
        // folder whose name merely starts the same is not waited on.
        var directory = Path.GetDirectoryName(appPath);
        // With no directory the folder is empty and the script skips the folder wait entirely.
        var folder = directory is { Length: > 0 } ? directory.TrimEnd('\\') + "\\" : "";
        // When the MSI leaves software restart requirements pending, the app is not started again. Those install the
        // first time the computer restarts anyway, so one notification, no deadline, and no forced restart.
        var waitingMessage = copy.RestartMessage.Length == 0
            ? ""
            : "Add-Type -AssemblyName PresentationFramework; [void][System.Windows.MessageBox]::Show(" + Quote(copy.RestartMessage) +
              ", " + Quote(copy.RestartTitle) + ")";
        // The script sets ErrorActionPreference to Stop so any failed cmdlet lands in the catch,
        // which records the error and still tries to restart the app. Exit codes 3010 and 1641
        // skip the restart and only show the message.
        return string.Join('\n', new[]
        {
            "$ErrorActionPreference = 'Stop'",
            "$result = " + Quote(resultPath),
            "function Done([string]$value) { try { Set-Content -LiteralPath $result -Value $value -Encoding ASCII } catch { } }",
            "try {",
            "  $app = Get-Process -Id " + processId.ToString(CultureInfo.InvariantCulture) + " -ErrorAction SilentlyContinue",
            "  if ($app -and -not $app.WaitForExit(" + WaitForExitMs.ToString(CultureInfo.InvariantCulture) + ")) { Done 'timeout'; exit 1 }",
            "  $folder = " + Quote(folder),
            "  $deadline = (Get-Date).AddMilliseconds(" + WaitForFolderMs.ToString(CultureInfo.InvariantCulture) + ")",
            "  while ($folder.Length -gt 0 -and (Get-Date) -lt $deadline -and @(Get-Process -ErrorAction SilentlyContinue | Where-Object { $_.Path -and $_.Path.StartsWith($folder, [System.StringComparison]::OrdinalIgnoreCase) }).Count -gt 0) { Start-Sleep -Milliseconds 250 }",
            "  $installer = Start-Process -FilePath " + Quote(installer) + " -ArgumentList " +
            Quote(InstallerArguments(msiPath, logPath)) + " -Wait -PassThru",
            "  $code = $installer.ExitCode",
            "  Done ([string]$code)",
            "  if ($code -eq 3010 -or $code -eq 1641) { " + waitingMessage + " }",
            "  else { Start-Process -FilePath " + Quote(appPath) + " }",
            "} catch {",
            "  Done ('error ' + $_.Exception.Message)",
            "  try { Start-Process -FilePath " + Quote(appPath) + " } catch { }",
            "}",
        });
    }

    /// <summary>The helper is encoded rather than written to disk: no extra state survives the updater.</summary>
    public static string Arguments(string script) =>
        "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " +
        Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

    /// <summary>Inspecting the exact argument line keeps the handoff honest without turning a process object into test state.</summary>
    public static string DecodeArguments(string arguments)
    {
        // The encoded command is the last space-separated token, because Base64 never contains a
        // space.
        var value = arguments[(arguments.LastIndexOf(' ') + 1)..];
        return Encoding.Unicode.GetString(Convert.FromBase64String(value));
    }
}

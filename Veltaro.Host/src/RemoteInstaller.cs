/*
 * Runs a shell script on a remote host by piping it over ssh to sh -s, then turns the exit status
 * and captured output into results or RemoteInstallException errors. RunRemote yields a
 * RemoteOutput that InterpretInstall, InterpretUninstall or InterpretAgent then classify.
 * InterpretInstall also requires a JSON plugin listing after a marker in stdout.
 */
using System.Text;

namespace Veltaro.Host;

public static class RemoteInstaller
{
    /// <summary>
    /// BatchMode=yes makes ssh fail instead of prompting for credentials. ConnectTimeout=10 limits
    /// connection setup to ten seconds, and -T skips pseudo-terminal allocation so stdin carries
    /// the script unaltered.
    /// </summary>
    public static string[] SshArguments(string alias, string remoteCommand) => new[] { "-o", "BatchMode=yes", "-o", "ConnectTimeout=10", "-T", alias, remoteCommand };

    public static async Task<RemoteOutput> RunRemote(IRemoteProcessLauncher launcher, string executable, string alias, string script, TimeSpan timeout, CancellationToken token = default)
    {
        // sh -s makes the remote shell read its commands from stdin, so the script travels as the
        // launcher's stdin bytes rather than on a command line.
        using var process = launcher.Launch(executable, SshArguments(alias, "sh -s"), Encoding.UTF8.GetBytes(script));
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // Both pipes are read on their own tasks, started before stdin is fed, so output keeps
        // draining while the script is being delivered.
        var readOut = Task.Run(async () =>
        {
            var buffer = new byte[8192];
            int count;
            while ((count = await process.Stdout.ReadAsync(buffer.AsMemory(0, buffer.Length), token)) > 0) stdout.Append(Encoding.UTF8.GetString(buffer, 0, count));
        }, CancellationToken.None);
        var readErr = Task.Run(async () =>
        {
            var buffer = new byte[8192];
            int count;
            while ((count = await process.Stderr.ReadAsync(buffer.AsMemory(0, buffer.Length), token)) > 0) stderr.Append(Encoding.UTF8.GetString(buffer, 0, count));
        }, CancellationToken.None);
        process.FeedStandardInput();
        // Only the timeout is turned into TimedOut. The filter below lets a cancellation from the
        // caller propagate as OperationCanceledException.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeoutSource.CancelAfter(timeout);
        int status;
        try { status = await process.WaitForExitAsync(timeoutSource.Token); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw RemoteInstallException.TimedOut; }
        await Task.WhenAll(readOut, readErr);
        return new RemoteOutput(status, stdout.ToString(), stderr.ToString());
    }

    public static RemoteInstallResult InterpretInstall(RemoteOutput output)
    {
        // Codes 10 to 13 name specific installer steps. 255 is ssh's own failure status, and any
        // other nonzero code is reported with its number.
        switch (output.Status)
        {
            case 10: throw RemoteInstallException.StepFailed("file write", output.Combined);
            case 11: throw RemoteInstallException.CliNotFound;
            case 12: throw RemoteInstallException.StepFailed("marketplace add", output.Combined);
            case 13: throw RemoteInstallException.StepFailed("plugin install", output.Combined);
        }
        if (output.Status == 255) throw RemoteInstallException.SshFailed(output.Combined);
        if (output.Status != 0) throw RemoteInstallException.StepFailed($"installer (exit {output.Status})", output.Combined);
        string? version = null;
        var verified = false;
        // The listing is taken as everything after the marker up to the end of stdout. A missing
        // marker, or a listing that doesn't show the plugin enabled, fails the verify step.
        var idx = output.Stdout.IndexOf("VELTARO-PLUGIN-LIST", StringComparison.Ordinal);
        if (idx >= 0)
        {
            var json = output.Stdout[(idx + "VELTARO-PLUGIN-LIST".Length)..];
            (version, verified) = ParsePluginList(json);
        }
        if (!verified) throw RemoteInstallException.StepFailed("verify", "plugin not listed as enabled: " + output.Combined);
        return new RemoteInstallResult(version, verified, output.Combined);
    }

    /// <summary>
    /// Returns the first array entry named veltaro or veltaro@veltaro. Enabled needs a JSON literal
    /// true, so {"name":"veltaro","enabled":"true"} gives (null, false). Malformed JSON, including
    /// trailing text after the array, also gives (null, false).
    /// </summary>
    public static (string? Version, bool Enabled) ParsePluginList(string json)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.TryGetProperty("name", out var name) && name.GetString() is "veltaro" or "veltaro@veltaro")
                {
                    string? version = item.TryGetProperty("version", out var ver) ? ver.GetString() : null;
                    bool enabled = item.TryGetProperty("enabled", out var en) && en.ValueKind == System.Text.Json.JsonValueKind.True;
                    return (version, enabled);
                }
            }
        }
        catch (System.Text.Json.JsonException) { }
        return (null, false);
    }

    public static void InterpretUninstall(RemoteOutput output)
    {
        if (output.Status == 255) throw RemoteInstallException.SshFailed(output.Combined);
        if (output.Status == 11) throw RemoteInstallException.CliNotFound;
        if (output.Status != 0) throw RemoteInstallException.StepFailed("uninstall", output.Combined);
    }

    public static void InterpretAgent(RemoteOutput output, string step)
    {
        if (output.Status == 255) throw RemoteInstallException.SshFailed(output.Combined);
        if (output.Status != 0) throw RemoteInstallException.StepFailed(step, output.Combined);
    }

    public sealed record RemoteOutput(int Status, string Stdout, string Stderr)
        { public string Combined => Stdout + Stderr; }
}

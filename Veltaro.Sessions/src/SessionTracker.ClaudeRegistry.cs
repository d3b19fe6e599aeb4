using System.Diagnostics;

namespace Veltaro.Sessions;

public sealed partial class SessionTracker
{
    /// <summary>
    /// Claude Code's session registry: one JSON file per running session under
    /// `&lt;config&gt;/sessions`, named by the process id. Each live row is applied to its record
    /// (created for a session no hook has named yet) and keeps the record registry-backed; a row
    /// that is gone releases it to the ordinary hook-silence expiry.
    /// </summary>
    private void ReconcileRegistry(DateTimeOffset nowAt)
    {
        if (!running || claudeConfigDirectory is null || !enabled.Contains(AgentKind.ClaudeCode)) return;
        string[] files;
        try
        {
            var directory = Path.Combine(claudeConfigDirectory, "sessions");
            files = Directory.Exists(directory) ? Directory.GetFiles(directory, "*.json") : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { files = []; }
        var seen = new HashSet<SessionKey>();
        foreach (var file in files.Order(StringComparer.Ordinal).Take(256))
        {
            byte[] data;
            try
            {
                if (new FileInfo(file).Length > 64 * 1024) continue;
                data = File.ReadAllBytes(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            int? filePid = int.TryParse(Path.GetFileNameWithoutExtension(file), out var p) ? p : null;
            // A file left behind by a process that is gone is not a live session.
            if (RegistryParser.Row(data, filePid) is not { } row || row.Pid is not { } pid || !Running(pid)) continue;
            var key = new SessionKey("local", row.SessionID, AgentKind.ClaudeCode);
            // A session that ended by hook stays ended while its tombstone lasts.
            if (tombstones.ContainsKey(key)) continue;
            var record = records.GetValueOrDefault(key) ?? NewRecord(key, nowAt);
            record.ApplyRegistry(row, true, nowAt);
            record.InRegistry = true;
            records[key] = record;
            seen.Add(key);
        }
        foreach (var (key, record) in records)
            if (record.InRegistry && !seen.Contains(key)) record.InRegistry = false;
    }

    private static bool Running(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
    }
}

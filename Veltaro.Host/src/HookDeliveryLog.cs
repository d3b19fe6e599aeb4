namespace Veltaro.Host;

using System;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>
/// Failed hook deliveries, one line per failure with its time and exit code.
/// </summary>
public static class HookDeliveryLog
{
    public const string FileName = "hook-errors.log";
    public const int CapBytes = 4096;
    public const string Tool = "pipe";

    public static string PathIn(string? stateDirectory = null) =>
        Path.Combine(stateDirectory ?? HookProtocol.StateDirectory, FileName);

    /// <summary>Best effort: a failed write is ignored. The file is emptied once it grows past the cap.</summary>
    public static void Record(int code, string? path = null, DateTimeOffset? now = null)
    {
        try
        {
            path ??= PathIn();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Emptying happens only when the file is already over the cap, so the file can exceed
            // 4096 bytes by one line before the next write clears it.
            if (File.Exists(path) && new FileInfo(path).Length > CapBytes) File.WriteAllText(path, "");
            // The time is written in whole Unix seconds.
            var at = (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
            File.AppendAllText(path, $"{at} {Tool} exit {code}\n");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The failure as an error code: 2 for a missing file or directory, 5 for denied access,
    /// 1460 for a timeout or cancellation, the native error of any other I/O failure, else 1.
    /// </summary>
    public static int Code(Exception e) => e switch
    {
        FileNotFoundException or DirectoryNotFoundException => 2,
        UnauthorizedAccessException => 5,
        TimeoutException or OperationCanceledException => 1460,
        IOException io when (io.HResult & 0xFFFF) > 0 => io.HResult & 0xFFFF,
        _ => 1,
    };

    /// <summary>
    /// The last well-formed line, read from the end of the file, so ties are broken by the
    /// file's order rather than by timestamps.
    /// </summary>
    public static Entry? LastEntry(string path)
    {
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception) { return null; }
        // Reading backwards means the first line that parses is the newest one written, even if
        // its timestamp is older than another line's.
        foreach (var line in text.Split('\n').Reverse())
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The timestamp may be fractional and must be above zero. Both "pipe" and "curl" lines
            // are accepted.
            if (parts.Length != 4 || !double.TryParse(parts[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var at) || at <= 0
                || parts[1] is not (Tool or "curl") || parts[2] != "exit")
                continue;
            if (int.TryParse(parts[3], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var code))
                return new Entry(code, DateTimeOffset.FromUnixTimeMilliseconds((long)(at * 1000)));
        }
        return null;
    }

    /// <summary>
    /// One line stating the exit code and the time; the date is added when it is not today.
    /// </summary>
    public static string LastErrorLine(Entry entry, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        // Both times are moved into the same zone, so "today" is judged by the local calendar day
        // and not by UTC.
        var at = TimeZoneInfo.ConvertTime(entry.At, zone);
        var n = TimeZoneInfo.ConvertTime(now ?? DateTimeOffset.UtcNow, zone);
        var clock = at.ToString("t", CultureInfo.CurrentCulture);
        return at.Date == n.Date
            ? $"Last hook error: {Tool} exit {entry.ExitCode} at {clock}"
            : $"Last hook error: {Tool} exit {entry.ExitCode} at {at.ToString("d MMM", CultureInfo.CurrentCulture)}, {clock}";
    }

    public sealed record Entry(int ExitCode, DateTimeOffset At);
}

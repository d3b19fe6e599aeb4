using System.Collections.Concurrent;

namespace Veltaro.Sessions;

// Diagnostics (plan risk 31): every VeltaroSessions.VeltaroSessionKit bridge
// exception logs ONE sanitized line — operation + exception type + SHA-256 key
// fingerprint prefix (VeltaroAuditPreview.Fingerprint). Never tokens, filter
// strings, or exception message bodies; paths/accounts in exception messages
// are never logged. Lines append asynchronously to
// <application-data-area>/logs/plugin.log.
public static class VeltaroSessionsDiagnostics
{
    private static readonly ConcurrentQueue<string> Lines = new();
    private static int Flushing;

    // Plugin lifetime spans one host generation / process.
    private static readonly string Session = Guid.NewGuid().ToString("N")[..12];

    public static void LogBridgeError(string operation, Exception ex, string keyOrURL = "")
    {
        // A null key is treated as empty; an empty fingerprint omits the key field.
        var fingerprint = VeltaroAuditPreview.Fingerprint(keyOrURL ?? "");
        var fingerprintPart = fingerprint == "" ? "" : " key=" + fingerprint;
        Enqueue(Sanitize(operation + " failed: " + ex.GetType().Name + fingerprintPart));
    }

    // Unconditional data-loss corrections use the same sanitized asynchronous
    // sink and are never throttled into silence.
    public static void LogDataLoss(string operation, string reason)
        => Enqueue(Sanitize(operation + " data-loss correction=" + reason));

    // Forced-save write/apply failure (record the failure cause before the forced
    // save lands; `which` is a fixed writer literal).
    public static void LogEditError(string operation, string which, Exception ex)
        => Enqueue(Sanitize(operation + " failed: " + ex.GetType().Name + " which=" + which));

    public static void LogDashboardFailure(string stage, string owner, DashboardRefreshOutcome outcome)
        => Enqueue(stage + " " + (outcome.Succeeded ? "recovered" : "failed")
            + "; owner=" + Sanitize(owner) + " component=" + outcome.Component
            + (outcome.Succeeded ? "" : " errors=" + Sanitize(outcome.Error ?? "")));

    private static void Enqueue(string line)
    {
        var stamped = $"{DateTimeOffset.UtcNow:O} {Session} {line}";
        // Each entry, timestamp and session prefix included, is cut to 512 characters.
        Lines.Enqueue(stamped[..Math.Min(512, stamped.Length)]);
        // Only the caller that flips Flushing from 0 to 1 starts a flush task, so at most one
        // FlushAsync runs at a time; every other caller just leaves its line in the queue.
        if (Interlocked.CompareExchange(ref Flushing, 1, 0) == 0)
        {
            Task.Run(FlushAsync);
        }
    }

    private static async Task FlushAsync()
    {
        try
        {
            var directory = Directory.CreateDirectory(
                Path.Combine(VeltaroSessionKit.ApplicationDataArea(), "logs"));
            var path = Path.Combine(directory.FullName, "plugin.log");
            var info = new FileInfo(path);
            // Past 256 KiB (262144 bytes) the log rotates to plugin.log.old, overwriting any
            // earlier one, so disk use stays near two files.
            if (info.Exists && info.Length > 256 * 1024)
            {
                File.Move(path, path + ".old", overwrite: true);
            }

            var pending = new List<string>();
            while (Lines.TryDequeue(out var queued)) pending.Add(queued);
            if (pending.Count > 0)
            {
                await File.AppendAllTextAsync(path, string.Join('\n', pending) + "\n");
            }
        }
        catch
        {
            // Diagnostics must never break the plugin; drop the batch silently.
            while (Lines.TryDequeue(out _)) { }
        }
        finally
        {
            // Flushing is cleared before the queue is checked, so a line enqueued after the drain
            // but before this reset is never stranded. The "flush-restart" line both records the
            // race and starts a new flush.
            Volatile.Write(ref Flushing, 0);
            // Lines that raced the final drain are picked up by whoever flushes next.
            if (!Lines.IsEmpty) Enqueue("flush-restart");
        }
    }

    // Operation names and exception type names only; collapse control bytes
    // (control+L is the unconditional diagnostics viewer redraw key — keep log
    // lines single-line anyway).
    private static string Sanitize(string text)
    {
        var cleaned = new char[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            // Newlines and other control characters become spaces, so one entry stays one log line
            // and the length is unchanged.
            cleaned[i] = char.IsControl(text[i]) ? ' ' : text[i];
        }
        return new string(cleaned);
    }
}

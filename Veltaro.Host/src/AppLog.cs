/*
 * Keeps one shared logger per full file path, so all callers writing to the same file share one
 * lock and one stream. WriteLine opens an auto-flushing append stream on first use. Once the file
 * reaches the size threshold, it closes the stream, renames the file to the ".1" slot and reopens.
 * If the rename fails, further attempts wait a minute and writes keep appending past the
 * threshold. Every I/O failure is swallowed; if the path is a reparse point, writes are dropped.
 */
namespace Veltaro.Host;

/// <summary>Append-only runtime log with a one-slot rollover.</summary>
public sealed class AppLog : IDisposable
{
    public const long DefaultThresholdBytes = 20L * 1024 * 1024;
    private static readonly TimeSpan RenameRetryInterval = TimeSpan.FromMinutes(1);
    private static readonly object registryGate = new();
    /// <summary>
    /// Keys are full paths compared case-insensitively, so relative and differently cased spellings
    /// of one file resolve to the same instance.
    /// </summary>
    private static readonly Dictionary<string, AppLog> registry = new(StringComparer.OrdinalIgnoreCase);
    private readonly string path, rotatedPath;
    private readonly long thresholdBytes;
    private readonly object gate = new();
    private StreamWriter? writer;
    private bool disposed;
    private DateTimeOffset nextRenameAttempt = DateTimeOffset.MinValue;

    private AppLog(string path, long thresholdBytes)
    {
        this.path = path;
        rotatedPath = path + ".1";
        this.thresholdBytes = thresholdBytes;
    }

    public static AppLog For(string path, long thresholdBytes = DefaultThresholdBytes)
    {
        string key = Path.GetFullPath(path);
        lock (registryGate)
        {
            // A disposed instance is replaced; while a live one exists, a caller's different
            // threshold is ignored.
            if (!registry.TryGetValue(key, out AppLog? log) || log.disposed)
                registry[key] = log = new AppLog(key, thresholdBytes);
            return log;
        }
    }

    public void WriteLine(string line)
    {
        lock (gate)
        {
            if (disposed) return;
            try
            {
                writer ??= Open();
                // With the default threshold of 20 × 1024 × 1024 = 20,971,520 bytes, the write
                // that finds the stream at that length rotates first.
                if (writer is not null && writer.BaseStream.Length >= thresholdBytes
                    && DateTimeOffset.UtcNow >= nextRenameAttempt)
                { Close(); Rotate(); writer = Open(); }
                writer?.WriteLine(line);
            }
            catch { /* logging must not become a failure mode */ }
        }
    }

    public void Dispose()
    {
        lock (gate) { Close(); disposed = true; }
        lock (registryGate)
        {
            // The identity check stops a disposed old instance from unregistering a newer one
            // created for the same path.
            if (registry.TryGetValue(path, out AppLog? log) && ReferenceEquals(log, this))
                registry.Remove(path);
        }
    }

    /// <summary>Returns an append stream; reparse points fail closed.
    /// Logging is best-effort, so failures return null.</summary>
    private StreamWriter? Open()
    {
        if (File.Exists(path)
            && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return null;
        // Rotating before opening lets a file already oversized on disk start fresh.
        if (SizeOnDisk() >= thresholdBytes && DateTimeOffset.UtcNow >= nextRenameAttempt) Rotate();
        try
        {
            return new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write,
                FileShare.ReadWrite)) { AutoFlush = true };
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private void Rotate()
    {
        try
        {
            // Overwriting replaces any earlier ".1" file, so only one older slot survives.
            File.Move(path, rotatedPath, true);
        }
        catch (IOException) { nextRenameAttempt = DateTimeOffset.UtcNow + RenameRetryInterval; }
        catch (UnauthorizedAccessException) { nextRenameAttempt = DateTimeOffset.UtcNow + RenameRetryInterval; }
    }

    private void Close()
    {
        try { writer?.Dispose(); } catch { /* the next Open creates a fresh instance */ }
        writer = null;
    }

    private long SizeOnDisk()
    {
        try
        {
            // A missing file throws FileNotFoundException, an IOException, so it counts as size 0.
            return new FileInfo(path).Length;
        }
        catch (IOException) { return 0; } catch (UnauthorizedAccessException) { return 0; }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Veltaro.Device;

/// <summary>
/// Archives the exact image bytes sent to the keys. Armed by VELTARO_PAD_DUMP_DIR, OFF BY DEFAULT:
/// a normal run writes nothing. A run becomes two things on disk — every JPEG sent (named
/// timestamp-key-hash), and frames.csv indexing them — so what a key showed at a given moment
/// is a lookup instead of a guess.
/// </summary>
public static class PadDump
{
    public const string EnvVar = "VELTARO_PAD_DUMP_DIR";

    /// <summary>Cap on the frame ring, by count — the safety net behind the byte cap.</summary>
    public const int MaxFiles = 20000;

    /// <summary>Cap on the frame ring, by bytes (500 MB).</summary>
    public const long MaxBytes = 500L * 1024 * 1024;

    public const string IndexFileName = "frames.csv";
    private const string IndexHeader = "time,key,hash,bytes,status";

    private static readonly object Gate = new object();
    private static readonly Queue<(string File, long Bytes)> ring = new Queue<(string File, long Bytes)>();

    /// <summary>
    /// Directory whose existing contents the ring has accounted for. A run that inherited files
    /// from an earlier run must evict THOSE for its cap to mean anything — otherwise the first
    /// frames of a run leak past it. Reset on a switch of directory.
    /// </summary>
    private static string seededDir;

    /// <summary>
    /// Bytes currently accounted to the ring, seeded from the directory including files a previous
    /// run left behind. The byte eviction loop works off THIS, never off the queue alone, because
    /// the queue only knows about files written since process start.
    /// </summary>
    private static long ringBytes;

    /// <summary>
    /// Both fields are read once, at type initialization; a later change to the variable is seen
    /// only through ResetForTests.
    /// </summary>
    private static bool armed = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(EnvVar));
    private static string armedDir = Environment.GetEnvironmentVariable(EnvVar);

    /// <summary>
    /// Run-time switch for dumping, so a problem moment can be captured without restarting the
    /// session. Non-null arms dumping into that directory; null DISARMS it for this process — the
    /// VELTARO_PAD_DUMP_DIR fallback does NOT re-enable, which is what makes this a real off-switch rather
    /// than a reset. The next write seeds the ring from whatever that directory already holds, or keeps
    /// accumulating into the one the ring is already seeded for.
    /// </summary>
    private static string dumpDir;

    public static string DumpDir
    {
        get => dumpDir;
        set
        {
            // seededDir is left alone here; on the next write Seed sees the directory differs and
            // re-seeds from it.
            dumpDir = value;
            if (value == null)
            {
                // Explicit disarm wins over the env var.
                armed = false;
            }
            else
            {
                armed = true;
            }
        }
    }

    public static bool Enabled => armed;

    public static void Record(int key, byte[] jpeg, bool held)
    {
        if (!armed)
        {
            return;
        }

        // An explicitly set directory takes precedence over the env var.
        var dir = dumpDir ?? armedDir;
        if (string.IsNullOrEmpty(dir))
        {
            return;
        }

        try
        {
            // Any failure, including a failed directory enumeration in Seed, is dropped here, so
            // Record never throws for I/O.
            Write(dir, key, jpeg, held);
        }
        catch
        {
            // Diagnostics only: never let a disk write disturb rendering.
        }
    }

    private static void Write(string dir, int key, byte[] jpeg, bool held)
    {
        Directory.CreateDirectory(dir);
        var t = DateTime.UtcNow;
        var ts = t.ToString("yyyyMMdd-HHmmss.fff", CultureInfo.InvariantCulture);
        // Always eight lowercase hex digits, zero-padded, so names for one key and timestamp have
        // a fixed length.
        var h = Hash(jpeg).ToString("x8", CultureInfo.InvariantCulture);
        var file = $"{ts}-k{key}-{h}.jpg";

        lock (Gate)
        {
            // Seed has to run before the new file exists; otherwise its enumeration would count
            // the new file and the Enqueue below would count it again.
            Seed(dir);
            File.WriteAllBytes(Path.Combine(dir, file), jpeg);
            var index = Path.Combine(dir, IndexFileName);
            if (!File.Exists(index))
            {
                // Only a missing index gets the header. The index never enters the ring, so Trim
                // never deletes it and it grows without a cap.
                File.WriteAllText(index, IndexHeader + "\n");
            }
            // The clock is read again here, so the index time can differ slightly from the
            // timestamp in the file name.
            File.AppendAllText(index, $"{DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)}Z,{key},{h},{jpeg.Length},{(held ? "held" : "committed")}\n");
            ring.Enqueue((file, jpeg.Length));
            ringBytes += jpeg.Length;
            Trim(dir);
        }
    }

    /// <summary>32-bit FNV-1a of the exact bytes written.</summary>
    public static uint Hash(byte[] jpeg)
    {
        var h = 2166136261u;
        foreach (var b in jpeg)
        {
            // The multiply wraps modulo 2^32 in C#'s default unchecked context.
            h = (h ^ b) * 16777619u;
        }

        return h;
    }

    /// <summary>
    /// Counts what's already in <paramref name="dir"/> against the caps. Without this a restarted
    /// run would write its first frames on TOP of a previous run's files and the directory could
    /// sit above <see cref="MaxBytes"/> until the new run crossed it — the cap would be a lie.
    /// The index is not accounted.
    /// </summary>
    private static void Seed(string dir)
    {
        if (seededDir == dir)
        {
            return;
        }

        ring.Clear();
        ringBytes = 0;
        // Names start with yyyyMMdd-HHmmss.fff, so ordinal order is oldest first, and Trim evicts
        // from the front.
        foreach (var path in Directory.EnumerateFiles(dir, "*.jpg").OrderBy(p => p, StringComparer.Ordinal))
        {
            var info = new FileInfo(path);
            // Skips a file that disappeared between enumeration and this check.
            if (info.Exists)
            {
                ring.Enqueue((info.Name, info.Length));
                ringBytes += info.Length;
            }
        }

        seededDir = dir;
    }

    private static void Trim(string dir)
    {
        // 500 MB is 524,288,000 bytes, or about 26,214 bytes per file at 20,000 files. Once files
        // average more than that, the byte cap binds first.
        while (ring.Count > MaxFiles || ringBytes > MaxBytes)
        {
            var evicted = ring.Dequeue();
            try
            {
                File.Delete(Path.Combine(dir, evicted.File));
            }
            catch
            {
                // Best effort. The byte total still drops so the caps can make progress; a
                // stranded file is then picked up by the next process's Seed rather than miscounted.
            }

            // Decremented even if Delete failed, so the loop always ends once the queue shrinks.
            ringBytes -= evicted.Bytes;
            if (ringBytes < 0)
            {
                ringBytes = 0; // accounting is seeded, it can undershoot; never carry a negative
            }
        }
    }

    /// <summary>
    /// Restores the at-rest configuration (armed from the env var, no directory, empty ring).
    /// The ring and the seed marker are per-PROCESS state; without this a seeded-directory test
    /// would leak its ring into whichever test ran next in the same process.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (Gate)
        {
            ring.Clear();
            ringBytes = 0;
            seededDir = null;
            dumpDir = null;
            armedDir = Environment.GetEnvironmentVariable(EnvVar);
            armed = !string.IsNullOrEmpty(armedDir);
        }
    }
}

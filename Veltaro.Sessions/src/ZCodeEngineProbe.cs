using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Veltaro.Sessions;

/// <summary>
/// Is Z Code (<c>ZCode.exe</c>) currently running, and since when.
///
/// Negative results are cached; positive ones are not.
///
/// Engines are recognised by the <c>zcode-cli</c> prefix, which covers both the
/// persistent <c>zcode-cli.exe</c> and the one-shot <c>zcode-cli-*.exe</c> children.
/// The reported start is the earliest engine found among the app's children and
/// their children, or the app's own start when there is none.
/// </summary>
public sealed class ZCodeEngineProbe
{
    /// <summary>A process row from the toolhelp snapshot.</summary>
    private readonly record struct Proc(int Pid, int ParentPid, string Exe);

    public const string AppExecutable = "ZCode.exe";
    public const string EnginePrefix = "zcode-cli";
    public const long NegativeCacheMs = 30_000;

    public static readonly ZCodeEngineProbe Shared = new();

    private readonly object gate = new();
    private readonly Func<long> clockMs;
    private readonly Func<ZCodeEngineStatus>? findForTesting;
    private long nextScanMs;
    /// <summary>
    /// Only Status increments this, once per real scan; calls answered from the cache do not count.
    /// </summary>
    public int Scans;

    /// <summary>
    /// TickCount64 is monotonic, so changes to the wall clock cannot stretch or shorten the cache
    /// window.
    /// </summary>
    public ZCodeEngineProbe() : this(() => Environment.TickCount64, null) { }

    public ZCodeEngineProbe(Func<long> clockMs, Func<ZCodeEngineStatus>? find)
    {
        this.clockMs = clockMs;
        this.findForTesting = find;
    }

    /// <summary>Drop the negative cache.</summary>
    public void Invalidate()
    {
        lock (gate)
        {
            nextScanMs = 0;
        }
    }

    public ZCodeEngineStatus Status()
    {
        if (!OperatingSystem.IsWindows())
        {
            return ZCodeEngineStatus.NotRunning;
        }

        lock (gate)
        {
            // The check and the scan are in separate locks, so the scan runs without holding the
            // gate and two callers may scan at once; the last one to finish sets the cache.
            if (clockMs() < nextScanMs)
            {
                return ZCodeEngineStatus.NotRunning;
            }
        }

        Interlocked.Increment(ref Scans);
        var status = findForTesting?.Invoke() ?? Find();
        lock (gate)
        {
            // Zero makes the next call rescan. A miss at a clock of 1,000 ms suppresses scans
            // until 31,000 ms.
            nextScanMs = status.Running ? 0 : clockMs() + NegativeCacheMs;
        }

        return status;
    }

    private ZCodeEngineStatus Find()
    {
        var all = Snapshot();
        if (all.Count == 0)
        {
            return ZCodeEngineStatus.NotRunning;
        }

        // ToDictionary throws on a duplicate Pid; a single snapshot is expected to list each pid
        // once.
        var byPid = all.ToDictionary(p => p.Pid, p => p);

        // Prefer the topmost ZCode.exe, one whose parent is not ZCode.exe itself.
        var app = all.FirstOrDefault(p => p.Exe.Equals(AppExecutable, StringComparison.OrdinalIgnoreCase)
                                       && !(byPid.TryGetValue(p.ParentPid, out var par)
                                            && par.Exe.Equals(AppExecutable, StringComparison.OrdinalIgnoreCase)));
        // A default Proc has Pid 0, so this also covers the case where no ZCode.exe was found. An
        // app whose start time cannot be read counts as not running.
        if (app.Pid == 0 || StartTime(app.Pid) is not { } appStarted)
        {
            return ZCodeEngineStatus.NotRunning;
        }

        // Engines among the app's children and grandchildren; the earliest one wins.
        var candidates = new List<DateTimeOffset>();
        foreach (var child in all.Where(p => p.ParentPid == app.Pid))
        {
            // This covers the child itself and its direct children, so engines one or two levels
            // below the app are found; deeper descendants are not.
            foreach (var c in all.Where(x => x.Pid == child.Pid || x.ParentPid == child.Pid))
            {
                if (c.Exe.StartsWith(EnginePrefix, StringComparison.OrdinalIgnoreCase)
                    && StartTime(c.Pid) is { } started)
                {
                    candidates.Add(started);
                }
            }
        }

        // When no engine is found, the app's own start time is reported instead.
        return new ZCodeEngineStatus(true, candidates.Count > 0 ? candidates.Min() : appStarted);
    }

    private static DateTimeOffset? StartTime(int pid)
    {
        // A process can exit between the snapshot and the lookup; both fail soft.
        try
        {
            using var proc = Process.GetProcessById(pid);
            return new DateTimeOffset(proc.StartTime.ToUniversalTime(), TimeSpan.Zero);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ---- snapshot -----------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size, Usage, ProcessID;
        public nint DefaultHeapID;
        public uint ModuleID, Threads, ParentProcessID;
        public int PriClassBase;
        public uint Flags;
        /// <summary>
        /// 260 is MAX_PATH, the fixed UTF-16 buffer for the executable name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snap, ref ProcessEntry entry);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snap, ref ProcessEntry entry);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    private static List<Proc> Snapshot()
    {
        var result = new List<Proc>();
        // 0x2 asks for processes only; a pid of 0 means the whole system.
        var snap = CreateToolhelp32Snapshot(/*TH32CS_SNAPPROCESS*/ 0x2, 0);
        // The call can report failure as either zero or -1 (INVALID_HANDLE_VALUE), so both are
        // checked.
        if (snap == nint.Zero || snap == new nint(-1))
        {
            return result;
        }

        try
        {
            // Process32FirstW fails unless Size holds the marshalled struct size.
            var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            if (!Process32FirstW(snap, ref entry))
            {
                return result;
            }

            do
            {
                // The toolhelp fields are unsigned; the casts keep their bit patterns as ints.
                result.Add(new Proc((int)entry.ProcessID, (int)entry.ParentProcessID, entry.ExeFile ?? ""));
            } while (Process32NextW(snap, ref entry));
        }
        finally
        {
            CloseHandle(snap);
        }

        return result;
    }
}

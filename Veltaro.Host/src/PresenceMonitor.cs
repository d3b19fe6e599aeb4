using System.Runtime.InteropServices;
using Veltaro.PhonePad.Relay;

namespace Veltaro.Host;

/// <summary>
/// The keypad's presence sensor: the user counts as present while the display is not away and
/// the last input was within the present window.
/// </summary>
public sealed class PresenceMonitor(IAwayIdleTimeSource? idleSource, double presentWindow)
{
    private readonly IAwayIdleTimeSource idleSource = idleSource ?? new Win32AwayIdleTimeSource();
    private volatile bool displayAway;

    public bool DisplayAway { get => displayAway; set => displayAway = value; }

    /// <summary>An unusable idle reading counts as idle, as the away monitor reads it.</summary>
    public bool IsPresent => !displayAway && idleSource.SecondsSinceLastUserInput() is var idle
        && double.IsFinite(idle) && idle >= 0 && idle < presentWindow;
}

/// <summary>Seconds since the user's last keyboard or mouse input, from GetLastInputInfo.</summary>
public sealed class Win32AwayIdleTimeSource : IAwayIdleTimeSource
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    /// <summary>NaN where the reading is not available, which readers take as idle.</summary>
    public double SecondsSinceLastUserInput()
    {
        if (!OperatingSystem.IsWindows()) return double.NaN;
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return double.NaN;
        // Both counts are milliseconds since boot in 32 bits; the unsigned difference survives the
        // wrap after 49.7 days.
        return unchecked((uint)Environment.TickCount - info.Time) / 1000.0;
    }
}

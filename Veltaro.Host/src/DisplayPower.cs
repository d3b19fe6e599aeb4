/*
 * Turns display power changes into key behaviour. PowerNotifications runs a hidden window's
 * message pump on its own background thread. It registers that window for the two display settings
 * and raises SettingChanged with each setting GUID and its DWORD. DisplayPower.Asleep reads that
 * pair as off, on, or neither, and DisplayPolicy picks which keys stay live while anything is
 * away. The window handle is shared between the pump thread and Dispose: Start creates it, and
 * Dispose ends it.
 */
using System.Runtime.InteropServices;

namespace Veltaro.Host;

/// <summary>Which keys stay live while the display is away, from the locked-mode setting.</summary>
public static class DisplayPolicy
{
    /// <summary>
    /// Example: an empty away set gives Live whatever the mode. A non-empty set with "orbs" gives
    /// OrbsOnly. The match is case-sensitive, so "All" or any other unmatched value gives
    /// Suspended.
    /// </summary>
    public static KeysWhileAway Keys(IReadOnlySet<DisplayAway> away, string lockedMode) =>
        away.Count == 0 ? KeysWhileAway.Live : lockedMode switch
        {
            "all" => KeysWhileAway.Live,
            "orbs" => KeysWhileAway.OrbsOnly,
            _ => KeysWhileAway.Suspended,
        };
}

/// <summary>Reads the display power notifications Windows sends for the console display.</summary>
public static class DisplayPower
{
    /// <summary>
    /// Both GUIDs are registered by the pump and decoded alike by Asleep.
    /// </summary>
    public static readonly Guid ConsoleDisplayState = new("6FE69556-704A-47A0-8F24-C28D936FDA47");
    public static readonly Guid MonitorPowerOn = new("02731015-4510-4526-99E6-E5A17EBD1AEA");

    /// <summary>True for off, false for on; null for dimmed and for other settings.</summary>
    public static bool? Asleep(Guid setting, uint data) =>
        setting != ConsoleDisplayState && setting != MonitorPowerOn ? null
        : data switch { 0 => true, 1 => false, _ => null };
}

/// <summary>
/// Display power-setting notifications, received by a hidden message window on its own thread.
/// Where there is no such window (other systems) Start does nothing and no event fires.
/// </summary>
public sealed class PowerNotifications : IDisposable
{
    private const uint WmPowerBroadcast = 0x0218, WmClose = 0x0010, PbtPowerSettingChange = 0x8013;
    /// <summary>
    /// This handle is passed as the parent to CreateWindowEx, which makes the window message-only
    /// and never shown.
    /// </summary>
    private static readonly IntPtr MessageOnly = new(-3);

    private delegate IntPtr WndProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        /// <summary>
        /// Size must hold the struct's marshalled size before RegisterClassEx. Proc is marshalled
        /// as a function pointer.
        /// </summary>
        public uint Size, Style;
        public WndProc Proc;
        public int ClassExtra, WindowExtra;
        public IntPtr Instance, Icon, Cursor, Background;
        public string? MenuName, ClassName;
        public IntPtr SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public IntPtr Hwnd;
        public uint Message;
        public IntPtr WParam, LParam;
        public uint Time;
        public int X, Y;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WndClassEx wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(uint exStyle, string className, string name, uint style, int x, int y,
        int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
    [DllImport("user32.dll")]
    private static extern IntPtr DefWindowProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern int GetMessage(out Msg msg, IntPtr hwnd, uint min, uint max);
    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref Msg msg);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);
    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int code);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr RegisterPowerSettingNotification(IntPtr recipient, ref Guid setting, uint flags);
    [DllImport("user32.dll")]
    private static extern bool UnregisterPowerSettingNotification(IntPtr handle);

    private WndProc? proc;   // kept alive while the window can call it
    /// <summary>
    /// Volatile because the pump thread writes the handle while Dispose reads it on another thread.
    /// </summary>
    private volatile IntPtr window;
    private Thread? thread;

    public event Action<Guid, uint>? SettingChanged;

    public void Start()
    {
        // A second Start call is ignored while a thread exists.
        if (!OperatingSystem.IsWindows() || thread is not null) return;
        var ready = new ManualResetEventSlim();
        thread = new Thread(() => Pump(ready)) { IsBackground = true, Name = "Veltaro power notifications" };
        thread.Start();
        // The finally block also sets ready, so Start returns once the pump either listens or
        // gives up. After two seconds it returns regardless.
        ready.Wait(TimeSpan.FromSeconds(2));
    }

    private void Pump(ManualResetEventSlim ready)
    {
        var registrations = new List<IntPtr>();
        try
        {
            proc = Receive;
            // The process id and hash code make the class name unique, so two instances do not
            // collide at registration.
            var name = "VeltaroPowerNotifications" + Environment.ProcessId + "_" + GetHashCode();
            var wc = new WndClassEx { Size = (uint)Marshal.SizeOf<WndClassEx>(), Proc = proc, ClassName = name };
            // Returning here runs the finally block, leaving window zero so Dispose posts nothing.
            if (RegisterClassEx(ref wc) == 0) return;
            var hwnd = CreateWindowEx(0, name, name, 0, 0, 0, 0, 0, MessageOnly, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (hwnd == IntPtr.Zero) return;
            foreach (var setting in new[] { DisplayPower.ConsoleDisplayState, DisplayPower.MonitorPowerOn })
            {
                var guid = setting;
                // A failed registration is skipped, and the other setting still reports.
                var handle = RegisterPowerSettingNotification(hwnd, ref guid, 0 /* DEVICE_NOTIFY_WINDOW_HANDLE */);
                if (handle != IntPtr.Zero) registrations.Add(handle);
            }
            // The handle is published before ready is set, so Dispose can always reach a running
            // pump.
            window = hwnd;
            ready.Set();
            while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0) DispatchMessage(ref msg);
        }
        finally
        {
            foreach (var handle in registrations) UnregisterPowerSettingNotification(handle);
            window = IntPtr.Zero;
            ready.Set();
        }
    }

    private IntPtr Receive(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam)
    {
        // The setting GUID takes bytes 0–15 of lParam. The data length sits at offset 16 and the
        // data at 20.
        if (message == WmPowerBroadcast && wParam == (IntPtr)PbtPowerSettingChange && lParam != IntPtr.Zero)
        {
            // POWERBROADCAST_SETTING: the setting GUID, the data length, then the data; both
            // display settings carry one DWORD.
            var setting = Marshal.PtrToStructure<Guid>(lParam);
            var length = (uint)Marshal.ReadInt32(lParam, 16);
            if (length >= 4) SettingChanged?.Invoke(setting, (uint)Marshal.ReadInt32(lParam, 20));
            return 1;
        }
        // Dispose posts WmClose; PostQuitMessage then makes GetMessage return 0, which ends the
        // pump loop.
        if (message == WmClose)
        {
            DestroyWindow(hwnd);
            PostQuitMessage(0);
            return IntPtr.Zero;
        }
        return DefWindowProc(hwnd, message, wParam, lParam);
    }

    public void Dispose()
    {
        if (window != IntPtr.Zero) PostMessage(window, WmClose, IntPtr.Zero, IntPtr.Zero);
        // The join is bounded, and the thread is a background thread, so a stuck pump cannot hold
        // the process open.
        thread?.Join(TimeSpan.FromSeconds(2));
        thread = null;
    }
}

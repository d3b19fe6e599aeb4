/*
 * Puts the app's icon in the Windows notification area and keeps it current. TrayIcon subclasses
 * the app window, so shell callbacks, session-end messages and theme changes arrive in Handle,
 * which opens the app, shows the context menu or redraws the glyph. Each Refresh rebuilds the
 * glyph in the taskbar's current ink and hands it to TrayIconCore. TrayIconCore holds the
 * NotifyIconData that is sent on every add, modify and delete, and re-adds the icon when the
 * taskbar is recreated. Dispose tears down in the reverse of construction.
 */
using Microsoft.UI.Xaml;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using WinRT.Interop;

namespace Veltaro.App;

/// <summary>
/// Refresh compares this record by value, so only a change in mode, title or tip makes a new glyph
/// get drawn.
/// </summary>
public sealed record TrayIconState(TrayGlyphMode Mode, string Title, string Tip);

/// <summary>
/// Owns the window subclass, the loaded fallback icon and the last drawn glyph handle, and releases
/// all three in Dispose.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    delegate nint Subclass(nint hwnd, uint message, nint wparam, nint lparam, nuint id, nuint reference);
    /// <summary>
    /// The delegate is kept in a field so it stays alive while native code holds its pointer, and
    /// the same instance is passed to RemoveWindowSubclass.
    /// </summary>
    private readonly nint hwnd; private readonly Subclass callback;
    private readonly Action open; private readonly Func<List<object>> menu; private readonly Func<TrayIconState> state;
    private readonly nint icon; private readonly bool ownsIcon;
    private readonly TrayIconCore core;
    /// <summary>
    /// shown is the state last drawn; drawnHandle is the icon handle made from it, which this class
    /// must destroy.
    /// </summary>
    private TrayIconState? shown; private nint drawnHandle;
    /// <summary>
    /// Invoked with whether the close-app bit is set in the confirmed session-end message.
    /// </summary>
    private readonly Action<bool>? endSession;
    private const uint WM_SETTINGCHANGE = 0x001A;
    private const uint WM_DWMCOLORIZATIONCOLORCHANGED = 0x0320;

    [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
    /// Placement for the popover: the tray icon's rect and its monitor's work area, both physical,
    /// with the monitor's DPI scale.
    public (Box Anchor, Box Work, double DpiScale)? Placement()
    {
        // Converts edges to origin and size, e.g. left 100, top 50, right 124, bottom 74 gives
        // (100, 50, 24, 24).
        static Box B(Rect r) => new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        // Id 1 and this window match the icon that TrayIconCore adds.
        var id = new NotifyIconIdentifier {
            Size = (uint)Marshal.SizeOf<NotifyIconIdentifier>(), Window = hwnd, Id = 1 };
        // A nonzero result is a failure, so the caller gets no placement rather than a guessed
        // one.
        if (Shell_NotifyIconGetRect(ref id, out var anchor) != 0) return null;
        var monitor = MonitorFromRect(ref anchor, 2);
        var info = new MonitorInfo { Size = (uint)Marshal.SizeOf<MonitorInfo>() };
        if (!GetMonitorInfo(monitor, ref info)) return null;
        // Turns the monitor's DPI into a scale, e.g. 144 gives 1.5; a failed call or a zero DPI
        // falls back to 1.
        double scale = GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 && dpiX > 0 ? dpiX / 96.0 : 1;
        return (B(anchor), B(info.Work), scale);
    }
    [StructLayout(LayoutKind.Sequential)] private struct NotifyIconIdentifier { public uint Size; public nint Window; public uint Id; public Guid Item; }
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct MonitorInfo { public uint Size; public Rect Monitor, Work; public uint Flags; }
    [DllImport("shell32.dll")]
    private static extern int Shell_NotifyIconGetRect(ref NotifyIconIdentifier id, out Rect rect);
    [DllImport("user32.dll")]
    private static extern nint MonitorFromRect(ref Rect rect, uint flags);
    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint action, ref NotifyIconData data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")]
    private static extern bool ChangeWindowMessageFilterEx(nint window, uint message, uint action, nint data);
    [DllImport("user32.dll")]
    private static extern nint LoadIcon(nint instance, nint name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint instance, string name, uint type, int width, int height, uint load);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);
    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint hwnd, Subclass callback, uint id, nuint data);
    [DllImport("comctl32.dll")]
    private static extern bool RemoveWindowSubclass(nint hwnd, Subclass callback, uint id);
    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hwnd, uint message, nint wparam, nint lparam);
    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, uint flags, uint id, string text);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")]
    private static extern uint TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint hwnd, nint rect);
    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);

    public TrayIcon(Window window, Action open, Func<TrayIconState> state, Func<List<object>> menu, Action<bool>? endSession = null)
    {
        this.open = open; this.state = state; this.menu = menu; this.endSession = endSession;
        hwnd = WindowNative.GetWindowHandle(window);
        callback = Handle;
        // The subclass goes in before the icon is added, so shell callbacks for the new icon
        // already reach Handle.
        if (!SetWindowSubclass(hwnd, callback, 1, 0)) throw new IOException("Tray callback failed");
        nint trayIcon = LoadImage(0, Path.Combine(AppContext.BaseDirectory, "Assets", "Veltaro.ico"), 1, 16, 16, 0x00000010);
        // Only an icon loaded from the file is owned and destroyed later; the fallback icon from
        // LoadIcon is not.
        ownsIcon = trayIcon != 0;
        icon = ownsIcon ? trayIcon : LoadIcon(0, 32512);
        try {
            core = new TrayIconCore(new Win32TrayShell(), hwnd, 0x8001, icon, "Veltaro 1.4.2");
        }
        catch {
            // If adding the icon throws, the subclass is removed before rethrowing, so the window
            // is not left calling into a half-built object.
            RemoveWindowSubclass(hwnd, callback, 1);
            throw;
        }
    }

    public void Refresh()
    {
        var current = state();
        string tip = TrayGlyph.Tooltip(current.Title, current.Tip);
        // The state is unchanged, so only the tip is resent, with no redraw.
        if (shown == current) { SetTip(tip); return; }
        shown = current;
        // The previous glyph handle is freed before it is replaced, so each refresh holds only one
        // drawn handle.
        if (drawnHandle != 0) DestroyIcon(drawnHandle);
        // Disposing the Icon wrapper at scope end leaves the handle alive; drawnHandle keeps it
        // until the next redraw or Dispose.
        using var image = DrawGlyph(current.Mode, ReadTaskbarSettings());
        drawnHandle = image.Handle;
        core.SetIcon(drawnHandle);
        SetTip(tip);
    }

    public void SetTip(string tip) => core.SetTip(tip);

    private static Icon DrawGlyph(TrayGlyphMode mode, TaskbarSettings settings)
    {
        bool survey = mode is TrayGlyphMode.RatingOwed or TrayGlyphMode.RatingOwedReleased;
        bool waiting = mode is TrayGlyphMode.Waiting or TrayGlyphMode.WaitingReleased;
        var (r, g, b, a) = TrayInk.Ink(settings, mode);
        var ink = Color.FromArgb(r, g, b, a);
        using var bitmap = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(ink);
        // Draws eight rounded squares in a 3×3 grid and skips the centre cell. Each coordinate is
        // multiplied by 1.6, e.g. column 2 starts at x = (2 + 12) × 1.6 = 22.4, and each side is
        // 6.4.
        for (int row = 0; row < 3; row++) for (int column = 0; column < 3; column++) {
            if (row == 1 && column == 1) continue;
            float x = 0 + (2 + column * 6) * 1.6f, y = 1.5f + (1 + row * 6) * 1.6f, side = 4 * 1.6f;
            using var pill = new GraphicsPath();
            const float diameter = 2 * 1.6f;
            // Four quarter arcs of diameter 3.2, one per corner, run clockwise from the top-left
            // and close into a rounded square.
            pill.AddArc(x, y, diameter, diameter, 180, 90);
            pill.AddArc(x + side - diameter, y, diameter, diameter, 270, 90);
            pill.AddArc(x + side - diameter, y + side - diameter, diameter, diameter, 0, 90);
            pill.AddArc(x, y + side - diameter, diameter, diameter, 90, 90);
            pill.CloseFigure();
            graphics.FillPath(brush, pill);
        }
        // The centre of the skipped cell: x = 10 × 1.6 = 16 and y = 1.5 + 14.4 = 15.9.
        float centerX = 0 + 10 * 1.6f, centerY = 1.5f + 9 * 1.6f;
        var accent = Color.FromArgb(224, 112, 63);
        // Waiting draws the larger filled dot in the fixed accent colour, about 10.9 across. A
        // rating owed draws an ink ring about 7.7 across. Any other mode draws a filled ink dot
        // about 9.3 across.
        if (waiting) using (var dot = new SolidBrush(accent)) graphics.FillEllipse(dot, centerX - 3.4f * 1.6f, centerY - 3.4f * 1.6f, 6.8f * 1.6f, 6.8f * 1.6f);
        else if (survey) using (var ring = new Pen(ink, 1.2f * 1.6f)) graphics.DrawEllipse(ring, centerX - 2.4f * 1.6f, centerY - 2.4f * 1.6f, 4.8f * 1.6f, 4.8f * 1.6f);
        else using (var dot = new SolidBrush(ink)) graphics.FillEllipse(dot, centerX - 2.9f * 1.6f, centerY - 2.9f * 1.6f, 5.8f * 1.6f, 5.8f * 1.6f);
        // GetHicon makes a new icon handle that outlives the bitmap; Refresh takes ownership of
        // it.
        return Icon.FromHandle(bitmap.GetHicon());
    }

    private static TaskbarSettings ReadTaskbarSettings()
    {
        // These defaults stand when the key is missing, a value is not stored as an int, or
        // reading fails with an I/O or access error.
        int lightTheme = 1, colorPrevalence = 0;
        try {
            using var personalize = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            if (personalize?.GetValue("SystemUsesLightTheme") is int light) lightTheme = light;
            if (personalize?.GetValue("ColorPrevalence") is int prevalence) colorPrevalence = prevalence;
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return new TaskbarSettings(lightTheme, colorPrevalence, ReadAccent());
    }

    private static int? ReadAccent()
    {
        // Tries each location in order and returns the first int value found. A failure at one
        // location moves on to the next, and null comes back when neither has a value.
        foreach (var (path, name) in new[] {
            (@"Software\Microsoft\Windows\DWM", "AccentColor"),
            (@"Software\Microsoft\Windows\CurrentVersion\Explorer\Accent", "AccentColorMenu")
        })
            try {
                using var key = Registry.CurrentUser.OpenSubKey(path);
                if (key?.GetValue(name) is int value) return value;
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return null;
    }

    private nint Handle(nint window, uint message, nint wparam, nint lparam, nuint id, nuint reference)
    {
        // Taskbar recreation is handled first, so that message re-adds the icon and goes no
        // further.
        if (core.OnShellMessage(message)) return 0;
        switch (EndSession.Of(message, wparam.ToInt64()))
        {
            case EndSessionStep.Agree:
                // Agrees to the session-end query so the shutdown can proceed.
                return 1;
            case EndSessionStep.Quit:
                endSession?.Invoke(EndSession.IsCloseApp(lparam.ToInt64()));
                return 0;
        }
        // For this message lparam points to a string naming the changed area, and only the two
        // theme-related names trigger a redraw.
        bool settingChange = message == WM_SETTINGCHANGE
            && Marshal.PtrToStringUni(lparam) is "ImmersiveColorSet" or "ColorPrevalence";
        // Clearing shown forces a redraw even though the app state is the same, because the ink
        // depends on the taskbar settings read while drawing.
        if (settingChange || message == WM_DWMCOLORIZATIONCOLORCHANGED) { shown = null; Refresh(); }
        if (message == 0x8001)
        {
            // The first two checks read the event from the low word of lparam, the next two
            // compare the whole value. A menu from the low-word event anchors at the point packed
            // in wparam; the other falls back to the cursor.
            long value = lparam.ToInt64(); int eventId = (int)(value & 0xFFFF);
            if (eventId == 0x0400) open();
            if (eventId == 0x007B) Menu(Anchor(wparam));
            if (value == 0x0202) open();
            if (value == 0x0205) Menu(null);
            return 0;
        }
        return DefSubclassProc(window, message, wparam, lparam);
    }

    private static Point? Anchor(nint wparam)
    {
        long raw = wparam.ToInt64();
        // Casting each word to short keeps negative coordinates on monitors left of or above the
        // primary, e.g. 0xFFF6 becomes -10. A point of (0, 0) counts as no anchor.
        int x = (short)(raw & 0xFFFF), y = (short)((raw >> 16) & 0xFFFF);
        return x != 0 || y != 0 ? new Point { X = x, Y = y } : null;
    }

    private void Menu(Point? anchor)
    {
        var items = menu(); var handle = CreatePopupMenu();
        try {
            var dispatch = TrayMenuDispatch.BuildActionMap(items);
            // Command ids start at 1 and advance only for items, so separators and unknown rows
            // take none.
            uint commandId = 1;
            foreach (object item in items) {
                if (item is TrayMenuSeparator) { AppendMenu(handle, 0x0800, 0, "-"); continue; }
                if (item is not TrayMenuItem entry) continue;
                AppendMenu(handle, entry.Enabled ? 0u : 1u, commandId, entry.Label); commandId++;
            }
            // With no anchor the cursor position is used, and a failed read leaves (0, 0).
            var point = anchor ?? (GetCursorPos(out var p) ? p : default);
            SetForegroundWindow(hwnd);
            uint selected = TrackPopupMenu(handle, 0x0102,
                point.X, point.Y, 0, hwnd, 0);
            // The value TrackPopupMenu returns is looked up in the dispatch map, and a value with
            // no entry runs nothing.
            if (dispatch.TryGetValue(selected, out var action)) action();
        } finally { DestroyMenu(handle); }
    }

    public void Dispose()
    {
        // The icon is removed from the shell before its handles are destroyed, so the shell never
        // holds a freed handle.
        core.Dispose(); RemoveWindowSubclass(hwnd, callback, 1);
        if (drawnHandle != 0) DestroyIcon(drawnHandle); if (ownsIcon) DestroyIcon(icon);
    }

    /// <summary>The Win32 shell beneath the core.</summary>
    private sealed class Win32TrayShell : TrayShell
    {
        public uint RegisterMessage(string name) => RegisterWindowMessage(name);
        /// <summary>
        /// Lets the registered taskbar-created message past this window's message filter.
        /// </summary>
        public bool AllowMessage(nint window, uint message) => ChangeWindowMessageFilterEx(window, message, 1, 0);
        public bool NotifyIcon(TrayNotifyAction action, ref NotifyIconData data) => Shell_NotifyIcon((uint)action, ref data);
    }
}

/// <summary>
/// The notify-icon owner beneath the tray surface, over <see cref="TrayShell"/> so the creation,
/// the version negotiation, the re-add after the taskbar comes back and the teardown run without
/// user32 itself.
/// </summary>
public sealed class TrayIconCore : IDisposable
{
    /// <summary>
    /// Sent in the Timeout field of the version-negotiation call.
    /// </summary>
    public const uint Version4 = 4;
    private readonly TrayShell shell;
    private NotifyIconData data;

    public TrayIconCore(TrayShell shell, nint window, uint callback, nint icon, string tip)
    {
        this.shell = shell;
        TaskbarCreated = shell.RegisterMessage("TaskbarCreated");
        shell.AllowMessage(window, TaskbarCreated);
        data = new NotifyIconData { Size = (uint)Marshal.SizeOf<NotifyIconData>(), Window = window,
            Id = 1, Flags = 0x7, Message = callback, Icon = icon,
            Tip = tip, Info = "", InfoTitle = "" };
        // A failed add throws, and the version is negotiated only after the icon exists.
        if (!shell.NotifyIcon(TrayNotifyAction.Add, ref data)) throw new IOException("Tray creation failed");
        SetVersion();
    }

    public uint TaskbarCreated { get; }

    /// <summary>True when the message was the taskbar coming back, and the icon re-added.</summary>
    public bool OnShellMessage(uint message)
    {
        if (message != TaskbarCreated) return false;
        // Re-adds with the stored data, so the icon and tip last set survive a taskbar restart.
        shell.NotifyIcon(TrayNotifyAction.Add, ref data);
        SetVersion();
        return true;
    }

    private void SetVersion()
    {
        // The version goes only on a copy, so later add, modify and delete calls send data without
        // it.
        var negotiate = data; negotiate.Timeout = Version4;
        shell.NotifyIcon(TrayNotifyAction.SetVersion, ref negotiate);
    }

    public void SetIcon(nint icon) { data.Icon = icon; shell.NotifyIcon(TrayNotifyAction.Modify, ref data); }

    public void SetTip(string tip)
    {
        // Tips longer than 127 characters are cut, e.g. a 200-character tip keeps its first 127.
        data.Tip = tip.Length > 127 ? tip[..127] : tip;
        shell.NotifyIcon(TrayNotifyAction.Modify, ref data);
    }

    public void Dispose() => shell.NotifyIcon(TrayNotifyAction.Delete, ref data);
}

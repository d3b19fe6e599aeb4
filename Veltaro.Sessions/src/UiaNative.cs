/*
 * Gathers the COM and user32 entry points the automation adapter calls, plus helpers built on
 * them. Create sets up COM for the calling thread and builds the automation client. Windows
 * enumerates top-level windows of one process and keeps only visible, non-helper ones large enough
 * or minimized, while DescribeWindows lists every window of that process unfiltered for
 * diagnostics. TakeString and TakeInt read a variant from a property query and clear it in a
 * finally block, so each variant can be taken only once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Veltaro.Sessions;

// COM and user32 bindings for the Windows Antigravity adapter.
internal static class UiaNative
{
    /// <summary>
    /// Cap on the windows that Windows collects; enumeration halts as soon as this many are held.
    /// </summary>
    public const int MaxWindows = 16;
    private const uint CoinitMultithreaded = 0;
    private const uint ClsctxInprocServer = 1;
    /// <summary>
    /// Variant type tags checked by TakeInt and TakeString; a value with any other tag yields null.
    /// </summary>
    private const int VtI4 = 3;
    private const int VtBstr = 8;
    private static readonly Guid ClsidCUIAutomation = new("ff48dba4-60ef-4201-aa87-54103eef594e");
    private static readonly Guid IidIUIAutomation = new("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee");

    // Chrome/Electron helper windows that never host web content: remote
    // debugging targets, IPC message pumps, the D3D swapchain parent, Task
    // Manager, and Edge auxiliary windows.
    private static readonly HashSet<string> HelperWindowClasses = new(StringComparer.Ordinal)
    {
        "Chrome_DevTools", "Chrome_DevTools_Main_WebView", "Chrome_MessageWindow",
        "Chrome_SystemMessageWindow", "Chrome_ExtensionMessageWindow",
        "Intermediate D3D Window", "TaskManagerWindow", "EdgeUiInputTopWndClass",
    };

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Callback for EnumWindows; returning false ends the enumeration early.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hwnd, nint lparam);

    [DllImport("ole32.dll")]
    public static extern int CoInitializeEx(nint reserved, uint flags);

    [DllImport("ole32.dll")]
    public static extern void CoUninitialize();

    [DllImport("ole32.dll")]
    public static extern int CoCreateInstance(
        ref Guid clsid, nint outer, uint clsctx, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IUIAutomation instance);

    [DllImport("oleaut32.dll")]
    public static extern int VariantClear(ref UiaVariant value);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc proc, nint lparam);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hwnd);

    // GW_OWNER = 4: the owner is null for a top-level window, non-null for
    // popups, dialogs, and tooltips owned by another window.
    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint hwnd, uint command);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint hwnd, StringBuilder name, int count);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint hwnd, StringBuilder text, int count);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hwnd, out RECT rect);

    // Initializes COM for the calling thread in the multithreaded apartment,
    // then creates an in-process automation instance. initResult carries the
    // CoInitializeEx result so the caller can balance it.
    public static IUIAutomation? Create(out int initResult)
    {
        // Stays int.MinValue when the CoInitializeEx binding throws before returning, so callers
        // can tell no initialization took place.
        initResult = int.MinValue;
        try
        {
            initResult = CoInitializeEx(0, CoinitMultithreaded);
            var clsid = ClsidCUIAutomation;
            var iid = IidIUIAutomation;
            // The instance counts only for a 0 result and a non-null object; otherwise null is
            // returned while initResult still reports the COM initialization for the caller to
            // balance.
            return CoCreateInstance(ref clsid, 0, ClsctxInprocServer, ref iid, out var instance) == 0 && instance is not null ? instance : null;
        }
        catch (Exception e)
            when (e is COMException or DllNotFoundException or EntryPointNotFoundException or InvalidCastException)
        {
            return null;
        }
    }

    public static List<nint> Windows(int pid)
    {
        var windows = new List<nint>();
        try
        {
            EnumWindows((hwnd, _) =>
            {
                // Returning false once the cap is reached halts EnumWindows, so later windows of
                // the process are never examined.
                if (windows.Count >= MaxWindows) return false;
                GetWindowThreadProcessId(hwnd, out var owner);
                // Windows of other processes and hidden windows are skipped without stopping the
                // enumeration.
                if (owner != (uint)pid || !IsWindowVisible(hwnd)) return true;
                // Class names longer than the 64-character buffer come back truncated and then
                // cannot match the helper set.
                var className = new StringBuilder(64);
                GetClassName(hwnd, className, className.Capacity);
                if (HelperWindowClasses.Contains(className.ToString())) return true;
                // Iconic windows report a -32000,-32000 off-screen rect; other
                // windows are skipped when their rect is unknown or too small.
                if (!IsIconic(hwnd) && (!GetWindowRect(hwnd, out var r)
                    || r.Right - r.Left < 200 || r.Bottom - r.Top < 200)) return true;
                // Reaching here means a visible, non-helper window that is minimized or at least
                // 200 by 200 pixels; a 150-wide window was skipped above.
                windows.Add(hwnd);
                return true;
            }, 0);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        // When a user32 binding cannot be loaded, the windows collected so far, possibly none, are
        // returned instead of an exception.
        return windows;
    }

    /// <summary>
    /// Lists every window of pid, hidden ones included, with class, title, size, visibility and
    /// owner handle; results of the individual reads are not checked.
    /// </summary>
    public static List<string> DescribeWindows(int pid)
    {
        var windows = new List<string>();
        try
        {
            EnumWindows((hwnd, _) =>
            {
                GetWindowThreadProcessId(hwnd, out var owner);
                if (owner != (uint)pid) return true;
                var className = new StringBuilder(128);
                GetClassName(hwnd, className, className.Capacity);
                var title = new StringBuilder(256);
                GetWindowText(hwnd, title, title.Capacity);
                GetWindowRect(hwnd, out var r);
                windows.Add($"{className} \"{title}\" {r.Right - r.Left}x{r.Bottom - r.Top} visible={IsWindowVisible(hwnd)} owner={GetWindow(hwnd, 4)}");
                return true;
            }, 0);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        return windows;
    }

    public static string? TakeString(ref UiaVariant value)
    {
        try
        {
            // Only a non-null BSTR is converted; the finally clears the variant either way, so the
            // caller must not read it again.
            return value.Vt == VtBstr && value.Pointer != 0
                ? Marshal.PtrToStringBSTR(value.Pointer)
                : null;
        }
        finally { VariantClear(ref value); }
    }

    public static int? TakeInt(ref UiaVariant value)
    {
        // Returns the integer only for VT_I4, null for any other tag, and clears the variant in
        // both cases.
        try { return value.Vt == VtI4 ? value.IntValue : null; }
        finally { VariantClear(ref value); }
    }
}

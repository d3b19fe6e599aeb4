using System.Runtime.InteropServices;

namespace Veltaro.App;

/// <summary>A global shortcut: the RegisterHotKey modifier bits and a virtual-key code.</summary>
public readonly record struct HotkeyChord(uint Modifiers, uint Key);

/// <summary>The two fixed shortcuts and their display text.</summary>
public static class HotkeyModel
{
    public const uint Alt = 0x0001, Control = 0x0002;

    /// <summary>Ctrl+Alt+K takes over or releases the keypad.</summary>
    public static readonly HotkeyChord Toggle = new(Control | Alt, 'K');

    /// <summary>Ctrl+Alt+V opens the Veltaro menu.</summary>
    public static readonly HotkeyChord Menu = new(Control | Alt, 'V');

    /// <summary>"Ctrl+Alt+K": the '+'-joined form the key caps split on.</summary>
    public static string Format(HotkeyChord chord)
    {
        var parts = new List<string>();
        if ((chord.Modifiers & Control) != 0) parts.Add("Ctrl");
        if ((chord.Modifiers & Alt) != 0) parts.Add("Alt");
        parts.Add(((char)chord.Key).ToString());
        return string.Join("+", parts);
    }
}

/// <summary>
/// Global shortcuts registered on the settings window's HWND; WM_HOTKEY reaches the window
/// through a subclass and runs the action set for its id.
/// </summary>
public sealed class GlobalHotkeys : IHotkeyRegistrar, IDisposable
{
    private const uint WmHotkey = 0x0312;
    // MOD_NOREPEAT: holding the chord fires once.
    private const uint NoRepeat = 0x4000;
    // Subclass id 2: the tray icon holds id 1 on the same window.
    private const uint SubclassId = 2;

    private delegate nint Subclass(nint hwnd, uint message, nint wparam, nint lparam, nuint id, nuint reference);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint hwnd, Subclass callback, uint id, nuint data);

    [DllImport("comctl32.dll")]
    private static extern bool RemoveWindowSubclass(nint hwnd, Subclass callback, uint id);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hwnd, uint message, nint wparam, nint lparam);

    private readonly nint hwnd;
    // Kept in a field so the collector cannot take the delegate native code still calls.
    private readonly Subclass callback;
    private readonly Dictionary<int, Action> actions = new();
    private readonly HashSet<int> registered = new();

    public GlobalHotkeys(nint hwnd)
    {
        this.hwnd = hwnd;
        callback = Handle;
        if (!SetWindowSubclass(hwnd, callback, SubclassId, 0)) throw new IOException("Hotkey callback failed");
    }

    /// <summary>The action an id runs when its chord is pressed.</summary>
    public void On(int id, Action action) => actions[id] = action;

    public bool Register(int id, HotkeyChord chord)
    {
        // Registering an id again first drops the old one, as RegisterHotKey refuses a taken id.
        Unregister(id);
        if (!RegisterHotKey(hwnd, id, chord.Modifiers | NoRepeat, chord.Key)) return false;
        registered.Add(id);
        return true;
    }

    public void Unregister(int id)
    {
        if (registered.Remove(id)) UnregisterHotKey(hwnd, id);
    }

    private nint Handle(nint window, uint message, nint wparam, nint lparam, nuint id, nuint reference)
    {
        if (message == WmHotkey && actions.TryGetValue((int)wparam, out var action))
        {
            action();
            return 0;
        }
        return DefSubclassProc(window, message, wparam, lparam);
    }

    public void Dispose()
    {
        foreach (var id in registered.ToList()) Unregister(id);
        RemoveWindowSubclass(hwnd, callback, SubclassId);
    }
}

/// <summary>The two shortcuts kept registered as the settings and policy allow: id 1 toggles the
/// keypad takeover, id 2 opens the menu.</summary>
public sealed class HotkeySet
{
    public const int ToggleId = 1, MenuId = 2;

    private readonly IHotkeyRegistrar registrar;
    private readonly Action<string> log;
    private bool? toggleOn, menuOn;

    public HotkeySet(IHotkeyRegistrar registrar, Action<string> log)
    {
        this.registrar = registrar;
        this.log = log;
    }

    /// <summary>Registers or drops each chord; an unchanged choice is left as it is.</summary>
    public void Sync(bool toggle, bool menu)
    {
        toggleOn = Apply(ToggleId, HotkeyModel.Toggle, toggle, toggleOn);
        menuOn = Apply(MenuId, HotkeyModel.Menu, menu, menuOn);
    }

    /// <summary>Drops both chords, as at quit.</summary>
    public void Clear()
    {
        registrar.Unregister(ToggleId);
        registrar.Unregister(MenuId);
        toggleOn = menuOn = null;
    }

    private bool? Apply(int id, HotkeyChord chord, bool wanted, bool? current)
    {
        if (current == wanted) return current;
        if (!wanted)
        {
            registrar.Unregister(id);
            return false;
        }
        // Another program may hold the chord; that is logged, and the next change tries again.
        if (registrar.Register(id, chord)) return true;
        log($"{DateTimeOffset.UtcNow:O} HOTKEY_REGISTER_FAILED id={id} keys={HotkeyModel.Format(chord)}");
        return null;
    }
}

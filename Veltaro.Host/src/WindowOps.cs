/*
 * Declares seams for listing and focusing top-level windows, looking up processes by pid or name,
 * and opening URLs. It also declares how handing focus to a terminal window ended.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
namespace Veltaro.Host;

/// <summary>Reports how a window hand-off ended.</summary>
public enum TerminalFocusOutcome { Focused, Unsupported, NotFound }

public interface IWindowOps
{
    IReadOnlyList<WindowInfo> TopLevel();
    bool FocusWindow(nint hwnd);
    nint Foreground();
}

public interface IProcessTree
{
    int? ParentOf(int pid);
    string? NameOf(int pid);
    IReadOnlyList<int> ChildrenOf(int pid);
    IReadOnlyList<int> PidsByName(string processName);
}

public interface IUrlOpener
{
    bool Open(Uri url);
}

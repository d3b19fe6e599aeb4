using System.Runtime.InteropServices;
using System.Text.Json;
using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>
/// Guard for links the host passes to the system URL handler. Refused: every <c>claude-cli</c>
/// link, ZCode <c>zcode://workspace/open…</c> links, <c>claude://resume…</c> and
/// <c>claude://code/needs-input…</c>. Every other link is allowed.
/// </summary>
public static class FocusLink
{
    public static bool IsForbidden(Uri url)
    {
        string scheme = url.Scheme.ToLowerInvariant();
        if (scheme == "claude-cli")
        {
            return true; // All Claude CLI routes.
        }
        if (scheme == "zcode")
        {
            // Host can be empty for some URIs; the ?? turns null into an empty string so the
            // comparison never throws.
            return (url.Host ?? "").ToLowerInvariant() == "workspace"
                   && url.AbsolutePath.ToLowerInvariant().StartsWith("/open", StringComparison.Ordinal);
        }
        if (scheme != "claude")
        {
            return false;
        }
        string host = (url.Host ?? "").ToLowerInvariant();
        if (host == "resume")
        {
            return true;
        }
        return host == "code" && url.AbsolutePath.ToLowerInvariant().StartsWith("/needs-input", StringComparison.Ordinal);
    }
}

/// <summary>Binding proof that a decoded <c>local_*</c> route id is this sidecar row's own id.</summary>
public static class ClaudeSessionFile
{
    /// <summary>64 KiB — the largest session file that is read at all.</summary>
    public const int MaxBytes = 65536;

    public static string ConfigDirectory()
    {
        string? dir = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
        // An empty CLAUDE_CONFIG_DIR counts as unset and falls back to the .claude folder under
        // the user profile.
        return string.IsNullOrEmpty(dir)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude")
            : dir;
    }

    /// <summary>
    /// Read, within a size limit, <paramref name="configDirectory"/>
    /// <c>sessions/&lt;pid&gt;.json</c> and adopt <c>hostSessionId</c> only when
    /// <c>sessionId</c> equals the logical id.
    /// </summary>
    public static Uri? DesktopURL(int pid, string sessionID, string? configDirectory = null)
    {
        string path = Path.Combine(configDirectory ?? ConfigDirectory(), "sessions", $"{pid}.json");
        try
        {
            var info = new FileInfo(path);
            // A missing file, or one longer than 65536 bytes, yields null before anything is read.
            // A file of exactly 65536 bytes is still read.
            if (!info.Exists || info.Length > MaxBytes)
            {
                return null;
            }
            using JsonDocument doc = JsonSerializer.Deserialize<JsonDocument>(File.ReadAllBytes(path))!;
            var root = doc.RootElement;
            if (!root.TryGetProperty("hostSessionId", out var hostProp) || hostProp.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            if (!root.TryGetProperty("sessionId", out var sessionProp) || sessionProp.ValueKind != JsonValueKind.String)
            {
                return null; // Absent/null/missing: no adoption, no guess.
            }
            // This is an ordinal, case-sensitive match. Both values are strings here, because the
            // ValueKind checks above turn away null and non-string values.
            if (sessionProp.GetString() != sessionID)
            {
                return null; // The binding proof.
            }
            return ContinueURL(hostProp.GetString()!);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Validate the full <c>local_</c> route id and build the approved continue URL, escaping the SAME
    /// validated text (never re-encoding differently).
    /// </summary>
    public static Uri? ContinueURL(string hostSessionID)
    {
        const string prefix = "local_";
        if (!hostSessionID.StartsWith(prefix, StringComparison.Ordinal))
        {
            return null;
        }
        string suffix = hostSessionID[prefix.Length..];
        // The suffix must be 1 to 64 characters, so a whole accepted id is 7 to 70 characters
        // long; "local_" with nothing after it is refused.
        if (suffix.Length is < 1 or > 64)
        {
            return null;
        }
        foreach (char ch in suffix)
        {
            bool allowed = (ch is >= 'A' and <= 'Z') || (ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9') || ch == '-';
            if (!allowed)
            {
                return null;
            }
        }
        return new Uri("claude://code/continue?session=" + Uri.EscapeDataString(hostSessionID));
    }
}

/// <summary>Bounded walk up a process's parent chain: the first pid, starting with the pid
/// itself, that <c>isHostApp</c> accepts. Stops after 64 steps, at a pid of 1 or below, on a
/// cycle, or when a parent is unknown.</summary>
public static class HostAppWalk
{
    public static int? Walk(int pid, Func<int, int?> parentOf, Func<int, bool> isHostApp)
    {
        int candidatePid = pid;
        var seen = new HashSet<int>();
        for (int steps = 0; steps < 64; steps++)
        {
            // Pids 0 and 1 are never accepted. A pid seen earlier on the chain means a cycle, so
            // the walk stops instead of looping.
            if (candidatePid <= 1 || !seen.Add(candidatePid))
            {
                return null;
            }
            if (isHostApp(candidatePid))
            {
                return candidatePid;
            }
            // parentOf returning null ends the walk. Win32ProcessTree returns null for parents of
            // 1 or below, too.
            if (parentOf(candidatePid) is not { } parent)
            {
                return null;
            }
            candidatePid = parent;
        }
        return null;
    }
}

/// <summary>One visible top-level host window.</summary>
public sealed record WindowInfo(IntPtr Hwnd, int Pid, string ClassName, string Title);

/// <summary>
/// Host application / process-name identity for the supported agents.
/// </summary>
public static class AgentApp
{
    /// <summary>The process name of the agent's host app, or null when that agent has none —
    /// taps for such an agent never guess a host window.</summary>
    public static string? HostProcessName(AgentKind agent)
        => agent.RawValue switch
        {
            "codex" => "codex",
            "zcode" => "zcode",
            "antigravity" => "antigravity",
            "kimi-code" => "kimi code",
            _ => null,
        };

    /// <summary>System/shell process names that never own a host's exact window. Compare the
    /// lowercased image name with any extension already stripped.</summary>
    public static bool IsShellOrSystemHost(string processName)
        => processName.ToLowerInvariant() switch
        {
            "explorer" or "applicationframehost" or "dllhost" or "svchost" or "sihost" or "ctfmon"
                or "searchhost" or "textinputhost" or "startmenuexperiencehost" or "shellexperiencehost"
                => true,
            _ => false,
        };
}

/// <summary>
/// Window focus for terminal requests and session opens: host-app ancestor walk, console-host
/// lookup, approved session links and host-app activation, with an Antigravity route focus
/// started after a successful activation.
/// </summary>
public sealed class WindowFocus
{
    private readonly IProcessTree processes;
    private readonly IWindowOps windows;
    private readonly IUrlOpener urls;
    private readonly Action<string>? log;
    private readonly Func<AntigravityConversationRoute, Task<AntigravityFocusOutcome>> focusAntigravity;
    private CancellationTokenSource? antigravityFocus;

    public WindowFocus(IProcessTree processes, IWindowOps windows, IUrlOpener urls, Action<string>? log = null,
                       Func<AntigravityConversationRoute, Task<AntigravityFocusOutcome>>? focusAntigravity = null)
    {
        this.processes = processes;
        this.windows = windows;
        this.urls = urls;
        this.log = log;
        this.focusAntigravity = focusAntigravity
            ?? (route => AntigravityConversationFocus.LiveAsync(route));
    }

    public Task? PendingAntigravityFocus { get; private set; }

    /// <summary>Drive one terminal focus through the live-window layers; NotFound when the
    /// request carries no pid.</summary>
    public TerminalFocusOutcome FocusTerminal(TerminalFocusRequest request)
    {
        if (request.Pid is not { } pid)
        {
            // Without a pid there is nothing to walk, so no window is raised.
            return TerminalFocusOutcome.NotFound; // No raise/activate for a pid-less fallback.
        }
        return FocusPid(pid);
    }

    private TerminalFocusOutcome FocusPid(int pid)
    {
        // TopLevel is enumerated once, so the ancestor walk and the console search both see the
        // same window list.
        var windowsByPid = windows.TopLevel().GroupBy(w => w.Pid).ToDictionary(g => g.Key, g => g.ToList());
        bool IsShellOrSystemHost(int candidatePid)
        {
            string? name = processes.NameOf(candidatePid);
            return name != null && AgentApp.IsShellOrSystemHost(Path.GetFileNameWithoutExtension(name));
        }
        // A pid qualifies only if it has a listed window and its image name, without extension, is
        // not a shell or system host.
        bool Direct(int candidate)
            => windowsByPid.TryGetValue(candidate, out var listed) && listed.Count > 0 && !IsShellOrSystemHost(candidate);
        // Walk up this pid's own parent chain (itself first) to the first process that has at
        // least one top-level window and is not a shell/system host.
        int? walked = HostAppWalk.Walk(pid, processes.ParentOf, Direct);
        if (walked is { } hostPid)
        {
            // The first window listed for the matched pid is the one raised; a failed focus
            // reports NotFound rather than trying other windows.
            if (!windows.FocusWindow(windowsByPid[hostPid][0].Hwnd))
            {
                return TerminalFocusOutcome.NotFound;
            }
            return TerminalFocusOutcome.Focused;
        }
        // This is reached only when no ancestor owns a usable window. It looks for a console
        // window on the pid, its children or its ancestors.
        if (FindConsoleHost(pid, windowsByPid) is { } console)
        {
            if (!windows.FocusWindow(windowsByPid[console][0].Hwnd))
            {
                return TerminalFocusOutcome.NotFound;
            }
            return TerminalFocusOutcome.Focused;
        }
        return TerminalFocusOutcome.Unsupported;
    }

    /// <summary>Bounded upward console walk: at each step the candidate itself if it owns a
    /// <c>ConsoleWindowClass</c> window, else a direct child that owns one, else move on to the
    /// parent.</summary>
    private int? FindConsoleHost(int pid, Dictionary<int, List<WindowInfo>> windowsByPid)
    {
        bool OwnsConsoleWindow(int candidate)
            => windowsByPid.TryGetValue(candidate, out var listed)
               && listed.FirstOrDefault(w => w.ClassName == "ConsoleWindowClass") != null;
        int candidatePid = pid;
        var seen = new HashSet<int>();
        // The loop ends under the same rules as HostAppWalk: 64 steps, pid 1 or below, or a
        // repeated pid.
        for (int steps = 0; steps < 64 && candidatePid > 1 && seen.Add(candidatePid); steps++)
        {
            if (OwnsConsoleWindow(candidatePid))
            {
                return candidatePid;
            }
            // Only direct children of each candidate are checked, not deeper descendants.
            foreach (int child in processes.ChildrenOf(candidatePid))
            {
                if (OwnsConsoleWindow(child))
                {
                    return child;
                }
            }
            if (processes.ParentOf(candidatePid) is not { } parent)
            {
                break;
            }
            candidatePid = parent;
        }
        return null;
    }

    /// <summary>
    /// Open strategies for a phone/row request: the session's own link (or, for Claude Code, the
    /// link adopted from its session file), then activation of the agent's host app, then the
    /// exact host window of the session's process.
    /// </summary>
    public bool OpenSession(SessionSnapshot session)
    {
        bool cooperative = session.Host == "local";
        // A session that is not local continues only when its agent raw value contains '.'.
        bool routable = session.Agent.RawValue.Contains('.');
        if (!cooperative && !routable)
        {
            return false;
        }
        Uri? url = session.OpenURL;
        string urlKind = "tracker";
        // Source proof: <pid>.json must expose the same logical id, or no adoption.
        if (url == null && cooperative && session.Agent == AgentKind.ClaudeCode
            && session.Pid is { } ownerPid)
        {
            url = ClaudeSessionFile.DesktopURL(ownerPid, session.Id);
            urlKind = $"sessions/{ownerPid}.json";
        }
        if (url != null)
        {
            // Admission: only allowed routes, even for URLs this code self-built.
            if (FocusLink.IsForbidden(url))
            {
                log?.Invoke($"tap {session.Uid}: link {url} refused (state-changing route)");
            }
            else if (urls.Open(url))
            {
                log?.Invoke($"tap {session.Uid}: link {url} opened ({urlKind})");
            }
        }
        if (!cooperative)
        {
            // For sessions that are not local, the result reports whether a link existed, not
            // whether it was opened or allowed.
            return url != null;
        }
        // Any new request supersedes a pending retry from an older request (a stale push must
        // never steal focus after the user asked for a newer one).
        antigravityFocus?.Cancel();
        antigravityFocus = null;

        // Bring the host application to the foreground.
        string? hostProcess = AgentApp.HostProcessName(session.Agent);
        // Agents with no host process name skip activation and go straight to the exact-window
        // fallback.
        if (hostProcess != null && ActivateAppWindow(hostProcess))
        {
            log?.Invoke($"tap {session.Uid}: activated {hostProcess}");
            var route = AntigravityConversationRoute.Make(session.Agent, session.Id);
            if (route != null)
            {
                StartAntigravityFocus(session.Uid, route);
            }
            return true;
        }
        // Pids of 1 or below are skipped, matching the limits of the walks.
        if (session.Pid is { } hostPid && hostPid > 1)
        {
            TerminalFocusOutcome windowOutcome = FocusPid(hostPid);
            if (windowOutcome == TerminalFocusOutcome.Focused)
            {
                log?.Invoke($"tap {session.Uid}: host window focused");
                return true;
            }
            log?.Invoke($"tap {session.Uid}: exact window {windowOutcome.ToString().ToLowerInvariant()}; no activation");
        }
        return false;
    }

    private void StartAntigravityFocus(string uid, AntigravityConversationRoute route)
    {
        var cancel = new CancellationTokenSource();
        // The token is stored before the task starts, so a later OpenSession can cancel it at
        // once.
        antigravityFocus = cancel;

        var focus = focusAntigravity;
        // The running task is exposed so callers can await it; it is replaced on every new route
        // focus.
        PendingAntigravityFocus = Task.Run(async () =>
        {
            AntigravityFocusOutcome outcome;
            try
            {
                outcome = await focus(route).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Any exception from the focus delegate is reported as Failed instead of being
                // left unobserved on the task.
                outcome = AntigravityFocusOutcome.Failed;
            }
            // Cancellation only suppresses this log line; the focus call itself has already run to
            // completion.
            if (!cancel.IsCancellationRequested)
            {
                log?.Invoke($"tap {uid}: antigravity route {route.Path} -> {outcome.ToString().ToLowerInvariant()}");
            }
        });
    }

    /// <summary>Focus the first top-level window of the named process, preferring windows
    /// that have a title.</summary>
    private bool ActivateAppWindow(string processName)
    {
        var window = processes.PidsByName(processName)
            .SelectMany(pid => windows.TopLevel().Where(w => w.Pid == pid))
            .OrderByDescending(w => w.Title.Length > 0)
            .FirstOrDefault();
        return window is not null && windows.FocusWindow(window.Hwnd);
    }
}

/// <summary>
/// Real process-tree snapshot (CreateToolhelp32Snapshot + Process32First/Next, P/Invoke),
/// cached for 250 ms.
/// </summary>
public sealed class Win32ProcessTree : IProcessTree
{
    private static List<ProcessEntry>? cache;
    private static DateTime cacheAt;

    /// <summary>
    /// Parent pids of 0 or 1 are reported as null, so upward walks end there rather than stepping
    /// into them.
    /// </summary>
    public int? ParentOf(int pid)
        => Snapshot().FirstOrDefault(e => e.Pid == pid) is { ParentPid: > 1 } entry ? entry.ParentPid : null;

    public string? NameOf(int pid) => Snapshot().FirstOrDefault(e => e.Pid == pid)?.Name;

    public IReadOnlyList<int> ChildrenOf(int pid) => Snapshot().Where(e => e.ParentPid == pid).Select(e => e.Pid).ToList();

    public IReadOnlyList<int> PidsByName(string processName)
        => Snapshot()
            .Where(e => string.Equals(Path.GetFileNameWithoutExtension(e.Name), processName, StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Pid)
            .ToList();

    /// <summary>One full Toolhelp snapshot per 250 ms at most.</summary>
    public static List<ProcessEntry> Snapshot()
    {
        var now = DateTime.UtcNow;
        // The cache is static, so every instance shares one snapshot. Calls within 250 ms of the
        // last refresh reuse it, even if processes started or exited since.
        if (cache != null && (now - cacheAt).TotalMilliseconds < 250)
        {
            return cache;
        }
        var result = new List<ProcessEntry>();
        var snap = Native.CreateToolhelp32Snapshot(Native.TH32CS_SNAPPROCESS, 0);
        if (snap == new IntPtr(-1))
        {
            // If the snapshot cannot be taken, the last good list is returned even when it is
            // older than 250 ms; with none yet, an empty list.
            return cache ?? new List<ProcessEntry>();
        }
        // Toolhelp requires dwSize to be set before Process32FirstW, or the call fails.
        var entry = new Native.PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<Native.PROCESSENTRY32W>() };
        if (Native.Process32FirstW(snap, ref entry))
        {
            do
            {
                result.Add(new ProcessEntry((int)entry.th32ProcessID, (int)entry.th32ParentProcessID, entry.szExeFile));
            }
            while (Native.Process32NextW(snap, ref entry));
        }
        // The snapshot handle is released on every path that reached this point, including an
        // empty enumeration.
        Native.CloseHandle(snap);
        cache = result;
        cacheAt = now;
        return result;
    }

    public sealed record ProcessEntry(int Pid, int ParentPid, string Name);

    private static class Native
    {
        public const uint TH32CS_SNAPPROCESS = 0x00000002;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PROCESSENTRY32W
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public uint pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool Process32FirstW(IntPtr snapshot, ref PROCESSENTRY32W entry);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool Process32NextW(IntPtr snapshot, ref PROCESSENTRY32W entry);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);
    }
}

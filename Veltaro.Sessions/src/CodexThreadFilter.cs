namespace Veltaro.Sessions;

/// <summary>Which Codex threads count as "user-visible work"</summary>
public static class CodexThreadFilter
{
    public const string DesktopOriginator = "Codex Desktop";
    public const string CodexAppOriginator = "codex-app";
    public const string DesktopSource = "vscode";

    /// <summary>True user threads: terminal CLI runs, desktop-app runs and server exec(the `codex exec` command path)</summary>
    public static bool IsUserThread(CodexThreadKind kind, string? originator)
    {
        // Server exec threads count regardless of originator; the other three checks all require a
        // user kind.
        return kind == CodexThreadKind.User("exec") ||
               IsCLIUserThread(kind, originator) ||
               IsCodexAppUserThread(kind, originator) ||
               IsDesktopUserThread(kind, originator);
    }

    /// <summary>True terminal `codex` runs (CLI and official TUI profiles)</summary>
    public static bool IsCLIUserThread(CodexThreadKind kind, string? originator)
    {
        if (kind?.IsUser != true)
        {
            return false;
        }
        // A "codex-tui" originator qualifies even when the user source is not "cli".
        return kind == CodexThreadKind.User("cli") || originator == "codex-tui";
    }

    /// <summary>True desktop-app threads (codex-app originator)</summary>
    public static bool IsCodexAppUserThread(CodexThreadKind kind, string? originator)
    {
        return kind?.IsUser == true && originator == CodexAppOriginator;
    }

    /// <summary>True Codex Desktop(vscode) threads, falling back to the source when originator was lost</summary>
    public static bool IsDesktopUserThread(CodexThreadKind kind, string? originator)
    {
        if (kind?.IsUser != true)
        {
            return false;
        }
        // A non-null originator decides alone, so a non-desktop originator rejects even a "vscode"
        // source.
        if (originator != null)
        {
            return originator == DesktopOriginator;
        }
        // Only reached when the originator is missing.
        return kind.Source == DesktopSource;
    }
}

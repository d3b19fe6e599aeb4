/*
 * Classifies and labels agent tool calls for display. InteractiveTools lists the tools that wait
 * on the user. Kind sorts a tool name, optionally under a namespace, into a ToolKind. Summarize
 * builds a short label from the tool name plus one input field chosen per tool. Basename, HostOf
 * and Clean shape that field, and Clean limits it by grapheme count, not bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Veltaro.Sessions;

public static class InteractiveTools
{
    public static readonly string[] SortedNames = { "AskUserQuestion", "ExitPlanMode", "request_user_input", "request_user_input_async" };
    public static readonly HashSet<string> Names = new(SortedNames);

    /// <summary>
    /// Returns false for null instead of passing null to the set.
    /// </summary>
    public static bool Contains(string toolName) => toolName is not null && Names.Contains(toolName);
}

public static class ToolLabel
{
    private const int MaxArgumentChars = 80;

    public static readonly HashSet<string> QuestionTools = new() { "AskUserQuestion", "ExitPlanMode" };

    private static readonly HashSet<string> CodexOwnTools = new()
    {
        "exec", "exec_command", "shell", "local_shell", "container.exec", "write_stdin",
        "apply_patch", "view_image", "web_search", "update_plan", "request_user_input",
        "request_user_input_async", "sleep", "spawn_agent", "send_message", "wait_agent",
        "followup_task", "list_agents",
    };

    /// <summary>
    /// A non-empty namespace decides the kind, unless the name is one of Codex's own tools, which
    /// is then classified by name alone. For example, exec under any namespace is Shell, and an
    /// unlisted tool under collaboration is Delegate.
    /// </summary>
    public static ToolKind Kind(string toolName, string @namespace = null)
    {
        if (!string.IsNullOrEmpty(@namespace))
        {
            if (CodexOwnTools.Contains(toolName)) return Kind(toolName, null);
            return @namespace switch
            {
                "collaboration" => ToolKind.Delegate,
                "clock" => ToolKind.Other,
                _ => ToolKind.Integration,
            };
        }
        // Any name with the mcp__ prefix is an integration before the name table is checked.
        if (toolName.StartsWith("mcp__", StringComparison.Ordinal)) return ToolKind.Integration;
        return toolName switch
        {
            "Bash" or "exec" or "BashOutput" or "PowerShell" or "KillShell" or "KillBash"
                or "exec_command" or "shell" or "local_shell" or "write_stdin" or "container.exec"
                => ToolKind.Shell,
            "Edit" or "MultiEdit" or "NotebookEdit" or "Write" or "apply_patch" => ToolKind.Edit,
            "Read" or "Grep" or "Glob" or "ToolSearch" or "view_image" or "NotebookRead" or "LS"
                => ToolKind.Read,
            "web_search" or "WebSearch" or "WebFetch" => ToolKind.Web,
            "Task" or "wait_agent" or "Workflow" or "send_message" or "Agent" or "spawn_agent"
                or "list_agents" or "followup_task"
                => ToolKind.Delegate,
            "TodoWrite" or "Skill" or "update_plan" => ToolKind.Plan,
            _ => ToolKind.Other,
        };
    }

    /// <summary>
    /// For MCP tools the name after the prefix is split on double underscores, so
    /// mcp__github__create_issue becomes github·create_issue. A given mcpServer replaces the server
    /// part, and the label is limited to 40 graphemes. Other tools get the name, two spaces and one
    /// cleaned argument, or just the name when no argument is found.
    /// </summary>
    public static string Summarize(string toolName, JsonValue input, string mcpServer = null, bool preferCommand = false)
    {
        if (toolName.StartsWith("mcp__", StringComparison.Ordinal))
        {
            var parts = toolName[5..].Split("__");
            var server = mcpServer ?? (parts.Length > 0 ? parts[0] : "");
            var tool = parts.Length > 1 ? string.Join("__", parts.Skip(1)) : "";
            var joined = tool.Length == 0 ? server : $"{server}·{tool}";
            return Clean(joined.Length == 0 ? toolName : joined, 40);
        }
        // preferCommand switches shell tools from description-first to command-first; tools not
        // listed fall back to description.
        string arg = toolName switch
        {
            "Bash" or "BashOutput" or "PowerShell" =>
                preferCommand
                    ? (Str("command") ?? Str("description"))
                    : (Str("description") ?? Str("command")),
            "Read" or "Edit" or "Write" or "MultiEdit" =>
                Str("file_path") is { } p ? Basename(p) : null,
            "NotebookEdit" or "NotebookRead" =>
                (Str("notebook_path") ?? Str("file_path")) is { } n ? Basename(n) : null,
            "Grep" or "Glob" => Str("pattern"),
            "WebFetch" => Str("url") is { } url ? HostOf(url) : null,
            "WebSearch" => Str("query"),
            "Task" or "Agent" => Str("description") ?? Str("subagent_type"),
            "Workflow" =>
                Str("description") ?? (Str("script") is { } script ? ClaudeSubagentMeta.NameInScript(script) : null),
            "AskUserQuestion" => Question(toolName, input),
            "ExitPlanMode" => "plan ready",
            "TodoWrite" => null,
            _ => Str("description"),
        };
        // Arguments are capped at MaxArgumentChars graphemes after whitespace is collapsed.
        var cleanArg = arg is null ? null : Clean(arg, MaxArgumentChars);
        return string.IsNullOrEmpty(cleanArg) ? toolName : $"{toolName}  {cleanArg}";

        string Str(string key) => HookPayload.NonEmpty(input?[key]?.Str);
    }

    /// <summary>
    /// Only AskUserQuestion yields text: the first question's text, else its header, else a
    /// top-level question field.
    /// </summary>
    public static string Question(string toolName, JsonValue input)
    {
        if (toolName != "AskUserQuestion") return null;
        var first = input?["questions"]?[0];
        return HookPayload.NonEmpty(first?["question"]?.Str)
            ?? HookPayload.NonEmpty(first?["header"]?.Str)
            ?? HookPayload.NonEmpty(input?["question"]?.Str);
    }

    /// <summary>
    /// Trims both ends first, so leading blank lines don't make the result empty.
    /// </summary>
    public static string FirstLine(string s)
    {
        var trimmed = s.Trim();
        var newline = trimmed.IndexOf('\n');
        return newline >= 0 ? trimmed[..newline] : trimmed;
    }

    /// <summary>
    /// Cuts after the last forward slash. A path ending in a slash, such as dir/, is returned whole
    /// because the tail is empty, and backslashes are not treated as separators.
    /// </summary>
    public static string Basename(string path)
    {
        var slash = path.LastIndexOf('/');
        string tail = slash >= 0 ? path[(slash + 1)..] : path;
        return tail.Length > 0 ? tail : path;
    }

    /// <summary>
    /// Anything that does not parse as an absolute URI comes back unchanged.
    /// </summary>
    public static string HostOf(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;
    }

    /// <summary>
    /// Collapses each whitespace run to one space and drops leading and trailing whitespace. If
    /// more than max graphemes remain, it keeps max minus 1 and adds an ellipsis, so the result is
    /// exactly max graphemes long.
    /// </summary>
    public static string Clean(string s, int max)
    {
        var collapsed = string.Join(" ", SplitOnWhitespace(s));
        var graphics = GraphicsOf(collapsed).ToList();
        return graphics.Count <= max ? collapsed :
            string.Concat(graphics.Take(max - 1)) + "…";
    }

    private static IEnumerable<string> GraphicsOf(string s)
    {
        var e = StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) yield return (string)e.Current;
    }

    private static IEnumerable<string> SplitOnWhitespace(string s)
    {
        var current = new StringBuilder();
        foreach (var ch in s)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (current.Length > 0) { yield return current.ToString(); current.Clear(); }
            }
            else current.Append(ch);
        }
        if (current.Length > 0) yield return current.ToString();
    }
}

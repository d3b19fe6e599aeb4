namespace Veltaro.Host;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Pure rules for Veltaro-owned hook commands. Kept Windows-free so a lint host
/// can test the exact same bytes the Windows helper executes.
/// </summary>
public static class HookCommands
{
    public static bool GuardMissingByDefault => false;

    /// <summary>
    /// The /v:on switch turns on delayed expansion, so !errorlevel! is read after the helper runs
    /// rather than when the line is parsed. Without it the exit code passed back would be the one
    /// from before the helper started.
    /// </summary>
    public static string GuardedShell(string helper, string arguments) =>
        "cmd.exe /v:on /d /c \"" + Script(helper, arguments) + "\"";

    /// <summary>
    /// This builds the same script as GuardedShell, one token per element. Tokens 0 to 11 are
    /// fixed, the hook arguments follow, and the last four are "&amp;", "exit", "!errorlevel!" and
    /// ")". With no arguments that makes 16 tokens.
    /// </summary>
    public static string[] GuardedArguments(string helper, string arguments)
    {
        var list = new List<string>
        {
            "/v:on", "/d", "/c", "if", "not", "exist", Path.GetFullPath(helper), "(exit", "0)",
            "else", "(", Path.GetFullPath(helper),
        };
        // The arguments are split on single spaces with empty entries dropped, so a quoted
        // argument that contains spaces becomes several tokens.
        list.AddRange(arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        list.Add("&");
        list.Add("exit");
        list.Add("!errorlevel!");
        list.Add(")");
        return list.ToArray();
    }

    /// <summary>
    /// Both sides go through GetFullPath, so a relative helper path matches the absolute path that
    /// the guarded command holds.
    /// </summary>
    public static bool IsGuarded(string command, string helper) =>
        command.StartsWith("cmd.exe /v:on /d /c \"" + Prefix(helper), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This checks only the guard prefix, through token 11, so it needs at least 12 tokens. The
    /// tail is not checked here.
    /// </summary>
    public static bool IsGuardedArguments(IReadOnlyList<string> arguments, string helper) =>
        arguments.Count > 11 && arguments[0] == "/v:on" && arguments[1] == "/d" && arguments[2] == "/c" &&
        arguments[3] == "if" && arguments[4] == "not" && arguments[5] == "exist" &&
        string.Equals(arguments[6], Path.GetFullPath(helper), StringComparison.OrdinalIgnoreCase) &&
        arguments[7] == "(exit" && arguments[8] == "0)" && arguments[9] == "else" && arguments[10] == "(" &&
        string.Equals(arguments[11], Path.GetFullPath(helper), StringComparison.OrdinalIgnoreCase);

    /// <summary>The one spelling used everywhere, so the guard test never misses a backslash.</summary>
    public static string NormalizePath(string path)
    {
        // Forward slashes are turned into the platform separator before the path is resolved. When
        // resolving fails, the separator-fixed spelling is still returned rather than throwing.
        var separated = path.Replace('/', Path.DirectorySeparatorChar);
        try { return Path.GetFullPath(separated); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return separated; }
    }

    /// <summary>The one path-equality test, over normalized paths and ignoring case.</summary>
    public static bool PathsEqual(string? a, string? b) =>
        a is not null && b is not null && string.Equals(NormalizePath(a), NormalizePath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>An Veltaro-named helper, either variant.</summary>
    public static bool IsVeltaroHelperFileName(string path)
    {
        var helperName = Path.GetFileName(NormalizePath(path));
        return string.Equals(helperName, "Veltaro.HookHelper.exe", StringComparison.OrdinalIgnoreCase)
               || string.Equals(helperName, "veltaro-hook.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The Enterprise installer's helper is <c>veltaro-hook.exe</c> alone, under a directory named to show it.</summary>
    public static bool IsEnterpriseHelperPath(string path)
    {
        path = NormalizePath(path);
        // Only veltaro-hook.exe qualifies. Veltaro.HookHelper.exe is never treated as an
        // Enterprise path.
        if (!string.Equals(Path.GetFileName(path), "veltaro-hook.exe", StringComparison.OrdinalIgnoreCase)) return false;
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(directory)) return false;
        // Directory parts are matched one at a time. "enterprise" must be a whole part, while the
        // two "Veltaro Enterprise" spellings may appear anywhere inside a part.
        foreach (var part in directory.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.Equals(part, "enterprise", StringComparison.OrdinalIgnoreCase)
                || part.Contains("Veltaro Enterprise", StringComparison.OrdinalIgnoreCase)
                || part.Contains("Veltaro-Enterprise", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// A helper belongs to the running install when it is the running helper, or an Veltaro
    /// helper that the sibling does not own and that either the own ledger owns or whose path
    /// names the running variant.
    /// </summary>
    public static bool BelongsToVariant(string candidateHelper, string currentHelper, string variant,
        Func<string, bool>? isSiblingOwned = null, Func<string, bool>? isOwnLedgerOwned = null)
    {
        // The running helper always belongs, even when its file name is not an Veltaro name.
        if (PathsEqual(candidateHelper, currentHelper)) return true;
        if (!IsVeltaroHelperFileName(candidateHelper)) return false;
        // A sibling claim is checked before the own ledger, so a helper that both claim goes to
        // the sibling.
        if (isSiblingOwned?.Invoke(candidateHelper) == true) return false;
        if (isOwnLedgerOwned?.Invoke(candidateHelper) == true) return true;
        // With no ledger answer, the path decides: an Enterprise path belongs only when the
        // variant is exactly "enterprise", and any other path belongs only when it is not.
        return IsEnterpriseHelperPath(candidateHelper) == string.Equals(variant, "enterprise", StringComparison.Ordinal);
    }

    /// <summary>A guarded, quoted or unquoted helper path, and the arguments that follow.</summary>
    public static bool TryParseShellCommand(string command, out string helperPath, out string arguments)
    {
        helperPath = "";
        arguments = "";
        if (string.IsNullOrWhiteSpace(command)) return false;

        // The guarded form names the helper twice. Both copies must be the same path, or the
        // command is rejected.
        if (command.StartsWith("cmd.exe /v:on /d /c \"if not exist \"", StringComparison.OrdinalIgnoreCase))
        {
            var start = "cmd.exe /v:on /d /c \"if not exist \"".Length;
            var firstEnd = command.IndexOf('"', start);
            // An empty first path, or no closing quote, rejects the command.
            if (firstEnd <= start) return false;
            var first = command[start..firstEnd];
            if (!command.AsSpan(firstEnd).StartsWith("\" (exit 0) else (\"", StringComparison.OrdinalIgnoreCase))
                return false;
            var helperStart = firstEnd + "\" (exit 0) else (\"".Length;
            var helperEnd = command.IndexOf('"', helperStart);
            if (helperEnd <= helperStart) return false;
            var path = command[helperStart..helperEnd];
            if (!PathsEqual(first, path)) return false;
            var tail = command[(helperEnd + 1)..];
            // Two endings are accepted: the full errorlevel tail, or a bare closing ")\"". Any
            // other ending is not a guarded command.
            const string retainedEnd = "& exit !errorlevel!)\"";
            if (tail.EndsWith(retainedEnd, StringComparison.OrdinalIgnoreCase))
                tail = tail[..^retainedEnd.Length];
            else if (tail.EndsWith(")\"", StringComparison.Ordinal))
                tail = tail[..^2];
            else
                return false;
            // The path from the exist test is returned, and it is already known to equal the
            // launched path.
            helperPath = first;
            arguments = tail.Trim();
            return true;
        }

        // A quoted path ends at the next quote. An empty pair of quotes is rejected.
        if (command[0] == '"')
        {
            var close = command.IndexOf('"', 1);
            if (close <= 1) return false;
            helperPath = command[1..close];
            arguments = command[(close + 1)..].Trim();
            return true;
        }

        // An unquoted path may contain spaces escaped with a caret.
        var chars = new System.Text.StringBuilder();
        var i = 0;
        while (i < command.Length)
        {
            // A caret before a space stands for a literal space within the path. A caret anywhere
            // else is kept as written.
            if (command[i] == '^' && i + 1 < command.Length && command[i + 1] == ' ')
            {
                chars.Append(' ');
                i += 2;
                continue;
            }
            if (command[i] == ' ') break;
            chars.Append(command[i]);
            i++;
        }
        if (chars.Length == 0) return false;
        helperPath = chars.ToString();
        // Everything after the first unescaped space is the argument string, for example "a^ b.exe
        // --x" gives "a b.exe" and "--x".
        arguments = i >= command.Length ? "" : command[(i + 1)..].Trim();
        return true;
    }

    /// <summary>
    /// Normalize the process spellings of an Veltaro-owned hook: the guarded cmd.exe
    /// spelling, or the direct spelling.
    /// </summary>
    public static bool TryParseProcessCommand(string command, IReadOnlyList<string> args,
        out string helperPath, out IReadOnlyList<string> hookArgs)
    {
        if (string.Equals(command, "cmd.exe", StringComparison.OrdinalIgnoreCase))
        {
            // At least 16 tokens are needed, matching the layout that GuardedArguments produces.
            // The two helper copies at 6 and 11 must be the same path.
            if (args.Count > 15 && args[0] == "/v:on" && args[1] == "/d" && args[2] == "/c"
                && args[3] == "if" && args[4] == "not" && args[5] == "exist"
                && args[7] == "(exit" && args[8] == "0)" && args[9] == "else" && args[10] == "("
                && PathsEqual(args[6], args[11])
                && args[^4] == "&" && args[^3] == "exit" && args[^2] == "!errorlevel!" && args[^1] == ")")
            {
                helperPath = args[6];
                // Dropping the 12 leading and 4 trailing tokens leaves only the hook arguments.
                // With 18 tokens that means Skip(12).Take(2).
                hookArgs = args.Skip(12).Take(args.Count - 16).ToArray();
                return true;
            }
            helperPath = "";
            hookArgs = Array.Empty<string>();
            return false;
        }

        // A command other than cmd.exe is taken as the helper itself, and the arguments are passed
        // through unchanged.
        helperPath = command;
        hookArgs = args;
        return !string.IsNullOrWhiteSpace(helperPath);
    }

    /// <summary>
    /// Exact flag parsing for Veltaro hook commands: a flag counts only as a whole token,
    /// and when <paramref name="expectedValue"/> is given, only when the next token is that value.
    /// </summary>
    public static bool HasArgumentFlag(string arguments, string flag, string? expectedValue = null) =>
        HasArgumentFlag(arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries), flag, expectedValue);

    /// <summary>The same exact flag parsing over already-tokenized arguments.</summary>
    public static bool HasArgumentFlag(IReadOnlyList<string> tokens, string flag, string? expectedValue = null)
    {
        // A token is a flag only when it is exactly the flag.
        for (var i = 0; i < tokens.Count; i++)
        {
            // Matching is ordinal and whole-token, so "--ab" never matches "--a". The scan
            // continues past a flag whose value does not match, in case the flag appears again.
            if (!string.Equals(tokens[i], flag, StringComparison.Ordinal)) continue;
            if (expectedValue is null) return true;
            if (i + 1 < tokens.Count && string.Equals(tokens[i + 1], expectedValue, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private static string Script(string helper, string arguments)
    {
        // GetFullPath is applied again in Prefix, so both helper copies in the script are spelled
        // the same way.
        helper = Path.GetFullPath(helper);
        return $"{Prefix(helper)}\"{helper}\" {arguments} & exit !errorlevel!)";
    }

    private static string Prefix(string helper) =>
        "if not exist \"" + Path.GetFullPath(helper) + "\" (exit 0) else (";
}

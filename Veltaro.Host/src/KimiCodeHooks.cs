/*
 * Keeps a marker-delimited block of Kimi Code `[[hooks]]` tables in a TOML config, one table per
 * hook event, and reports or changes whether it is installed. `Definition` renders the exact block
 * lines from `Events` and `Command`. `Find` locates an existing block and its removal span.
 * `CheckStatus` and `Edit` compare blocks only after `Normalize` has turned CRLF into LF, so line
 * endings never decide ownership. `Edit` reads the config, an ownership ledger at
 * `HookVariants.AgentState` and a backup at `HookVariants.AgentBackup`, and it writes the config
 * and the ledger through `ClaudeHooks.AtomicWrite`.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Veltaro.Sessions;

namespace Veltaro.Host;

/// Kimi Code CLI integration: an owned, marker-delimited block of
/// [[hooks]] tables in the CLI's TOML config, one per hook event.
public static class KimiCodeHooks
{
    /// <summary>
    /// Written into the ledger's "version" field on install; this class never reads it back.
    /// </summary>
    public const string Version = "1.0.0";

    /// <summary>
    /// 1 MiB; `ReadBounded` throws an `IOException` for larger files before allocating the buffer.
    /// </summary>
    private const int MaxConfigBytes = 1048576;

    /// The event list shared with the Kimi hook payload contract.
    public static IReadOnlyList<string> Events => KimiCodeHookPayload.Events;

    /// <summary>
    /// Only the exact string "enterprise" selects the enterprise name. Any other variant, including
    /// null or empty, yields "veltaro-status".
    /// </summary>
    public static string HookName(string variant) =>
        (variant == "enterprise" ? "veltaro-enterprise" : "veltaro") + "-status";

    /// <summary>
    /// The markers are TOML comment lines. Because the hook name differs per variant, the two
    /// variants' blocks get distinct markers and can sit in one file: for "enterprise" the start
    /// marker is `# veltaro-enterprise-status-hooks-start`.
    /// </summary>
    private static string MarkerStart(string variant) => "# " + HookName(variant) + "-hooks-start";
    private static string MarkerEnd(string variant) => "# " + HookName(variant) + "-hooks-end";

    /// TOML basic string: escapes \b \t \n \f \r \" \\ and uses \uXXXX for
    /// other C0 controls and DEL; everything else, including non-ASCII
    /// paths, stays literal.
    public static string TomlString(string value)
    {
        // Each char is escaped on its own, so a surrogate pair is appended as its two halves and
        // stays intact.
        var sb = new StringBuilder("\"");
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\t': sb.Append("\\t"); break;
                case '\n': sb.Append("\\n"); break;
                case '\f': sb.Append("\\f"); break;
                case '\r': sb.Append("\\r"); break;
                default:
                    if (ch < 0x20 || ch == 0x7F)
                    {
                        sb.Append("\\u").Append(((int)ch).ToString("X4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                    break;
            }
        }

        return sb.Append('"').ToString();
    }

    /// Decodes a TOML basic string literal (including its quotes) back to its
    /// value; false on a malformed literal or an unknown escape.
    private static bool TryUnescapeTomlString(string literal, out string value)
    {
        value = "";
        // A valid literal needs at least the two enclosing quotes; "" decodes to the empty string.
        if (literal.Length < 2 || literal[0] != '"' || literal[^1] != '"')
        {
            return false;
        }

        var sb = new StringBuilder(literal.Length - 2);
        // The loop covers only the chars between the quotes, so the closing quote is never read as
        // content.
        for (var i = 1; i < literal.Length - 1; i++)
        {
            var ch = literal[i];
            if (ch != '\\')
            {
                sb.Append(ch);
                continue;
            }

            // A backslash directly before the closing quote has no escape char to pair with.
            if (i + 1 >= literal.Length - 1)
            {
                return false;
            }

            switch (literal[++i])
            {
                case '"': sb.Append('"'); break;
                case '\\': sb.Append('\\'); break;
                case 'b': sb.Append('\b'); break;
                case 't': sb.Append('\t'); break;
                case 'n': sb.Append('\n'); break;
                case 'f': sb.Append('\f'); break;
                case 'r': sb.Append('\r'); break;
                case 'u':
                    if (i + 4 >= literal.Length - 1
                        || !int.TryParse(
                            literal.AsSpan(i + 1, 4),
                            System.Globalization.NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture,
                            out var code))
                    {
                        return false;
                    }

                    sb.Append((char)code);
                    i += 4;
                    break;
                default: return false;
            }
        }

        value = sb.ToString();
        return true;
    }

    /// One event's guarded shell command string.
    public static string Command(
        string helper,
        string evt,
        bool? guardMissing = null) =>
        (guardMissing ?? HookCommands.GuardMissingByDefault)
            ? HookCommands.GuardedShell(
                helper,
                $"--veltaro-agent kimi-code --event {evt}")
            : $"\"{helper}\" --veltaro-agent kimi-code --event {evt}";

    /// Exact owned TOML block lines (LF; writers keep the file's own
    /// line-ending convention).
    public static IReadOnlyList<string> Definition(
        string helper,
        string variant,
        bool? guardMissing = null)
    {
        // The block is the start marker, then per event a `[[hooks]]` table followed by a blank
        // line, then the end marker. Callers join the lines with "\n" for comparison or with the
        // file's own line ending for writing.
        var block = new List<string> { MarkerStart(variant) };
        foreach (var evt in Events)
        {
            block.Add("[[hooks]]");
            block.Add($"event = {TomlString(evt)}");
            // The command passes through `TomlString` because the unguarded form wraps the helper
            // in double quotes, and the guarded form comes from `HookCommands.GuardedShell`.
            block.Add($"command = {TomlString(Command(helper, evt, guardMissing))}");
            // Ownership checks compare whole rendered blocks, so changing this value or any other
            // line makes blocks written earlier stop matching, and uninstall would then refuse
            // them as edited.
            block.Add("timeout = 3");
            block.Add("");
        }

        block.Add(MarkerEnd(variant));
        return block;
    }

    /// Recovers the helper from the first command field of a marked block, so
    /// hooks left in an older accepted shape can be recognized and upgraded.
    /// False on any unrecognized shape; the caller then refuses, never deletes.
    private static bool TryExtractBlockHelper(
        string normalizedBlock,
        out string blockHelper)
    {
        blockHelper = "";
        // Only the first "command = " line is examined; a block with no such line yields false.
        foreach (var line in normalizedBlock.Split('\n'))
        {
            if (line.StartsWith("command = ", StringComparison.Ordinal))
            {
                // The value must decode as a TOML string, parse as a shell command and carry
                // `--veltaro-agent kimi-code`, otherwise the helper cannot be recovered.
                if (!TryUnescapeTomlString(
                        line["command = ".Length..].Trim(),
                        out var command)
                    || !HookCommands.TryParseShellCommand(
                        command,
                        out var parsedHelper,
                        out var argText)
                    || !HookCommands.HasArgumentFlag(
                        argText,
                        "--veltaro-agent",
                        "kimi-code"))
                {
                    return false;
                }

                blockHelper = parsedHelper;
                return true;
            }
        }

        return false;
    }

    /// Normalized block matches a block rendered for the current helper, for
    /// the ledger's helper, or for the helper recovered from the block itself
    /// once that helper is proven to belong to the requesting variant; each in
    /// either guarded or unguarded form.
    private static bool IsCleanOwnedBlock(
        string normalizedBlock,
        string helper,
        string variant,
        string? ledgerHelper)
    {
        // A candidate matches when the block equals its rendering in either guard form, compared
        // after CRLF normalization.
        bool Matches(string candidate) =>
            normalizedBlock == Normalize(string.Join(
                "\n",
                Definition(candidate, variant, guardMissing: false)))
            || normalizedBlock == Normalize(string.Join(
                "\n",
                Definition(candidate, variant, guardMissing: true)));

        if (Matches(helper))
        {
            return true;
        }

        // The ledger holds the helper recorded at install, so a block rendered for a helper at a
        // different path is still recognized.
        if (ledgerHelper != null && Matches(ledgerHelper))
        {
            return true;
        }

        // A helper read from the block is accepted only if `BelongsToVariant` ties it to this
        // helper and variant, and the whole block must still equal its own rendering, so an edit
        // to any other line fails.
        return TryExtractBlockHelper(normalizedBlock, out var blockHelper)
               && HookCommands.BelongsToVariant(
                   blockHelper,
                   helper,
                   variant: variant)
               && Matches(blockHelper);
    }

    /// <summary>
    /// Maps the config and ledger to a status without writing anything.
    /// </summary>
    internal static IntegrationStatus CheckStatus(
        string path,
        string helper,
        string variant,
        bool? guardMissing = null)
    {
        if (!File.Exists(path))
        {
            return new IntegrationStatus(IntegrationStatusKind.NotInstalled);
        }

        string text;
        byte[] bytes;
        try
        {
            // A file that is unreadable, over 1 MiB or not valid UTF-8 (the decoder throws on bad
            // bytes) is reported as not installed.
            bytes = ReadBounded(path);
            text = new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or DecoderFallbackException)
        {
            return new IntegrationStatus(IntegrationStatusKind.NotInstalled);
        }

        Block? block;
        try
        {
            block = Find(text, variant);
        }
        catch (IOException)
        {
            // A start marker with no valid end marker, or with text after it, is reported as
            // installed.
            return new IntegrationStatus(IntegrationStatusKind.Installed);
        }

        if (block is not { } found)
        {
            return new IntegrationStatus(IntegrationStatusKind.NotInstalled);
        }

        // Resolved the same way `Edit` does, so the path compared here matches the one rendered
        // into the block and stored in the ledger.
        helper = Path.GetFullPath(helper);
        var effectiveGuard = guardMissing ?? HookCommands.GuardMissingByDefault;
        var normalizedBlock = Normalize(
            text.AsSpan(found.Start, found.BlockLength).ToString());
        var normalizedDefinition = Normalize(string.Join(
            "\n",
            Definition(helper, variant, effectiveGuard)));
        var ledgerPath = HookVariants.AgentState(path, variant);
        var ledgerHelper = ReadLedger(ledgerPath)?["helper"]?.GetValue<string>();
        // Requires both that the ledger file exists and that its helper equals the current one.
        var ledgerMatches = File.Exists(ledgerPath)
                            && HookCommands.PathsEqual(ledgerHelper, helper);
        // An exact block whose ledger is missing or names another helper is reported as outdated.
        if (normalizedBlock == normalizedDefinition)
        {
            return ledgerMatches
                ? new IntegrationStatus(IntegrationStatusKind.Installed)
                : new IntegrationStatus(
                    IntegrationStatusKind.Outdated,
                    "The Veltaro hooks in Kimi Code are incomplete or from another version; reinstall them");
        }

        // A block that matches some other accepted rendering is outdated. Anything else, such as a
        // hand-edited block, is reported as installed.
        return IsCleanOwnedBlock(normalizedBlock, helper, variant, ledgerHelper)
            ? new IntegrationStatus(
                IntegrationStatusKind.Outdated,
                "The Veltaro hooks in Kimi Code are incomplete or from another version; reinstall them")
            : new IntegrationStatus(IntegrationStatusKind.Installed);
    }

    /// Installs or removes the owned block. Preserves the original file bytes
    /// once in a backup (the first install into an existing config), writes
    /// the ownership ledger (existed, helper, version, hook name), and deletes
    /// a file that did not exist before install once it is empty on uninstall.
    public static string Edit(
        string path,
        string helper,
        bool install,
        string variant,
        bool? guardMissing = null)
    {
        var guardMissingUnavailableHelper = guardMissing ?? HookCommands.GuardMissingByDefault;
        helper = Path.GetFullPath(helper);
        // These characters are refused before the helper is placed inside the double-quoted shell
        // command.
        if (helper.IndexOfAny(new[] { '"', '\n', '\r', '$', '`' }) >= 0)
        {
            throw new ArgumentException("Unsupported helper path");
        }

        // Only install needs the helper on disk; uninstall works with a helper that has since been
        // removed.
        if (install && !File.Exists(helper))
        {
            throw new FileNotFoundException("Missing helper", helper);
        }

        var state = HookVariants.AgentState(path, variant);
        var backup = HookVariants.AgentBackup(path, variant);
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // There is neither a config nor a ledger to act on, so nothing is created or checked.
        if (!install && !File.Exists(state) && !File.Exists(path))
        {
            return path;
        }

        if (install)
        {
            Directory.CreateDirectory(dir);
        }

        // The directory and all three targets are checked before any of them is read or written.
        RefuseReparse(dir);
        foreach (var target in new[] { path, state, backup })
        {
            RefuseReparse(target);
        }

        // The raw bytes are kept so the first install into an existing file can copy them to the
        // backup unchanged.
        var original = File.Exists(path) ? ReadBounded(path) : null;
        var text = original is null
            ? ""
            : new UTF8Encoding(false, true).GetString(original);
        // A single CRLF anywhere in the file makes the new block use CRLF throughout.
        var crlf = text.Contains("\r\n", StringComparison.Ordinal);
        var lineEnding = crlf ? "\r\n" : "\n";
        // `Find` throws on a malformed block before any write happens, so the file stays as it
        // was.
        var found = Find(text, variant);
        var block = string.Join(lineEnding, Definition(helper, variant, guardMissingUnavailableHelper));
        var ledger = ReadLedger(state);
        var ledgerHelper = ledger?["helper"]?.GetValue<string>();

        if (!install)
        {
            if (found is { } present)
            {
                var blockText = Normalize(text.Substring(
                    present.Start,
                    present.BlockLength));
                // A block that matches no accepted rendering is left in place and the whole
                // uninstall stops, with the ledger and backup kept.
                if (!IsCleanOwnedBlock(blockText, helper, variant, ledgerHelper))
                {
                    throw new IOException("Kimi Code's " + HookName(variant) +
                        " hooks were edited; the file was left unchanged");
                }

                // The removal span includes the terminator before the block, so an install into
                // "a\n", which yields "a\n\n" + block + "\n", is stripped back to exactly "a\n".
                var stripped = text.Remove(present.RemoveStart, present.RemoveLength);
                // With no ledger the file is assumed to have existed, so an emptied file is
                // rewritten rather than deleted.
                var existed = ledger?["existed"]?.GetValue<bool>() ?? true;
                if (stripped.Length == 0 && !existed)
                {
                    File.Delete(path);
                }
                else
                {
                    ClaudeHooks.AtomicWrite(path, stripped);
                }
            }

            // The ledger and backup are removed even when no block was found.
            if (File.Exists(state))
            {
                File.Delete(state);
            }

            if (File.Exists(backup))
            {
                File.Delete(backup);
            }

            return path;
        }

        if (found is { } existing)
        {
            var normalized = Normalize(text.Substring(
                existing.Start,
                existing.BlockLength));
            if (!IsCleanOwnedBlock(normalized, helper, variant, ledgerHelper))
            {
                throw new IOException("Kimi Code already has a different " +
                    HookName(variant) + " block; the file was left unchanged");
            }

            // Only the block span is replaced, keeping the terminators around it; an identical
            // block causes no write.
            if (normalized != Normalize(block))
            {
                text = text.Remove(existing.Start, existing.BlockLength).Insert(
                    existing.Start,
                    block);
                ClaudeHooks.AtomicWrite(path, text);
            }
        }
        else
        {
            // The backup is written only once, and only when the config existed before this
            // install.
            if (!File.Exists(backup) && original != null)
            {
                File.WriteAllBytes(backup, original);
            }

            // Append the block on a line of its own after any existing
            // content, terminated by the file's line ending.
            var updated = text.Length == 0
                ? block + lineEnding
                : text + lineEnding + block + lineEnding;
            ClaudeHooks.AtomicWrite(path, updated);
        }

        // The ledger is rewritten only when it is missing or names a different helper.
        if (!File.Exists(state) || !HookCommands.PathsEqual(ledgerHelper, helper))
        {
            // A prior ledger's "existed" value wins, so reinstalling over the file it created does
            // not mark that file as pre-existing.
            var existed = ledger?["existed"]?.GetValue<bool>() ?? (original != null);
            ClaudeHooks.AtomicWrite(
                state,
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    existed,
                    helper,
                    version = Version,
                    hookName = HookName(variant),
                }));
        }

        return path;
    }

    /// The removal span runs from the owned line's own start through its
    /// terminator; the replacement span spans exactly the block (markers to
    /// its last terminator), since only that region is compared or rewritten.
    private static Block? Find(string text, string variant)
    {
        var start = MarkerStart(variant);
        var end = MarkerEnd(variant);
        // A marker counts only at the start of a line, so the same text inside another line is
        // ignored.
        var idx = LineStartIndexOf(text, start, 0);
        if (idx < 0)
        {
            return null;
        }

        // The end marker is searched only after the start marker.
        var end2 = LineStartIndexOf(text, end, idx + start.Length);
        if (end2 < 0)
        {
            throw new IOException("Kimi Code's " + HookName(variant) +
                " block has no end marker; the file was left unchanged");
        }

        var blockEnd = end2 + end.Length;
        // The end marker must be followed by a line ending or the end of the text.
        if (blockEnd < text.Length && text[blockEnd] is not ('\n' or '\r'))
        {
            throw new IOException("Unexpected text after the Kimi Code hook block");
        }

        var endOfLine = blockEnd;
        // The removal end moves past one trailing CRLF or LF.
        if (text.AsSpan(endOfLine).StartsWith("\r\n"))
        {
            endOfLine += 2;
        }
        else if (endOfLine < text.Length && text[endOfLine] == '\n')
        {
            endOfLine++;
        }

        var blockStart = idx;
        // The removal start backs up over the line terminator just before the start marker, if
        // there is one.
        if (blockStart >= 2 && text.AsSpan(blockStart - 2, 2).SequenceEqual("\r\n"))
        {
            blockStart -= 2;
        }
        else if (blockStart >= 1 && text[blockStart - 1] == '\n')
        {
            blockStart--;
        }

        return new Block(idx, blockEnd - idx, blockStart, endOfLine - blockStart);
    }

    /// Index of the first occurrence of value at or after from that starts a
    /// line, or -1.
    private static int LineStartIndexOf(string text, string value, int from)
    {
        // Each hit that is not at a line start restarts the search one char later, so overlapping
        // hits are still tested.
        for (var index = text.IndexOf(value, from, StringComparison.Ordinal);
             index >= 0;
             index = text.IndexOf(value, index + 1, StringComparison.Ordinal))
        {
            if (index == 0 || text[index - 1] == '\n')
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Only CRLF pairs are changed; a lone CR remains and makes blocks compare unequal.
    /// </summary>
    private static string Normalize(string block) => block.Replace("\r\n", "\n", StringComparison.Ordinal);

    private static void RefuseReparse(string path)
    {
        // File reads follow junctions: refuse before trusting/writing.
        if ((File.Exists(path) || Directory.Exists(path))
            && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Kimi Code config path is a reparse point; it was left unchanged");
        }
    }

    private static byte[] ReadBounded(string path)
    {
        // `FileShare.ReadWrite` lets the read proceed while another process holds the file open
        // for writing.
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite);
        if (stream.Length > MaxConfigBytes)
        {
            throw new IOException("Kimi Code config.toml exceeds 1 MiB; it was left unchanged");
        }

        var bytes = new byte[stream.Length];
        // If the file shrinks after `Length` was read, this throws `EndOfStreamException`, which
        // is an `IOException`.
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static JsonNode? ReadLedger(string state)
    {
        try
        {
            // Malformed JSON is treated as no ledger; I/O errors while reading propagate to the
            // caller.
            return File.Exists(state) ? JsonNode.Parse(File.ReadAllText(state)) : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// `Start` and `BlockLength` cover the start marker through the end of the end marker.
    /// `RemoveStart` and `RemoveLength` also take in the adjacent line terminators.
    /// </summary>
    private readonly record struct Block(int Start, int BlockLength, int RemoveStart, int RemoveLength);
}

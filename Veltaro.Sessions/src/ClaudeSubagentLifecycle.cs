/*
 * Decides whether an adopted subagent is still running from two kinds of records under a session's
 * subagents/workflows/<run> directory: the run's journal.jsonl of per-agent "started" and "result"
 * lines, and each agent's agent-<id>.jsonl transcript. ReadJournal parses the journal
 * incrementally into a per-path Journal cache, resuming at a saved byte offset. Before resuming,
 * it compares creation ticks and saved leading and trailing bytes to detect a replaced file and
 * start over. Begin stores a StartFloor per agent so journal records written before registration
 * do not count for that agent. Evidence combines the journal answer with the transcript's last
 * record, RunningAgentIDs drains the whole journal, and Retain prunes both caches.
 */
using System.Text.Json;

namespace Veltaro.Sessions;

// Lifecycle evidence for adopted Claude subagent processes.
// A process in a tree may no longer be a child run: background agents can outlive their spawning call,
// blocked tools may be backgrounded, and the run can stop while children continue.
public sealed class ClaudeSubagentLifecycle
{
    public enum EvidenceKind
    {
        Unknown,
        Running,
        Completed,
    }

    /// <summary>
    /// ReadBytes caps how much of the journal one ReadJournal call consumes, so a large journal is
    /// read over several calls; MaxLineBytes caps a buffered journal line; CompletionTailBytes is
    /// the amount of the transcript's end passed to ClaudeTranscript.TailLines.
    /// </summary>
    public const int ReadBytes = 262_144;
    public const int MaxLineBytes = 1_048_576;
    public const int CompletionTailBytes = 1_048_576;

    /// <summary>
    /// Parse state for one journal path. Offset counts bytes consumed, while Size and Modified are
    /// the last observed snapshot. Pending holds an unfinished line across calls. Checkpoint is up
    /// to 128 bytes ending at Offset, and LeadingCheckpoint is up to 4096 bytes from the start.
    /// Positions holds, per agent, the byte position just past the newline of its latest counted
    /// record.
    /// </summary>
    private sealed class Journal
    {
        public required long Identity;
        public long Size;
        public DateTimeOffset Modified;
        public long Offset;
        public bool SkippingLine;
        public DateTimeOffset? LastRead;
        public byte[] Pending = [];
        public Dictionary<string, EvidenceKind> States = new();
        public HashSet<string> Restarted = new();
        public byte[] Checkpoint = [];
        public byte[] LeadingCheckpoint = [];
        public Dictionary<string, long> Positions = new();
    }

    /// <summary>
    /// Journal state when an agent was registered: creation ticks, length, the first up to 4096
    /// bytes and the up to 128 bytes ending at Offset, enough to check later that the file still
    /// starts and reaches that point the same way.
    /// </summary>
    private sealed class StartFloor
    {
        public long Identity;
        public long Offset;
        public byte[] Leading = [];
        public byte[] Boundary = [];
    }

    /// <summary>
    /// Keyed by full journal path with ordinal comparison, so paths differing only in case are
    /// separate entries.
    /// </summary>
    private readonly Dictionary<string, Journal> journals = new(StringComparer.Ordinal);
    /// <summary>
    /// Journal path to agent id to floor; registering the same agent again replaces its floor.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, StartFloor>> startFloors = new(StringComparer.Ordinal);

    // (byte length, last write) of a plain file; nil for a directory, a symlink, or a missing file —
    // a directory or a link evaluates as its target and can masquerade as a finished record, so they
    // are wrong things to read state out of. FileInfo/DirectoryInfo never follow links by default,
    // so a symlink reports ReparsePoint rather than its target's attributes.
    public static (long Size, DateTimeOffset Modified)? PlainFileAttributes(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // FileInfo.Exists is false for a directory, so only regular files that are not reparse
            // points pass.
            if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return null;
            return (info.Length, info.LastWriteTimeUtc);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // The creation time of a plain file (Windows file IDs do not survive an overwrite); zero for a
    // directory, a symlink, or a missing file. Only identity comparison needs this, so ticks suffice.
    private static long IdentityOf(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return 0;
            return info.CreationTimeUtc.Ticks;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    // Records a registration's transcript position and the tail at that point. The issuance record
    // is written before the process spawns, so a completion for that id below the offset is the
    // short output's historical twin and must not be replayed as the restart's.
    public void Begin(string agentID, string runID, string sessionDirectory)
    {
        // Rejecting separators and leading dots keeps the combined paths under the session
        // directory, and each level must be a plain directory so no link redirects the lookup.
        if (!IsFileName(agentID) || !IsFileName(runID) || !IsPlainDirectory(sessionDirectory)) return;
        var subagents = Path.Combine(sessionDirectory, "subagents");
        var workflows = Path.Combine(subagents, "workflows");
        var runDirectory = Path.Combine(workflows, runID);
        if (!IsPlainDirectory(subagents) || !IsPlainDirectory(workflows) || !IsPlainDirectory(runDirectory)) return;
        var url = Path.Combine(runDirectory, "journal.jsonl");
        var attributes = PlainFileAttributes(url);
        // A missing journal gives offset 0. For a 10,000-byte journal, Leading is bytes 0 to 4,095
        // and Boundary is bytes 9,872 to 9,999.
        var floor = new StartFloor { Identity = IdentityOf(url), Offset = attributes?.Size ?? 0 };
        floor.Leading = TryReadSpan(url, 0, (int)Math.Min(4096, floor.Offset), out var leading) ? leading : [];
        floor.Boundary = TryReadSpan(url, Math.Max(0, floor.Offset - Math.Min(128, floor.Offset)), (int)Math.Min(128, floor.Offset), out var boundary) ? boundary : [];
        if (!startFloors.TryGetValue(url, out var registrations))
            startFloors[url] = registrations = new Dictionary<string, StartFloor>(StringComparer.Ordinal);
        // Begin only records the floor; the journal is parsed later by ReadJournal, which compares
        // each agent's record positions against it.
        registrations[agentID] = floor;
    }

    public EvidenceKind Evidence(string agentID, string runID, string sessionDirectory, DateTimeOffset? notBefore = null)
    {
        if (!IsFileName(agentID) || !IsFileName(runID) || !IsPlainDirectory(sessionDirectory)) return EvidenceKind.Unknown;
        var subagents = Path.Combine(sessionDirectory, "subagents");
        var workflows = Path.Combine(subagents, "workflows");
        var runDirectory = Path.Combine(workflows, runID);
        if (!IsPlainDirectory(subagents) || !IsPlainDirectory(workflows) || !IsPlainDirectory(runDirectory)) return EvidenceKind.Unknown;
        var url = Path.Combine(runDirectory, "journal.jsonl");
        // A completion in the journal is final and skips the transcript entirely.
        var result = ReadJournal(url, agentID);
        if (result == EvidenceKind.Completed) return EvidenceKind.Completed;
        var transcript = Path.Combine(runDirectory, "agent-" + agentID + ".jsonl");
        var transcriptResult = TranscriptEvidence(transcript, agentID);
        if (transcriptResult == EvidenceKind.Completed)
        {
            var terminalDate = PlainFileAttributes(transcript)?.Modified;
            var issuanceDate = PlainFileAttributes(url)?.Modified;
            // When notBefore is given, a transcript last written before it cannot prove
            // completion; a missing date falls back to Dates.DistantPast and so always fails this
            // test. The answer then comes from the journal alone.
            if (notBefore is { } floor && (terminalDate ?? Dates.DistantPast) < floor)
            {
                return result == EvidenceKind.Running ? EvidenceKind.Running : EvidenceKind.Unknown;
            }
            // A restarted agent whose journal shows Running keeps that answer if its transcript
            // was not written after the journal. That ending belongs to the earlier run; otherwise
            // the transcript's completion wins.
            var restarted = journals.GetValueOrDefault(url)?.Restarted.Contains(agentID) ?? false;
            if (!(result == EvidenceKind.Running && restarted &&
                  (terminalDate ?? Dates.DistantPast) <= (issuanceDate ?? Dates.DistantPast)))
                return EvidenceKind.Completed;
        }
        // Either source reporting anything other than Unknown makes the agent count as running,
        // including a transcript whose last record is still mid-turn.
        return result == EvidenceKind.Unknown && transcriptResult == EvidenceKind.Unknown
            ? EvidenceKind.Unknown : EvidenceKind.Running;
    }

    // The run that recorded the given agent, among this session's runs. Resumption can leave
    // several run directories; the record names its own, and cancelling through the wrong one
    // stops an unrelated run.
    public static string? WorkflowRunID(string agentID, string sessionDirectory)
    {
        if (!IsFileName(agentID) || !IsPlainDirectory(sessionDirectory)) return null;
        var subagents = Path.Combine(sessionDirectory, "subagents");
        var workflows = Path.Combine(subagents, "workflows");
        if (!IsPlainDirectory(subagents) || !IsPlainDirectory(workflows)) return null;
        IEnumerable<string> directories;
        try { directories = Directory.GetDirectories(workflows); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        // Ordinal ordering makes the choice repeatable when several run directories hold a
        // transcript for the same agent: the first name in that order wins.
        foreach (var directory in directories.OrderBy(p => p, StringComparer.Ordinal))
        {
            var id = Path.GetFileName(directory);
            if (!IsFileName(id) || !IsPlainDirectory(directory)) continue;
            if (PlainFileAttributes(Path.Combine(directory, "agent-" + agentID + ".jsonl")) is not null) return id;
        }
        return null;
    }

    /// <summary>
    /// Agents whose latest counted journal record is "started", sorted ordinally, or an empty list
    /// if the journal cannot be read through to its end.
    /// </summary>
    public List<string> RunningAgentIDs(string runID, string sessionDirectory)
    {
        if (!IsFileName(runID) || !IsPlainDirectory(sessionDirectory)) return new List<string>();
        var subagents = Path.Combine(sessionDirectory, "subagents");
        var workflows = Path.Combine(subagents, "workflows");
        var runDirectory = Path.Combine(workflows, runID);
        if (!IsPlainDirectory(subagents) || !IsPlainDirectory(workflows) || !IsPlainDirectory(runDirectory))
            return new List<string>();
        var url = Path.Combine(runDirectory, "journal.jsonl");
        // Each pass reads at most ReadBytes; for example, a 600 KiB journal takes three passes of
        // 256, 256 and 88 KiB. The loop stops when the offset reaches the size observed on that
        // pass, or when a pass made no progress.
        for (; ; )
        {
            // On the first pass no cache entry exists, so position is null and the progress check
            // cannot end the loop early.
            var position = journals.TryGetValue(url, out var before) ? before.Offset : (long?)null;
            // catchUp bypasses the one-second read throttle; the empty agent id only makes the
            // return value meaningless, and it is discarded.
            _ = ReadJournal(url, "", true);
            if (!journals.TryGetValue(url, out var after)) return new List<string>();
            if (after.Offset == after.Size)
            {
                return after.States.Where(kv => kv.Value == EvidenceKind.Running).Select(kv => kv.Key).OrderBy(id => id, StringComparer.Ordinal).ToList();
            }
            if (after.Offset == position) return new List<string>();
        }
    }

    // Drop remembered state for journals outside the given session directories.
    public void Retain(IReadOnlyList<string> sessionDirectories)
    {
        // Appending a separator keeps a directory from matching a sibling with a longer name, such
        // as s1 matching s10.
        var prefixes = sessionDirectories.Select(d => d.EndsWith(Path.DirectorySeparatorChar) ? d : d + Path.DirectorySeparatorChar).ToArray();
        foreach (var key in journals.Keys.Where(key => !prefixes.Any(key.StartsWith)).ToArray()) journals.Remove(key);
        foreach (var key in startFloors.Keys.Where(key => !prefixes.Any(key.StartsWith)).ToArray()) startFloors.Remove(key);
    }

    // Read the journal and extend the cached terminal states; the active snapshot holds every agent.
    private EvidenceKind ReadJournal(string url, string agentID, bool catchUp = false)
    {
        // A missing or non-plain journal leaves any cached state untouched.
        if (PlainFileAttributes(url) is not (var fileSize, var modified)) return EvidenceKind.Unknown;
        using var file = TryOpen(url, out var opened) ? opened! : null;
        if (file is null) return EvidenceKind.Unknown;
        var identity = IdentityOf(url);
        var size = fileSize;
        var modifiedDate = modified;
        // A fresh entry starts with the current identity and date but size 0, so a first call on a
        // non-empty file is not treated as a replacement.
        var journal = journals.GetValueOrDefault(url) ?? new Journal { Identity = identity, Modified = modifiedDate };
        // The file counts as replaced when its creation ticks changed, when it shrank, or when it
        // kept its length but got a new write date. For example, rewriting a 500-byte file with
        // different 500 bytes matches the last case.
        var replaced = journal.Identity != identity || size < journal.Size || (size == journal.Size && modifiedDate != journal.Modified);
        var touched = modifiedDate != journal.Modified || size != journal.Size;
        // When the file grew or changed date, the bytes that ended at the previous offset must
        // still be there; otherwise earlier content was rewritten and the cached states are void.
        if (!replaced && touched && journal.Checkpoint.Length > 0)
        {
            var location = journal.Offset - journal.Checkpoint.Length;
            if (!TryReadSpan(url, location, journal.Checkpoint.Length, out var now) || !now.SequenceEqual(journal.Checkpoint))
                replaced = true;
        }
        if (!replaced && touched && journal.LeadingCheckpoint.Length > 0)
        {
            if (!TryReadSpan(url, 0, journal.LeadingCheckpoint.Length, out var now) || !now.SequenceEqual(journal.LeadingCheckpoint))
                replaced = true;
        }
        // A replaced journal is parsed again from offset 0, discarding states, restarts and
        // positions.
        if (replaced)
        {
            journal = new Journal { Identity = identity, Modified = modifiedDate };
            if (startFloors.TryGetValue(url, out var registrations))
                foreach (var id in registrations.Keys.ToArray())
                {
                    var floor = registrations[id];
                    var updated = new StartFloor { Identity = identity, Offset = floor.Offset, Leading = floor.Leading, Boundary = floor.Boundary };
                    // A floor survives only if the new file is at least as long as it and still
                    // has the same leading and boundary bytes. Otherwise it moves to the new
                    // file's current end, so only records written afterwards can count for that
                    // agent.
                    if (!(floor.Offset <= size &&
                        TryReadSpan(url, 0, floor.Leading.Length, out var leading) && leading.SequenceEqual(floor.Leading) &&
                        TryReadSpan(url, floor.Offset - floor.Boundary.Length, floor.Boundary.Length, out var boundary) && boundary.SequenceEqual(floor.Boundary)))
                    {
                        updated.Offset = size;
                        updated.Leading = TryReadSpan(url, 0, (int)Math.Min(4096, updated.Offset), out var newLeading) ? newLeading : [];
                        updated.Boundary = TryReadSpan(url, Math.Max(0, updated.Offset - Math.Min(128, updated.Offset)), (int)Math.Min(128, updated.Offset), out var newBoundary) ? newBoundary : [];
                    }
                    // Both branches adopt the new identity, so the floor check near the end of
                    // this method keeps applying to the new file.
                    registrations[id] = updated;
                }
        }
        // The observed size and date belong to the snapshot, not to the completed read; pairing them here
        // would let a replacement with the same size and date pass as unchanged by the next call.
        var unchanged = size == journal.Size && modifiedDate == journal.Modified;
        journal.Size = size;
        journal.Modified = modifiedDate;
        if (journal.Offset < size)
        {
            // While behind, an unchanged file read less than a second ago is answered as Running
            // without reading again; RunningAgentIDs passes catchUp to avoid this.
            if (!catchUp && unchanged && journal.LastRead is { } last && DateTimeOffset.UtcNow - last < TimeSpan.FromSeconds(1))
                return EvidenceKind.Running;
            journal.LastRead = DateTimeOffset.UtcNow;
            byte[] data;
            try
            {
                file!.Position = journal.Offset;
                var count = (int)Math.Min(ReadBytes, size - journal.Offset);
                data = new byte[count];
                var read = 0;
                while (read < count)
                {
                    var step = file.Read(data, read, count - read);
                    if (step <= 0) break;
                    read += step;
                }
                // Nothing read leaves the offset where it was, so the next call retries the same
                // range.
                if (read == 0) return EvidenceKind.Unknown;
                data = data.AsSpan(0, read).ToArray();
            }
            catch (IOException)
            {
                return EvidenceKind.Unknown;
            }
            var location = journal.Offset;
            // The offset moves past the whole chunk before parsing, and a line cut at the chunk
            // end stays in Pending for the next call.
            journal.Offset += data.Length;
            foreach (var b in data)
            {
                // At a newline, location is the offset just past it. For a newline at index 999,
                // the recorded position is 1,000, so a floor of 1,000 still excludes that record.
                location += 1;
                if (b == 0x0a)
                {
                    if (!journal.SkippingLine)
                    {
                        JsonValue? document = null;
                        try { document = JsonValue.Parse(journal.Pending); } catch (JsonException) { }
                        // Only lines that parse and carry an agentId passing IsFileName count. New
                        // ids are accepted while fewer than 4,096 are tracked, and known ids
                        // always update.
                        if (document is not null && document["agentId"]?.Str is { } id && IsFileName(id) &&
                            (journal.States.ContainsKey(id) || journal.States.Count < 4096))
                        {
                            switch (document["type"]?.Str)
                            {
                                case "result":
                                    journal.States[id] = EvidenceKind.Completed;
                                    journal.Positions[id] = location;
                                    break;
                                case "started":
                                    // A "started" after a "result" marks the agent as restarted; a
                                    // later "result" does not remove the mark.
                                    if (journal.States.GetValueOrDefault(id) == EvidenceKind.Completed) journal.Restarted.Add(id);
                                    journal.States[id] = EvidenceKind.Running;
                                    journal.Positions[id] = location;
                                    break;
                            }
                        }
                    }
                    // A newline ends any skipping, so the line after an oversized one parses
                    // normally.
                    journal.Pending = [];
                    journal.SkippingLine = false;
                }
                else if (!journal.SkippingLine)
                {
                    // A line of exactly MaxLineBytes bytes is kept. One more byte drops what was
                    // buffered and ignores the rest of the line up to its newline.
                    if (journal.Pending.Length < MaxLineBytes)
                    {
                        var grown = new byte[journal.Pending.Length + 1];
                        journal.Pending.CopyTo(grown, 0);
                        grown[grown.Length - 1] = b;
                        journal.Pending = grown;
                    }
                    else
                    {
                        journal.Pending = [];
                        journal.SkippingLine = true;
                    }
                }
            }
        }
        // Captured once, after the first progress: if the journal then had 300 bytes, only those
        // 300 are checked from then on.
        if (journal.LeadingCheckpoint.Length == 0 && journal.Offset > 0 &&
            TryReadSpan(url, 0, (int)Math.Min(4096, journal.Offset), out var leadingNow))
            journal.LeadingCheckpoint = leadingNow;
        // Refreshed on every call so it always ends at the current offset, which is where the
        // replacement check reads it back.
        if (journal.Offset > 0 &&
            TryReadSpan(url, journal.Offset - Math.Min(128, journal.Offset), (int)Math.Min(128, journal.Offset), out var checkpointData))
            journal.Checkpoint = checkpointData;
        journals[url] = journal;
        // Until the whole file has been consumed, every agent is reported as running, since an
        // unread record could change its state.
        if (journal.Offset != size) return EvidenceKind.Running;
        var floors = startFloors.GetValueOrDefault(url);
        // If Begin saw an 8,000-byte journal and this agent's latest record ends at or before byte
        // 8,000, that record predates registration and the answer is Unknown. An agent with no
        // record has position 0 and is also Unknown.
        if (floors?.GetValueOrDefault(agentID) is { } registered &&
            registered.Identity == identity &&
            journal.Positions.GetValueOrDefault(agentID, 0) <= registered.Offset) return EvidenceKind.Unknown;
        return journal.States.GetValueOrDefault(agentID, EvidenceKind.Unknown);
    }

    private static bool TryOpen(string url, out FileStream? file)
    {
        try
        {
            var info = new FileInfo(url);
            // Share flags let the writer keep appending to, renaming or deleting the journal while
            // this handle is open.
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) { file = null; return false; }
            file = new FileStream(url, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            file = null;
            return false;
        }
    }

    private static bool TryReadSpan(string url, long offset, int count, out byte[] data)
    {
        // A zero-length span succeeds without opening the file, so empty saved bytes always
        // compare equal.
        if (count == 0) { data = []; return true; }
        try
        {
            using var file = new FileStream(url, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            file.Position = offset;
            data = new byte[count];
            var read = 0;
            while (read < count)
            {
                var step = file.Read(data, read, count - read);
                if (step <= 0) break;
                read += step;
            }
            // A short read still returns true with fewer bytes, so callers comparing against saved
            // bytes see a mismatch rather than a failure.
            if (read < count) data = data.AsSpan(0, read).ToArray();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            data = [];
            return false;
        }
    }

    // Terminal evidence in a subagent transcript, read from its final record regardless of size.
    // The last record answers alone: once the agent completes, every earlier record is settled, and
    // the registered spawn's answer would be masked by the agent's own later thinking turns.
    public static EvidenceKind TranscriptEvidence(string url, string? agentID = null, bool interruptionOnly = false)
    {
        // Returns Completed only for a finished assistant turn or a closing user turn. It returns
        // Running for an unfinished turn, and Unknown when no assistant or user record is found.
        if (PlainFileAttributes(url) is null) return EvidenceKind.Unknown;
        var lines = ClaudeTranscript.TailLines(url, CompletionTailBytes);
        if (lines == null) return EvidenceKind.Unknown;
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            var line = lines[i];
            if (agentID != null)
            {
                JsonValue? aggregate = null;
                try { aggregate = JsonValue.Parse(line); } catch (JsonException) { }
                // Records naming a different agent are skipped; records without an agentId still
                // count as this agent's.
                if (aggregate?["agentId"]?.Str is { } otherAgentID && otherAgentID != agentID) continue;
            }
            if (ClaudeTranscript.ParseAssistantRecord(line) is not { } record)
            {
                JsonValue? document = null;
                try { document = JsonValue.Parse(line); } catch (JsonException) { }
                if (document?["type"]?.Str == "user")
                {
                    var content = document["message"]?["content"];
                    // Content may be a plain string or an array of blocks; in the second case, the
                    // text blocks are joined with newlines before comparison.
                    var text = content?.Str ?? string.Join("\n", (content?.Arr ?? []).Where(b => b["type"]?.Str == "text").Select(b => b["text"]?.Str ?? ""));
                    // An interruption marker, or tool results in a turn that the tool ends, closes the agent;
                    // any other user turn means it continues.
                    var interrupted = text == "[Request interrupted by user]" || text == "[Request interrupted by user for tool use]";
                    var hasToolResults = (content?.Arr ?? []).Any(b => b["type"]?.Str == "tool_result");
                    // With interruptionOnly, only an interruption marker closes the agent; tool
                    // results never do.
                    if (!interrupted && !(!interruptionOnly && document["toolEndsTurn"]?.BoolValue == true && hasToolResults))
                        return EvidenceKind.Running;
                    return EvidenceKind.Completed;
                }
                continue;
            }
            // An assistant record completes the agent only when it stopped with end_turn and
            // requested no tools, and never when interruptionOnly is set.
            if (interruptionOnly || record.StopReason != "end_turn" || record.ToolUses.Count > 0) return EvidenceKind.Running;
            return EvidenceKind.Completed;
        }
        return EvidenceKind.Unknown;
    }

    // A name must stay inside its containing directory; separators are rejected outright.
    public static bool IsFileName(string value) =>
        value.Length > 0 &&
        System.Text.Encoding.UTF8.GetByteCount(value) <= 255 &&
        !value.StartsWith('.') &&
        !value.Contains('/') &&
        !value.Contains('\\') &&
        !value.Contains('\0');

    /// <summary>
    /// DirectoryInfo.Exists is false for a regular file, and a reparse point is refused so a link
    /// cannot stand in for a directory.
    /// </summary>
    public static bool IsPlainDirectory(string url)
    {
        try
        {
            var info = new DirectoryInfo(url);
            return info.Exists && !info.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

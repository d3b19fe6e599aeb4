using System;
using System.Collections.Generic;

namespace Veltaro.Sessions;

/// <summary>
/// Reads Claude's append-only transcripts once per file revision. A changed
/// file is read again, so only a stable hit avoids the tail read.
/// </summary>
public sealed class ClaudeTranscriptReader
{
    /// <summary>
    /// Ordinal keys: paths differing only in case are cached separately.
    /// </summary>
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Recent assistant text plus both title kinds from a transcript tail.
    /// Immutable, so consumers may keep it past the next read.
    /// </summary>
    public sealed record Snapshot
    {
        public (string Text, string Preformatted)? Latest { get; init; }
        public string? CustomTitle { get; init; }
        public string? AiTitle { get; init; }
    }

    /// <summary>Cached paths: past this, the cache is cleared wholesale.</summary>
    public const int MaxEntries = 128;

    public sealed record WorkCounts
    {
        /// <summary>Every read request, hit or miss.</summary>
        public int RevisionChecks { get; set; }

        /// <summary>One bounded tail read per miss.</summary>
        public int TailReads { get; set; }

        /// <summary>Lines handed to the parser, across every read.</summary>
        public int ParsedLines { get; set; }

        /// <summary>Unchanged revisions answered from the cache.</summary>
        public int CacheHits { get; set; }
    }

    /// <summary>
    /// Counters are never reset and can be changed by callers.
    /// </summary>
    public WorkCounts Counts { get; } = new();

    public (string Text, string Preformatted)? LatestAt(string path) =>
        ReadAt(path)?.Latest;

    /// <summary>
    /// The recent window of a transcript. An unchanged revision is answered
    /// from the cache; otherwise the tail is read and parsed again.
    /// </summary>
    public Snapshot? ReadAt(string path)
    {
        Counts.RevisionChecks++;
        // A file whose revision can't be read drops its entry, so a later reappearance is always
        // read fresh.
        if (SessionFileRevision.Read(path) is not { } revision)
        {
            entries.Remove(path);
            return null;
        }

        if (entries.TryGetValue(path, out var entry) && entry.Revision == revision)
        {
            Counts.CacheHits++;
            return entry.Contents;
        }

        Counts.TailReads++;
        // Only the last 256 KiB (262,144 bytes) are read, so text and titles older than that
        // window are not seen.
        var window = ClaudeTranscript.TailLines(path, 256 * 1024);
        if (window is null)
        {
            entries.Remove(path);
            return null;
        }

        var parsedLines = 0;
        // Titles are scanned separately from the assistant text, and only lines counted through
        // the callback reach ParsedLines.
        var titles = ClaudeTranscript.LatestTitles(window);
        var snapshot = new Snapshot
        {
            Latest = ClaudeTranscript.LatestAssistantText(window, () => parsedLines++),
            CustomTitle = titles.CustomTitle,
            AiTitle = titles.AiTitle
        };
        Counts.ParsedLines += parsedLines;

        // Checked again after parsing: a revision that moved while the tail was read would
        // otherwise cache text from a newer file under the older revision.
        if (SessionFileRevision.Read(path) == revision)
        {
            // Overwriting a path already held never grows the cache, so it is cleared only for a
            // new path once 128 entries exist; the 129th distinct path empties it and starts over.
            if (!entries.ContainsKey(path) && entries.Count >= MaxEntries)
                entries.Clear();
            entries[path] = new Entry { Revision = revision, Contents = snapshot };
        }
        else
        {
            // The file changed during the read: return the snapshot, but
            // don't cache it under the old revision.
            entries.Remove(path);
        }
        return snapshot;
    }

    public void Forget(string path) => entries.Remove(path);

    private sealed class Entry
    {
        public required SessionFileRevision Revision { get; init; }
        public required Snapshot Contents { get; init; }
    }
}

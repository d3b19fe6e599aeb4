using System;
using System.Globalization;

namespace Veltaro.Sessions;

/// <summary>
/// Suppresses byte-identical repeated log lines so a high-rate repeating fault cannot write the
/// log thousands of times a second.
///
/// Identical emissions collapse into roughly one per <see cref="SummaryInterval"/>; the first
/// differing emission re-emits normally, emits a <c>"{tag} stopped ..."</c> summary first when the
/// previous run repeated, and resets both the identity and timing of the run.
/// </summary>
public sealed class RepeatedLogThrottle
{
  /// <summary>Default cadence for the "N times in the last interval" summary line.</summary>
  public static readonly TimeSpan DefaultSummaryInterval = TimeSpan.FromSeconds(60);

  private readonly string tag;
  private readonly Action<string> emit;
  private readonly TimeSpan summaryInterval;
  private readonly Func<DateTimeOffset> clock;
  /// <summary>
  /// Volatile so that Clear can test it without the lock and return early when no run is active;
  /// the lock re-checks it before acting.
  /// </summary>
  private volatile string? activeSignature;
  private DateTimeOffset firstSeenAt;
  private DateTimeOffset lastSummaryAt;
  private long suppressedTotal;
  private long suppressedSinceLastSummary;
  public TimeSpan SummaryInterval => summaryInterval;
  /// <summary>
  /// Guards every run field; emit is always called after the lock is released, so a sink that logs
  /// back through this throttle cannot deadlock on it.
  /// </summary>
  private readonly object gate = new object();

  public RepeatedLogThrottle(string tag, Action<string> emit, TimeSpan? summaryInterval = null, Func<DateTimeOffset>? clock = null)
  {
    this.tag = tag ?? throw new ArgumentNullException(nameof(tag));
    this.emit = emit ?? throw new ArgumentNullException(nameof(emit));
    // A null, zero or negative interval falls back to the default, so the elapsed-time comparison
    // never fires on every call.
    this.summaryInterval = summaryInterval is { } v && v > TimeSpan.Zero ? v : DefaultSummaryInterval;
    this.clock = clock ?? (() => DateTimeOffset.UtcNow);
  }

  /// <summary>Whether <paramref name="line"/> is one of this type's own meta lines (the `repeated N times` running summary, or the `stopped` transition summary) for <paramref name="tag"/> — not a genuine first occurrence of that tag.</summary>
  public static bool IsThrottleMetaLine(string line, string tag) =>
    line.StartsWith($"{tag} repeated ", StringComparison.Ordinal)
    || line.Equals($"{tag} stopped", StringComparison.Ordinal)
    || line.StartsWith($"{tag} stopped ", StringComparison.Ordinal);

  /// <summary>
  /// Stable identity for an exception: the CLR type, the message, and the throwing method, so the
  /// same exception type and message raised from different methods stays apart while a repeating
  /// loop folds into one steady signature.
  /// </summary>
  public static string ExceptionSignature(Exception e) =>
    $"{(e.GetType().FullName ?? e.GetType().Name)}|{e.Message}|{ThrowingMethod(e)}";

  /// <summary>
  /// The method that originated <paramref name="e"/>, for use as part of a signature key:
  /// <see cref="Exception.TargetSite"/> when the runtime has it, otherwise the innermost (first)
  /// stack frame with its argument list and source suffix cut off so signatures stay stable.
  /// </summary>
  public static string ThrowingMethod(Exception e)
  {
    // TargetSite can be null when the runtime has no method metadata, so the stack trace is the
    // fallback.
    var site = e.TargetSite;
    if (site != null)
    {
      var type = site.DeclaringType?.FullName;
      return string.IsNullOrEmpty(type) ? site.Name : $"{type}.{site.Name}";
    }

    if (!string.IsNullOrWhiteSpace(e.StackTrace))
    {
      using var reader = new System.IO.StringReader(e.StackTrace);
      string? raw;
      while ((raw = reader.ReadLine()) != null)
      {
        var frame = raw.Trim();
        // Skips blank lines and "--- End of ..." separators that mark async or rethrow boundaries,
        // so the first real frame is taken.
        if (frame.Length == 0 || frame.StartsWith("---", StringComparison.Ordinal)) continue;
        if (frame.StartsWith("at ", StringComparison.Ordinal)) frame = frame[3..];
        var paren = frame.IndexOf('(');
        // For "at Ns.Type.Method(String s) in file.cs:line 12" this yields "Ns.Type.Method",
        // dropping the arguments and the source suffix.
        return paren > 0 ? frame[..paren].Trim() : frame;
      }
    }

    // Exceptions with neither a target site nor a stack trace all share this value, so they are
    // told apart only by type and message.
    return "<unknown>";
  }

  /// <summary>Record one exception emission, folding it into the active run when identical.</summary>
  public void Record(Exception e) => Record(ExceptionSignature(e), $"{tag} {e}");

  /// <summary>Record one emission identified by <paramref name="signature"/>; <paramref name="firstLine"/> is emitted for the first of a new run (after any "stopped" line).</summary>
  public void Record(string signature, string firstLine)
  {
    string? line1 = null;
    string? line2 = null;
    lock (gate)
    {
      var now = clock();
      if (activeSignature is { } active && string.Equals(active, signature, StringComparison.Ordinal))
      {
        suppressedTotal++;
        suppressedSinceLastSummary++;
        // With a 60 s interval, 500 repeats arriving over 61 s give one "repeated 500 times" line;
        // the count then restarts from zero and the window starts at this emission.
        if (now - lastSummaryAt >= summaryInterval)
        {
          line1 = FormatRepeated(tag, suppressedSinceLastSummary, since: lastSummaryAt);
          lastSummaryAt = now;
          suppressedSinceLastSummary = 0;
        }
      }
      else
      {
        // New run (different signature or first ever): one stopped line first iff a previous run
        // was active and repeated, carrying its running suppressed total, then re-emit-first, then
        // reset identity and timing so the new identity gets its own interval.
        if (activeSignature != null && suppressedTotal > 0)
          line1 = FormatStopped(tag, suppressedTotal, since: firstSeenAt);
        activeSignature = signature;
        firstSeenAt = now;
        lastSummaryAt = now;
        suppressedTotal = 0;
        suppressedSinceLastSummary = 0;
        // When a stopped line is pending it goes first and the new run's first line second, so the
        // log reads in order.
        if (line1 is null) line1 = firstLine;
        else line2 = firstLine;
      }
    }
    // A null line means the repeat was folded into the current window and nothing is written.
    if (line1 is not null) emit(line1);
    if (line2 is not null) emit(line2);
  }

  /// <summary>Emit the final "stopped" line for the active run if there was one and reset the run.</summary>
  public void Clear()
  {
    // An unlocked fast path for the common idle case; the lock re-checks below because another
    // thread may clear the run in between.
    if (activeSignature is null) return;
    string? line = null;
    lock (gate)
    {
      if (activeSignature is null) return;
      // Unlike a run change in Record, this always writes a line, and the plain "stopped" form is
      // used when nothing was suppressed.
      line = FormatStopped(tag, suppressedTotal, since: firstSeenAt);
      activeSignature = null;
      suppressedTotal = 0;
      suppressedSinceLastSummary = 0;
    }
    if (line is not null) emit(line);
  }

  private static string FormatRepeated(string tag, long count, DateTimeOffset since)
    => string.Create(CultureInfo.InvariantCulture, $"{tag} repeated {count} times since {since:O}");

  private static string FormatStopped(string tag, long repeatedTotal, DateTimeOffset since)
    => repeatedTotal <= 0
      ? $"{tag} stopped"
      : string.Create(CultureInfo.InvariantCulture, $"{tag} stopped (repeated {repeatedTotal} times since {since:O})");
}

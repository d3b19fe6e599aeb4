namespace Veltaro.Sessions;

/// <summary>
/// The scored occupancy one subagent's lifecycle earns it in a side's
/// display cap.
///
/// One number, [Score] — activity events plus work fraction, both over
/// the same 30-second window: `events + 5 * work_fraction`.
/// </summary>
public sealed class SubagentActivityHistory
{
    public const double Window = 30;

    /// Storage safety bound — a buggy report stream can't grow forever.
    public const int MaxEvents = 120;

    /// A fully working window counts this many events in the score.
    public const double WorkWeight = 5;

    /// Visible-event times; only the newest stay in the score.
    private readonly List<DateTimeOffset> events = [];

    /// Work seconds per whole-second bucket, bounded to the current window.
    private readonly Dictionary<int, double> buckets = [];

    private (
        DateTimeOffset At,
        SessionActivity Activity,
        string ToolLabel,
        string MessageText,
        DateTimeOffset LastActivityAt)? last;

    public DateTimeOffset? FirstSeenAt { get; private set; }

    public int StoredEventCount => this.events.Count;

    public int BucketCount => this.buckets.Count;

    public static bool IsWorking(SessionActivity activity) =>
        activity is SessionActivity.Thinking or SessionActivity.Streaming or SessionActivity.Tool;

    /// Feed one subagent state at `now`.
    /// Work segments are clipped to the 30-second window and added to
    /// the second buckets they overlap.
    public void Observe(SubagentSnapshot s, DateTimeOffset now)
    {
        var cutoff = now.AddSeconds(-Window);
        // The first observation only records a baseline and at most one event; no work is counted
        // without a previous state.
        if (this.last is not (var previousAt, var previousActivity, var previousToolLabel, var previousMessageText, var previousActivityAt))
        {
            this.FirstSeenAt = now;
            this.last = (now, s.Activity, s.ToolLabel, s.MessageText, s.LastActivityAt);
            if (s.LastActivityAt > cutoff)
            {
                // Event times are clamped to now so a provider clock running ahead cannot keep an
                // event in the window longer.
                this.events.Add(s.LastActivityAt < now ? s.LastActivityAt : now);
            }
            return;
        }

        if (now < previousAt)
        {
            // When the clock goes backwards, events and buckets after now are discarded and the
            // baseline is moved to now before counting work.
            this.Rewind(now);
            (previousAt, previousActivity, previousToolLabel, previousMessageText, previousActivityAt) = this.last ?? (previousAt, previousActivity, previousToolLabel, previousMessageText, previousActivityAt);
        }

        if (IsWorking(previousActivity))
        {
            // Work is credited to the previous state over the elapsed span, clipped to the window
            // start.
            this.AddWork(previousAt > cutoff ? previousAt : cutoff, now);
        }

        if (s.LastActivityAt > previousActivityAt)
        {
            // A streamed message that only grows by appended text counts as one event, not one per
            // update.
            if (!ContinuesStreamedMessage(previousActivity, previousToolLabel, previousMessageText, s))
            {
                this.events.Add(s.LastActivityAt < now ? s.LastActivityAt : now);
            }
        }
        else if (s.Activity != previousActivity || s.ToolLabel != previousToolLabel)
        {
            // Local-clock fallback for visible state changes the provider
            // timestamp did not advance to. Gradual streaming stays quiet.
            var locallyVisibleTransition = s.ToolLabel != previousToolLabel || !new HashSet<SessionActivity> { s.Activity, previousActivity }.SetEquals([SessionActivity.Thinking, SessionActivity.Streaming]);
            // Moves between thinking and streaming with the same tool are treated as gradual and
            // add no event.
            if (locallyVisibleTransition) this.events.Add(now);
        }
        this.last = (
            now,
            s.Activity,
            s.ToolLabel,
            s.MessageText,
            s.LastActivityAt > previousActivityAt ? s.LastActivityAt : previousActivityAt);
        // Pruning after appending keeps the list bounded to the window; the sort then keeps the
        // newest 120 even when events arrived out of order.
        this.events.RemoveAll(e => e <= cutoff);
        if (this.events.Count > MaxEvents)
        {
            this.events.Sort();
            this.events.RemoveRange(0, this.events.Count - MaxEvents);
        }
        var oldest = (int)Math.Floor(Dates.ToReference(cutoff));
        // Buckets are keyed by whole reference seconds; ones wholly before the window start are
        // dropped.
        if (this.buckets.Count > 0) foreach (var key in this.buckets.Keys.Where(key => key < oldest).ToArray()) this.buckets.Remove(key);
    }

    private static bool ContinuesStreamedMessage(
        SessionActivity activity,
        string toolLabel,
        string text,
        SubagentSnapshot s) =>
        activity == SessionActivity.Streaming &&
        s.Activity == SessionActivity.Streaming &&
        toolLabel == s.ToolLabel &&
        text is { Length: > 0 } previous && s.MessageText is { } current &&
        (current.StartsWith(previous, StringComparison.Ordinal) ||
         previous.StartsWith("…", StringComparison.Ordinal) && current.StartsWith("…", StringComparison.Ordinal));

    private void Rewind(DateTimeOffset now)
    {
        this.events.RemoveAll(e => e > now);
        var newest = (int)Math.Floor(Dates.ToReference(now));
        foreach (var key in this.buckets.Keys.Where(key => key > newest).ToArray()) this.buckets.Remove(key);
        if (this.last is (_, var activity, var toolLabel, var text, var activityAt))
        {
            this.last = (now, activity, toolLabel, text, activityAt < now ? activityAt : now);
        }
    }

    /// Visible-event count within the window ending at `now`.
    public int EventCount(DateTimeOffset now)
    {
        var cutoff = now.AddSeconds(-Window);
        return this.events.Count(e => e > cutoff);
    }

    /// The fraction of the 30-second denominator with visible work. The
    /// denominator begins at the first observation until the full
    /// window has elapsed.
    public double WorkFraction(DateTimeOffset now)
    {
        if (this.FirstSeenAt is not { } firstSeen) return 0;
        var current = Math.Floor(Dates.ToReference(now));
        // The denominator is at most 30 s and starts at first sight when younger: seen 10.4 s ago
        // it is about 10.4, floored at 1.
        var observedStart = Math.Max(Dates.ToReference(firstSeen), current - Window + 1);
        var denominator = Math.Max(Dates.ToReference(now) - observedStart, 1);
        var firstIndex = (int)current - (int)Window + 1;
	        // The 30 buckets ending at the current second are summed, which may include part of
	        // the current second.
	        var work = this.buckets.Where(pair => pair.Key >= firstIndex).Sum(pair => pair.Value);
	        // Capped at 1 because whole-second buckets can hold slightly more work than the
	        // fractional denominator.
	        return Math.Min(1, work / denominator);
	    }

    /// The slot score. A continuous half-occupied subagent scores 2.5.
    public double Score(DateTimeOffset now) => this.EventCount(now) + WorkWeight * this.WorkFraction(now);

    private void AddWork(DateTimeOffset from, DateTimeOffset to)
    {
        var fromSeconds = Dates.ToReference(from);
        var toSeconds = Dates.ToReference(to);
        while (fromSeconds < toSeconds)
        {
            var index = (int)Math.Floor(fromSeconds);
            var next = Math.Min(toSeconds, index + 1);
            // A span from 10.7 to 12.2 adds 0.3 to bucket 10, 1 to bucket 11 and 0.2 to bucket 12.
            this.buckets[index] = this.buckets.GetValueOrDefault(index) + (next - fromSeconds);
            fromSeconds = next;
        }
    }
}

namespace Veltaro.Sessions;

/// <summary>
/// Debounced ordering for the menu band of colour keys.
///
/// The colour keys live in muscle memory ("third key from the left is
/// waiting"), so the gesture associations must stay fixed.
///
/// The fixed part holds only while interaction is current. A chooser that is
/// left open indefinitely is no longer interacting, and then the order is free to
/// re-rank by whatever the chosen sort is right now — most-recently-active,
/// say — so a finished agent sinks out of the front slot and an active one
/// takes it. So the order adopts the new ranking at most once per interval,
/// and never within it of the last card input.
/// </summary>
public sealed class KeyOrder<TKey> where TKey : notnull
{
    /// Minimum spacing between adopted reorders, seconds.
    public static readonly double MinInterval = 1.2;

    /// No reorder within this many seconds of the last card input.
    public static readonly double InputFreeze = 1.5;

    private readonly List<TKey?> order = [];
    public IReadOnlyList<TKey?> Order => this.order;
    public DateTimeOffset LastReorderAt { get; private set; } = Dates.DistantPast;

    /// Applies a fresh ranking — highest priority first. Live keys keep
    /// their order; nulls stand at slots just freed by dismissals; new
    /// keys fill those gaps or append. Returns the resulting slot index
    /// of every key.
    public Dictionary<TKey, int> Update(
        IEnumerable<(TKey Key, DateTimeOffset ActiveAt)> ranked,
        DateTimeOffset now,
        DateTimeOffset lastInputAt)
    {
        // Ties on activity time break by key so equal rankings give the same order on every call.
        var newOrder = ranked
            .OrderByDescending(pair => pair.ActiveAt)
            .ThenBy(pair => pair.Key)
            .Select(pair => pair.Key)
            .ToList();
        var visible = newOrder.ToHashSet();
        // Keys that left the ranking become null placeholders so the keys after them keep their
        // slots.
        var composed = this.order.Select(k => k is { } key && visible.Contains(key) ? key : default!).ToList();
        // Either throttle freezes the order: less than 1.2 s since the last adopted reorder, or
        // less than 1.5 s since card input.
        var frozen =
            (now - this.LastReorderAt).TotalSeconds < MinInterval ||
            (now - lastInputAt).TotalSeconds < InputFreeze;
        // Adopting a new ranking replaces the whole order, gaps included, and restarts the
        // interval.
        if (!composed.SequenceEqual(newOrder.Select(k => k)) && !frozen)
        {
            composed = [.. newOrder.Select(k => k)];
            this.LastReorderAt = now;
        }
        else
        {
            var placed = composed.Where(k => k is not null).Select(k => k).ToHashSet();
            foreach (var key in newOrder.Where(key => !placed.Contains(key)))
            {
                // While frozen, a new key takes the leftmost gap before appending, so existing
                // keys never shift.
                var gap = composed.FindIndex(k => k is null);
                if (gap >= 0)
                {
                    composed[gap] = key;
                }
                else
                {
                    composed.Add(key);
                }
            }
        }

        // Compact trailing dismissal gaps — trailing nulls hold no work.
        while (composed.Count > 0 && composed[^1] is null)
        {
            // Gaps inside the band stay so later keys keep their positions; only trailing gaps are
            // dropped.
            composed.RemoveAt(composed.Count - 1);
        }

        this.order.Clear();
        this.order.AddRange(composed);

        var slots = new Dictionary<TKey, int>();
        for (var i = 0; i < this.order.Count; i++)
        {
            if (this.order[i] is { } key)
            {
                slots[key] = i;
            }
        }
        return slots;
    }
}

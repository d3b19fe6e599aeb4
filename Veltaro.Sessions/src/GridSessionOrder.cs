/*
 * Keeps a grid's session slot order stable while letting it change in throttled steps. Each Place
 * call derives a tier for each shown session, drops saved state for sessions no longer shown, and
 * builds a desired order grouped by tier that keeps earlier relative order inside a tier. The
 * desired order is adopted only when input has been quiet and the mode's timer or a pending unpin
 * allows it. Otherwise the old slots stay, except that newly waiting sessions can be moved to the
 * front. Pinned sessions then keep their current slot, trailing empty slots are trimmed, and the
 * result is saved for the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.Sessions;

public sealed class GridSessionOrder
{
    /// <summary>
    /// Seconds that must pass between reorders in the default mode, and the length of one step in
    /// response-order mode.
    /// </summary>
    public static readonly double MinInterval = 8;

    /// <summary>
    /// Seconds after the last input during which no reorder or front move is applied.
    /// </summary>
    public static readonly double InputFreeze = 1.5;

    /// <summary>
    /// A Done session counts as Done for this many seconds after it finished, then falls to Idle.
    /// </summary>
    public static readonly double DoneRecentSeconds = 15;

    public IReadOnlyList<SessionKey> Order => order;
    public IReadOnlySet<SessionKey> UserPins => userPins;

    private readonly List<SessionKey> order = new();
    private readonly HashSet<SessionKey> userPins = new();
    /// <summary>
    /// Set when a pin is removed, so the next Place adopts the desired order regardless of timers.
    /// </summary>
    private bool unpinRequested;
    /// <summary>
    /// Tier each key had when an order was last adopted; the default-mode Working sort only moves
    /// keys already placed as Working.
    /// </summary>
    private Dictionary<SessionKey, Tier> placedTier = new();
    private DateTimeOffset? lastReorderAt;
    private DateTimeOffset? lastObservedAt;
    private DateTimeOffset? lastStepAt;
    /// <summary>
    /// Cutoff for response-order sorting: responses newer than the last adopted reorder rise to the
    /// top.
    /// </summary>
    private DateTimeOffset? lastResponseStepAt;
    private Dictionary<SessionKey, SubagentActivityHistory> history = new();
    /// <summary>
    /// Keys that were Waiting at the previous call; pendingWaiting holds keys that became Waiting
    /// since then.
    /// </summary>
    private HashSet<SessionKey> observedWaiting = new();
    private HashSet<SessionKey> pendingWaiting = new();
    private Dictionary<SessionKey, DateTimeOffset> responses = new();
    /// <summary>
    /// Last seen message per key, used to detect a changed message as a response.
    /// </summary>
    private Dictionary<SessionKey, (string? ID, string Text)> messages = new();

    /// <summary>
    /// Accepted only if the key is really at that slot. Removing a pin that existed forces the next
    /// reorder; pinning has no such effect.
    /// </summary>
    public bool SetPinned(SessionKey key, bool pinned, int slot)
    {
        if (slot < 0 || slot >= order.Count || !Equals(order[slot], key)) return false;
        if (pinned)
        {
            userPins.Add(key);
            return true;
        }
        if (userPins.Remove(key)) unpinRequested = true;
        return true;
    }

    public void SessionEnded(SessionKey key) => userPins.Remove(key);

    /// <summary>
    /// Checked in priority order. Waiting beats busy, and Done counts only while it is recent. For
    /// example, a session that finished 10 s ago is Done, but one that finished 20 s ago is Idle.
    /// </summary>
    public static Tier TierOf(
        SessionActivity activity,
        DateTimeOffset finishedAt,
        DateTimeOffset now
    )
    {
        if (activity.IsWaiting()) return Tier.Waiting;
        if (activity.IsBusy()) return Tier.Working;
        if (activity == SessionActivity.Done && (now - finishedAt).TotalSeconds < DoneRecentSeconds)
            return Tier.Done;
        if (activity == SessionActivity.Offline) return Tier.Offline;
        return Tier.Idle;
    }

    public Dictionary<SessionKey, int> Place(
        IReadOnlyList<SessionSnapshot> shown,
        DateTimeOffset now,
        DateTimeOffset lastInputAt,
        ReorderOn mode,
        IReadOnlyDictionary<SessionKey, DateTimeOffset>? finishedAt = null,
        IReadOnlyDictionary<SessionKey, DateTimeOffset>? responseAt = null,
        IReadOnlyDictionary<SessionKey, DateTimeOffset>? latestActivityAt = null,
        IReadOnlySet<SessionKey>? pinned = null
    )
    {
        // If the clock went backwards, timers restart from now and responses stamped in the future
        // are dropped, so intervals never come out negative.
        if (lastObservedAt is { } observed && now < observed)
        {
            lastReorderAt = now;
            lastStepAt = now;
            lastResponseStepAt = now;
            foreach (var key in responses.Where(kv => kv.Value > now).Select(kv => kv.Key).ToArray())
                responses.Remove(key);
        }
        lastObservedAt = now;
        // A key is host, identity id (or plain id), and agent. Pins, tiers, history, responses and
        // messages are trimmed to these keys.
        var keys = shown.Select(s => new SessionKey(s.Host, s.IdentityID ?? s.Id, s.Agent))
            .ToHashSet();
        userPins.IntersectWith(keys);
        placedTier = placedTier.Where(kv => keys.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        history = history.Where(kv => keys.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        responses = responses.Where(kv => keys.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        messages = messages.Where(kv => keys.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        var newTiers = new Dictionary<SessionKey, Tier>();
        var times = new Dictionary<SessionKey, double>();
        var latestAt = new Dictionary<SessionKey, DateTimeOffset>();
        foreach (var a in shown)
        {
            var key = new SessionKey(a.Host, a.IdentityID ?? a.Id, a.Agent);
            // Done recency uses the caller's finish time when given, else the time the activity
            // began.
            newTiers[key] = TierOf(a.Activity, finishedAt?.GetValueOrDefault(key, a.ActivitySince) ?? a.ActivitySince, now);
            DateTimeOffset? response = responseAt != null && responseAt.TryGetValue(key, out var explicitResponse)
                ? explicitResponse
                : null;
            // With no explicit response time, a changed message ID or text counts as a response at
            // the last event time. A first sighting with text also counts, since the stored
            // default differs.
            if (
                response == null
                && !string.IsNullOrEmpty(a.MessageText)
                && (
                    messages.GetValueOrDefault(key).ID != a.MessageID
                    || messages.GetValueOrDefault(key).Text != a.MessageText
                )
            ) response = a.LastEventAt;
            // Stored response times only move forward and are clamped to now. For example, with 5
            // stored, a new stamp of 3 keeps 5.
            if (response is { } stamped)
                responses[key] = responses.GetValueOrDefault(key, Dates.DistantPast) > stamped
                    ? responses[key]
                    : (stamped > now ? now : stamped);
            messages[key] = (a.MessageID, a.MessageText);
            latestAt[key] = Max(
                a.LastEventAt,
                a.ActivitySince,
                responses.GetValueOrDefault(key, Dates.DistantPast),
                latestActivityAt?.GetValueOrDefault(key, Dates.DistantPast) ?? Dates.DistantPast
            );
            var observedHistory = history.GetValueOrDefault(key) ?? new SubagentActivityHistory();
            // Compacting is recorded as Thinking in the history; its score feeds the Working sort.
            observedHistory.Observe(
                new SubagentSnapshot
                {
                    Id = a.Uid,
                    ParentUID = "",
                    Name = a.Title,
                    Activity = a.Activity == SessionActivity.Compacting
                        ? SessionActivity.Thinking
                        : a.Activity,
                    ActivitySince = a.ActivitySince,
                    ToolLabel = a.ToolLabel,
                    MessageText = a.MessageText,
                    LastActivityAt = a.LastEventAt,
                },
                now
            );
            history[key] = observedHistory;
            times[key] = observedHistory.Score(now);
        }
        var shownWaiting = newTiers
            .Where(kv => kv.Value == Tier.Waiting)
            .Select(kv => kv.Key)
            .ToHashSet();
        // A key is pending only from the call where it turns Waiting until it stops waiting or a
        // move is applied.
        foreach (var key in shownWaiting.Except(observedWaiting)) pendingWaiting.Add(key);
        pendingWaiting.IntersectWith(shownWaiting);
        observedWaiting = shownWaiting;
        // Keys no longer shown become null holes, so unchanged slots keep their index.
        var current = order.Select(k => keys.Contains(k) ? k : null).ToList();
        var @base = current.Where(k => k != null).Select(k => k!).ToList();
        var occupied = new List<SessionKey>();
        // Enum order gives the top-to-bottom tier order. Within a tier, keys that kept their tier
        // come first, then keys that changed tier, then new keys sorted.
        foreach (var tier in Enum.GetValues<Tier>())
        {
            var tierKeys = @base.Where(k => newTiers.GetValueOrDefault(k) == tier && placedTier.GetValueOrDefault(k) == tier).ToList();
            var keptSet = tierKeys.ToHashSet();
            var neworder = @base.Where(k => newTiers.GetValueOrDefault(k) == tier && !keptSet.Contains(k)).ToList();
            var arrivals = keys.Where(k => newTiers.GetValueOrDefault(k) == tier && !@base.Contains(k)).OrderBy(k => k).ToList();
            var tierOrder = tierKeys.Concat(neworder).Concat(arrivals).ToList();
            if (mode == ReorderOn.ResponseOrder)
            {
                // The stable sort puts keys with a response since the last adopted reorder first,
                // then orders by the newest of their timestamps.
                var cutoff = lastResponseStepAt ?? now;
                tierOrder = tierOrder
                    .OrderByDescending(k => responses.GetValueOrDefault(k, Dates.DistantPast) > cutoff ? 1 : 0)
                    .ThenByDescending(k => latestAt.GetValueOrDefault(k, Dates.DistantPast))
                    .ToList();
            }
            else if (tier == Tier.Working)
            {
                // An insertion pass moves a key ahead only while it was already placed as Working
                // and its score passes its neighbour's. Arrivals stay behind.
                for (var i = 1; i < tierOrder.Count; i++)
                    for (var j = i;
                        j > 0 && placedTier.GetValueOrDefault(tierOrder[j]) == Tier.Working &&
                        SubagentOrder.Passes(times.GetValueOrDefault(tierOrder[j], 0),
                            times.GetValueOrDefault(tierOrder[j - 1], 0));
                        j--)
                        (tierOrder[j - 1], tierOrder[j]) = (tierOrder[j], tierOrder[j - 1]);
            }
            occupied.AddRange(tierOrder);
        }
        var next = new List<SessionKey>(current);
        var placedKeys = @base.ToHashSet();
        foreach (var key in occupied.Where(key => !placedKeys.Contains(key))) next.Add(key);
        var inputFrozen = (now - lastInputAt).TotalSeconds < InputFreeze;
        var desiredSlots = occupied.Select(k => k!).ToList();
        // In default mode, an order that only fills empty or new slots is allowed at any time;
        // moving existing residents needs MinInterval since the last reorder.
        var mayReorder = lastReorderAt is not { } last || (now - last).TotalSeconds >= MinInterval;
        var wouldMove = MovesResidents(current, desiredSlots);
        var firstStep = @base.Count == 0 && keys.Count > 0;
        if (lastStepAt == null || firstStep) lastStepAt = now;
        var sinceStep = (now - lastStepAt!.Value).TotalSeconds;
        var stepAllows = sinceStep >= MinInterval;
        // The step clock advances in whole intervals. For example, with the last step at 0 and now
        // 19, it moves to 16, so the next step is due at 24. It advances even if the move is then
        // blocked.
        if (stepAllows)
            lastStepAt = lastStepAt.Value.AddSeconds(Math.Floor(sinceStep / MinInterval) * MinInterval);
        var allowsMove = unpinRequested || (mode == ReorderOn.ResponseOrder
            ? firstStep || stepAllows
            : !wouldMove || mayReorder);
        if (!inputFrozen && allowsMove)
        {
            next = desiredSlots;
            unpinRequested = false;
            lastResponseStepAt = now;
            foreach (var (key, tier) in newTiers) placedTier[key] = tier;
            pendingWaiting.Clear();
        }
        else if (!inputFrozen && pendingWaiting.Count > 0)
        {
            // Waiting keys are seated from slot 0 in list order. In response mode, already waiting
            // keys keep precedence over newly pending ones.
            var seated = 0;
            var movedWaiting = mode == ReorderOn.ResponseOrder
                ? @base.Where(k => newTiers.GetValueOrDefault(k) == Tier.Waiting && !pendingWaiting.Contains(k))
                    .Concat(occupied.Where(pendingWaiting.Contains))
                    .ToList()
                : occupied.Where(k => newTiers.GetValueOrDefault(k) == Tier.Waiting).ToList();
            foreach (var key in movedWaiting)
            {
                var index = next.IndexOf(key);
                if (index < 0) continue;
                next.RemoveAt(index);
                next.Insert(seated, key);
                seated++;
                placedTier[key] = Tier.Waiting;
            }
            pendingWaiting.Clear();
        }
        var anchors = new List<(int Slot, SessionKey Key)>();
        for (var i = 0; i < current.Count; i++)
        {
            var key = current[i];
            // Caller pins and user pins are both taken from the slots before this call.
            if (key == null || (!(pinned?.Contains(key) ?? false) && !userPins.Contains(key))) continue;
            anchors.Add((i, key));
        }
        if (anchors.Count > 0)
        {
            var anchored = anchors.Select(a => a.Key).ToHashSet();
            var movable = next.Where(k => k != null).Select(k => k!)
                .Where(k => !anchored.Contains(k)).GetEnumerator();
            // Anchors are collected in slot order, so the last one is the highest slot. For
            // example, with P pinned at 2 and next [A, P, B], the grid becomes [A, B, P].
            var cells = Math.Max(next.Count, anchors[^1].Slot + 1);
            var byIndex = anchors.ToDictionary(a => a.Slot, a => a.Key);
            var grid = new List<SessionKey?>();
            for (var i = 0; i < cells; i++)
                grid.Add(byIndex.TryGetValue(i, out var key) ? key : (movable.MoveNext() ? movable.Current : null));
            next = grid;
        }
        // The first fill of an empty grid also counts as a reorder and starts the MinInterval
        // wait.
        if (MovesResidents(current, next) || (@base.Count == 0 && next.Count > 0))
        {
            lastReorderAt = now;
        }
        while (next.Count > 0 && next[^1] == null) next.RemoveAt(next.Count - 1);
        order.Clear();
        order.AddRange(next);
        var slots = new Dictionary<SessionKey, int>();
        for (var i = 0; i < order.Count; i++) if (order[i] is { } key) slots[key] = i;
        return slots;
    }

    private static DateTimeOffset Max(params DateTimeOffset[] values)
    {
        // Seeds with the first value, so the array must not be empty.
        var result = values[0];
        foreach (var value in values) if (value > result) result = value;
        return result;
    }

    /// <summary>
    /// True if any key in current is missing from next or sits at a different index. Filling null
    /// slots doesn't count.
    /// </summary>
    private static bool MovesResidents(List<SessionKey> current, List<SessionKey> next)
    {
        var slot = new Dictionary<SessionKey, int>();
        for (var i = 0; i < next.Count; i++) if (next[i] != null) slot[next[i]!] = i;
        for (var i = 0; i < current.Count; i++)
            if (current[i] != null && slot.GetValueOrDefault(current[i]!, -1) != i)
                return true;
        return false;
    }

    /// <summary>
    /// Declaration order is the grid order, because Place walks these values in that order.
    /// </summary>
    public enum Tier
    {
        Waiting,
        Working,
        Done,
        Idle,
        Offline,
    }
}

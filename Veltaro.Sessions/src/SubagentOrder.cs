/*
 * Keeps a stable on-screen order of subagent ids across repeated Place calls, each given the
 * snapshots currently shown. Place prunes state for vanished ids, feeds each snapshot into its
 * activity history, and asks Arrange for a target order grouped Waiting, Working, Done, Other.
 * That target is adopted only after input has been quiet and a throttle interval has passed, or
 * when a waiting subagent sits behind another; otherwise newcomers just fill vacated slots. The
 * placedTier and waitEndedAt maps and the two timestamps carry state between calls, so calls are
 * expected in time order.
 */
namespace Veltaro.Sessions;

public sealed class SubagentOrder
{
	public enum Tier
	{
		Waiting,
		Working,
		Done,
		Other
	}

	/// <summary>
	/// A challenger must satisfy both rules: Passes(10, 7) holds because 10 ≥ 9.1 and the gap is 3,
	/// while Passes(5, 3) fails on its 2-point gap.
	/// </summary>
	public const double PassRatio = 1.3;
	public const double PassGap = 3;
	public static readonly double MinInterval = 5;
	public static double StructureInterval => KeyOrder<string>.MinInterval;
	public static double InputFreeze => KeyOrder<string>.InputFreeze;
	/// <summary>
	/// Seconds during which a subagent that just left Waiting cannot be passed in the Working
	/// group, and how long its waitEndedAt entry is kept.
	/// </summary>
	public const double WaitGrace = 30;

	/// <summary>
	/// Vanished ids are replaced by null holes rather than removed, so interior holes can persist
	/// until an arranged order is adopted.
	/// </summary>
	readonly List<string> order = new();
	readonly Dictionary<string, SubagentActivityHistory> history = new();
	/// <summary>
	/// Tier each id had when an arranged order was last adopted; Arrange leaves an id in place only
	/// while its current tier still matches this.
	/// </summary>
	readonly Dictionary<string, Tier> placedTier = new();
	readonly Dictionary<string, DateTimeOffset> waitEndedAt = new();
	DateTimeOffset lastReorderAt = Dates.DistantPast;
	DateTimeOffset lastApplyAt = Dates.DistantPast;

	public IReadOnlyList<string> Order => order;
	public int TrackedCount => history.Count;

	public static bool Passes(double challenger, double holder) => challenger >= holder * PassRatio && challenger - holder >= PassGap;

	public static Tier TierOf(SessionActivity activity) => activity switch
	{
		SessionActivity.WaitingPermission or SessionActivity.WaitingQuestion => Tier.Waiting,
		SessionActivity.Thinking or SessionActivity.Tool or SessionActivity.Streaming => Tier.Working,
		SessionActivity.Done => Tier.Done,
		_ => Tier.Other
	};

	public Dictionary<string, int> Place(IEnumerable<SubagentSnapshot> shown, DateTimeOffset now, DateTimeOffset lastInputAt)
	{
		var ids = shown.Select(s => s.Id).ToHashSet();
		// If the clock stepped backward, forget the timestamps.
		if (lastReorderAt > now || lastApplyAt > now)
		{
			lastReorderAt = Dates.DistantPast;
			lastApplyAt = Dates.DistantPast;
		}

		foreach (var id in history.Keys.Where(id => !ids.Contains(id)).ToArray()) history.Remove(id);
		foreach (var id in placedTier.Keys.Where(id => !ids.Contains(id)).ToArray()) placedTier.Remove(id);
		// Drops end times for vanished ids, for times in the future, and for those older than
		// WaitGrace.
		foreach (var (id, _) in waitEndedAt.Where(pair => !ids.Contains(pair.Key) || pair.Value > now || (now - pair.Value).TotalSeconds > WaitGrace).ToArray())
		{
			waitEndedAt.Remove(id);
		}

		var info = new Dictionary<string, Info>();
		foreach (var snapshot in shown)
		{
			var record = history.GetValueOrDefault(snapshot.Id) ?? new SubagentActivityHistory();
			record.Observe(snapshot, now);
			history[snapshot.Id] = record;
			info[snapshot.Id] = new Info
			{
				Tier = TierOf(snapshot.Activity),
				Score = record.Score(now),
				FinishedAt = snapshot.DoneAt ?? snapshot.ActivitySince,
				FirstSeen = record.FirstSeenAt ?? now
			};

			// Waiting again clears any recorded end, so the grace period restarts on the next
			// exit.
			if (info[snapshot.Id].Tier == Tier.Waiting)
			{
				waitEndedAt.Remove(snapshot.Id);
			}
			else if (placedTier.TryGetValue(snapshot.Id, out var placedAs) && placedAs == Tier.Waiting && !waitEndedAt.ContainsKey(snapshot.Id))
			{
				// Placed as waiting but no longer waiting: remember when the wait ended.
				waitEndedAt[snapshot.Id] = now;
			}
		}

		// Survivors keep their slot indices; vanished ids become null holes.
		var kept = order.Select(k => k == null || !ids.Contains(k) ? null : k).ToList();
		var scattered = Arrange(kept.Where(k => k != null).Select(k => k!).ToList(), info, now);

		List<string?> candidate;
		// Equal only when there are no holes and no newcomers and Arrange keeps the same order, so
		// nothing would move.
		if (kept.SequenceEqual(scattered.Select(k => (string?)k)))
		{
			foreach (var (id, payload) in info) placedTier[id] = payload.Tier;
			candidate = scattered.Select(k => (string?)k).ToList();
		}
		else
		{
			// Fill freed slots with newcomers, appending the rest.
			var placed = kept.Where(k => k != null).Select(k => k!).ToHashSet();
			var injected = new List<string?>(kept);
			foreach (var id in scattered.Where(id => !placed.Contains(id)))
			{
				// Each newcomer, in Arrange order, takes the first hole: kept [a, null, b] with
				// newcomers c and d gives [a, c, b, d].
				var empty = injected.FindIndex(k => k == null);
				if (empty >= 0) injected[empty] = id; else injected.Add(id);
			}

			// True when Arrange would reorder survivors among themselves, not merely add
			// newcomers.
			var changed = !kept.Where(k => k != null).Select(k => k!).SequenceEqual(scattered.Where(placed.Contains));
			var waitingBehind = WaitingIsBehind(injected.Where(k => k != null).Select(k => k!), info);
			// Nothing is adopted until input has been idle for InputFreeze seconds. After that, a
			// waiting subagent behind others forces adoption. Otherwise a real reorder needs
			// MinInterval since the last one, and a newcomer-only change needs StructureInterval
			// since the last apply.
			var injectNow = (now - lastInputAt).TotalSeconds >= InputFreeze &&
				(waitingBehind || (changed ? (now - lastReorderAt).TotalSeconds >= MinInterval : (now - lastApplyAt).TotalSeconds >= StructureInterval));
			if (injectNow)
			{
				candidate = scattered.Select(k => (string?)k).ToList();
				lastApplyAt = now;
				if (changed) lastReorderAt = now;
				foreach (var (id, payload) in info) placedTier[id] = payload.Tier;
			}
			else
			{
				// placedTier is not updated here, so tier changes stay pending until an apply.
				candidate = injected;
			}
		}

		while (candidate.Count > 0 && candidate[^1] == null) candidate.RemoveAt(candidate.Count - 1);
		order.Clear();
		order.AddRange(candidate!);

		var positions = new Dictionary<string, int>();
		// Indices are slot numbers, so holes leave gaps in the returned positions.
		for (var i = 0; i < order.Count; i++)
		{
			if (order[i] != null) positions[order[i]!] = i;
		}

		return positions;
	}

	List<string> Arrange(List<string> baseOrder, Dictionary<string, Info> info, DateTimeOffset now)
	{
		// Ids placed as Waiting that are now Working; they head the Working group.
		bool IsWorking(string id) => info.GetValueOrDefault(id)?.Tier == Tier.Working && placedTier.GetValueOrDefault(id) == Tier.Waiting;
		int CompareDone(string x, string y, Dictionary<string, int> position)
		{
			var finishedX = info.GetValueOrDefault(x)?.FinishedAt ?? Dates.DistantPast;
			var finishedY = info.GetValueOrDefault(y)?.FinishedAt ?? Dates.DistantPast;
			if (finishedX != finishedY) return finishedX > finishedY ? -1 : 1;
			return position.GetValueOrDefault(x).CompareTo(position.GetValueOrDefault(y));
		}

		var result = new List<string>();
		foreach (var tier in Enum.GetValues<Tier>())
		{
			var kept = new List<string>(tier == Tier.Working ? baseOrder.Where(IsWorking) : []);
			kept.AddRange(baseOrder.Where(id => info.GetValueOrDefault(id)?.Tier == tier && placedTier.GetValueOrDefault(id) == tier));
			var keptSet = kept.ToHashSet();

			// Newcomers and ids whose tier changed follow in first-seen order, with ties broken by
			// ordinal id.
			var scattered = info.Where(pair => pair.Value.Tier == tier && !keptSet.Contains(pair.Key))
				.OrderBy(pair => pair.Value.FirstSeen).ThenBy(pair => pair.Key, StringComparer.Ordinal)
				.Select(pair => pair.Key).ToList();

			var group = new List<string>(kept);
			group.AddRange(scattered);

			if (tier == Tier.Working)
			{
				// A working subagent moves up only past neighbours it clearly outscores.
				for (var i = 1; i < group.Count; i++)
				{
					int j = i;
					// Moves the item at i upward while it passes each neighbour; a neighbour that
					// stopped waiting within WaitGrace blocks it.
					while (j > 0 && info.TryGetValue(group[j], out var challenger) && info.TryGetValue(group[j - 1], out var neighbour) && !StoppedWaiting(group[j - 1], now) && Passes(challenger.Score, neighbour.Score))
					{
						(group[j], group[j - 1]) = (group[j - 1], group[j]);
						j--;
					}
				}
			}
			else if (tier == Tier.Done)
			{
				// Most recently finished first; ties keep their current order.
				var position = new Dictionary<string, int>();
				for (var i = 0; i < group.Count; i++) position[group[i]] = i;
				// Ties are broken by the position map because List.Sort is not stable.
				group.Sort((x, y) => CompareDone(x, y, position));
			}

			result.AddRange(group);
		}

		return result;
	}

	bool StoppedWaiting(string id, DateTimeOffset now) => waitEndedAt.TryGetValue(id, out var ended) && (now - ended).TotalSeconds <= WaitGrace;

	/// <summary>
	/// True if any Waiting id comes after a non-Waiting one; for example, [working, waiting] gives
	/// true.
	/// </summary>
	static bool WaitingIsBehind(IEnumerable<string> ids, Dictionary<string, Info> info)
	{
		var sawOther = false;
		foreach (var id in ids)
		{
			if (info.GetValueOrDefault(id)?.Tier == Tier.Waiting)
			{
				if (sawOther) return true;
			}
			else sawOther = true;
		}
		return false;
	}

	sealed class Info
	{
		public required Tier Tier { get; init; }
		public double Score { get; init; }
		public DateTimeOffset FinishedAt { get; init; }
		public DateTimeOffset FirstSeen { get; init; }
	}
}

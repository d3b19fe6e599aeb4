/*
 * Builds the list of session snapshots for a local desktop agent by polling a conversation
 * metadata store, overlaying hook events, attaching reply text read over a text transport, and
 * offering pending questions for answering over a question transport. All mutable state sits
 * behind one lock, and every public entry point runs through Locked. Locked runs the body, drains
 * actions posted meanwhile, and only after releasing the lock hands queued outputs to onChange and
 * runs queued side effects. RefreshLocked rebuilds rows from the store, prunes per-conversation
 * maps to the rows still present, starts text reads, then calls Publish, which queues an output
 * only when it differs from the last one. Nothing refreshes until Start runs; Stop clears every
 * map and bumps generation so late read callbacks are dropped.
 */
using System.Text.Json.Nodes;

namespace Veltaro.Sessions;

/// <summary>
/// The read substrate for a live Antigravity desktop session. Conversation
/// discovery belongs to the versioned metadata file, lifecycle authority to the
/// parent process, question identity to the localhost command transport, reply
/// text to the steps RPC, and the hooks enrich whatever the transport has
/// already proved live.
/// </summary>
public sealed class AntigravitySource : IDisposable {
	public static readonly AgentKind AgentKindValue = AgentKind.Antigravity;
	private readonly object gate = new();
	/// <summary>
	/// Actions posted by the thread already holding the lock; only the outermost Locked call drains
	/// them, after its body, including any that draining itself enqueues.
	/// </summary>
	private readonly Queue<Action> deferred = new();
	/// <summary>
	/// Outputs queued by Publish and handed to onChange once the outermost Locked call has released
	/// the lock.
	/// </summary>
	private readonly List<Output> undelivered = [];
	private readonly List<Action> afterUnlock = [];
	private readonly Action<Output> onChange;
	/// <summary>
	/// Nesting count of Locked on the lock-holding thread: at 1 the deferred queue is drained, and
	/// delivery happens only when it returns to 0.
	/// </summary>
	private int depth;
	private CodexTicker? timer;
	private bool running;
	private AntigravityStore store;
	private Dictionary<string, AntigravityConversation> rows = [];
	private Dictionary<string, SessionRecord> hooks = [];
	private Dictionary<string, DateTimeOffset> doneAt = [];
	private Dictionary<string, DateTimeOffset> acknowledged = [];
	/// <summary>
	/// The last queued output, used to suppress duplicates; latest is volatile so Latest can be
	/// read without taking the lock.
	/// </summary>
	private Output? previous;
	private volatile Output latest = Output.Empty;
	/// <summary>
	/// Per session, the current published activity and when it began; the time is kept across
	/// publishes while the activity stays the same.
	/// </summary>
	private Dictionary<string, (SessionActivity, DateTimeOffset)> activitySince = [];
	/// <summary>
	/// First time each question identity was seen; it feeds RequestedAt and the 600-second answer
	/// expiry, and it is pruned once the question disappears.
	/// </summary>
	private Dictionary<string, DateTimeOffset> questionSeen = [];
	/// <summary>
	/// Request IDs already sent; an ID is never answered twice, and once 4096 are held every
	/// further answer is refused until Stop clears the set.
	/// </summary>
	private HashSet<string> attempted = [];
	private Dictionary<string, DateTimeOffset> firstObserved = [];
	private bool answersEnabled;
	private Dictionary<string, TextState> text = [];
	private Dictionary<string, DateTimeOffset> textReads = [];
	private Dictionary<string, TextRevision> textRevisions = [];
	private HashSet<string> textInFlight = [];
	private string? textOwner;
	/// <summary>
	/// Bumped by Start, Stop and a text-owner change; each read callback captures it and discards
	/// its result once it has moved.
	/// </summary>
	private ulong generation;
	/// <summary>
	/// Step count a conversation had while fully idle, recorded when a new turn starts; replies
	/// below it belong to the earlier turn and are rejected.
	/// </summary>
	private Dictionary<string, int> textTurnFloors = [];

	public sealed record Options {
		public required string Root { get; init; }
		/// <summary>Metadata polling; lifecycle and question transport are not this cadence.</summary>
		public double PollInterval { get; init; } = 0.5;
		/// <summary>
		/// Seconds since the last update after which a non-live session is hidden; 43200 seconds is
		/// twelve hours.
		/// </summary>
		public double RecencyWindow { get; init; } = 43200;
		/// <summary>
		/// Caps the non-live snapshots in an output and the idle conversations whose reply text is
		/// read.
		/// </summary>
		public int MaxSessions { get; init; } = 8;
		/// <summary>
		/// Transport factories return null when no endpoint is available; callers then treat the
		/// question or text as unreachable.
		/// </summary>
		public Func<AntigravityQuestionTransport?> QuestionTransport { get; init; } = () => null;
		public Func<AntigravityTextTransport?> TextTransport { get; init; } = () => null;
		public Action StopTransport { get; init; } = () => { };
		public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
		public Func<bool> IsRunning { get; init; } = AntigravityProcesses.IsAppRunning;

		public static Options Live => new() {
			Root = AntigravityStore.LiveRoot,
			QuestionTransport = AntigravityQuestionTransport.Live,
			TextTransport = AntigravityTextTransport.Live,
			StopTransport = AntigravityQuestionEndpoint.Shared.Invalidate
		};
	}

	/// <summary>
	/// Equality compares sessions pairwise in order; PendingQuestion is compared with its Questions
	/// list matched by content, so outputs built from freshly allocated but equal lists still
	/// compare equal and are not republished.
	/// </summary>
	public sealed class Output : IEquatable<Output> {
		public static readonly Output Empty = new([]);
		public IReadOnlyList<SessionSnapshot> Sessions { get; }
		public Output(IReadOnlyList<SessionSnapshot> sessions) {
			Sessions = sessions;
		}
		private static bool SameSnapshot(SessionSnapshot a, SessionSnapshot b) {
			if (a with { PendingQuestion = null } != b with { PendingQuestion = null })
				return false;
			if (a.PendingQuestion is not { } left || b.PendingQuestion is not { } right)
				return a.PendingQuestion == null && b.PendingQuestion == null;

			return left with { Questions = [] } == right with { Questions = [] }
				&& left.Questions.SequenceEqual(right.Questions);
		}
		public bool Equals(Output? other) => other is not null
			&& Sessions.Count == other.Sessions.Count
			&& Sessions.Zip(other.Sessions).All(p => SameSnapshot(p.First, p.Second));
		public override bool Equals(object? obj) => Equals(obj as Output);
		/// <summary>
		/// Only the count feeds the hash, which stays consistent with Equals because equal outputs
		/// always have equal counts.
		/// </summary>
		public override int GetHashCode() => Sessions.Count;
	}

	public Options Settings { get; }
	public Output Latest => latest;
	public AntigravityStore Store { get { lock (gate) return store; } }

	public AntigravitySource(Options options, Action<Output> onChange) {
		Settings = options;
		this.onChange = onChange;
		store = new AntigravityStore(options.Root, options.Now);
	}

	/// <summary>
	/// The generation bump makes callbacks from any earlier run stale; one refresh runs at once,
	/// then a ticker calls Refresh at the poll interval.
	/// </summary>
	public void Start() => Locked(() => {
		if (running)
			return;

		generation++;
		running = true;
		RefreshLocked();
		var interval = TimeSpan.FromSeconds(Settings.PollInterval);
		timer = new CodexTicker("antigravity-source-tick", interval, interval, Refresh);
	});

	/// <summary>
	/// Replaces the store with a new one for the same root and clears all tracked state; latest
	/// becomes Empty without an output being queued for onChange.
	/// </summary>
	public void Stop() => Locked(() => {
		running = false;
		generation++;
		timer?.Dispose();
		timer = null;
		Settings.StopTransport();
		store = new AntigravityStore(Settings.Root, Settings.Now);
		rows = []; hooks = []; doneAt = []; acknowledged = []; previous = null;
		activitySince = []; firstObserved = []; questionSeen = []; attempted = [];
		text = []; textReads = []; textRevisions = []; textInFlight = []; textOwner = null; textTurnFloors = [];
		latest = Output.Empty;
	});

	public void Dispose() => Stop();

	/// <summary>
	/// Gate answering. No question is offered as answerable while this is off.
	/// </summary>
	public void SetQuestionAnswersEnabled(bool enabled) => Locked(() => {
		answersEnabled = enabled;
		RefreshLocked();
	});

	/// <summary>
	/// Checks run in order, each ending with one outcome: disabled, no usable transport, no
	/// matching live waiting row, digest mismatch, question older than 600 seconds, ID already used
	/// or set full, unbuildable response. The completion always runs through RunOutside, so it
	/// fires after the lock is released.
	/// </summary>
	public void AnswerQuestion(string requestID, string digest, IReadOnlyList<IReadOnlyList<int>> picks,
		Action<QuestionAnswerOutcome> completion) => Locked(() => {
			void Complete(QuestionAnswerOutcome outcome) => RunOutside(() => completion(outcome));

			if (!running || !answersEnabled) {
				Complete(QuestionAnswerOutcome.Disabled);
				return;
			}

			RefreshLocked();
			// The transport must either have been validated when it was looked up or confirm that
			// it is still current.
			if (Settings.QuestionTransport() is not { } transport
				|| (!transport.ValidatedAtLookup && !transport.IsCurrent()))
			{
				Complete(QuestionAnswerOutcome.UnknownRequest);
				return;
			}

			// The request ID is the question identity joined to the transport owner, so identity
			// "q1" under owner "A" is "q1:A"; an ID issued before the owner changes no longer
			// matches.
			var row = rows.Values.FirstOrDefault(r =>
				r.Question is { } q && Identity(q, transport.Owner) == requestID);
			if (row is not { MetadataValid: true, WaitingForUser: true, NotFullyIdle: true }
				|| !Settings.IsRunning() || row.Question is not { } question) {
				Complete(QuestionAnswerOutcome.UnknownRequest);
				return;
			}
			if (question.Digest != digest) {
				Complete(QuestionAnswerOutcome.Stale);
				return;
			}
			if (!questionSeen.TryGetValue(question.Identity, out var seen)
				|| (Settings.Now() - seen).TotalSeconds > 600) {
				Complete(QuestionAnswerOutcome.Expired);
				return;
			}
			if (attempted.Count >= 4096 || attempted.Contains(requestID)) {
				Complete(QuestionAnswerOutcome.UnknownRequest);
				return;
			}
			var body = question.Response(picks);
			if (body is null) {
				Complete(QuestionAnswerOutcome.Invalid);
				return;
			}

			// Recording the ID before sending and publishing right away makes the snapshot drop
			// RequestID and Digest, so the same question is not offered again.
			attempted.Add(requestID);
			Publish(true);
			// The send callback posts a refresh, which is deferred if it arrives on the
			// lock-holding thread and takes the lock otherwise, then reports Delivered or
			// UnknownRequest.
			transport.Send(body, success => {
				Post(RefreshLocked);
				Complete(success ? QuestionAnswerOutcome.Delivered : QuestionAnswerOutcome.UnknownRequest);
			});
		});

	private static string Identity(AntigravityQuestion question, string owner) => question.Identity + ":" + owner;

	/// <summary>
	/// If the body throws, depth is still restored, but queued outputs and side effects stay
	/// pending until a later outermost call delivers them.
	/// </summary>
	private void Locked(Action body) {
		List<Output> publish; List<Action> outside;
		lock (gate) {
			depth++;
			try {
				body();
				if (depth == 1)
					while (deferred.Count > 0)
						deferred.Dequeue()();
			} finally {
				depth--;
			}
			if (depth > 0)
				return;
			publish = [.. undelivered];
			undelivered.Clear();
			outside = [.. afterUnlock];
			afterUnlock.Clear();
		}
		foreach (var output in publish)
			onChange(output);
		foreach (var action in outside)
			action();
	}

	/// <summary>
	/// Lets transport callbacks reach state under the lock without re-entering it mid-body when
	/// they fire synchronously on the lock-holding thread.
	/// </summary>
	private void Post(Action action) {
		if (Monitor.IsEntered(gate))
			deferred.Enqueue(action);
		else
			Locked(action);
	}

	/// <summary>
	/// Defers a side effect past the lock release so a re-entrant caller cannot
	/// dead-lock against whatever would have needed the gate next.
	/// </summary>
	private void RunOutside(Action action) {
		if (Monitor.IsEntered(gate))
			afterUnlock.Add(action);
		else
			action();
	}

	/// <summary>
	/// Only local events for this agent kind are taken, and an event older than the record's last
	/// event is dropped.
	/// </summary>
	public void Ingest(HookEvent e) => Locked(() => {
		if (!running || e.Agent != AgentKind.Antigravity || e.Host != "local")
			return;

		RefreshLocked();
		var record = hooks.GetValueOrDefault(e.SessionID)
			?? new SessionRecord(new SessionKey("local", e.SessionID, AgentKind.Antigravity), e.ReceivedAt);
		if (e.ReceivedAt < record.LastEventAt)
			return;

		// A prompt submission is not applied while the record's turn is already open; every other
		// event is applied.
		if (e.Name != HookEventName.UserPromptSubmit || !record.TurnOpen)
			record.Apply(e);
		if (HookPayload.NonEmpty(e.Payload["model"]?.Str) is { } model)
			record.Model = model;
		hooks[e.SessionID] = record;
		// Hooks for a conversation not yet in rows trigger a full refresh; if the store still
		// lacks it, pruning drops the new record.
		if (rows.ContainsKey(e.SessionID))
			Publish(true);
		else
			RefreshLocked();
	});

	/// <summary>
	/// Stamping the last user input time, or the update time if none, and removing doneAt stops the
	/// conversation showing as Done; a new turn removes the stamp again.
	/// </summary>
	public void Acknowledge(string sessionID) => Locked(() => {
		if (!running || !rows.TryGetValue(sessionID, out var row))
			return;

		acknowledged[sessionID] = row.LastUserInputAt ?? row.UpdatedAt;
		hooks.GetValueOrDefault(sessionID)?.Acknowledge();
		doneAt.Remove(sessionID);
		Publish(true);
	});

	public void Refresh() => Locked(RefreshLocked);

	/// <summary>
	/// A missing metadata index clears rows and hooks; either way an unreadable store publishes
	/// with readable false, marking everything offline and acquiring no question transport.
	/// </summary>
	private void RefreshLocked() {
		if (!running)
			return;

		var current = store; var conversations = current.Conversations();
		if (conversations is null) {
			if (!File.Exists(current.IndexPath)) {
				rows = []; hooks = []; doneAt = []; acknowledged = [];
				// No metadata index at all is "nothing to show", never "zero
				// sessions"; the question transport must now be able to retire.
			}
			Publish(false);
			return;
		}

		var now = Settings.Now();
		foreach (var row in conversations) {
			if (row.Question is { } q && !questionSeen.ContainsKey(q.Identity))
				questionSeen[q.Identity] = now;
			if (!firstObserved.ContainsKey(row.Id))
				firstObserved[row.Id] = now;
			// A row that is now Thinking starts a new turn if its user input time moved or it was
			// fully idle before; per-turn state is cleared, and an idle predecessor's step count
			// becomes the floor, for example 40 steps making any reply below step 40 rejected.
			var activity = AntigravityConversation.Activity(row.Status, row.NotFullyIdle);
			if (rows.TryGetValue(row.Id, out var previous) && activity == SessionActivity.Thinking
				&& (previous.LastUserInputAt != row.LastUserInputAt || !previous.NotFullyIdle)) {
				doneAt.Remove(row.Id);
				acknowledged.Remove(row.Id);
				hooks.Remove(row.Id);
				text.Remove(row.Id);
				textRevisions.Remove(row.Id);
				if (!previous.NotFullyIdle)
					textTurnFloors[row.Id] = Math.Max(0, previous.StepCount ?? 0);
			}
			// Only the change from not fully idle to Idle stamps doneAt, which lets Publish show
			// Done for a while.
			if (rows.TryGetValue(row.Id, out var old) && old.NotFullyIdle && !row.NotFullyIdle && activity == SessionActivity.Idle)
				doneAt[row.Id] = now;
		}

		rows = [];
		foreach (var r in conversations)
			rows[r.Id] = r;
		// Cached text survives only if its row still has an input step and the text either belongs
		// to that input or sits strictly between it and the step count: input 10 and count 15 keep
		// a reply at step 12 and drop one at step 9 from input 8.
		text = text.Where(kv => rows.TryGetValue(kv.Key, out var row)
			&& row.LastUserInputStepIndex is { } input
			&& (kv.Value.InputStep == input
				|| (row.LastUserInputStepIndex is { } u && row.StepCount is { } c && u >= 0
					&& kv.Value.Value.StepIndex > u && kv.Value.Value.StepIndex < c)))
			.ToDictionary(kv => kv.Key, kv => kv.Value);
		textReads = textReads.Where(kv => rows.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
		textRevisions = textRevisions.Where(kv => rows.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
		textTurnFloors = textTurnFloors.Where(kv => rows.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
		hooks = hooks.Where(kv => rows.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
		doneAt = doneAt.Where(kv => rows.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
		acknowledged = acknowledged.Where(kv => rows.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
		firstObserved = firstObserved.Where(kv => rows.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
		// Pruning to identities still present means a question that vanishes and returns restarts
		// its 600-second answer window.
		var identities = conversations.Where(r => r.Question is not null).Select(r => r.Question!.Identity).ToHashSet();
		questionSeen = questionSeen.Where(kv => identities.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
		// Text reads ride the same boundary an ordinary refresh already
		// crosses (the poll tick and hook ingress); the transport below keeps
		// its own cadence, owned by RefreshText exactly as the question
		// transport's is owned by Publish.
		RefreshText();
		Publish(true);
	}

	/// <summary>
	/// Newest update first, with ties ordered by Id descending, so snapshot order and the
	/// MaxSessions cut are deterministic.
	/// </summary>
	private static IEnumerable<AntigravityConversation> Newest(IEnumerable<AntigravityConversation> rows)
		=> rows.OrderByDescending(r => r.UpdatedAt).ThenByDescending(r => r.Id, StringComparer.Ordinal);

	/// <summary>
	/// Refreshes the reply text for the recently interacted conversations, with a
	/// bounded number of reads in flight at once. Whatever has not been read yet,
	/// or not been read since the metadata last moved, waits its turn.
	/// </summary>
	private void RefreshText() {
		// While the app is not running no reads start and the cached text is left as it is.
		if (!Settings.IsRunning())
			return;

		var now = Settings.Now();
		var retained = 0;
		// Candidates need valid metadata, steps beyond the input step and a non-offline state;
		// active rows are always taken, other rows only inside the recency window and up to
		// MaxSessions counted in newest order, and the result is ordered least recently read first
		// so the four read slots rotate.
		var candidates = Newest(rows.Values)
			.Where(row => {
				if (!row.MetadataValid || row.StepCount is not { } steps || row.LastUserInputStepIndex is not { } input
					|| steps <= input || AntigravityConversation.Activity(row.Status, row.NotFullyIdle) == SessionActivity.Offline)
					return false;
				if (row.NotFullyIdle || AntigravityConversation.IsRunningStatus(row.Status))
					return true;
				if ((now - row.UpdatedAt).TotalSeconds > Settings.RecencyWindow || retained >= Settings.MaxSessions)
					return false;
				retained++;
				return true;
			})
			.OrderBy(row => textReads.GetValueOrDefault(row.Id, Dates.DistantPast))
			.ThenBy(row => row.Id, StringComparer.Ordinal)
			.ToList();

		// Mirrors the loop's admission test so the transport is not looked up when no row is due
		// and no read is in flight.
		bool stale(AntigravityConversation row) {
			if (textInFlight.Contains(row.Id) || row.StepCount is not { } steps || row.LastUserInputStepIndex is not { } input)
				return false;
			var revision = new TextRevision(steps, input, row.UpdatedAt);
			var running = AntigravityConversation.IsRunningStatus(row.Status);
			// A running conversation is re-read every PollInterval seconds, capped at 0.5; any
			// other one at most every 2 seconds and only after its steps, input step or update
			// time change.
			return (running || !textRevisions.TryGetValue(row.Id, out var seen) || seen != revision)
				&& (now - textReads.GetValueOrDefault(row.Id, Dates.DistantPast)).TotalSeconds
					>= (running ? Math.Min(Settings.PollInterval, 0.5) : 2);
		}
		if (!candidates.Any(stale) && textInFlight.Count == 0)
			return;
		// Without a usable transport the shown text is discarded; read times are kept, so
		// throttling still holds once it returns.
		if (Settings.TextTransport() is not { } transport
			|| (!transport.ValidatedAtLookup && !transport.IsCurrent())) {
			text = []; textOwner = null; textRevisions = []; textTurnFloors = [];
			return;
		}
		// A new owner bumps the generation and resets all text state, so results still arriving
		// from the old owner are discarded.
		if (textOwner != transport.Owner) {
			generation++;
			text = []; textReads = []; textRevisions = []; textInFlight = []; textTurnFloors = [];
			textOwner = transport.Owner;
		}
		foreach (var row in candidates) {
			if (textInFlight.Count >= 4)
				break;
			if (textInFlight.Contains(row.Id) || row.StepCount is not { } steps || row.LastUserInputStepIndex is not { } input)
				continue;
			var revision = new TextRevision(steps, input, row.UpdatedAt);
			var running = AntigravityConversation.IsRunningStatus(row.Status);
			if (!running && textRevisions.TryGetValue(row.Id, out var seen) && seen == revision)
				continue;
			if ((now - textReads.GetValueOrDefault(row.Id, Dates.DistantPast)).TotalSeconds
				< (running ? Math.Min(Settings.PollInterval, 0.5) : 2))
				continue;
			// The read starts at the highest of the input step, the last 32 steps and the turn
			// floor: input 10 with 60 steps gives 28, input 50 with 60 steps gives 50.
			var offset = Math.Max(Math.Max(0, input), Math.Max(steps - 32, textTurnFloors.GetValueOrDefault(row.Id)));

			var owner = transport.Owner; var epoch = generation; var id = row.Id;
			// The read time is stamped when the request is sent, so the throttle counts from the
			// send and not from the reply.
			textReads[id] = now;
			textInFlight.Add(id);
			transport.ReadSteps(id, offset, data => Post(() => {
				// A stopped source, moved generation or changed owner returns early without
				// touching textInFlight, which those paths have already reset.
				if (!this.running || generation != epoch || textOwner != owner)
					return;
				textInFlight.Remove(id);
				// The reply is taken only if the transport is still current, the app runs, and
				// both the cached row and a fresh store read show valid metadata for the same
				// input step.
				if (transport.IsCurrent() && Settings.IsRunning() && rows.TryGetValue(id, out var latest)
					&& latest.LastUserInputStepIndex == input && latest.MetadataValid) {
					var current = store.Conversation(id);
					if (current?.MetadataValid == true && current.LastUserInputStepIndex == input
						&& data is not null && AntigravityResponse.Decode(data, id, offset) is { } response) {
						// A reply older than the one already shown is ignored, so text never goes
						// back to an earlier step.
						if (response.StepIndex < (text.TryGetValue(id, out var live) ? live.Value.StepIndex : -1))
							return;
						// If the cached row was idle but the store now shows a turn under way,
						// that row's step count becomes the floor: 40 cached steps reject a reply
						// at step 38.
						var floor = Math.Max(textTurnFloors.GetValueOrDefault(id),
							latest.NotFullyIdle || !current.NotFullyIdle ? 0 : latest.StepCount ?? 0);
						if (response.StepIndex < floor)
							return;
						var changed = !text.TryGetValue(id, out var previous)
							|| previous.Value.Text != response.Text || previous.Value.MessageID != response.MessageID;
						// ChangedAt moves only when the text or message ID changes, which drives
						// the Streaming window in Publish.
						text[id] = new TextState(response, input, changed ? Settings.Now() : previous.ChangedAt);
						// Stores the revision seen at request time, so an idle conversation is not
						// read again until its metadata moves.
						textRevisions[id] = revision;
						Publish(true);
						return;
					}
				}
				// Empty or different-input bodies are mismatch evidence, not a
				// cleared answer: the last confirmed reply is retained. Failure,
				// stale owner, or missing metadata keeps the existing shape.
			}));
		}
	}

	private readonly record struct TextState(AntigravityResponse Value, int InputStep, DateTimeOffset ChangedAt);
	private readonly record struct TextRevision(int Steps, int Input, DateTimeOffset UpdatedAt);

	private void Publish(bool readable) {
		var now = Settings.Now();
		var runningApp = Settings.IsRunning();

		// Only a conversation with a pending question can need the endpoint, so
		// this is the single place that acquires it.
		var transport = readable && runningApp
			&& rows.Values.Any(r => r.Question is not null)
			? Settings.QuestionTransport() : null;

		var snapshots = new List<SessionSnapshot>();
		var timings = new SessionTimings();
		foreach (var row in Newest(rows.Values)) {
			var activity = AntigravityConversation.Activity(row.Status, row.NotFullyIdle);
			// Invalid metadata forces Offline; a row waiting for the user shows WaitingQuestion
			// unless it is already Offline.
			if (!row.MetadataValid) activity = SessionActivity.Offline;
			else if (row.WaitingForUser && activity != SessionActivity.Offline) activity = SessionActivity.WaitingQuestion;
			// Live sessions bypass the recency and count limits; the count limit covers every
			// snapshot already added, so eight earlier live sessions with MaxSessions 8 leave no
			// room for non-live ones.
			var live = readable && runningApp && activity is SessionActivity.Thinking or SessionActivity.WaitingQuestion;
			// Without a real update time, the first time the row was observed dates it instead.
			var since = row.UpdatedAt > DateTimeOffset.UnixEpoch
				? row.UpdatedAt
				: firstObserved.GetValueOrDefault(row.Id, now);
			if (!live && (now - since).TotalSeconds > Settings.RecencyWindow)
				continue;
			if (!live && snapshots.Count >= Settings.MaxSessions)
				continue;
			var hook = hooks.GetValueOrDefault(row.Id);
			if (!readable || !runningApp)
				activity = SessionActivity.Offline;
			else {
				// A hook refines Thinking into Tool or Error only if its last event is under 30
				// seconds old and not older than the last user input.
				if (activity == SessionActivity.Thinking && hook is { }
					&& (now - hook.LastEventAt).TotalSeconds <= 30
					&& hook.LastEventAt >= (row.LastUserInputAt ?? Dates.DistantPast)) {
					var resolved = hook.Resolve(now, timings);
					if (resolved.Activity == SessionActivity.Tool) activity = SessionActivity.Tool;
					if (resolved.Activity == SessionActivity.Error) activity = SessionActivity.Error;
				}
				// Antigravity exposes no turn outcome, so errored and interrupted turns end indistinguishably from
				// success; this observed turn reached terminal idle until Veltaro's retained acknowledgment.
				if (activity == SessionActivity.Idle && !acknowledged.ContainsKey(row.Id)
					&& doneAt.TryGetValue(row.Id, out var settled) && (now - settled).TotalSeconds < 180)
					activity = SessionActivity.Done;
			}
			var hasText = text.TryGetValue(row.Id, out var read);
			// Thinking becomes Streaming while the reply reports generating or changed within the
			// streaming window.
			if (activity == SessionActivity.Thinking && hasText
				&& (read.Value.Generating || (now - read.ChangedAt).TotalSeconds <= timings.StreamingWindow))
				activity = SessionActivity.Streaming;
			// The timestamp moves only on an activity change; a session's first entry takes the
			// earlier of now and its update time, so one updated two minutes ago dates from then.
			if (!activitySince.TryGetValue(row.Id, out var recorded) || recorded.Item1 != activity)
				activitySince[row.Id] = (activity, !activitySince.ContainsKey(row.Id) && row.UpdatedAt > DateTimeOffset.UnixEpoch
					? (now < row.UpdatedAt ? now : row.UpdatedAt) : now);
			var question = row.Question;
			PendingQuestionInfo? pendingQuestion = null;
			// The question is always shown, but RequestID and Digest are set only when it can be
			// answered, so callers can answer only what passes those checks.
			if (question is not null) {
				var ownerID = transport is not null ? Identity(question, transport.Owner) : null;
				var answerable = live && row.NotFullyIdle && answersEnabled
					&& (transport?.ValidatedAtLookup == true || transport?.IsCurrent() == true)
					&& ownerID is not null && !attempted.Contains(ownerID);
				pendingQuestion = new PendingQuestionInfo {
					RequestID = answerable ? ownerID : null,
					Digest = answerable ? question.Digest : null,
					Questions = question.Questions,
					RequestedAt = questionSeen.GetValueOrDefault(question.Identity, now)
				};
			}
			// In the Tool state the most recently opened hook tool supplies the label and kind.
			var activeTool = activity != SessionActivity.Tool || hook is not { OpenTools.Count: > 0 }
				? null : hook.OpenTools[^1];
			// LastEventAt is the later of the row's update time and the hook's last event.
			var lastEvent = hook?.LastEventAt ?? Dates.DistantPast;
			snapshots.Add(new SessionSnapshot {
				Id = row.Id, Agent = AgentKind.Antigravity, Host = "local", Title = row.Title, Cwd = row.Cwd,
				Model = hook?.Model, Activity = activity, ActivitySince = activitySince[row.Id].Item2,
				ToolLabel = activeTool?.Label, ToolKind = activeTool?.Kind,
				MessageText = hasText ? read.Value.Text : null, MessageID = hasText ? read.Value.MessageID : null,
				StatusDetail = activity switch {
					SessionActivity.Error => "Antigravity execution failed",
					SessionActivity.WaitingQuestion => "Waiting in Antigravity",
					_ => null
				},
				SubagentCount = 0, Slot = 0, Pid = null, Entrypoint = "antigravity-desktop", OpenURL = null,
				IsBackground = false, ReceivesHooks = hook is not null,
				LastEventAt = row.UpdatedAt > lastEvent ? row.UpdatedAt : lastEvent,
				PendingQuestion = pendingQuestion
			});
		}
		activitySince = activitySince.Where(kv => rows.ContainsKey(kv.Key))
			.ToDictionary(kv => kv.Key, kv => kv.Value);
		var output = new Output([.. snapshots]);
		// An unchanged output is not queued; a changed one is delivered by the outermost Locked
		// call after the lock is released.
		if (output.Equals(previous))
			return;
		previous = output;
		latest = output;
		undelivered.Add(output);
	}
}

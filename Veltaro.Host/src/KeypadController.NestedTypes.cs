using Veltaro.Device;
using Veltaro.PhonePad;
using Veltaro.Render.Keypad;
using Veltaro.Sessions;

namespace Veltaro.Host;

public sealed partial class KeypadController : IKeyInputTarget, IKeyInputActions, IDisposable
{
	/// Quiesces the writer and releases the device, then hands the keypad
	/// back to the vendor software.
	public async Task ShutdownAsync()
	{
		// The pending flag is taken and cleared under the lock so a single request triggers one
		// handback.
		bool explicitRelease;
		lock (gate)
		{
			explicitRelease = explicitReleasePending;
			explicitReleasePending = false;
		}
		// With no device nothing is released or handed back, even if a release was requested.
		if (device is not { } d) return;
		var wasConnected = d.Connected;
		if (wasConnected)
		{
			try
			{
				// The writer is settled before Release so no frame is sent to a device being
				// released.
				await writer.QuiesceAsync(TimeSpan.FromMilliseconds(250));
				await d.Release();
			}
			catch (Exception e)
			{
				log("SHUTDOWN_RELEASE_ERROR " + e.GetType().Name + ": " + e.Message);
			}
		}
		var released = false;
		try
		{
			released = optionsCoexistence.TryReleaseKeypad(log);
		}
		catch (Exception e)
		{
			log("LOGI_COEXIST profile-unlock skipped: " + e.GetType().Name + ": " + e.Message);
		}
		// Cleared even when unlocking threw, so Dispose will not try the unlock again.
		logiProfileLocked = false;
		// The control-bus wake is only a fallback: it runs only when the profile unlock did not
		// report a release.
		if ((wasConnected || explicitRelease) && !released)
		{
			try
			{
				controlBusWake.WakeOptionsPlus(log);
			}
			catch (Exception e)
			{
				log("LOGI_HANDBACK controlbus skipped/failed: " + e.GetType().Name + ": " + e.Message);
			}
		}
	}

	public void Dispose()
	{
		// Unlocks only when ShutdownAsync did not already clear the flag.
		if (logiProfileLocked)
		{
			try
			{
				optionsCoexistence.TryReleaseKeypad(log);
			}
			catch (Exception e)
			{
				log("LOGI_COEXIST profile-unlock skipped: " + e.GetType().Name + ": " + e.Message);
			}
			logiProfileLocked = false;
		}
		// Writer first, so its cycle stops before the decision lane and renderer behind it are
		// disposed.
		writer.Dispose();
		decisions.Dispose();
		renderer.Dispose();
	}

	/// Transport-drop retry backoff.
	private static readonly TimeSpan[] TransportRetryDelays =
	[TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30)];

	private static readonly PadLayout IdentifyLayout = BuildIdentifyLayout();

	private static readonly TimeSpan AutoTakeoverRetryDelay = TimeSpan.FromSeconds(15);

	/// Injectable collaborators, for tests.
	public sealed class Seams
	{
		public Func<TimeSpan, Action, IDisposable>? Schedule { get; init; }
		public Action<SessionSnapshot>? Open { get; init; }
		public Action<Action>? RunDecision { get; init; }
		public Func<string, int, byte[]?>? ProviderIconLoad { get; init; }
		public Func<IEnumerable<ProviderAppIcons.PackagedApp>>? ProviderPackages { get; init; }
		public IUrlOpener? EmptyKeyUrlOpener { get; init; }
		public ILogiControlBusWake? ControlBusWake { get; init; }
		public ILogiOptionsCoexistence? OptionsCoexistence { get; init; }
		public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
	}

	private sealed class Cancel(CancellationTokenSource cts) : IDisposable
	{ public void Dispose() { try { cts.Cancel(); } catch (ObjectDisposedException) { } } }

	/// One FIFO lane for the worker's decisions, admission checks and
	/// observable writes.
	/// Keypad input, session observations and timer-created presentation
	/// transitions enter this single queue in the order the lane sees them. It is
	/// deliberately a queue of already-formed decision actions, not a priority
	/// arbiter: committing a press grants no newer input priority than that
	/// press's queue position.
	private sealed class DecisionLane : IDisposable
	{
		private readonly object gate = new();
		private readonly Queue<Action> work = [];
		private readonly SemaphoreSlim available = new(0);
		private readonly Action<string>? log;
		private readonly RepeatedLogThrottle errorThrottle;
		private Thread? thread;
		private bool stopped;

		public DecisionLane(Action<string>? log)
		{
			this.log = log;
			errorThrottle = new RepeatedLogThrottle(
				"DECISION_ERROR",
				line => this.log?.Invoke(line));
		}

		public void Run(Action item)
		{
			lock (gate)
			{
				// After Dispose new work is dropped silently.
				if (stopped) return;
				work.Enqueue(item);
				// The worker thread is started lazily on the first item and never restarted.
				if (thread is null)
				{
					thread = new Thread(Drain)
					{
						IsBackground = true,
						Name = "veltaro-keypad-decisions",
					};
					thread.Start();
				}
			}
			available.Release();
		}

		private void Drain()
		{
			while (true)
			{
				// Each Run releases once; Dispose releases once more so the wait returns with an
				// empty queue and the loop can see `stopped`.
				available.Wait();
				Action item;
				lock (gate)
				{
					if (work.Count == 0)
					{
						// Exits only once the queue is empty, so work queued before Dispose still
						// runs.
						if (stopped) break;
						continue;
					}
					item = work.Dequeue();
				}
				try
				{
					item();
					// A success resets the throttle, so a later failure is logged afresh.
					errorThrottle.Clear();
				}
				catch (Exception e)
				{
					// A failing item is recorded and the lane moves on; one exception never stops
					// later items.
					errorThrottle.Record(e);
				}
			}
		}

		public void Dispose()
		{
			lock (gate)
			{
				stopped = true;
			}
			// Never block the owner's cleanup path on the worker: it drains
			// what is already queued and then exits on its own.
			available.Release();
		}
	}

	/// Single-buffered frame writer over a serial stream shared with button
	/// reads. Each key slot holds only its newest pending frame; a frame on
	/// the wire is never cancelled.
	private sealed class FrameMailbox : IDisposable
	{
		/// Smallest time between visible commits — 32 ms. The writer never
		/// commits faster than this, so other traffic keeps part of the
		/// shared serial stream.
		private static readonly TimeSpan MinCommitInterval = TimeSpan.FromMilliseconds(32);

		/// Quiet time after the previous commit before a multi-key pass
		/// starts writing.
		internal static readonly TimeSpan HeldQuietAfterCommit = TimeSpan.FromMilliseconds(16);

		private readonly object gate = new();
		private readonly byte[]?[] mailbox = new byte[9][];
		private readonly string[] identity = new string[9];
		private readonly List<int> order = [];
		private readonly SemaphoreSlim wake = new(0);
		private readonly SemaphoreSlim passGate = new(1); // at most one commit pass
		private readonly CancellationTokenSource stop = new();
		private readonly (string Id, int Kin, byte[] Jpeg)?[] staged = new (string, int, byte[])?[9];

		private readonly Func<int, byte[], bool, CancellationToken, Task<int?>> write;
		private readonly Action<int, string, int, byte[]> committed;
		private readonly Func<bool> alive;
		private readonly Func<int> fps;
		private DateTimeOffset lastCommitAt;
		private DateTimeOffset nextCycleAt;
		private bool paused;
		private bool resumed;
		private long epoch; // advanced by anything that empties the mailbox
		private volatile Task? inFlight; // strictly the current Write — never completed
		public long Cycles, Takes, Writes, Superseded, Committed;

		/// `write` sends one key's frame and returns the kin the board
		/// reported, or null when the frame did not settle. `committed` runs
		/// only once the last key of a pass settles, for every frame that
		/// pass staged. `alive` says whether the session that owns this
		/// mailbox is still displayed.
		public FrameMailbox(
			Func<int, byte[], bool, CancellationToken, Task<int?>> write,
			Action<int, string, int, byte[]> committed,
			Func<bool> alive,
			Func<int>? fps = null)
		{
			this.write = write;
			this.committed = committed;
			this.alive = alive;
			this.fps = fps ?? (() => 30);
			Task.Run(Cycle);
		}

		/// Queue a whole frame's encoded keys. Any key already waiting gets
		/// these bytes instead — an unsent frame may be replaced outright; the
		/// condition is the wire, never intent. `identities[i]` names the
		/// session key `i` now shows, carried into `committed` with the frame
		/// — a key reused for another session between enqueue and commit must
		/// not have its new session marked painted with the old one's bytes.
		/// Returns whether any key was taken.
		public bool Enqueue(IReadOnlyList<KeyImage> frame, string[] identities)
		{
			// An empty frame reports true even though nothing is queued and the writer is not
			// woken.
			if (frame.Count == 0) return true;
			var take = false;
			lock (gate)
			{
				foreach (var k in frame)
				{
					// Indexes outside the nine keys are dropped without counting as taken.
					if (k.Index is < 0 or >= 9) continue;
					// `order` keeps first-enqueue order; a replaced key keeps its old position and
					// only its bytes change.
					if (mailbox[k.Index] is null) order.Add(k.Index);
					else Superseded++;
					mailbox[k.Index] = k.Jpeg;
					// A shorter identities list yields null for this key.
					identity[k.Index] = identities.ElementAtOrDefault(k.Index);
					take = true;
				}
			}
			if (take) wake.Release();
			return take;
		}

		/// Which keys still hold unsent bytes right now — a move home must
		/// enqueue exactly these, because only they are known to still show
		/// the old device.
		public IReadOnlySet<int> Unsent()
		{
			lock (gate) return new HashSet<int>(order);
		}

		/// Stop taking work and wait (bounded) for the wire to settle. An
		/// in-flight JPEG cannot be unsent, so its verdict is awaited here.
		public async Task QuiesceAsync(TimeSpan timeout)
		{
			Task? flight;
			lock (gate)
			{
				paused = true;
				// Advancing the epoch makes a pass already holding taken items abandon them before
				// its next write.
				epoch++;
				order.Clear();
				Array.Clear(mailbox);
				Array.Clear(identity);
				flight = inFlight;
			}
			// Waits for any running pass to leave, up to the timeout; if the pass outlasts it,
			// staged frames are left in place.
			if (await passGate.WaitAsync(timeout))
			{
				// No commit pass is running, so nothing still holds staged
				// frames; without this a just-aborted pass would leak them.
				Array.Clear(staged);
				passGate.Release();
			}
			// The in-flight write cannot be cancelled; its verdict is awaited, bounded by the same
			// timeout.
			if (flight is not null) await Task.WhenAny(flight, Task.Delay(timeout));
		}

		public void Resume()
		{
			lock (gate)
			{
				paused = false;
				order.Clear();
				Array.Clear(mailbox);
				Array.Clear(identity);
				resumed = true;
			}
		}

		public void Dispose()
		{
			lock (gate)
			{
				paused = true;
				order.Clear();
			}
			stop.Cancel();
			wake.Dispose();
			stop.Dispose();
		}

		private async Task Cycle()
		{
			while (!stop.IsCancellationRequested)
			{
				bool pending;
				lock (gate)
				{
					if (paused) order.Clear();
					pending = order.Count > 0;
				}
				if (!pending)
				{
					try { await wake.WaitAsync(stop.Token); }
					catch (OperationCanceledException) { break; }
					continue;
				}
				Cycles++;
				// A mailbox only ever addresses the session that owns it: once
				// that session leaves the display, nothing it still queued may
				// reach this device.
				if (!alive())
				{
					lock (gate) { order.Clear(); Array.Clear(mailbox); Array.Clear(identity); }
					continue;
				}
				try { await passGate.WaitAsync(stop.Token); }
				catch (OperationCanceledException) { break; }
				try
				{
					bool resumePulse;
					lock (gate)
					{
						resumePulse = resumed;
						resumed = false;
					}
					if (resumePulse)
					{
						// After a resume, frames staged before the pause belong to the old device
						// state and must never be reported painted.
						Array.Clear(staged);
						lastCommitAt = default;
						nextCycleAt = default;
					}
					// The writer owns its own pulse: the target rate is capped
					// at 30 and never faster than the commit cadence.
					var period = TimeSpan.FromSeconds(1.0 / Math.Clamp(fps(), 1, 30));
					if (period < MinCommitInterval) period = MinCommitInterval;
					// `nextCycleAt` is carried between passes, so a late pass
					// lands on the next boundary instead of a whole slot later.
					var wait = nextCycleAt - DateTimeOffset.UtcNow;
					if (wait > TimeSpan.Zero) { try { await FrameDelay.Wait(wait, stop.Token); } catch (OperationCanceledException) { break; } }
					var now = DateTimeOffset.UtcNow;
					// Keeps a fixed cadence: a pass up to one period late lands on the next
					// boundary (30 fps gives period 33.3 ms, so a boundary at 100 ms moves to
					// 133.3 ms), but a pass more than a period late restarts from now instead of
					// chasing missed slots.
					nextCycleAt = nextCycleAt != default && now - nextCycleAt < period
						? nextCycleAt + period : now + period;
					// Even when the carried boundary falls early, the next pass is kept at least
					// 32 ms out.
					if (nextCycleAt < now + MinCommitInterval) nextCycleAt = now + MinCommitInterval;
					var items = new List<(int Key, byte[] Jpeg, string? Id)>();
					long passEpoch;
					lock (gate)
					{
						// A restore could have paused while this pass waited
						// out the slot: its stale bytes are never taken.
						if (paused) order.Clear();
						foreach (var k in order)
						{
							if (mailbox[k] is not { } jpeg) continue;
							items.Add((k, jpeg, identity[k]));
							mailbox[k] = null;
						}
						order.Clear();
						// Quiesce advances the epoch; a pass that sees it move
						// is abandoned before its next write.
						passEpoch = epoch;
					}

					if (items.Count > 1 && lastCommitAt != default)
					{
						var quiet = lastCommitAt + HeldQuietAfterCommit - DateTimeOffset.UtcNow;
						if (quiet > TimeSpan.Zero) { try { await FrameDelay.Wait(quiet, stop.Token); } catch (OperationCanceledException) { break; } }
					}

					// Keys are written back-to-back; the last one waits out
					// `MinCommitInterval` since the previous commit, and only
					// its settling commits the pass.
					for (var i = 0; i < items.Count; i++)
					{
						var (key, jpeg, id) = items[i];
						var isLast = i == items.Count - 1;
						bool abort;
						// Checked before every key, because a quiesce or pause can land while the
						// previous write was awaited; a pass never writes a key after its epoch
						// moves.
						lock (gate) abort = paused || passEpoch != epoch;
						if (abort) break;
						if (isLast)
						{
							var wait2 = lastCommitAt + MinCommitInterval - DateTimeOffset.UtcNow;
							if (wait2 > TimeSpan.Zero) { try { await FrameDelay.Wait(wait2, stop.Token); } catch (OperationCanceledException) { return; } }
							lock (gate) abort = paused || passEpoch != epoch;
							if (abort) break;
						}
						Takes++;
						// Every key but the last is written with the flag set, marking it part of
						// an unfinished pass.
						var write = this.write(key, jpeg, !isLast, stop.Token);
						// Published so QuiesceAsync can await the verdict of the write already on
						// the wire.
						inFlight = write;
						int? settled;
						try { settled = await write; }
						catch (OperationCanceledException) { return; }
						catch (Exception) { settled = null; }
						finally { inFlight = null; }
						if (settled is { } kin)
						{
							Writes++;
							// Staged frames are held back from `committed` until the pass's last
							// key settles; a pass aborted midway leaves them here until Resume or
							// Quiesce clears them.
							staged[key] = (id!, kin, jpeg);
							// A pass is one commit: only once its last key
							// settles may any of its frames be named painted,
							// or a key whose reply is still outstanding would
							// be on the device under an identity that claimed
							// it was.
							if (isLast)
							{
								lastCommitAt = DateTimeOffset.UtcNow;
								Committed++;
								for (var k = 0; k < 9; k++)
								{
									if (staged[k] is not (var iid, var iKin, var iJpeg)) continue;
									staged[k] = null;
									committed(k, iid, iKin, iJpeg);
								}
							}
						}
						else if (alive())
						{
							// Transport trouble the writer could not wait
							// out — re-queue (unless the key was re-pressed
							// meanwhile, which already holds newer bytes) and
							// let the next cycle carry on.
							lock (gate)
							{
								// Only re-queue into an empty slot: a newer Enqueue for this key
								// already holds fresher bytes and its own place in `order`.
								if (mailbox[key] is null) { mailbox[key] = jpeg; identity[key] = id; order.Add(key); }
							}
						}
						else
						{
							// The session behind this mailbox left the display
							// while its reply dropped. Nothing staged happened
							// and nothing re-queues: the restore that owns this
							// device repaints every key itself.
							Array.Clear(staged);
						}
					}
				}
				finally { passGate.Release(); }
			}
		}
	}

	/// Presents the controller to phone-pad input; approvals, denials and
	/// sends go through the phone-specific paths.
	private sealed class PhoneInputTarget(KeypadController owner) : IKeyInputTarget, IKeyInputActions
	{
		public bool KeyActionsEnabled => owner.KeyActionsEnabled;
		public bool IsFocused => owner.IsFocused;
		public PadMode InputMode => owner.InputMode;
		public ulong InputNavigationRevision => owner.InputNavigationRevision;
		public bool TopicPickerOpen => owner.TopicPickerOpen;
		public bool IsSubagentFocused => owner.IsSubagentFocused;
		public void CloseSubagentFocus() => owner.CloseSubagentFocus();
		public string? SubagentPressTarget(int key) => owner.SubagentPressTarget(key);
		public void TapSubagent(string uid, int key) => owner.TapSubagent(uid, key);
		/// <summary>
		/// Topic presses are never resolved from phone input.
		/// </summary>
		public string? TopicPressTarget(int key) => null;
		public void TapTopic(string id) => owner.TapTopic(id);
		public HubNavigationTarget DisplayedHubTarget() => owner.DisplayedHubTarget();
		public void FocusWaitingTarget(HubNavigationTarget target) => owner.FocusWaitingTarget(target);
		public void NoteKeypadInput() => owner.NoteKeypadInput();
		public SessionSnapshot? PressTarget(int key) => owner.PressTarget(key);
		public void TapSession(SessionSnapshot session, int key) => owner.TapSession(session, key);
		public void HoldSession(SessionSnapshot session, int key) => owner.HoldSession(session, key);
		public SessionSnapshot? FocusHeaderTarget() => owner.FocusHeaderTarget();
		public void ToggleOverlay() => owner.ToggleOverlay();
		public void FocusFirstWaiting() => owner.FocusFirstWaiting();
		public void ExitFocus() => owner.ExitFocus();
		public void FocusStep(int delta) => owner.FocusStep(delta);
		public void Page(int delta) => owner.Page(delta);
		public void OpenSubagentsView() => owner.OpenSubagentsView();
		public void ReleaseKeypad() => owner.ReleaseKeypad();
		public bool ApprovalPending => owner.PhoneApprovalPending;
		public bool AllowPending => owner.PhoneAllowPending;
		public bool DenyPending => owner.PhoneDenyPending;
		public bool IsSubagentsView => owner.IsSubagentsView;
		public void BeginAllowHold() => owner.BeginAllowHold(true);
		public void CancelAllowHold() => owner.CancelAllowHold();
		public void CommitAllow() => owner.CommitAllow(true);
		public void Deny() => owner.DenyPhone();
		/// <summary>
		/// Deny fires on commit alone; there is no press-and-hold phase on the phone.
		/// </summary>
		public void BeginDenyPress() { }
		public void CancelDenyPress() { }
		public void CommitDenyPress() => owner.DenyPhone();
		public void CloseSubagentsView() => owner.CloseSubagentsView();
		public void TapSubagent(int key) => owner.TapSubagent(key);
		public bool ShowsSubagent(int key) => owner.ShowsSubagent(key);
		public bool QuestionViewActive => owner.QuestionViewActive;
		public DateTimeOffset? QuestionArmedAt => owner.PhoneQuestionArmedAt;
		public QuestionViewState QuestionPressState => owner.QuestionPressState;
		public DateTimeOffset? QuestionNavigationArmedAt => owner.PhoneQuestionArmedAt;
		public bool QuestionSendReady => owner.PhoneQuestionSendReady;
		public bool QuestionPages => owner.QuestionPages;
		public void PickOption(int option) => owner.PickOption(option);
		public void QuestionNext() => owner.QuestionNext();
		public void BeginSendHold() => owner.BeginPhoneSendHold();
		public void CancelSendHold() => owner.CancelSendHold();
		public void CommitSend() => owner.CommitSend(true);
		public void QuestionOther() => owner.QuestionOther();
		public void QuestionStep(int delta) => owner.QuestionStep(delta);
	}
}

/*
 * Turns session state into keypad frames and tracks what the device has actually acknowledged
 * showing. RunAsync drives the frame loop at a rate taken from the loop tuning, and parks on a
 * resume task when allowed. PlanFrame builds the layout under gate, writes the planner's page and
 * mode back, and records proof ledgers of the nine key identities for a question or native deny.
 * Submit hands each frame to the writer with those identities. KeyCommitted records acked
 * identities per key and stamps questionPresented or nativeDenyPresented once all nine match a
 * ledger, while WriteKey and KeyCommitted feed the latency and fps rings.
 */
using Veltaro.Device;
using Veltaro.Render;
using Veltaro.Render.Keypad;
using Veltaro.Sessions;
using System.Diagnostics;

namespace Veltaro.Host;

/// <summary>Everything the Keypad page owns: the device loop, the render, the nav holds.</summary>
public sealed partial class KeypadController : IKeyInputTarget, IKeyInputActions, IDisposable
{
    /// <summary>Writer cycle counters: (cycles, takes, writes, superseded, committed).</summary>
    public (long cycles, long takes, long writes, long superseded, long committed) WriterStats() =>
        (writer.Cycles, writer.Takes, writer.Writes, writer.Superseded, writer.Committed);

    // Diagnostics: was a question actually presented, and is its picker ready to send?
    public string QuestionArmDiagnostics()
    {
        // Taken under gate so the focused session, its picker and the presented and armed stamps
        // are read as one consistent snapshot.
        lock (gate)
        {
            var s = FocusedSession;
            // Picker is null both when nothing is focused and when the focused session's Uid has
            // no picker.
            var picker = s != null && questionPickers.TryGetValue(s.Uid, out var p) ? p : null;
            return $"presented={(questionPresented is { } qp ? qp.Item2.ToString("O") : "null")} " +
                   $"picker={(picker != null ? "yes" : "null")} sendReady={picker?.SendReady} " +
                   $"armed={(QuestionArmedAt is { } a ? a.ToString("O") : "null")} " +
                   $"now={seams.Now():O} active={QuestionViewActive}";
        }
    }

    // The renderer, for a probe that needs the same frames the wire sees.
    public KeypadRenderer Renderer => renderer;

    /// <summary>Probe-only seam: when set, Submit calls it INSTEAD of the writer, with the
    /// frame and the layout the driver rendered. Nothing fires on the wire. Null in every
    /// normal run.</summary>
    public Func<IReadOnlyList<KeyImage>, PadLayout, bool>? SubmitOverride { get; set; }

    // Second-truth fps: ACKED tiles per wall second and presented editions per second.
    // O(128) scans, computed on demand.
    public double CommittedFps
    {
        get
        {
            // The committed queue has its own lock, shared with KeyCommitted; entries are pruned
            // only when a new tile is acked, so this count filters out anything older than a
            // second.
            lock (committed)
            {
                long now = Stopwatch.GetTimestamp();
                return committed.Count(t => Stopwatch.GetElapsedTime(t, now).TotalSeconds <= 1);
            }
        }
    }

    public double PreviewFps
    {
        get
        {
            // previewed is a 128-slot ring written at total % 128; the walk goes backwards from
            // the newest slot, e.g. total=130 reads slot 1, then 0, then 127, stopping at an
            // unwritten (zero) slot or the first one older than a second.
            long total = Interlocked.Read(ref previewCount);
            if (total == 0) return 0;
            long now = Stopwatch.GetTimestamp();
            int n = 0, max = (int)Math.Min(total, 128);
            for (int i = 0; i < max; i++)
            {
                long t = previewed[(int)((total - 1 - i) % 128)];
                if (t == 0) break;
                if (Stopwatch.GetElapsedTime(t, now).TotalSeconds > 1) break;
                n++;
            }
            return n;
        }
    }

    /// <summary>Last terminal-ack latency (tile write sent to ack seen), seconds.</summary>
    public double? LastAckLatency => lastAckLatency;

    /// <summary>P50 over the last 64 acks, seconds.</summary>
    public double? AckLatencyP50
    {
        get
        {
            // Copies min(total, 64) slots, which are exactly the written ones before the ring
            // wraps; the sorted middle index gives the upper median for even counts, e.g. n=4
            // returns arr[2].
            long total = Interlocked.Read(ref ackLatencyCount);
            if (total == 0) return null;
            int n = (int)Math.Min(total, 64);
            var arr = new double[n];
            for (int i = 0; i < n; i++) arr[i] = ackLatencies[i];
            Array.Sort(arr);
            return arr[arr.Length / 2];
        }
    }

    // Paint proof hooks for a probe: the planned layout with its topic, and the
    // shell's own page-bar model.
    public Action<PadLayout, TopicPresentation, DateTimeOffset>? FramePlanned { get; set; }

    public Action<PadLayout, DateTimeOffset, PagerBarModel>? PopoverPlanned { get; set; }
    private IReadOnlyList<SessionSnapshot> LiveSessions()
    {
        // Hands back the sessions reference as it stood under gate.
        lock (gate) return sessions;
    }

    /// <summary>The render/proof half of a frame, given an enumeration the caller already has,
    /// so a paint always belongs to the list that routed it.</summary>
    private PadLayout PlanFrame(IReadOnlyList<SessionSnapshot> live)
    {
        var now = seams.Now();
        double refTime = RefTime.Of(now);
        bool bare = loop.Tuning.TextHidden;

        ApprovalKeyState? approval;
        QuestionViewState? question;
        TopicPresentation? topic;
        PadPlan plan;
        ulong revision;
        bool navigationChanged;
        lock (gate)
        {
            // During an identify hold this returns before any state, proof or change notification
            // is touched.
            if (identifyUntil is { } hold && now < hold) return IdentifyLayout;
        // A scene approval replaces the approval computed from the hold start and feedback.
        approval = sceneApproval
            ?? KeypadFrameLoop.ApprovalState(allowHoldStart, approvalFeedback, refTime);
        // A scene question view wins; otherwise the live view gets SendHold as hold time over 0.6
        // s (held 0.3 s gives 0.5), and 0 whenever feedback is showing or no hold started.
        question = sceneQuestionView is { } scene
            ? KeypadFrameLoop.SceneQuestionState(scene, sendHoldStart, refTime)
            : questionView is { } q
                ? q with
                {
                    SendHold = q.Feedback is null && sendHoldStart is { } start
                        ? (refTime - start) / 0.6
                        : 0
                }
                : null;
        topic = topicPresentation;

        // With a topic showing, the page comes from topicNavigation instead of the controller's
        // own page.
        plan = PadLayoutPlanner.Plan(
            live, topic is null ? page : topicNavigation.Page, mode, "HID",
            approval, question, AnswerAgents(), topic, AppServerAuthority);
        revision = topic?.NavigationRevision ?? 0;
        // Navigation counts as changed on the first plan, on a new page, page count or mode, or
        // when the topic's revision moves (0 with no topic).
        navigationChanged = lastPlan is null
            || lastPlan.Page != plan.Page
            || lastPlan.PageCount != plan.PageCount
            || !lastPlan.Mode.Equals(plan.Mode)
            || revision != lastPresentationRevision;
        lastPresentationRevision = revision;
        lastPlan = plan;
        lastPlanSessions = live;
        // The planner's page and mode are written back so the next plan starts from what was
        // actually laid out.
        if (plan.Page != page) page = plan.Page;
        if (!plan.Mode.Equals(mode)) mode = plan.Mode;
        // Key 8 is the hub slot; its summary is remembered only while a hub occupies it.
        displayedHub = plan.Layout.Keys[8] is KeyContent.Hub hub ? hub.Summary : null;
        // A question needs proof only when it has no feedback, text is visible, and the layout is
        // focused on that question's Uid.
        tickPresentation = question is { Feedback: null } && !bare &&
                plan.Layout.Mode.Equals(new PadMode.FocusMode(question.Uid))
            ? question : null;
        // A question not yet matching the last presented one invalidates the whole renderer, so
        // the proof starts from a fresh paint.
        if (tickPresentation != null && !(questionPresented is { } paint &&
            SameQuestionPresentation(paint.Item1, tickPresentation)))
            renderer.InvalidateAll();

        // An approve/deny ribbon on key 6 takes precedence over key 8 as the approval being
        // displayed.
        KeyContent displayed = plan.Layout.Keys[6] is KeyContent.Focus { Part: FocusPart.ApproveDeny } ribbon
            ? ribbon : plan.Layout.Keys[8];
        ApprovalKeyState? displayedApproval = displayed is KeyContent.Focus displayedFocus
            ? displayedFocus.Part switch
            {
                FocusPart.ApproveDeny approve => approve.State,
                FocusPart.ApproveAllow allow => allow.State,
                _ => null
            }
            : null;
        (string Uid, PendingApprovalInfo Item)? nativeCandidate = null;
        // A native deny candidate needs visible text, an approval without feedback, and a Codex
        // snapshot with an approval route and a desktop or app-server target.
        if (!bare && displayedApproval is { Feedback: null })
        {
            if (displayed is KeyContent.Focus nativeFocus &&
                nativeFocus.Snapshot.Agent == AgentKind.Codex &&
                nativeFocus.Snapshot.HasApprovalRoute &&
                nativeFocus.Snapshot.PendingApproval is { } native &&
                (native.DesktopTarget != null || native.AppServerTarget != null))
                nativeCandidate = (nativeFocus.Snapshot.Uid, native);
        }

        // A new candidate (by Uid or approval record) clears any earlier presented stamp and
        // invalidates the renderer.
        if (nativeDenyCandidate?.Uid != nativeCandidate?.Uid ||
            nativeDenyCandidate?.Approval != nativeCandidate?.Item)
        {
            nativeDenyCandidate = nativeCandidate;
            nativeDenyPresented = null;
            renderer.InvalidateAll();
        }
        // The native deny stays on this tick's proof list only until it has been presented.
        tickNativeDeny = nativeCandidate is { } displayedNative &&
            nativeDenyPresented == null ? displayedNative : null;
        tickLayout = plan.Layout;
        // One identity per key 0–8; ElementAtOrDefault covers layouts holding fewer than nine
        // keys.
        var identities = new string[9];
        for (int i = 0; i < 9; i++)
            identities[i] = PhoneMap.Identity(plan.Layout.Keys.ElementAtOrDefault(i));
        presentationProof = tickPresentation is null ? null :
            (tickPresentation, identities);
        nativeDenyProof = tickNativeDeny is { } proofNative ? (proofNative, identities) : null;
        // && binds tighter than ||: pending means an unproven question presentation, or any native
        // deny still awaiting proof.
        presentationPending = tickPresentation is not null &&
            (questionPresented is not { } current ||
             !SameQuestionPresentation(current.Item1, tickPresentation)) ||
            tickNativeDeny is not null;
        // Listeners are raised only for navigation changes, still inside gate.
        if (navigationChanged) RaiseChanged();
        return plan.Layout;
        }
    }

    /// <summary>One exact Keypad paint goes to the device command writer, together with the
    /// key identities that produced it.</summary>
    private bool Submit(IReadOnlyList<KeyImage> frame)
    {
        // The probe gets the Blank layout when no tick layout has been planned yet.
        if (SubmitOverride is { } probe) return probe(frame, tickLayout ?? PadLayout.Blank);
        // This tick's keys are the ledger the ack must match: the exact identities
        // that produced these frames, consumed when the attempt resolves.
        var layout = tickLayout;
        // With no tick layout the identities stay null, and AllCommitted never matches a null
        // entry.
        var identities = new string[9];
        for (int i = 0; layout is not null && i < 9; i++)
            identities[i] = PhoneMap.Identity(layout.Keys.ElementAtOrDefault(i));
        return writer.Enqueue(frame, identities);
    }

    /// <summary>A tile landed and was acked: the surface now shows this edition.</summary>
    private void KeyCommitted(int key, string identity, int packets, byte[] jpeg)
    {
        log($"TILE ACK_COMMITTED key={key} packets={packets} img={ImageHash(jpeg):x8}");
        // Timestamps arrive in order, so pruning from the head removes every entry older than a
        // second.
        lock (committed)
        {
            long now = Stopwatch.GetTimestamp();
            committed.Enqueue(now);
            while (committed.Count > 0 && Stopwatch.GetElapsedTime(committed.Peek(), now).TotalSeconds > 1)
                committed.Dequeue();
        }
        lock (gate)
        {
            // The acked identity is recorded per key before either proof is checked, since
            // AllCommitted compares all nine.
            committedIdentity[key] = identity;
            // The question is stamped only when all nine keys match the ledger, the live view
            // still equals the proven state, and no stamp for the same state exists, so the first
            // timestamp is kept.
            if (presentationProof is { } proof && AllCommitted(proof.Identity) &&
                SameQuestionPresentation(questionView, proof.State) &&
                (questionPresented is not { } paint ||
                 !SameQuestionPresentation(paint.Item1, proof.State)))
                questionPresented = (proof.State, seams.Now());
            // The native deny counts as presented only if the candidate is still the one this
            // ledger was taken for.
            if (nativeDenyProof is { } nativeProof && AllCommitted(nativeProof.Identity) &&
                nativeDenyCandidate is { } nativeCandidate &&
                nativeCandidate.Uid == nativeProof.Deny.Uid &&
                nativeCandidate.Approval == nativeProof.Deny.Approval)
                nativeDenyPresented = nativeProof.Deny;
        }
    }

    /// <summary>FNV-1a hash of the exact image bytes, for the ack log.</summary>
    internal static uint ImageHash(byte[] jpeg)
    {
        // 32-bit FNV-1a offset basis and prime; unchecked lets the multiply wrap.
        uint hash = 0x811c9dc5;
        foreach (byte b in jpeg) hash = unchecked((hash ^ b) * 0x0100_0193);
        return hash;
    }

    private bool AllCommitted(string[] identities)
    {
        for (int i = 0; i < 9; i++)
            if (identities[i] is null || committedIdentity[i] != identities[i]) return false;
        return true;
    }

    private async Task<int?> WriteKey(int key, byte[] jpeg, bool hold, CancellationToken token)
    {
        // The device field is read once so a concurrent Attach cannot swap it mid-write.
        var d = device;
        if (d is null || !d.Connected) return null;
        long start = Stopwatch.GetTimestamp();
        var act = await d.WriteTile(key, jpeg, token, false, hold);
        double seconds = Stopwatch.GetElapsedTime(start).TotalSeconds;
        lastAckLatency = seconds;
        // Incrementing first gives each write its own slot: the first ack lands in slot 0, the
        // 65th overwrites slot 0.
        long total = Interlocked.Increment(ref ackLatencyCount) - 1;
        ackLatencies[(int)(total % 64)] = seconds;
        return act;
    }


    private void UpdateAutoTakeoverState(DateTimeOffset now)
    {
        var d = device;
        if (d is null) return;

        // With the device absent, the link drops to NotConnected unless it is still connected.
        if (!d.Present)
        {
            if (!d.Connected && link != KeypadLink.NotConnected)
                SetLink(KeypadLink.NotConnected);
            return;
        }

        // A connected device keeps whatever link it has.
        if (d.Connected) return;

        // Declined takeover, account, license or readiness, or a sleep release, moves idle,
        // seizing or failed links to Released.
        if (wantsTakeover is false || accountAllowsUse is false || licenseAllowsUse is false ||
            licenseReady is false || releasedForSleep)
        {
            if (link is KeypadLink.NotConnected or KeypadLink.Seizing or KeypadLink.Failed)
                SetLink(KeypadLink.Released);
            return;
        }

        // During a transport cool-down the link shows Failed unless it is InControl.
        if (transportFailedUntil is { } retryAt && now < retryAt)
        {
            if (link is not (KeypadLink.InControl or KeypadLink.Failed))
                SetLink(KeypadLink.Failed);
            return;
        }

        // A recent automatic takeover failure holds Failed until AutoTakeoverRetryDelay has
        // passed.
        if (lastAutoTakeoverFailure is { } last && now - last < AutoTakeoverRetryDelay)
        {
            if (link is not (KeypadLink.InControl or KeypadLink.Failed))
                SetLink(KeypadLink.Failed);
            return;
        }

        // Only NotConnected, Seizing and Released advance to Seizing; InControl and Failed are
        // left alone.
        if (link is KeypadLink.NotConnected or KeypadLink.Seizing or KeypadLink.Released)
            SetLink(KeypadLink.Seizing);
    }

    private LoopTuning MakeTuning()
    {
        // Settings and the away mode are read once so one tuning never mixes two settings
        // snapshots.
        var s = settings;
        var away = keysWhileAway;
        var palettes = new Dictionary<AgentKind, AgentSpec>();
        // Palettes cover built-in kinds and each external adapter; a repeated kind overwrites the
        // earlier entry.
        foreach (var kind in AgentKind.BuiltIns.Concat(host.ExternalAdapters.Select(a => a.Id)))
        {
            var p = host.PaletteFor(kind);
            palettes[kind] = new AgentSpec(p.BaseHue, p.Chroma, p.Lightness, p.AnchorAttention,
                p.AttentionHue, p.States?.ToDictionary(kv => ExternalAdapterSource.ActivityName(kv.Key), kv => kv.Value));
        }
        // Provider icons get glyphs only when both app icons and key glyphs are enabled.
        bool glyphs = s.ProviderAppIcons && s.KeyGlyphs;
        var externals = host.ExternalAdapters;
        // Text is hidden only in OrbsOnly away mode; the agent theme map is copied into a new
        // dictionary.
        return new LoopTuning
        {
            Fps = s.TargetFps,
            IdleDimMinutes = s.IdleDimMinutes,
            OrbBrightness = s.OrbBrightness,
            TextSpeed = s.TextSpeed,
            TextHidden = away == KeysWhileAway.OrbsOnly,
            KeyGlyphs = s.KeyGlyphs,
            AgentPalettes = palettes,
            KeypadTheme = s.KeypadTheme,
            AgentKeypadThemes = new Dictionary<AgentKind, KeypadTheme>(s.AgentKeypadThemes),
            ProviderAppIcons = s.ProviderAppIcons,
            ProviderIconPNGs = providerIcons.Icons(glyphs, externals),
            PopoverProviderIconPNGs = providerIcons.RetinaIcons(glyphs, externals)
        };
    }

    public void Attach(Veltaro.Device.DeviceSession session)
    {
        device = session;
        session.InputReceived += HandleHardwareInput;
        // A keep-alive expiry marks the display as reverted and pokes the loop to repaint.
        session.KeepAliveExpired += () => { displayReverted = true; loopPoke = true; };
    }

    public async Task RunAsync(CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        int fps = 0;
        // The first schedule instant is measured against the same clock the loop reads.
        var schedule = Veltaro.Render.Keypad.FrameSchedule.At(0, 4);
        while (!token.IsCancellationRequested)
        {
            try
            {
                await StepAsync(seams.Now(), token);
                // A clean step clears the error throttle; failures other than cancellation are
                // recorded and the loop keeps running.
                frameErrorThrottle.Clear();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exc)
            {
                frameErrorThrottle.Record(exc);
            }

            if (ParkReady)
            {
                Task wait;
                // The resume task is read under gate, and driverParked is cleared in finally even
                // if the wait is cancelled.
                lock (gate) wait = resume.Task;
                driverParked = true;
                log("RENDER_STOP frame driver parked");
                try { await wait.WaitAsync(token); }
                catch (OperationCanceledException) { break; }
                finally { driverParked = false; }
                log("RENDER_STOP frame driver running");
                // The wake paints immediately and re-checks presence first.
                nextPresenceCheck = DateTimeOffset.MinValue;
                loopPoke = true;
                // Zero fps forces the schedule to be rebuilt on the next pass.
                fps = 0;
                continue;
            }

            // An effective fps of 0 becomes 4, never below 1, and Suspended away mode pins it to
            // 4.
            int target = Math.Max(1, loop.EffectiveFps == 0 ? 4 : loop.EffectiveFps);
            if (KeysWhileAway == KeysWhileAway.Suspended) target = 4;
            // The schedule is re-anchored only on a rate change, so a steady rate keeps its phase.
            if (target != fps)
            {
                fps = target;
                schedule = Veltaro.Render.Keypad.FrameSchedule.At(clock.Elapsed.TotalSeconds, fps);
            }
            // Timing policy is the pure FrameSchedule, seconds-based.
            double due = schedule.Next(clock.Elapsed.TotalSeconds) - clock.Elapsed.TotalSeconds;
            if (due > 0)
            {
                try { await Veltaro.Render.Keypad.FrameDelay.Wait(TimeSpan.FromTicks((long)(due * TimeSpan.TicksPerSecond)), token); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// The throwaway renderer is disposed as soon as the blank frame is taken.
    /// </summary>
    private static byte[] BlankKey()
    {
        // Whatever bytes the stock renderer produces for the blank layout; key 0's image
        // is taken, else the first one.
        using var blank = new KeypadRenderer(null, null);
        var frame = blank.Render(PadLayout.Blank, RefTime.Of(DateTimeOffset.UtcNow));
        return (frame.FirstOrDefault(i => i.Index == 0) ?? frame.First()).Jpeg;
    }
}

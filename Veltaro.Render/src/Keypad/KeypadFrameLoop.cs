namespace Veltaro.Render.Keypad;

using Veltaro.PhonePad;
using Veltaro.Sessions;

/// <summary>The renderer's periodic presentation tuning. Created by the owning app's configuration; owned by the render package.</summary>
public sealed record LoopTuning
{
    public int Fps { get; init; } = 30;
    public int IdleDimMinutes { get; init; } = 10;
    public double OrbBrightness { get; init; } = 1.0;
    public double TextSpeed { get; init; } = 40;
    public bool TextHidden { get; init; }
    public bool KeyGlyphs { get; init; } = true;
    public bool ProviderAppIcons { get; init; } = true;
    /// <summary>Provider (agent-app) icons as original asset bytes; copied into the renderer's appearance when non-null.</summary>
    public Dictionary<AgentKind, byte[]>? ProviderIconPNGs { get; init; }
    /// <summary>Independent provider-glyph bytes for the presented app popover.</summary>
    public Dictionary<AgentKind, byte[]>? PopoverProviderIconPNGs { get; init; }
    /// <summary>Per-provider palette choices; copied into the renderer's appearance when non-null.</summary>
    public Dictionary<AgentKind, AgentSpec>? AgentPalettes { get; init; }
    public KeypadTheme KeypadTheme { get; init; }
    public Dictionary<AgentKind, KeypadTheme> AgentKeypadThemes { get; init; } = [];
}

/// <summary>Monotonic workload observations retained by the keypad presentation loop.</summary>
public sealed record LoopWorkCounts
{
    /// <summary>Real non-Stop presentation ticks: clock, scan, layout, renderer pass, and submission opportunity.</summary>
    public long PresentationTicks { get; set; }
    /// <summary>Renderer-pass attempts, including an all-unchanged pass.</summary>
    public long RendererPasses { get; set; }
    /// <summary>Session-key presentation opportunities, accumulated per renderer pass.</summary>
    public long SessionKeyOpportunities { get; set; }
    /// <summary>Non-empty Drive changed-key submission opportunities.</summary>
    public long Submissions { get; set; }
    public long RejectedSubmissions { get; set; }
    /// <summary>Pads whose held transport preserved retry work because their image was unsent.</summary>
    public long SkippedUnsentKeys { get; set; }
}

/// <summary>The keypad's fixed-interval presentation loop: idle-aware rate selection, renderer drive, changed-key submit, and the phone/Stop feeds.</summary>
public sealed class KeypadFrameLoop
{
    private readonly KeypadRenderer renderer;
    private readonly Func<IReadOnlyList<SessionSnapshot>> sessions;
    private readonly Func<IReadOnlyList<SessionSnapshot>, PadLayout> plan;
    private readonly Func<IReadOnlyList<KeyImage>, bool> submit;
    private LoopMode mode;
    private DateTimeOffset lastBusyAt;
    private DateTimeOffset lastInputAt;
    private bool rasterWasWanted;
    private bool forceRedraw;
    private const int RenderSampleCapacity = 64;
    private long renderSampleCount;

    /// <summary>The presentation frame rate for a packaging role: PreviewOnly presents at 30 while the popover is visible; otherwise the requested rate clamped to 1–30, capped at 15 for the phone-only and preview roles, and at 10 while idle with no visible popover. Pure.</summary>
    public static int FrameRate(LoopMode mode, int requested, bool idle, bool popoverVisible)
    {
        // This check runs before the clamp, so a PreviewOnly popover presents at 30 even when the
        // requested rate is lower.
        if (mode == LoopMode.PreviewOnly && popoverVisible) return 30;
        // A requested rate below 1 or above 30 is clamped into 1–30, so 0 becomes 1 and 60 becomes
        // 30, before any role or idle cap is applied.
        var rate = Math.Max(1, Math.Min(30, requested));
        if (mode is LoopMode.PhoneOnly or LoopMode.PreviewOnly) rate = Math.Min(rate, 15);
        if (idle && !popoverVisible) rate = Math.Min(rate, 10);
        return rate;
    }

    /// <summary>'Live work' that keeps the render host at the full rate (and resets the idle window); a starting turn (a prompt being delivered) counts until its work lands.</summary>
    public static bool KeepsPadAwake(SessionActivity a) =>
        a.IsBusy() || a.IsWaiting() || a == SessionActivity.Starting;

    /// <summary>The approval widget's visual state — the long-press dwell progress (from the press origin) and the transient send-result overlay. A feedback result whose hold has expired is dropped; null when neither is present.</summary>
    public static ApprovalKeyState? ApprovalState(double? holdStartedAt, (ApprovalFeedback feedback, double until)? feedback, double clock)
    {
        // A feedback overlay still counts on the exact expiry instant (clock equal to until) and
        // is dropped after it.
        var f = feedback is { } fb && clock <= fb.until ? fb.feedback : (ApprovalFeedback?)null;
        if (holdStartedAt is null && f is null) return null;
        // Dwell progress is elapsed seconds over a 0.6 s hold, so 0.3 s gives 0.5. The value is
        // not clamped and passes 1 once the hold outlasts the dwell.
        return new ApprovalKeyState(holdStartedAt is { } start ? (clock - start) / 0.6 : 0, f);
    }

    /// <summary>The scene state for Question Up/Down from native long-press tracking. While a feedback overlay is showing the state is returned unchanged.</summary>
    public static QuestionViewState SceneQuestionState(QuestionViewState state, double? holdStartedAt, double clock) =>
        holdStartedAt is { } start && state.Feedback is null
            ? state with { SendHold = (clock - start) / 0.6 }
            : state;

    /// <summary>Bridge-driven replay clock for deterministic theme captures. Returns null while live.</summary>
    public Func<double, DemoLoopClock?>? DemoClock { get; set; }

    public LoopTuning Tuning { get; set; } = new();
    /// <summary>True while the popover is presented. On PreviewOnly the loop presents at 30 fps while it stays visible, and a visible popover lifts the idle cap in every role.</summary>
    public bool PopoverVisible { get; set; }
    public bool Idle { get; private set; }
    /// <summary>Fired with each accepted non-empty flush batch, only when PreviewWanted.</summary>
    public event Action<IReadOnlyList<KeyImage>>? PreviewFrame;
    public bool PreviewWanted { get; set; }
    /// <summary>The sleep dim: ×0.25, not persisted. Set by Suspend, cleared by Resume.</summary>
    public bool DimmedForSleep { get; set; }
    /// <summary>Pad indices whose previous image is still unsent by the transport; queried only in Drive. When every pad is unsent the tick is skipped.</summary>
    public Func<IReadOnlySet<int>>? UnsentKeys { get; set; }
    public LoopMode Mode => mode;
    public int EffectiveFps { get; private set; }
    public PadLayout LastLayout { get; private set; }
    public readonly byte[][] LastJpeg = new byte[9][];
    /// <summary>The last accepted image per pad (witness reads).</summary>
    public readonly KeyImage[] LastImage = new KeyImage[9];
    private readonly double[] renderTimes = new double[RenderSampleCapacity];
    public bool LastTickAccepted { get; private set; } = true;
    public LoopWorkCounts Counts { get; } = new();

    /// <summary>Recent renderer-pass durations for a local on-device display, not a pass/fail budget.</summary>
    public double? RenderP50
    {
        get
        {
            var count = Interlocked.Read(in renderSampleCount);
            if (count == 0)
            {
                return null;
            }

            // Until the ring buffer fills, only the samples written so far are read. After that
            // all 64 are read in slot order, which sorting makes irrelevant.
            var retained = (int)Math.Min(count, RenderSampleCapacity);
            var samples = new double[retained];
            for (var index = 0; index < retained; index++)
            {
                samples[index] = renderTimes[index];
            }

            Array.Sort(samples);
            // With an even sample count this takes the upper middle value, for example index 32 of
            // 64, and not the mean of the two middle values.
            return samples[samples.Length / 2];
        }
    }

    public KeypadFrameLoop(KeypadRenderer renderer, Func<IReadOnlyList<SessionSnapshot>> sessions, Func<IReadOnlyList<SessionSnapshot>, PadLayout> plan, Func<IReadOnlyList<KeyImage>, bool> submit, DateTimeOffset now)
    {
        this.renderer = renderer;
        this.sessions = sessions;
        this.plan = plan;
        this.submit = submit;
        lastInputAt = now;
        lastBusyAt = now;
    }

    /// <summary>Role switch. Entering or leaving Drive invalidates everything so the next pass re-renders the whole pad; transport delivery is separate.</summary>
    public void SetMode(LoopMode m)
    {
        if (m == mode) return;
        var leaving = mode == LoopMode.Drive;
        mode = m;
        // Both entering and leaving Drive invalidate, because only Drive encodes JPEG and the
        // cached output of the other roles does not carry over.
        if (m == LoopMode.Drive || leaving) renderer.InvalidateAll();
        // Stop reports 0 fps here. RunAsync then raises that to 1 so the loop keeps waking at a
        // slow cadence.
        EffectiveFps = mode == LoopMode.Off ? 0 : FrameRate(mode, Tuning.Fps, Idle, PopoverVisible);
    }

    public void Poke(DateTimeOffset now) => lastInputAt = now;

    /// <summary>The sleep dim: switches to Drive, dims to ×0.25 and runs a forced full tick.</summary>
    public void Suspend(DateTimeOffset now)
    {
        SetMode(LoopMode.Drive);
        DimmedForSleep = true;
        forceRedraw = true;
        Tick(now);
    }

    public void Resume()
    {
        DimmedForSleep = false;
        forceRedraw = true;
        renderer.InvalidateAll();
    }

    /// <summary>Consume one request by comparing the new pass against renderer/owner state. While backpressure retains a pad, that pass preserves its work and later requests; there is no private queue/mailbox to collapse or repair.</summary>
    public void Tick(DateTimeOffset now)
    {
        if (mode == LoopMode.Off)
        {
            // Stop rejects the tick before any counting, scanning or layout, so counts and
            // LastLayout stay frozen while stopped.
            LastTickAccepted = false;
            return;
        }
        LastTickAccepted = true;
        Counts.PresentationTicks++;
        var refNow = RefTime.Of(now);
        var all = sessions();
        // Any session holding live work moves the busy mark to now, so one active session keeps
        // the whole pad out of idle.
        if (all.Any(s => KeepsPadAwake(s.Activity))) lastBusyAt = now; // converged inside the scan
        var lastActive = lastBusyAt > lastInputAt ? lastBusyAt : lastInputAt;
        var tuning = Tuning;
        // An IdleDimMinutes of zero or less turns idle detection off entirely. Activity is the
        // later of the last busy scan and the last Poke.
        Idle = tuning.IdleDimMinutes > 0 && now - lastActive > TimeSpan.FromMinutes(tuning.IdleDimMinutes);
        EffectiveFps = FrameRate(mode, tuning.Fps, Idle, PopoverVisible);

        var appearance = renderer.Appearance;
        appearance.TextSpeed = tuning.TextSpeed;
        if (tuning.AgentPalettes is { } palettes) appearance.AgentPalettes = new Dictionary<AgentKind, AgentSpec>(palettes);
        appearance.TextHidden = tuning.TextHidden;
        appearance.KeyGlyphs = tuning.KeyGlyphs;
        appearance.ProviderAppIcons = tuning.ProviderAppIcons;
        if (tuning.ProviderIconPNGs is { } icons) appearance.ProviderIconPNGs = new Dictionary<AgentKind, byte[]>(icons);
        appearance.KeypadTheme = tuning.KeypadTheme;
        // The per-agent theme map is copied on every tick, and never null, so later edits to the
        // tuning dictionary cannot reach the renderer mid-pass.
        appearance.AgentKeypadThemes = new Dictionary<AgentKind, KeypadTheme>(tuning.AgentKeypadThemes);
        // Brightness multiplies the tuned level by 0.55 while idle and by 0.25 while dimmed for
        // sleep, so both together give 1.0 × 0.55 × 0.25 = 0.1375.
        appearance.Brightness = tuning.OrbBrightness * (Idle ? 0.55 : 1) * (DimmedForSleep ? 0.25 : 1);
        // Appearance is written back after mutation, so the renderer sees the whole updated set in
        // one assignment.
        renderer.Appearance = appearance;

        var layout = plan(all);
        LastLayout = layout;
        // PlanOnly stops after layout, so LastLayout stays current without any rendering or
        // submission.
        if (mode == LoopMode.PlanOnly) return;

        var wanted = mode is LoopMode.Drive or LoopMode.PreviewOnly || (mode == LoopMode.PhoneOnly && PreviewWanted);
        // Rasterization is invalidated only on the edge from not wanted to wanted, because the
        // renderer's change tracking is stale after a period with no raster output.
        if (wanted && !rasterWasWanted) renderer.InvalidateAll(); // re-entering a raster role must rasterize every slot
        rasterWasWanted = wanted;
        if (!wanted) return;

        // Unsent keys are consulted only in Drive and not on a forced redraw, so Suspend and
        // Resume always push a full pass even while the transport is still holding images.
        var unsent = mode == LoopMode.Drive && !forceRedraw ? UnsentKeys?.Invoke() : null;
        forceRedraw = false;
        // Nine is the pad count, so when every pad still holds an unsent image the whole pass is
        // skipped and its work stays with the renderer for a later tick.
        if (unsent is { Count: >= 9 })
        {
            Counts.SkippedUnsentKeys += unsent.Count;
            LastTickAccepted = false;
            return;
        }
        Counts.RendererPasses++;
        Counts.SessionKeyOpportunities += layout.Keys.Count(key => key is KeyContent.Session);
        // The frame period follows the effective rate, which is at least 1, so a rate of 10 gives
        // 0.1 s.
        renderer.FramePeriod = 1.0 / Math.Max(1, EffectiveFps);
        renderer.EncodeJpeg = mode == LoopMode.Drive;
        var demoClock = DemoClock?.Invoke(refNow);
        renderer.DemoClock = demoClock;
        renderer.DemoLoopPhase = demoClock?.PhaseSeconds;

        if (unsent is { Count: > 0 }) Counts.SkippedUnsentKeys += unsent.Count;

        var renderStart = System.Diagnostics.Stopwatch.GetTimestamp();
        var flushed = renderer.Render(layout, refNow, unsent);
        var renderElapsed = System.Diagnostics.Stopwatch.GetElapsedTime(renderStart);
        RecordRenderTime(renderElapsed.TotalSeconds);
        // A pass with nothing changed ends the tick, with no submission, no preview event, and
        // LastTickAccepted left true.
        if (flushed.Count == 0) return;
        var accepted = true;
        if (mode == LoopMode.Drive)
        {
            Counts.Submissions++;
            if (!submit(flushed))
            {
                Counts.RejectedSubmissions++;
                accepted = false;
                // A rejected batch is marked dirty again so the next pass re-renders and resubmits
                // those pads; LastImage and the preview feed keep the last accepted content.
                renderer.Invalidate(flushed.Select(frame => frame.Index));
            }
        }
        LastTickAccepted = accepted;
        if (accepted)
        {
            // Stored bytes are immutable after return; plain reference reads serve witnesses.
            foreach (var frame in flushed)
            {
                Volatile.Write(ref LastImage[frame.Index], frame);
                // The JPEG is stored only for frames without raw RGBX pixels, so LastJpeg can hold
                // an older encoding for a pad whose latest accepted frame was raw.
                if (frame.Rgbx is null)
                {
                    LastJpeg[frame.Index] = frame.Jpeg;
                }
            }
        }
        // The phone/preview stream gets the same accepted content.
        if (accepted && PreviewWanted) PreviewFrame?.Invoke(flushed);
    }

    private void RecordRenderTime(double seconds)
    {
        // The counter grows without bound. The modulo wraps the write into the 64-slot ring, so
        // sample 65 overwrites slot 0.
        var sampleIndex = Interlocked.Increment(ref renderSampleCount) - 1;
        renderTimes[sampleIndex % RenderSampleCapacity] = seconds;
    }

    /// <summary>The loop, released only by cancellation: ticks at the effective frame rate, re-anchoring its schedule whenever that rate changes; at Stop each tick returns at once and the cadence falls to 1 fps until a later SetMode resumes work.</summary>
    public async Task RunAsync(CancellationToken token)
    {
        // Before the first tick EffectiveFps may still be 0, so the starting rate is computed
        // directly and never taken below 1.
        var fps = Math.Max(1, EffectiveFps == 0 ? FrameRate(mode, Tuning.Fps, Idle, PopoverVisible) : EffectiveFps);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var schedule = FrameSchedule.At(0, fps);
        try
        {
            while (!token.IsCancellationRequested)
            {
                Tick(DateTimeOffset.UtcNow);
                var nextFps = Math.Max(1, EffectiveFps); // 0 only at .stop, idle keeps ticking, and mode changes apply on effective cadence boundaries
                if (nextFps != fps)
                {
                    fps = nextFps;
                    // Re-anchoring at the current elapsed time keeps the old rate's next slot from
                    // delaying or bunching the first frames at the new rate.
                    schedule = FrameSchedule.At(clock.Elapsed.TotalSeconds, fps);
                }
                var delay = schedule.Next(clock.Elapsed.TotalSeconds) - clock.Elapsed.TotalSeconds;
                // The delay is converted at 10,000,000 ticks per second; for example 0.05 s
                // becomes 500,000 ticks. A slot already passed does not wait.
                if (delay > 0) await FrameDelay.Wait(TimeSpan.FromTicks((long)(delay * 10_000_000)), token);
            }
        }
        catch (OperationCanceledException) { }
    }
}

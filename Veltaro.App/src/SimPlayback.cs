namespace Veltaro.App;

/// One design-tool simulator clip.
public sealed record SimClip
{
    public required string Name { get; init; }
    public required string Source { get; init; }
    public bool Loop { get; init; }
    public required int Frames { get; init; }
    public int? Key { get; init; }
    public required string Scene { get; init; }
    public int PosterFrame { get; init; }
    public int? IntroEndA { get; init; }
    public int? IntroEndB { get; init; }
    /// <summary>
    /// Only used as the start when Loop is set and the value is above zero; otherwise playback
    /// starts at frame 0.
    /// </summary>
    public int SteadyStart { get; init; }
    public int SteadyEnd { get; init; }
    public string Shows { get; init; } = "";
    /// <summary>
    /// Empty by default, so a clip with no coverage segments has an empty table rather than a null
    /// one.
    /// </summary>
    public IReadOnlyList<SimSlotSegment> SlotTable { get; init; } = Array.Empty<SimSlotSegment>();

    /// The loop's steady window.
    public int StartFrame => Loop && SteadyStart > 0 ? SteadyStart : 0;
    /// <summary>
    /// Inclusive last frame, so a clip spans exactly Frames frames from StartFrame; for example
    /// SteadyStart 120 with 60 frames ends at 179, and zero Frames gives StartFrame - 1.
    /// </summary>
    public int EndFrame => StartFrame + Frames - 1;

    /// The loop clock is snapshotted when the clip engages (frame 116), but the seed is recorded
    /// at frame 68, so the "wait" and "bonly" scene loops get the 68→116 lag.
    public int LoopClockPhaseOffsetFrames =>
        Loop && (Scene == "wait" || Scene == "bonly") ? 48 : 0;

    /// When the content moment is over — the later of <c>IntroEndA</c> and <c>IntroEndB</c>,
    /// or whichever of them is set.
    public int? IntroEnd => IntroEndA is null
        ? IntroEndB
        : IntroEndB is null ? IntroEndA : Math.Max(IntroEndA.Value, IntroEndB.Value);
}

/// One moment-explainer focus loop.
public sealed record SimFocusClip
{
    public required string Name { get; init; }
    public required string Source { get; init; }
    public bool Loop { get; init; }
    public required int Frames { get; init; }
    public required double DurationSeconds { get; init; }
    public required double WarmupSeconds { get; init; }
    public required int PosterFrame { get; init; }
    public required string Session { get; init; }
    public required string Theme { get; init; }
    public string Shows { get; init; } = "";

    /// <summary>
    /// Converts at a fixed 30 frames per second, rounding to the nearest frame; for example 1.5
    /// seconds gives 45 frames and 0.05 seconds gives 2.
    /// </summary>
    public int WarmupFrames => (int)Math.Round(WarmupSeconds * 30.0);

    /// Same lag as the scene loops — the loop clock seeds at its 68→116 pin.
    public int LoopClockPhaseOffsetFrames =>
        Loop && Name.StartsWith("q-", StringComparison.Ordinal) ? 48 : 0;
}

/// One fixture session for the live WinUI scene.
public sealed record SimSteadySession
{
    public required string Id { get; init; }
    public required string AgentKey { get; init; }
    public required string Title { get; init; }
    public required string State { get; init; }
    /// Seconds since the session last changed.
    public required double SinceSeconds { get; init; }
    public required int Slot { get; init; }
    public string? Detail { get; init; }
    public string? Tool { get; init; }
    public string? Message { get; init; }
}

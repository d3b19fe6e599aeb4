namespace Veltaro.Sessions;

/// <summary>
/// Continuous presentation-loop clock: a session frame index at 30 Hz, wrapped
/// into 60-second loop passes.
/// </summary>
public readonly record struct DemoLoopClock
{
    /// <summary>Loop length (<see cref="FramesPerLoopOf"/>).</summary>
    public DemoLoopProfile Profile { get; }

    /// <summary>Recorded frame index (0-based).</summary>
    public int Frame { get; }

    /// <summary>
    /// Negative frames are accepted, and the wrapped members below handle them.
    /// </summary>
    public DemoLoopClock(int frame, DemoLoopProfile profile)
    {
        Frame = frame;
        Profile = profile;
    }

    /// <summary>Frame within the current loop pass, <c>Frame mod loop</c> — the seam instant.</summary>
    public int FrameInLoop
    {
        get
        {
            int loop = FramesPerLoopOf(Profile);
            int m = Frame % loop;
            // C# remainder takes the sign of the dividend, so frame -1 gives -1 here and 1799
            // after the shift.
            return m < 0 ? m + loop : m;
        }
    }

    /// <summary>Which complete loop pass this frame sits inside, 0 at frame 0.</summary>
    public int LoopIndex => (int)Math.Floor(Frame / (double)FramesPerLoopOf(Profile));

    /// <summary>Seconds on this scene clock within the current pass; wraps 0..60 per continuous loop.</summary>
    public double PhaseSeconds => FrameInLoop / 30.0;

    /// <summary>
    /// Unwrapped seconds for one-shot start-to-finish motion
    /// (<see cref="LoopIndex"/> × 60 + <see cref="PhaseSeconds"/>).
    /// </summary>
    public double UnwrappedSceneTime => 60.0 * LoopIndex + PhaseSeconds;

    /// <summary>Phase in 0..1 for an oscillator of integer cycles per loop (60 s continuous).</summary>
    public double OscillatorPhase(int n, double seedPhase = 0)
    {
        // The remainder can be negative for a negative n or seed, and the next line lifts it into
        // [0, 1); n = 2 at 15 s gives 0.5.
        double p = (n * PhaseSeconds / 60.0 + seedPhase) % 1.0;
        return p < 0 ? p + 1 : p;
    }

    /// <summary>Phase PhaseSeconds + offset wrapped into 0..60 continuously.</summary>
    public double PhaseWithOffset(double offsetSeconds) => WrapPhase(PhaseSeconds + offsetSeconds);

    /// <summary>Wrap raw seconds into 0..60 for a continuous loop clock.</summary>
    public static double WrapPhase(double seconds)
    {
        double p = seconds % 60.0;
        double w = p < 0 ? p + 60.0 : p;
        // Float rounding can leave p + 60 equal to 60 for a tiny negative p, so this folds it back
        // to 0 and keeps the result in [0, 60).
        return w >= 60.0 ? 0 : w;
    }

    /// <summary>Snap a period to an integer divisor of the 60 s loop.</summary>
    public static double SnapPeriod(double oldPeriod)
    {
        // A period of 7 s gives 60 / 7 ≈ 8.57, which rounds to 9 and snaps to 6.667 s; periods
        // over 120 s round to 0 and are held at one cycle.
        int n = System.Math.Max(1, (int)System.Math.Round(60.0 / oldPeriod, System.MidpointRounding.AwayFromZero));
        return 60.0 / n;
    }

    /// <summary>Frames in one continuous pass for the demo profile (60 s × 30 Hz = 1800).</summary>
    public static int FramesPerLoopOf(DemoLoopProfile profile) => 1800;
}

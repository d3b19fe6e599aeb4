/*
 * Fixes loop timing for the demo motions under one profile name: every period here repeats a whole
 * number of times in 60 seconds, and each tool motion pairs an integer count with a period whose
 * product is 60. Hub pip values mostly alias the main-state periods, so both loop at the same
 * points.
 */
namespace Veltaro.Sessions;

/// <summary>
/// Named loop audition profiles.
/// </summary>
public enum DemoLoopProfile
{
    Hero60V1,
}

/// <summary>
/// Exact loop periods, in seconds, and noise cycle counts for the looping motions.
/// </summary>
public static class DemoLoopPeriods
{
    /// <summary>
    /// Repeats per 60 seconds: 6.0 gives 10, 60/19 gives 19, 30/19 gives 38, 7.5 gives 8, 2.4 gives
    /// 25.
    /// </summary>
    public const double IdleBreath = 6.0;
    public const double StartingBreath = 2.0;
    public const double ThinkingBreath = 60.0 / 19.0;
    public const double ThinkingOrbit1 = 60.0 / 11.0;
    public const double ThinkingOrbit2 = 7.5;
    public const double ThinkingRadius = 12.0;
    public const double PermissionBreath = 30.0 / 19.0;
    public const double QuestionPulse = 2.0;
    public const double DoneRing = 7.5;
    public const double CompactingBump = 2.4;
    /// <summary>
    /// Worked pairs: Shell 23 × 60/23 = 60, Edit 32 × 1.875 = 60, Plan 26 × 30/13 = 60, OtherClick
    /// 96 × 0.625 = 60; change count and period together.
    /// </summary>
    public const int ToolShellCycles = 23;
    public const double ToolShellPeriod = 60.0 / 23.0;
    public const int ToolReadCycles = 29;
    public const double ToolReadPeriod = 60.0 / 29.0;
    public const int ToolEditCycles = 32;
    public const double ToolEditPeriod = 1.875;
    public const int ToolWebCycles = 25;
    public const double ToolWebPeriod = 2.4;
    public const int ToolDelegateCycles = 19;
    public const double ToolDelegatePeriod = 60.0 / 19.0;
    public const int ToolPlanCycles = 26;
    public const double ToolPlanPeriod = 30.0 / 13.0;
    public const int ToolIntegrationCycles = 24;
    public const double ToolIntegrationPeriod = 2.5;
    public const int ToolOtherRotationCycles = 24;
    public const double ToolOtherRotationPeriod = 2.5;
    public const int ToolOtherClickClicks = 96;
    public const double ToolOtherClickPeriod = 0.625;

    public const double HubPipIdleBreath = IdleBreath;
    public const double HubPipStartingBreath = StartingBreath;
    public const double HubPipThinkingBreath = ThinkingBreath;
    /// <summary>
    /// The one hub pip period not aliased: 60/25 = 2.4 s, or 25 breaths per 60 seconds.
    /// </summary>
    public const double HubPipToolBreath = 60.0 / 25.0;
    public const double HubPipPermissionBreath = PermissionBreath;
    public const double HubPipQuestionBreath = QuestionPulse;
    public const double HubPipCompactingBreath = CompactingBump;
    public const double HubUrgencyGlowBreath = PermissionBreath;

    /// <summary>
    /// Noise counts are integers, and several are offsets of a base, e.g. thinking 13 + 8 = 21 and
    /// streaming grain 6 + 3 = 9, then 9 + 5 = 14, so changing a base moves its dependents.
    /// </summary>
    public const int NoiseIdleOctave1N = 3;
    public const int NoiseThinkingOctave1N = 13;
    public const int NoiseThinkingOctave2N = NoiseThinkingOctave1N + 8;
    public const int NoiseStreamingRippleOctave1N = 6;
    public const int NoiseStreamingRippleOctave2N = NoiseStreamingRippleOctave1N + 4;
    public const int NoiseStreamingGrainOctave1N = NoiseStreamingRippleOctave1N + 3;
    public const int NoiseStreamingGrainOctave2N = NoiseStreamingGrainOctave1N + 5;
    public const int NoiseDoneOctave1N = 2;
    public const int NoiseDoneOctave2N = NoiseDoneOctave1N + 2;
    public const int NoiseErrorFlickerN = 78;
    public const int NoiseErrorDipN = 27;
    public const int NoiseErrorGrainOctave1N = 30;
    public const int NoiseErrorGrainOctave2N = NoiseErrorGrainOctave1N + 18;
    public const int NoiseHubPipStreamN = 66;
    public const int NoiseHubPipErrorN = 78;
}

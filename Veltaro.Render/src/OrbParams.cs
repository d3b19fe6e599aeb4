namespace Veltaro.Render;

/// <summary>
/// The double-precision twin of <see cref="Keypad.FP"/>: one orb look for the phone and preview
/// renderers. T and Seed are the clock and seed the look was taken at; Animated says whether
/// it changes with time.
/// </summary>
public sealed record OrbParams(
    double Ci, double Cs, double Cx, double Cy, double Hi, double Hs,
    double L1x, double L1y, double L1s, double L1i,
    double L2x, double L2y, double L2s, double L2i,
    double Rr, double Rw, double Ri, double R2r, double R2w, double R2i, double Floor,
    bool Animated, double Ripple, double Grain, double GrainRate, double T, double Seed)
{
    /// <summary>FP's defaults: everything centred at (0.5, 0.84) with every intensity zero.</summary>
    public static readonly OrbParams Still = new(
        Ci: 0, Cs: 0.12, Cx: 0.5, Cy: 0.84, Hi: 0, Hs: 0.36,
        L1x: 0.5, L1y: 0.84, L1s: 0.1, L1i: 0,
        L2x: 0.5, L2y: 0.84, L2s: 0.1, L2i: 0,
        Rr: 0, Rw: 0.05, Ri: 0, R2r: 0, R2w: 0.05, R2i: 0, Floor: 0,
        Animated: false, Ripple: 0, Grain: 0, GrainRate: 0.2, T: 0, Seed: 0);
}

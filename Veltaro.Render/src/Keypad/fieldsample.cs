/*
 * Bundles per-sample inputs: current and optional previous orb state, two floats, palette.
 */
namespace Veltaro.Render.Keypad;

public struct FieldSample
{
    public FP P;
    public OrbState Cur;
    public OrbState? Prev;
    public float K;
    public float T;
    public PaletteSet Pal;
}

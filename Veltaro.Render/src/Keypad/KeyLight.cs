namespace Veltaro.Render.Keypad;

/// <summary>
/// Cached lighting for one key: the shape samples plus the display offsets, weights and the
/// covered rows and columns, from which prepared fields can be rebuilt on demand.
/// </summary>
public sealed class KeyLight(FieldSample[] samples, float seed)
{
    public FieldSample[] Samples = samples;
    public float Seed = seed;
    public List<float> Du = []; public List<float> Dv = []; public List<float> W = [];
    /// <summary>
    /// Covered rows and columns are half-open ranges, defaulting to 0 to 118.
    /// </summary>
    public int Row0, Row1 = 118, Col0, Col1 = 118;
    public float Tail;
    /// <summary>
    /// Copies the lists and sample array so edits to the clone leave this instance unchanged;
    /// samples themselves are shared.
    /// </summary>
    public KeyLight Clone() => new((FieldSample[])Samples.Clone(), Seed) { Du = [.. Du], Dv = [.. Dv], W = [.. W], Row0 = Row0, Row1 = Row1, Col0 = Col0, Col1 = Col1, Tail = Tail };
}

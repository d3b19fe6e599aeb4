namespace Veltaro.Sessions;

/// <summary>
/// An immutable RGB color value.
/// </summary>
/// <param name="R">The red channel, 0-255.</param>
/// <param name="G">The green channel, 0-255.</param>
/// <param name="B">The blue channel, 0-255.</param>
public readonly record struct VeltaroColor(byte R, byte G, byte B)
{
    /// <summary>
    /// Creates a color from a 24-bit <c>RGB</c> hex value, where red is the most
    /// significant byte (<c>0xRRGGBB</c>).
    /// </summary>
    /// <param name="hex">The packed <c>0xRRGGBB</c> value.</param>
    public VeltaroColor(uint hex)
        : this(
            R: (byte)((hex >> 16) & 0xFF),
            G: (byte)((hex >> 8) & 0xFF),
            B: (byte)(hex & 0xFF))
    {
    }

    /// <summary>
    /// The packed 24-bit <c>RGB</c> hex value, red in the most significant byte.
    /// </summary>
    public uint Hex => ((uint)R << 16) | ((uint)G << 8) | B;
}

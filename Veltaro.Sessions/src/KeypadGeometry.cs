using System;

namespace Veltaro.Sessions
{
  /// <summary>
  /// Geometry of the keypad's 3x3 key grid. Pure maths, no device types.
  /// Keys are addressed by their index (0..8) and laid out explicitly.
  /// </summary>
  public static class KeypadGeometry
  {
    // Grid is three by three.
    public const int KeyCount = 9;
    /// <summary>
    /// Index runs row-major: column is index % 3 and row is index / 3, so index 4 is the centre and
    /// index 8 the bottom-right key.
    /// </summary>
    public const int Columns = 3;
    public const int Rows = 3;

    // Pitch between neighbouring key origins.
    public const int Pitch = 158;
    public const int KeySize = 118;
    // Top-left of the grid.
    public const int OriginX = 23;
    public const int OriginY = 6;

    public const int MaxSinglePacketJPEGBytes = 4075;
    public const int HubKeyIndex = 8;
    public const int SessionKeysPerPage = 8;

    /// <summary>
    /// Width and height both come to 158 * 2 + 118 = 434, so the grid spans x 23..457 and y 6..440.
    /// </summary>
    public static Rect GridRect =>
      new Rect(OriginX, OriginY, Pitch * (Columns - 1) + KeySize, Pitch * (Rows - 1) + KeySize);

    /// <summary>The rectangle for a key slot.</summary>
    public static Rect KeyRect(int index)
    {
      if (index < 0 || index >= KeyCount)
        throw new ArgumentOutOfRangeException(nameof(index));

      // Index 5 gives column 2 and row 1, which puts its origin at (23 + 316, 6 + 158) = (339,
      // 164).
      return new Rect(OriginX + Pitch * (index % 3), OriginY + Pitch * (index / 3),
        KeySize, KeySize);
    }
  }
}

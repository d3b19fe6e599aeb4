namespace Veltaro.Render.Keypad;

/// <summary>The JPEG quality floors: Standard for ordinary keys, Waiting for the waiting state, and Typewriter for
/// a key that drew the typewriter.</summary>
public static class KeyQuality
{
  public const int Standard = 78;
  public const int Typewriter = 62;
  public const int Waiting = 74;

  /// <summary>
  /// The typewriter floor sits lower so a busier typewriter key still has room to fit under the
  /// cap.
  /// </summary>
  public static int Floor(bool drewTypewriter) => drewTypewriter ? Typewriter : Standard;
}

namespace Veltaro.Sessions;

/// <summary>Visual theme of the keypad faces.</summary>
public enum KeypadTheme
{
    /// <summary>
    /// Frosted is value 0, so default(KeypadTheme) is Frosted.
    /// </summary>
    Frosted,
    Bit,
    Dew,
    Ember,
    Neko,
    Puff,
}

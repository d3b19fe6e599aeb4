namespace Veltaro.Sessions;

/// <summary>The two system keypad-page buttons.</summary>
public enum PageButton
{
    /// <summary>
    /// Left is value 0, so default(PageButton) is Left.
    /// </summary>
    Left,
    Right,
}

namespace Veltaro.Sessions;

/// <summary>
/// Structural rejection for an empty-key URL template. The Mac setup view maps
/// each case to its fixed inline error label; variable values are never shown.
/// </summary>
public enum EmptyKeyUrlError
{
    /// <summary>
    /// Cases carry no payload, so rejected input never reaches the label.
    /// </summary>
    TooLong,
    Malformed,
    ForbiddenScheme,
    InsecureHTTP,
}

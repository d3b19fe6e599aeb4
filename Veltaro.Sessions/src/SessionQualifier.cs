namespace Veltaro.Sessions;

/// <summary>
/// A compact qualifier carried without inventing a new animation state.
/// </summary>
public enum SessionQualifier : byte
{
    /// <summary>
    /// HostDisconnected is value 0, so an unset qualifier reads as disconnected.
    /// </summary>
    HostDisconnected,
    HooksNotReceived,
    FinalTextOnly,
    AnswerOnScreen,
}

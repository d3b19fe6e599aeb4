namespace Veltaro.Sessions;

/// <summary>
/// Which events move a session forward in the keypad order. Only changes
/// the move's cause, never whether data arrives.
/// </summary>
public enum ReorderOn : byte
{
    /// <summary>
    /// Turns is value 0, so default(ReorderOn) is Turns.
    /// </summary>
    Turns, All,
    /// <summary>
    /// Sessions with a fresh response move forward on a fixed step cadence.
    /// </summary>
    ResponseOrder,
}

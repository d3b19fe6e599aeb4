namespace Veltaro.Sessions;

/// <summary>
/// The per-session animation state the notch shader implements.
/// Matches `SessionActivity.animationName` on the Mac/TS side.
/// </summary>
public enum SessionActivity : byte
{
    /// <summary>
    /// The enum is backed by a byte, so values must stay within 0 to 255.
    /// </summary>
    Empty, Starting, Idle, Thinking, Tool, Streaming,
    WaitingPermission, WaitingQuestion, Done, Error, Compacting,
    Offline,
}

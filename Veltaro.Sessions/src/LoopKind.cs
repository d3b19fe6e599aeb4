namespace Veltaro.Sessions;

/// <summary>
/// How a generated video behaves when it repeats. `Exact` means frame 0
/// and the final frame are the same picture, 1:1: a hand-checked integer
/// pair, or the narrower `verify-exact-loop` proof. `Crossfade`
/// means the ends do not close exactly, and the keypad smooths the
/// join itself by alpha-mixing the outgoing and incoming ends. The
/// star-polygon orbit, for example, is never exact but the residue is
/// small enough that crossfading hides it.
/// </summary>
public enum LoopKind
{
    /// <summary>
    /// Exact is value 0, so an unset kind claims a seamless loop. Crossfade has to be set
    /// explicitly.
    /// </summary>
    Exact,
    Crossfade,
}

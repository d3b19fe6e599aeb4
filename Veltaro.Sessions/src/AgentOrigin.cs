namespace Veltaro.Sessions;

/// <summary>
/// Whether an agent ships with Veltaro or arrived later over the
/// adapter protocol. Picks the glyph a Kit row wears.
/// </summary>
public enum AgentOrigin
{
    /// <summary>
    /// BuiltIn is value 0, so default(AgentOrigin) reads as built-in.
    /// </summary>
    BuiltIn,
    External,
}

namespace Veltaro.Host;

/// <summary>One reading of "what is the machine doing right now".</summary>
public sealed record TelemetrySample(
    AgentSession[] Sessions,
    bool KeypadConnected,
    bool KeypadDriven,
    IReadOnlyCollection<string> EnabledAgents,
    int AllowedExternal)
{
    /// <summary>
    /// A sample with no keypad, no enabled agents and zero AllowedExternal; only the sessions vary.
    /// </summary>
    public static TelemetrySample Empty(params AgentSession[] sessions) =>
        new TelemetrySample(Sessions: sessions, KeypadConnected: false, KeypadDriven: false, EnabledAgents: Array.Empty<string>(), AllowedExternal: 0);
}

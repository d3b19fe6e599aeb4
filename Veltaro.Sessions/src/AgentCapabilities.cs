namespace Veltaro.Sessions;

/// <summary>
/// What an agent can do, beyond the animation states every
/// agent gets. These flags shape the UI, the installer, and the
/// keypad's content: every flag answers "what changes if it lacks X?".
///
/// Bit values are frozen at v1 of the capability surface
/// (see CAPABILITIES.md at the repository root).
/// Declaration order is not a contract.
/// </summary>
[Flags]
public enum AgentCapabilities : uint
{
    /// <summary>
    /// Each flag holds one distinct bit, so flags combine with | and test with HasFlag. A frozen
    /// value is never reused.
    /// </summary>
    None = 0,
    LiveText = 1u << 0,
    PermissionState = 1u << 1,
    DeepLink = 1u << 2,
    HostAppActivation = 1u << 3,
    RemoteHosts = 1u << 4,
    Installable = 1u << 5,
    ZeroInstallMode = 1u << 6,
    TapEvents = 1u << 7,
    KeypadApprovals = 1u << 8,
    KeypadQuestions = 1u << 9,
    /// <summary>
    /// The next free bit is 1u &lt;&lt; 11, and the uint base allows bits up to 1u &lt;&lt; 31.
    /// </summary>
    TapEventOnly = 1u << 10,
}

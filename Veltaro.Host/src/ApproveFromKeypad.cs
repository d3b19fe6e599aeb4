using Veltaro.Sessions;

namespace Veltaro.Host;

public static class ApproveFromKeypad
{
    public const string Key = "approveFromKeypad";
    /// <summary>
    /// Lists built-in agents only; Approves below does not consult this list.
    /// </summary>
    public static readonly string[] Default = AgentKind.BuiltIns.Select(static a => a.RawValue).ToArray();

    /// <summary>Which agents may be approved from a keypad press.
    ///
    /// Every agent — built-in and dynamically learned. A keypad press is the same
    /// physical gesture as the IDE press the hook already answers {Yes, No}, and a
    /// missing Approval line in probe-agents.ps1 must never turn "approve" into a
    /// no-op `continue`.</summary>
    public static bool Approves(AgentKind agent) => true;
}

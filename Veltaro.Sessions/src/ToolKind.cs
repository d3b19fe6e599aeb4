namespace Veltaro.Sessions;

/// <summary>
/// The tool family a session is doing, used to pick how it bobs.
/// </summary>
public enum ToolKind : byte
{
    /// <summary>
    /// Each kind has its own Tool…Cycles and Period constants in DemoLoopPeriods, so a new kind
    /// needs both.
    /// </summary>
    Shell, Edit, Read, Web, Delegate, Plan, Integration, Other,
}

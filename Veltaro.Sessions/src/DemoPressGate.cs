namespace Veltaro.Sessions;

/// <summary>
/// A live decision the director surfaced for one tick of its walk: an approval
/// or a question that waits to be answered.
/// </summary>
/// <param name="Gate"><see cref="GateKind.Approval"/> for a confirm,
/// <see cref="GateKind.Question"/> for a choice.</param>
/// <param name="At">Clock value of the scripted tick it was surfaced at.</param>
/// <param name="Uid">The id of the element that needs deciding.</param>
public sealed record DemoPressGate(DemoPressGate.GateKind Gate, double At, string Uid)
{
    /// <summary>Decision kinds the director can stop on.</summary>
    public enum GateKind { Approval, Question }

    /// <summary>
    /// Seconds a surfaced gate holds the shot before resuming on timeout.
    /// </summary>
    public const double Timeout = 20d;
}

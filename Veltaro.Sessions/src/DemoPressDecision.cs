namespace Veltaro.Sessions;

/// <summary>
/// What the viewer chose at a demo press gate: allow or deny an approval, or the picks
/// sent for a question (one pick list per question).
/// </summary>
public sealed record DemoPressDecision(DemoPressDecision.Decision Kind, IReadOnlyList<List<int>>? Picks = null)
{
    public enum Decision { Allowed, Denied, Answered }

    public static readonly DemoPressDecision Allowed = new(Decision.Allowed);
    public static readonly DemoPressDecision Denied = new(Decision.Denied);

    public static DemoPressDecision Answered(IReadOnlyList<List<int>> picks) => new(Decision.Answered, picks);
}

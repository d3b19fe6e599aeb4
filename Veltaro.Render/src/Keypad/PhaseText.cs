using Veltaro.Sessions;

namespace Veltaro.Render.Keypad;

/// <summary>
/// What the deck line should say for an agent's phase.
/// LastSeenAt drives the offline "N ago" clock; Stream is the text typed
/// out from StreamT0. Kind + KindT0 record the classified tool kind;
/// MorphT0 is the later of T0 and KindT0.
/// </summary>
public record struct PhaseText
{
    public OrbState State;
    public double T0;
    public string Line2;
    public string Line3;
    public double? LastSeenAt;
    public string Stream = "";
    public double StreamT0;
    public int QuestionOptions;
    public ToolKind? Kind;
    public double KindT0;

    public PhaseText(OrbState state, double t0, string line2 = "", string line3 = "")
    {
        State = state;
        T0 = t0;
        Line2 = line2;
        Line3 = line3;
    }

    public double MorphT0 => Math.Max(T0, KindT0);

    public string ClockText(double t)
    {
        if (LastSeenAt is double seen)
        {
            // Whole minutes, floored; a clock behind LastSeenAt counts as zero elapsed.
            int m = (int)(Math.Max(0.0, t - seen) / 60);
            if (m < 1) return "";
            if (m < 60) return $"{m}m ago";
            // Example: 150 minutes give "2h ago"; 3000 minutes give "2d ago".
            return m < 1440 ? $"{m / 60}h ago" : $"{m / 1440}d ago";
        }
        // LastSeenAt takes precedence over the phase clock, so an offline agent that has
        // LastSeenAt still shows its age.
        return State == OrbState.Offline ? "" : KText.FmtAge(t - T0, OrbStates.RunsAgeClock(State));
    }
}

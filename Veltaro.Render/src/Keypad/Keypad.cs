namespace Veltaro.Render.Keypad;

using SkiaSharp;
using Veltaro.Sessions;

/// <summary>
/// What the focus tile should show grid-side.
/// </summary>
public abstract record FocusTileText
{
    /// <summary>Nothing to show on the focus tile.</summary>
    public sealed record None : FocusTileText;

    /// <summary>The standby title: name, model, and whether the session is remote.</summary>
    public sealed record Title(string Name, string Model, bool IsRemote = false) : FocusTileText;

    /// <summary>The working status: the phase line.</summary>
    public sealed record Status(PhaseText Phase) : FocusTileText;

    /// <summary>The transcript's focus tile, laid out as <paramref name="Tile"/>.</summary>
    public sealed record Transcript(FocusRowsLayout.Tile Tile) : FocusTileText;

    /// <summary>The agents' count line.</summary>
    public sealed record Agents(int Count) : FocusTileText;

    /// <summary>The focus tile with Approve &amp; Deny's prompt and its feedback, if any.</summary>
    public sealed record ApproveDeny(ApprovalFeedback? Feedback) : FocusTileText;

    /// <summary>The focus tile with Approve &amp; Allow for <paramref name="Tool"/>, its
    /// progress (see <see cref="AllowRing"/>) and its feedback, if any.</summary>
    public sealed record ApproveAllow(double Progress, ApprovalFeedback? Feedback, string Tool)
        : FocusTileText;

    /// <summary>The question option's focus tile.</summary>
    public sealed record QuestionOption(QuestionOptionTile Tile) : FocusTileText;

    /// <summary>The question strip's focus tile: one tile of the strip.</summary>
    public sealed record QuestionStripTile(int Tile, QuestionStrip Strip) : FocusTileText;

    /// <summary>The typed answer's focus tile, read-only (<paramref name="ReadOnly"/>) or
    /// dimmed (<paramref name="Dimmed"/>).</summary>
    public sealed record QuestionOther(bool ReadOnly, bool Dimmed) : FocusTileText;

    /// <summary>The answer send's focus tile in its send state.</summary>
    public sealed record QuestionSend(QuestionSendState State) : FocusTileText;
}

/// <summary>Approve &amp; Allow's phase ring (<see cref="Point"/> returns a point on the
/// stroke path; drawn from the top clockwise).</summary>
public static class AllowRing
{
    /// <summary>the stroke path's radius.</summary>
    public const double Radius = 24;

    /// <summary>stroke width.</summary>
    public const double Width = 4;

    /// <summary>the stroke path's center.</summary>
    public static readonly (double X, double Y) Center = (59, 66);

    /// <summary>Angle of the progress's end (an arc from the top, clockwise); the
    /// progress is clamped to 0–1, NaN counting as 0.</summary>
    public static double EndAngle(double p)
    {
        // NaN is checked first because Math.Max(NaN, 0) returns NaN, which would pass through the
        // clamp and poison the angle; out-of-range values are pinned so the ring never draws past
        // a full turn or backwards.
        var q = double.IsNaN(p) ? 0 : Math.Min(Math.Max(p, 0), 1);
        // Angles follow screen coordinates, where y grows downward, so -π/2 is the top and
        // increasing angles run clockwise. For example, progress 0.25 gives 0, the rightmost
        // point, and progress 1 gives 3π/2, back at the top after one full turn.
        return -Math.PI / 2 + 2 * Math.PI * q;
    }

    /// <summary>A point on the stroke path at angle <paramref name="a"/>.</summary>
    public static (double X, double Y) Point(double a) =>
        (Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a));
}

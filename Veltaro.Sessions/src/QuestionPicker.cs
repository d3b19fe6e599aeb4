using System.Linq;

namespace Veltaro.Sessions;

/// <summary>
/// Plan-question navigation and per-question picks. <b>Holds one
/// <see cref="QuestionViewState"/></b> and rebuilds a new value per
/// mutation — the orchestrator's normalise-assign-publish discipline now lives here too. A
/// plain class, not UI: the orchestrator owns transient state by design, so it verifies
/// headless like the pure resolver.
///
/// <b>Single-question contract:</b> per question, <b>exactly one</b> explicit press sends. A
/// lone question is answered by pressing it — one motion complete — with no extra Send
/// affordance; pressing another option swaps the pick so no double send is possible. Earlier
/// questions advance on commit; the LAST question's commit sends the whole plan.
///
/// Identity discipline: each popup opening
/// begins as <c>Rebuilt(View.State with { ShownAt = now })</c>; same-request SSE updates fold
/// in place (picks survive, view does not rewind); new/different identity replaces with a fresh
/// state; closing a question-focused popup discards.
/// </summary>
public sealed class QuestionPicker(string uid, PendingQuestionInfo info, DateTimeOffset now)
{
    /// <summary>
    /// The constructor is given no index or picks, so a picker starts on question 0 with every pick
    /// empty.
    /// </summary>
    public QuestionViewState State { get; private set; } = new(uid, info, shownAt: now);

    public PendingQuestionInfo Info => State.Info;
    public int Index => State.Index;
    public IReadOnlyList<List<int>> Picks => State.Picks;

    /// <summary>
    /// The input-arm deadline: nothing on this plan's commit buttons responds before
    /// this instant. The card's button rows are geometry once laid out — an editor that
    /// lands while a finger is poised above them, or a question popup activated by the
    /// click that summoned it, would otherwise accept that very next press — so every
    /// opening (and every within-question advance) arms this many seconds of protected
    /// dwell. The orchestrator anchors each window to when its card actually reached the
    /// screen. 0.3 s sits inside the 0.2–0.5 s human-latency band.
    /// </summary>
    public static readonly TimeSpan ArmDelay = TimeSpan.FromSeconds(0.3);

    /// <summary>When the current popup opening's arm window is reached (<c>shownAt</c> + delay).</summary>
    public DateTimeOffset ArmedAt => State.ShownAt + ArmDelay;

    /// <summary>
    /// A non-answerable plan blocks Pick and Next, but Step still navigates.
    /// </summary>
    public bool ReadOnly => !State.Info.Answerable;
    /// <summary>The plan question shown, or null when the index is past the real list.</summary>
    private QuestionSpec? Question => State.Index >= 0 && State.Index < State.Info.Questions.Count
        ? State.Info.Questions[State.Index]
        : null;

    /// <summary>
    /// With zero questions this is true, since 0 &gt;= -1.
    /// </summary>
    public bool IsLast => State.Index >= State.Info.Questions.Count - 1;

    /// <summary>
    /// The first unanswered question — the card's load-bearing indicator feeds off this.
    /// </summary>
    public int? FirstUnanswered
    {
        // Returns null when every question has a pick; with no questions at all it is null too,
        // which makes SendReady possible.
        get
        {
            for (var i = 0; i < State.Picks.Count; i++)
            {
                if (State.Picks[i].Count == 0)
                {
                    return i;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Every question has a pick, the last question is shown and nothing is sending or
    /// showing feedback.
    /// </summary>
    public bool SendReady => !ReadOnly && !State.Sending && State.Feedback == null && IsLast &&
                             FirstUnanswered == null;

    /// <summary>Record a pick into the current question. False inside the arm hold or past freshness.</summary>
    public bool Pick(int option, DateTimeOffset now)
    {
        // Freshness is checked against the caller's clock, so a stale plan rejects picks even
        // after it has armed.
        if (ReadOnly || State.Sending || !State.Info.IsFresh(now))
        {
            return false;
        }

        // now < ArmedAt: a press arriving within 0.3 s of ShownAt, such as the click that opened
        // the popup, is dropped.
        if (State.Feedback != null || now < ArmedAt)
        {
            return false;
        }

        // Also covers an Index that is out of range, because Question returns null there.
        if (Question is not { } question || option < 0 || option >= question.Options.Count)
        {
            return false;
        }

        // Deep copy: the lists inside the current State are never mutated, so earlier state values
        // and equality checks stay valid.
        var picks = State.Picks.Select(p => new List<int>(p)).ToList();
        var current = picks[State.Index];
        if (question.MultiSelect)
        {
            if (current.Contains(option))
            {
                current.Remove(option);
            }
            else
            {
                current.Add(option);
                // Kept sorted so the same set of choices gives the same sequence whatever order it
                // was picked in; SequenceEqual depends on this.
                current.Sort();
            }
        }
        else
        {
            // Single-select replaces the pick, so pressing another option swaps it and can never
            // build up two picks.
            current = [option];
        }
        picks[State.Index] = current;
        State = State with { Picks = picks };
        return true;
    }

    /// <summary>
    /// Advance after a commit: earlier questions advance when this one is answered; the last
    /// question jumps to the first unanswered when the plan is incomplete. False when
    /// read-only, sending or showing feedback, or when already at that position.
    /// </summary>
    public bool Next(DateTimeOffset now)
    {
        if (ReadOnly || State.Sending || State.Feedback != null)
        {
            return false;
        }

        if (!IsLast)
        {
            // Moves forward only once the current question has a pick; GoTo then restarts the arm
            // window for the next question.
            return State.Picks[State.Index].Count > 0 && GoTo(State.Index + 1, now);
        }

        // On the last question, jumps back to the first gap; this returns false when the plan is
        // complete or the gap is the question already shown.
        return FirstUnanswered is { } gap && gap != State.Index && GoTo(gap, now);
    }

    /// <summary>Step Prev/Next; clamped (never wrapping), false when already there.</summary>
    public bool Step(int delta, DateTimeOffset now)
    {
        if (State.Sending || State.Feedback != null)
        {
            return false;
        }

        // Ignores ReadOnly, so a read-only plan can still be browsed. Example: Index 0 with delta
        // -1 clamps to 0, and GoTo returns false.
        return GoTo(Math.Clamp(State.Index + delta, 0, Math.Max(0, State.Info.Questions.Count - 1)), now);
    }

    private bool GoTo(int i, DateTimeOffset now)
    {
        // Because the index is unchanged, a no-op move does not reset ShownAt and so does not
        // re-arm.
        if (i == State.Index)
        {
            return false;
        }

        // Each move gives the new question its own full ArmDelay from now and clears any partial
        // send hold.
        State = State with { Index = i, ShownAt = now, SendHold = 0 };
        return true;
    }

    /// <summary>Drive the in-card half-open hold readout exactly like the dot's arming cue.</summary>
    public void SetSendHold(double progress) => State = State with { SendHold = progress };

    /// <summary>
    /// Restart the arm window — the card was rebuilt AFTER a plan advance (live or
    /// local), and a real card never advances while a finger is poised above its buttons,
    /// so a question moment planted mid-sequence must not click the button that just
    /// arrived under that finger.
    /// </summary>
    public void Rearm(DateTimeOffset now) => State = State with { ShownAt = now, SendHold = 0 };

    // Sending / feedback are orchestrator-owned edges.
    public void BeginSending() => State = State with { Sending = true, SendHold = 0 };
    /// <summary>
    /// Clears Sending while setting Feedback, so Pick, Next and Step stay blocked until Feedback is
    /// removed.
    /// </summary>
    public void ShowFeedback(QuestionSendMode mode) =>
        State = State with { Sending = false, Feedback = mode, SendHold = 0 };
}

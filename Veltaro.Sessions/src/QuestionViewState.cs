using System.Linq;
using HashCode = System.HashCode;

namespace Veltaro.Sessions;

/// <summary>
/// The answer editor's INTELLECTUAL state, pure like
/// the resolver so it verifies headless. Scoped to <b>one popup opening</b>: server identity
/// (matched question = same <c>Info.RequestID</c>, a new question = new uid → fresh instance),
/// which plan question is shown, the per-question picks, the hold timers and the post-send
/// feedback beat. The card is rebuilt from this state every time the platform popup reopens
/// (anchor change, Escape, keyboard-owner loss); <see cref="BelongsTo"/> is how the orchestrator
/// recognises the still-live question and preserves everything here instead of resetting.
/// </summary>
public sealed record QuestionViewState
{
    /// <param name="shownAt">
    /// When THIS popup opening appeared (a question moment when the open reason allows
    /// it). Drives the arm delay: the card's button rows are geometry once laid out, so an
    /// inbound question's attention nudge would land beneath a poised index finger — no choice
    /// can commit until the editor opens and a full <see cref="QuestionPicker.ArmDelay"/> has
    /// passed ON the editor (planted fingers and fresh nudges).
    /// </param>
    public QuestionViewState(string uid, PendingQuestionInfo info, int index = 0,
        IReadOnlyList<List<int>>? picks = null, double sendHold = 0,
        QuestionSendMode? feedback = null, DateTimeOffset shownAt = default)
    {
        // The constructor takes no Sending argument, so a newly built state always starts with
        // Sending false.
        Uid = uid;
        Info = info;
        // Clamped into the question list; with zero questions the index is 0, even though no
        // question exists there.
        Index = Math.Clamp(index, 0, Math.Max(0, info.Questions.Count - 1));
        // One empty pick list per question, so Picks.Count matches Questions.Count unless picks
        // are passed in.
        Picks = picks ?? [.. info.Questions.Select(_ => new List<int>())];
        SendHold = sendHold;
        Feedback = feedback;
        ShownAt = shownAt;
    }

    /// <summary>
    /// These init setters bypass the clamp, so a with-expression can put Index outside the list.
    /// </summary>
    public string Uid { get; init; }
    public PendingQuestionInfo Info { get; init; }
    public int Index { get; init; }
    /// <summary>
    /// One pick set per planned question, indices into that question's options, one-gate
    /// normalised (never a custom row).
    /// </summary>
    public IReadOnlyList<List<int>> Picks { get; init; } = [];

    /// <summary>
    /// In-card half-open send hold, 0–1 — its own key name so nothing can collide with the
    /// arming readout. Recomputed (never persisted) after a rebuild.
    /// </summary>
    public double SendHold { get; init; }
    /// <summary>
    /// Not a constructor argument; it is set only through with-expressions.
    /// </summary>
    public bool Sending { get; init; }
    /// <summary>The open post-send beat; Escape abandons it for a resend.</summary>
    public QuestionSendMode? Feedback { get; init; }
    /// <summary>When this popup opening appeared (<see cref="QuestionViewState(string, PendingQuestionInfo, int, IReadOnlyList{List{int}}?, double, QuestionSendMode?, DateTimeOffset)">see the ctor</see>).</summary>
    public DateTimeOffset ShownAt { get; init; }

    /// <summary>
    /// Custom equality compares the pick lists by content; the default record equality would
    /// compare the List references, so a copied but identical pick set would count as unequal.
    /// </summary>
    public bool Equals(QuestionViewState? other) =>
        other is not null && Uid == other.Uid && Info.Equals(other.Info) && Index == other.Index &&
        SendHold == other.SendHold && Sending == other.Sending && Feedback == other.Feedback &&
        ShownAt == other.ShownAt && Picks.Count == other.Picks.Count &&
        Picks.Zip(other.Picks, (a, b) => a.SequenceEqual(b)).All(eq => eq);

    /// <summary>
    /// Hashes only Picks.Count, not its contents, so equal states get equal hashes.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Uid, Info, Index, SendHold, Sending, Feedback, ShownAt, Picks.Count);

    /// <summary>
    /// True when this state is for the same instruction <paramref name="q"/> describes —
    /// the rebuild-time reattach key: a matched question always carries the same
    /// RequestID, and the digest covers the remaining text by computed name.
    /// </summary>
    public bool BelongsTo(PendingQuestionInfo q) =>
        Info.RequestID == q.RequestID && Info.Digest == q.Digest && Info.Questions.SequenceEqual(q.Questions);
}

using Veltaro.PhonePad;
using Veltaro.Sessions;

namespace Veltaro.Render;
// Derive the phone focus layout from a plan's focus keys. The question strip
// keys are taken from PadLayoutPlanner so a layout and its rendering agree.
public static class PadFocusFactory
{
    public static int[] QuestionStripKeys => PadLayoutPlanner.QuestionStripKeys;

    public static PadFocus Of(PadPlan plan)
    {
        // Any layout that is not a focus mode yields no focus.
        if (plan.Layout.Mode is not (PadMode.FocusMode or PadMode.SubagentFocus)) return null;
        var keys = plan.Layout.Keys;
        var questions = new List<PadFocusButton>();
        var controls = new List<PadFocusButton>();
        var strips = new List<QuestionStrip>();
        var hasQuestion = false;
        SessionSnapshot session = null;
        for (var key = 0; key < keys.Count; key++)
        {
            if (keys[key] is not KeyContent.Focus f) continue;
            // The first focus key decides which session the banner and question checks use.
            session ??= f.Snapshot;
            switch (f.Part)
            {
                case FocusPart.QuestionOption option:
                    hasQuestion = true;
                    questions.Add(new PadFocusButton(PadFocusRole.Option, key,
                        PadFocusTouch.Tap,
                        new PadFocusContent(option.Tile.Label, option.Tile.Detail)));
                    break;
                case FocusPart.QuestionText questionText:
                    hasQuestion = true;
                    // Same strip already collected -> skip.
                    if (!strips.Any(s => s.Header == questionText.Strip.Header && s.Text == questionText.Strip.Text))
                        strips.Add(questionText.Strip);
                    break;
                case FocusPart.QuestionOther: hasQuestion = true; break;
                case FocusPart.QuestionSend send:
                    hasQuestion = true;
                    // A hook-locked send adds no button. A read-only send stays visible but is
                    // descriptive only.
                    if (send.State.Mode != QuestionSendMode.Hidden)
                        controls.Add(new PadFocusButton(PadFocusRole.Send, key,
                            send.State.Mode == QuestionSendMode.AnswerOnMac
                                ? PadFocusTouch.Hold : PadFocusTouch.Tap));
                    break;
            }
        }
        // Without any focus key there is nothing to focus, even in a focus mode.
        if (session == null) return null;
        // A question puts the banner on the first question strip key, and only when answerability
        // is unknown or true.
        if (hasQuestion)
        {
            // Banner unless the pending question is known not to be answerable.
            if (session.PendingQuestion?.Answerable ?? true)
                controls.Add(new PadFocusButton(PadFocusRole.Exit,
                    QuestionStripKeys[0], PadFocusTouch.Tap));
        }
        else
        {
            // bulk deny/allow buttons, then the banner
            var bulks = new List<PadFocusButton>();
            // Indexing keys 6 and 8 requires the layout to have at least nine keys.
            if (keys[6] is KeyContent.Focus { Part: FocusPart.ApproveDeny })
                bulks.Add(new PadFocusButton(PadFocusRole.Deny, 6, PadFocusTouch.Tap));
            if (keys[8] is KeyContent.Focus { Part: FocusPart.ApproveAllow })
                bulks.Add(new PadFocusButton(PadFocusRole.Allow, 8, PadFocusTouch.Hold));
            // The banner takes key 8 unless allow occupies it, and then it moves to key 0.
            var allowFree = !bulks.Any(b => b.Key == 8); // key 8 taken by allow -> banner on key 0
            controls = bulks.Append(new PadFocusButton(PadFocusRole.Exit,
                allowFree ? 8 : 0, PadFocusTouch.Tap)).ToList();
        }
        // Multiple strips are flattened into one text here.
        var text = strips.Count == 0 ? null
            : string.Join("\n", strips.Select(s => strips.Count == 1 ? s.Text
            : string.Join(": ", new[] { s.Header, s.Text }.Where(x => x.Length > 0))));
        // Question options come before controls. For text, a single strip gives its text alone,
        // and several give "Header: Text" lines, dropping empty headers.
        return PadFocus.Create(questions.Concat(controls).ToList(), text);
    }

    /// <summary>The focused session of a plan (null when the plan has no focus key).</summary>
    public static SessionSnapshot SessionOf(PadPlan plan)
    {
        foreach (var c in plan.Layout.Keys)
            if (c is KeyContent.Focus f) return f.Snapshot;
        return null;
    }
}

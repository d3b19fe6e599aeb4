using Veltaro.Sessions;

namespace Veltaro.Host;

public sealed partial class KeypadController
{
    /// <summary>
    /// One frame of the keypad loop: the device, takeover and render tick for this instant.
    /// RunAsync times the frames and absorbs their failures.
    /// </summary>
    private Task StepAsync(DateTimeOffset now, CancellationToken token) => TickAsync(now, token);

    /// <summary>
    /// Shows a question's outcome on its picker for one second, then retires the picker. A send
    /// that did not get through keeps the pad on the session, so a fresh picker lets the user try
    /// again; every other outcome leaves focus as an approval outcome does.
    /// </summary>
    private void ShowQuestionFeedback(QuestionSendMode feedback, string uid, bool sent)
    {
        if (!questionPickers.TryGetValue(uid, out var picker)) return;
        picker.ShowFeedback(feedback);
        if (FocusedSession?.Uid == uid) SetQuestionView(picker.State);
        loopPoke = true;
        After(TimeSpan.FromSeconds(1d), () =>
        {
            lock (gate)
            {
                // A picker that was replaced or retired meanwhile belongs to a newer question.
                if (!questionPickers.TryGetValue(uid, out var shown) || !ReferenceEquals(shown, picker)) return;
                questionPickers.Remove(uid);
                if (!mode.Equals(new PadMode.FocusMode(uid))) return;
                if (sent && feedback == QuestionSendMode.NotSent) SyncQuestionView(true);
                else ExitFocus();
                loopPoke = true;
            }
        });
    }
}

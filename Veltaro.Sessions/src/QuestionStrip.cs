namespace Veltaro.Sessions;

/// <summary>
/// The strip that shows an open question.
/// </summary>
/// <param name="Header">The strip's header.</param>
/// <param name="Text">The open question's text.</param>
/// <param name="Multi">A multi-select question.</param>
/// <param name="Index">The question's 0-based position among the questions.</param>
/// <param name="Count">The number of questions.</param>
/// <param name="ReadOnly">The current question takes no answer.</param>
/// <param name="Dimmed">The whole strip is shown dimmed.</param>
/// <param name="Since">Seconds since the question arrived.</param>
/// <param name="SingleTile">The strip is shown as one tile across it.</param>
public sealed record QuestionStrip(
    string Header,
    string Text,
    bool Multi = false,
    int Index = 0,
    int Count = 1,
    bool ReadOnly = false,
    bool Dimmed = false,
    double Since = 0,
    bool SingleTile = false);

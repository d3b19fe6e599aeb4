namespace Veltaro.Sessions;

/// <summary>
/// One option tile of a question.
/// </summary>
/// <param name="Number">The option's 1-based position; 0 for none.</param>
/// <param name="Label">The option's label.</param>
/// <param name="Detail">The option's detail line; empty when it has none.</param>
/// <param name="Picked">The option is already selected.</param>
/// <param name="Multi">The current question takes several answers.</param>
/// <param name="ReadOnly">The current question is read-only.</param>
/// <param name="Dimmed">The tile is shown dimmed.</param>
public sealed record QuestionOptionTile(
    int Number,
    string Label,
    string Detail = "",
    bool Picked = false,
    bool Multi = false,
    bool ReadOnly = false,
    bool Dimmed = false);

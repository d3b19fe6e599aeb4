/*
 * Each focus target is a nested record case carrying the data it needs, and record value equality
 * makes two parts with equal data compare equal.
 */
namespace Veltaro.Sessions;

public abstract record FocusPart
{
    /// <summary>
    /// True only for the four Question cases; Text is false despite its tile index, and a new
    /// question case must be added here.
    /// </summary>
    public bool IsQuestionPart => this is QuestionOption or QuestionText or QuestionOther or QuestionSend;

    public sealed record Orb : FocusPart;
    public sealed record Title : FocusPart;
    public sealed record Status : FocusPart;
    public sealed record Agents : FocusPart;
    public sealed record Text(int Tile) : FocusPart;
    public sealed record ApproveDeny(ApprovalKeyState State) : FocusPart;
    public sealed record ApproveAllow(ApprovalKeyState State) : FocusPart;
    public sealed record Subagent(SubagentSnapshot Snapshot) : FocusPart;
    public sealed record SubagentsSummaryTile(SubagentsSummary Summary) : FocusPart;
    public sealed record QuestionOption(QuestionOptionTile Tile) : FocusPart;
    public sealed record QuestionText(int Tile, QuestionStrip Strip) : FocusPart;
    public sealed record QuestionOther(bool ReadOnly, bool Dimmed) : FocusPart;
    public sealed record QuestionSend(QuestionSendState State) : FocusPart;
}

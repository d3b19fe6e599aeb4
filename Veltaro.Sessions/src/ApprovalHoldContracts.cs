namespace Veltaro.Sessions;
using System;
using System.Collections.Generic;

/// <summary>
/// `check --hold` 가 `hook_approval` 요청 생성을 위해 source 에서 추출한 공통 필드 묶음.
/// `SessionID`·`ToolName`·`Command` 만 필수,
/// 나머지는 source 가 채우면 기록되는 optional 필드다(없으면 생략).
/// </summary>
public sealed record ApprovalFields
{
    /// <summary>
    /// Only SessionID, ToolName and Command are required; every optional field may stay null and is
    /// then simply omitted.
    /// </summary>
    public required string SessionID { get; init; }
    public string? AgentID { get; init; }                     // 서브에이전트에서 발생했으면 채운다
    public string? ToolUseID { get; init; }
    public required string ToolName { get; init; }            // Bash | PowerShell 등
    public required string Command { get; init; }             // 한 줄 명령 요약
    public string? TurnID { get; init; }
    public string? RequestText { get; init; }                 // 본문 prompt 문단, 없으면 생략
    /// <summary>
    /// Only this field is affected; true records that the source deliberately cut the original, not
    /// that this code truncated it.
    /// </summary>
    public bool ShortenedBySource { get; init; }              // source 가 이 필드에 한해 원본을 일부러 줄였으면 true
}

/// <summary>
/// 대기 중인 승인 항목 하나.
/// 질문(`AskUserQuestion`) 항목은 <see cref="Questions"/>·<see cref="Digest"/> 가 채워지고, 일반 승인 항목(Bash/PowerShell/…)은
/// 비워진 채 <see cref="CommandSummary"/> 를 쓴다. 판독은 <see cref="IsQuestion"/>.
/// </summary>
public sealed record HeldApproval
{
    public required string RequestID { get; init; }
    public required string SessionUID { get; init; }
    public required AgentKind Agent { get; init; }
    public string? AgentID { get; init; }
    public required string ToolName { get; init; }
    /// <summary>
    /// Plain approvals show this summary, while question items are read through Questions and
    /// Digest instead.
    /// </summary>
    public required string CommandSummary { get; init; }
    public required DateTimeOffset ReceivedAt { get; init; }
    public string? ToolUseID { get; init; }
    public string? TurnID { get; init; }
    public string? RequestText { get; init; }
    public bool ShortenedBySource { get; init; }
    /// <summary>
    /// Null marks a plain approval and non-null a question, so an empty list still counts as a
    /// question under IsQuestion.
    /// </summary>
    public IReadOnlyList<QuestionSpec>? Questions { get; init; }
    public string? Digest { get; init; }
    public string? InputDigest { get; init; }

    /// <summary>이 항목이 질문 항목인지 — <see cref="Questions"/> 가 채워지면 질문, 비워지면 비질문 승인.</summary>
    public bool IsQuestion => Questions is not null;
}

namespace Veltaro.Sessions;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// 서버가 hold 연결에서 내보내는 이벤트.
/// </summary>
public abstract record ApprovalServerEvent
{
    /// <summary>승인 항목이 대기 상태가 되었음을 알린다.</summary>
    public sealed record Held(HeldApproval Info) : ApprovalServerEvent;

    /// <summary>대기 중이던 항목의 release 통지.</summary>
    public sealed record Released(string RequestID, string SessionUID) : ApprovalServerEvent;
}

/// <summary>
/// hook 입력의 라우팅 분류 — 경로 종류와 질문 여부.
/// </summary>
public readonly record struct HookRoute(HookRouteKind Kind, bool Question = false);

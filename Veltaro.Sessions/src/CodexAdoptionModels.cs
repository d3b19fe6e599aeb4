namespace Veltaro.Sessions;

/// <summary>Approval target of a Codex desktop thread.</summary>
public sealed record CodexDesktopApprovalTarget(string ThreadID, string HostID, string Identity);

/// <summary>Approval target of a Codex App Server item.</summary>
public sealed record CodexAppServerApprovalTarget(string Host, string ThreadID, string TurnID, string ItemID, string Identity);

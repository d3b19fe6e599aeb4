using System;

namespace Veltaro.Sessions;

/// <summary>Raw lifecycle envelope whose payload mirrors the hook JSON vocabulary.</summary>
public sealed record HookEvent
{
  /// <summary>Hook event identifier as emitted by the helper.</summary>
  public required HookEventName Name { get; init; }

  /// <summary>Stable agent session identity.</summary>
  public required string SessionID { get; init; }

  /// <summary>Subagent identity for Subagent lifecycle events; nil for parent-session events.</summary>
  public string? AgentID { get; init; }

  /// <summary>Host that produced the event: local or a remote fingerprint.</summary>
  public string Host { get; init; } = "local";

  /// <summary>Agent provenance: built-in, external, or Other.</summary>
  public AgentKind Agent { get; init; } = AgentKind.ClaudeCode;

  /// <summary>Receipt time of the event.</summary>
  public required DateTimeOffset ReceivedAt { get; init; }

  /// <summary>Hook JSON object, stored without schema narrowing so unknown fields remain available.</summary>
  public required JsonValue Payload { get; init; }
}

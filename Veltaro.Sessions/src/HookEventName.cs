/*
 * Wraps hook event identifiers in a value type compared by its raw string, so any string converts
 * to a name and the known names are shared as static constants. Two fixed lists, each mirrored as
 * a set for membership checks, define the default and the Codex subscriptions.
 */
using System.Collections.Generic;

namespace Veltaro.Sessions;

/// <summary>Stable identifiers for agent hook events.</summary>
public readonly record struct HookEventName(string RawValue)
{
  public static readonly HookEventName SessionStart = new("SessionStart");
  public static readonly HookEventName UserPromptSubmit = new("UserPromptSubmit");
  public static readonly HookEventName PreToolUse = new("PreToolUse");
  public static readonly HookEventName PostToolUse = new("PostToolUse");
  public static readonly HookEventName PostToolUseFailure = new("PostToolUseFailure");
  public static readonly HookEventName PostToolBatch = new("PostToolBatch");
  public static readonly HookEventName PermissionRequest = new("PermissionRequest");
  public static readonly HookEventName PermissionDenied = new("PermissionDenied");
  public static readonly HookEventName Notification = new("Notification");
  public static readonly HookEventName MessageDisplay = new("MessageDisplay");
  public static readonly HookEventName SubagentStart = new("SubagentStart");
  public static readonly HookEventName SubagentStop = new("SubagentStop");
  public static readonly HookEventName PreCompact = new("PreCompact");
  public static readonly HookEventName PostCompact = new("PostCompact");
  public static readonly HookEventName Stop = new("Stop");
  public static readonly HookEventName StopFailure = new("StopFailure");
  public static readonly HookEventName Elicitation = new("Elicitation");
  public static readonly HookEventName SessionEnd = new("SessionEnd");
  /// <summary>
  /// Interrupt appears only in the Codex list; the default list leaves it out.
  /// </summary>
  public static readonly HookEventName Interrupt = new("Interrupt");
  /// <summary>
  /// VeltaroPing is in neither subscription list, so hook setup based on these lists never
  /// registers it.
  /// </summary>
  public static readonly HookEventName VeltaroPing = new("VeltaroPing");
  /// <summary>
  /// The default list has 18 names. The static fields above must be declared first, because static
  /// initializers run in textual order and would otherwise capture default values with a null
  /// RawValue.
  /// </summary>
  public static readonly HookEventName[] Subscribed =
  [
    SessionStart, UserPromptSubmit, PreToolUse, PostToolUse, PostToolUseFailure,
    PostToolBatch, PermissionRequest, PermissionDenied, Notification, MessageDisplay,
    SubagentStart, SubagentStop, PreCompact, PostCompact, Stop, StopFailure, Elicitation, SessionEnd,
  ];
  /// <summary>
  /// The Codex list has 12 names. Besides adding Interrupt, it drops PostToolUseFailure,
  /// PostToolBatch, PermissionDenied, Notification, MessageDisplay, StopFailure and Elicitation.
  /// </summary>
  public static readonly HookEventName[] CodexSubscribed =
  [
    SessionStart, UserPromptSubmit, PreToolUse, PermissionRequest, PostToolUse, PreCompact, PostCompact,
    SubagentStart, SubagentStop, Stop, Interrupt, SessionEnd,
  ];
  /// <summary>
  /// These are built after the arrays for the same initializer-order reason. Lookups match by
  /// RawValue, so a name converted from the string "Stop" is found.
  /// </summary>
  public static readonly HashSet<HookEventName> SubscribedSet = [.. Subscribed];
  public static readonly HashSet<HookEventName> CodexSubscribedSet = [.. CodexSubscribed];

  public override string ToString() => RawValue;
  public static implicit operator HookEventName(string rawValue) => new(rawValue);
}

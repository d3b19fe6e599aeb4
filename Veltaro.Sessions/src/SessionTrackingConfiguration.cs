// File: Veltaro/Sessions/SessionTrackingConfiguration.cs
// Description: Session tracking toggles and tracker diagnostics.
using System;
using System.Collections.Generic;

namespace Veltaro.Sessions;

public sealed record SessionTrackingConfiguration
{
    /// <summary>
    /// Defaults to a new set filled from AgentKind.BuiltIns, so every built-in kind starts enabled
    /// and each instance gets its own set.
    /// </summary>
    public IReadOnlySet<AgentKind> EnabledAgents { get; init; } =
        new HashSet<AgentKind>(AgentKind.BuiltIns);

    public bool ShowBackgroundSessions { get; set; }
}

public sealed record SessionTrackerDiagnostics
{
    /// <summary>
    /// Stays null until a hook time is assigned.
    /// </summary>
    public DateTimeOffset? LastHookAt { get; set; }

    public int UndecodableEvents { get; set; }
}

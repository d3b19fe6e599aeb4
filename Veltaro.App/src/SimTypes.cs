using System.Collections.Generic;
using Veltaro.Sessions;

namespace Veltaro.App;

/// <summary>
/// One snapshot row inside a <see cref="SimBranch"/>: the session state the pet shows from <see cref="FromSeconds"/>
/// to <see cref="ToSeconds"/> of simulation time.
/// </summary>
public sealed record SimSnapshotSpec
{
    /// <summary>The simulation time the row starts at, in seconds since the simulation started.</summary>
    public required double FromSeconds { get; init; }

    /// <summary>The simulation time the row ends at, in seconds since the simulation started.</summary>
    public required double ToSeconds { get; init; }

    /// <summary>The session state the pet shows while this row holds.</summary>
    public required string State { get; init; }

    /// <summary>How long the state has held, in seconds.</summary>
    public required double SinceSeconds { get; init; }

    /// <summary>The active tool's name, when the row has one.</summary>
    public string? Tool { get; init; }

    /// <summary>The tool call's input.</summary>
    public string? Detail { get; init; }

    /// <summary>The message the row carries.</summary>
    public string? Message { get; init; }
}

/// <summary>
/// One way a decision resolves: the clips the pet plays and the snapshot rows the sim steps through afterwards.
/// </summary>
public sealed record SimBranch
{
    /// <summary>The clip played once, up front, when the branch is chosen.</summary>
    public string? IntroClip { get; init; }

    /// <summary>The clip played once the intro settles.</summary>
    public string? LoopClip { get; init; }

    /// <summary>When the branch ends, in simulation seconds; null when none is set.</summary>
    public double? EndSeconds { get; init; }

    /// <summary>The snapshot rows this resolution leads into, in order.</summary>
    public required IReadOnlyList<SimSnapshotSpec> Snapshots { get; init; }
}

/// <summary>The wait a session shows until a choice resolves.</summary>
public sealed record SimWait
{
    /// <summary>The session state the wait announces.</summary>
    public required string State { get; init; }

    /// <summary>How long the state has held when the wait begins, in seconds.</summary>
    public required double SinceSeconds { get; init; }

    /// <summary>The detail that accompanies the state.</summary>
    public string? Detail { get; init; }

    /// <summary>The approval to raise, when the waiting state carries one.</summary>
    public PendingApprovalInfo? PendingApproval { get; init; }

    /// <summary>The question to raise, when the waiting state carries one.</summary>
    public PendingQuestionInfo? PendingQuestion { get; init; }
}

/// <summary>
/// A scripted decision session: the session card plus the branches a user's choice selects between.
/// </summary>
public sealed record SimDecisionSession
{
    /// <summary>The card's session id.</summary>
    public required string Id { get; init; }

    /// <summary>The agent key of the session.</summary>
    public required string AgentKey { get; init; }

    /// <summary>The card's title.</summary>
    public required string Title { get; init; }

    /// <summary>The slot order of the session.</summary>
    public required int Slot { get; init; }

    /// <summary>The wait shown until the selected choice resolves.</summary>
    public required SimWait Wait { get; init; }

    /// <summary>Each choice's resolution, keyed by the choice key.</summary>
    public required IReadOnlyDictionary<string, SimBranch> Branches { get; init; }
}

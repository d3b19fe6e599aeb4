using System;

namespace Veltaro.Sessions;

/// <summary>
/// One Z Code task as Z Code persists it.
/// </summary>
public sealed record ZCodeTaskRow
{
    /// <summary>Task UUID.</summary>
    public required string Id { get; init; }

    /// <summary>The owning workspace.</summary>
    public string WorkspaceKey { get; init; }

    /// <summary>The workspace directory, when known.</summary>
    public string? WorkspacePath { get; init; }

    /// <summary>The user's name for the task, when known.</summary>
    public string? Title { get; init; }

    /// <summary>The persisted last-turn outcome.</summary>
    public string TaskStatus { get; init; }

    /// <summary>
    /// The following fields are optional and are null when the value was not stored.
    /// </summary>
    public string? Model { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    /// <summary>
    /// Time the task was marked unread, or null.
    /// </summary>
    public DateTimeOffset? UnreadAt { get; init; }

    /// <summary>The automation id; nil for a normal thread.</summary>
    public string? AutomationID { get; init; }
}

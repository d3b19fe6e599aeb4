using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace Veltaro.Sessions;

/// <summary>Timing thresholds, in seconds, used for per-session tracking.</summary>
public sealed record SessionTimings
{
	/// <summary>
	/// Seconds. Defaults scale from 1.5 seconds up to 43200 (12 hours); record init lets a caller
	/// override any single value with a with-expression.
	/// </summary>
	public double StreamingWindow { get; init; } = 1.5;
	public double DoneDecay { get; init; } = 180;
	public double StartingWindow { get; init; } = 60;
	public double StaleBusyAfter { get; init; } = 900;
	public double StaleIdleAfter { get; init; } = 7200;
	public double RemoveAfter { get; init; } = 43200;
	public double SubagentForgetAfter { get; init; } = 1800;
}

/// <summary>An executing tool window. Multiple can be open at once.</summary>
public sealed record OpenTool
{
	public required string Id { get; init; }
	/// <summary>The tool name. Distinct from <see cref="Label"/>.</summary>
	public required string Name { get; init; }
	public required string Label { get; init; }
	public string? Question { get; init; }

	/// <summary>True when the tool is one of the question tools.</summary>
	public bool IsQuestion => ToolLabel.QuestionTools.Contains(Name);

	/// <summary>Intent category for this tool.</summary>
	public ToolKind Kind => ToolLabel.Kind(Name, null);
}

/// <summary>Tracked state for a spawned subagent.</summary>
public sealed class SubagentInfo(DateTimeOffset lastSeen, DateTimeOffset? startedAt = null)
{
	/// <summary>
	/// Mutable by design, unlike the records here, so tracking code can update a subagent in place.
	/// </summary>
	public DateTimeOffset LastSeen { get; set; } = lastSeen;
	public string? AgentType { get; set; }
	/// <summary>
	/// When no start time is given, the first sighting doubles as the start, so a child first seen
	/// mid-run looks as if it began then.
	/// </summary>
	public DateTimeOffset StartedAt { get; set; } = startedAt ?? lastSeen;
	public List<OpenTool> OpenTools { get; set; } = [];
	public string? LatestText { get; set; }
	public DateTimeOffset? LastMessageAt { get; set; }
	/// <summary>Set when the child goes idle. While set, the subagent is "done" and decays.</summary>
	public DateTimeOffset? DoneAt { get; set; }
	public bool IsWorkflow { get; set; }
	public string? WorkflowRunID { get; set; }
	/// <summary>True when this child may still be working despite model prose suggesting completion.</summary>
	public bool HasRunningEvidence { get; set; }
	public DateTimeOffset? LifecycleNotBefore { get; set; }

	/// <summary>
	/// Reflects the most recently opened tool only; earlier tools still open in the list are
	/// ignored. Null when no tool is open.
	/// </summary>
	public string? ToolLabelValue => OpenTools.Count > 0 ? OpenTools[^1].Label : null;

	public ToolKind? ToolKind => OpenTools.Count > 0 ? OpenTools[^1].Kind : null;
}

/// <summary>An action held for the user's approval.</summary>
public sealed record PendingDecision
{
	public string? Label { get; init; }
	public DateTimeOffset Since { get; init; }
	public string? RequestText { get; init; }
	public bool? ShortenedBySource { get; init; }
	public string? AgentID { get; set; }
}

/// <summary>One session's surface state after an observation.</summary>
public sealed record ResolvedState
{
	public required SessionActivity Activity { get; init; }
	public string? ToolLabel { get; init; }
	public string? StatusDetail { get; init; }
	public ToolKind? ToolKind { get; init; }
}

/*
 * Turns JSON objects that describe pending tool approvals into immutable records, then into
 * PendingApprovalInfo values. Decode rejects non-objects and any record missing a required
 * identifier. It also picks up the optional turn number, display details and two timestamps.
 * AsPendingApprovalInfo needs a decoded creation time. It builds a request ID from an approval
 * digest combined with the caller's owner and generation, and it caps the approval's lifetime at
 * 120 seconds.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace Veltaro.Sessions;

public sealed record KimiToolInputDisplay(string? Kind = null, string? Command = null, string? Cwd = null, string? Language = null)
{
    /// <summary>
    /// Any non-object element gives null, so a malformed display leaves the approval's
    /// ToolInputDisplay null instead of failing the whole approval.
    /// </summary>
    internal static KimiToolInputDisplay? Decode(JsonElement element) =>
        element.ValueKind != JsonValueKind.Object
            ? null
            : new KimiToolInputDisplay(
                KimiSnapshotResponse.Text(element, "kind"),
                KimiSnapshotResponse.Text(element, "command"),
                KimiSnapshotResponse.Text(element, "cwd"),
                KimiSnapshotResponse.Text(element, "language"));
}

public sealed record KimiPendingApproval
{
    public KimiPendingApproval(
        string approvalID,
        string sessionID,
        string agentID,
        int? turnID,
        string toolCallID,
        string toolName,
        string action,
        KimiToolInputDisplay? toolInputDisplay = null,
        DateTimeOffset? createdDate = null,
        DateTimeOffset? expiresDate = null)
    {
        ApprovalID = approvalID;
        SessionID = sessionID;
        AgentID = agentID;
        TurnID = turnID;
        ToolCallID = toolCallID;
        ToolName = toolName;
        Action = action;
        ToolInputDisplay = toolInputDisplay;
        CreatedDate = createdDate;
        ExpiresDate = expiresDate;
    }

    public string ApprovalID { get; }
    public string SessionID { get; }
    public string AgentID { get; }
    public int? TurnID { get; }
    public string ToolCallID { get; }
    public string ToolName { get; }
    public string Action { get; }
    public KimiToolInputDisplay? ToolInputDisplay { get; }
    public DateTimeOffset? CreatedDate { get; }
    public DateTimeOffset? ExpiresDate { get; }

    internal static KimiPendingApproval? Decode(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var approvalID = KimiSnapshotResponse.Text(element, "approval_id");
        var sessionID = KimiSnapshotResponse.Text(element, "session_id");
        var agentID = KimiSnapshotResponse.Text(element, "agent_id");
        // turn_id is optional: if it is missing, not a number, or not an Int32 (for example 3.5 or
        // a value beyond int range), it becomes null instead of rejecting the approval.
        var turn = element.TryGetProperty("turn_id", out var turnValue) && turnValue.ValueKind == JsonValueKind.Number && turnValue.TryGetInt32(out var value) ? (int?)value : null;
        var toolCallID = KimiSnapshotResponse.Text(element, "tool_call_id");
        var toolName = KimiSnapshotResponse.Text(element, "tool_name");
        var action = KimiSnapshotResponse.Text(element, "action");
        // The five identifiers must be non-empty, but action only has to be present, so an empty
        // action string is accepted.
        if (new[] { approvalID, sessionID, agentID, toolCallID, toolName }.Any(string.IsNullOrEmpty) || action == null)
        {
            return null;
        }

        // A missing tool_input_display key and a non-object value both give a null display.
        var display = element.TryGetProperty("tool_input_display", out var displayValue) ? KimiToolInputDisplay.Decode(displayValue) : null;
        return new KimiPendingApproval(
            approvalID,
            sessionID,
            agentID,
            turn,
            toolCallID,
            toolName,
            action,
            display,
            ParseTimestamp(element, "created_at"),
            ParseTimestamp(element, "expires_at"));
    }

    /// <summary>
    /// Returns null when no creation time was decoded, because both RequestedAt and the lifetime
    /// depend on it.
    /// </summary>
    public PendingApprovalInfo? AsPendingApprovalInfo(string owner, int generation = 1)
    {
        if (CreatedDate is not { } createdAt)
        {
            return null;
        }
        // Falls back to the action text when no display command exists. This one value feeds the
        // digest, the summary and the command.
        var command = ToolInputDisplay?.Command ?? Action;

        // Every identifying and display field goes into the digest. RequestID then combines that
        // digest with owner, session, approval ID and generation.
        var digest = KimiInteractionIdentity.ApprovalDigest(owner, SessionID, ApprovalID, AgentID, TurnID, ToolCallID, ToolName, Action, command, command, ToolInputDisplay?.Cwd, ToolInputDisplay?.Kind, ToolInputDisplay?.Language);
        // The lifetime is the gap from creation to expiry, clamped to between 1 and 120 seconds.
        // For example, a 300-second gap gives 120, an expiry before creation gives 1, and no
        // expiry gives 120.
        var maxAge = ExpiresDate is { } expiresAt
            ? Math.Min(120d, Math.Max(1d, (expiresAt - createdAt).TotalSeconds))
            : 120d;

        return new PendingApprovalInfo
        {
            RequestID = KimiInteractionIdentity.RequestID(owner, SessionID, ApprovalID, digest, generation),
            ToolName = ToolName,
            CommandSummary = command,
            RequestedAt = createdAt,
            MaxAgeSeconds = maxAge,
            Command = command,
            Cwd = ToolInputDisplay?.Cwd,
        };
    }

    /// <summary>
    /// A missing key gives null. Numbers are converted by KimiCodeStore.Date. Strings are parsed
    /// with the invariant culture. Any other JSON kind, or text that does not parse, gives null.
    /// </summary>
    internal static DateTimeOffset? ParseTimestamp(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
        {
            return null;
        }
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
        {
            return KimiCodeStore.Date(number);
        }

        return value.ValueKind == JsonValueKind.String &&
               value.GetString() is { } text &&
               DateTimeOffset.TryParse(
                   text,
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.RoundtripKind,
                   out var date)
                ? date
                : null;
    }
}

/*
 * Defines the values a move-away engine works with: a held request with its optional questions,
 * the engine's configuration, and the text form of each release reason. Both records turn a null
 * list into an empty one, so callers can enumerate without null checks. The configuration
 * constructor normalizes its inputs, and Clone rebuilds through that same constructor.
 */
using System;
using System.Collections.Generic;

namespace Veltaro.PhonePad.Relay;

/// <summary>One question a held request asks. <c>OptionLabels</c> may be
/// null when there are none.</summary>
public sealed record AwayQuestionSpec(
    string Text,
    string Header = "",
    bool MultiSelect = false,
    IReadOnlyList<string> OptionLabels = null)
{
    /// <summary>Non-null label list (empty when none).</summary>
    public IReadOnlyList<string> Options => OptionLabels ?? Array.Empty<string>();
}

/// <summary>The move-away engine's value model for one held request.</summary>
public sealed record AwayHeldRequest(
    string RequestID,
    string SessionUID,
    string SessionTitle,
    string AgentID,
    string ToolName,
    string CommandSummary,
    string RequestText,
    string InputDigest,
    DateTimeOffset ReceivedAt,
    DateTimeOffset BaseDeadline,
    bool IsQuestion,
    bool AllowSessionEligible = true,
    IReadOnlyList<AwayQuestionSpec> Questions = null)
{
    /// <summary>Non-null question list (empty for plain approvals).</summary>
    public IReadOnlyList<AwayQuestionSpec> QuestionSpecs => Questions ?? Array.Empty<AwayQuestionSpec>();
}

/// <summary>The move-away engine's configuration: hold ceiling clamped to
/// 30-600 s, default agent set.</summary>
public sealed class AwayEngineConfig
{
    public bool Enabled { get; set; }
    public double HoldCeilingSeconds { get; set; }
    public HashSet<string> EnabledAgents { get; set; }
    public string ComputerId { get; set; }
    public string ComputerName { get; set; }
    public bool Subscribed { get; set; } = true;
    public double RelayFailHoldSeconds { get; set; }
    public int MaxSendAttempts { get; set; }

    public AwayEngineConfig(
        string computerId,
        string computerName,
        bool enabled = false,
        bool subscribed = true,
        double holdCeilingSeconds = 600,
        IEnumerable<string> enabledAgents = null,
        double relayFailHoldSeconds = 6,
        int maxSendAttempts = 3)
    {
        ComputerId = computerId;
        ComputerName = computerName;
        Enabled = enabled;
        Subscribed = subscribed;
        // Only the constructor clamps the ceiling: 1000 becomes 600 and 10 becomes 30.
        HoldCeilingSeconds = Math.Clamp(holdCeilingSeconds, 30, 600);
        // A null agent list yields the three default agents; the ordinal comparer makes membership
        // tests case-sensitive.
        EnabledAgents = new HashSet<string>(
            enabledAgents ?? new[] { "claude-code", "zcode", "codex" },
            StringComparer.Ordinal);
        RelayFailHoldSeconds = relayFailHoldSeconds;
        // Zero or a negative count becomes 1, so at least one send attempt is always allowed.
        MaxSendAttempts = Math.Max(1, maxSendAttempts);
    }

    /// <summary>
    /// Going through the constructor re-applies the ceiling clamp and the attempt floor, and builds
    /// a fresh ordinal agent set, so the copy does not share the original's set.
    /// </summary>
    public AwayEngineConfig Clone() => new(
        ComputerId, ComputerName, Enabled, Subscribed, HoldCeilingSeconds,
        EnabledAgents, RelayFailHoldSeconds, MaxSendAttempts);
}

public static class AwayReleaseReasonExtensions
{
    /// <summary>
    /// Any value not listed, including an undefined enum number, falls back to "expired".
    /// </summary>
    public static string WireValue(this AwayReleaseReason reason) => reason switch
    {
        AwayReleaseReason.AnsweredOnMac => "answered_on_mac",
        AwayReleaseReason.AnsweredRemotely => "answered_remotely",
        AwayReleaseReason.Replaced => "replaced",
        AwayReleaseReason.Expired => "expired",
        AwayReleaseReason.UserReturned => "user_returned",
        AwayReleaseReason.SessionEnded => "session_ended",
        AwayReleaseReason.AwayDisabled => "away_disabled",
        AwayReleaseReason.RelayFailed => "relay_failed",
        AwayReleaseReason.LanReturned => "lan_returned",
        _ => "expired",
    };
}

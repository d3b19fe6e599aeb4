using System.Collections.Generic;

namespace Veltaro.PhonePad;

/// <summary>
/// Verified identity of a phone in the host's keychain.
/// </summary>
public sealed record AuthorizedPhone(string Id, string Label, byte[] PublicKey);

/// <summary>
/// Approval hold-offs by key plus the remaining fixed-limit time;
/// <see cref="LimitRemainingSeconds"/> is <c>null</c> when no fixed limit is active.
/// </summary>
public sealed record ApprovalLimits(
    IReadOnlyDictionary<string, double> HeldOffByKey,
    double? LimitRemainingSeconds);

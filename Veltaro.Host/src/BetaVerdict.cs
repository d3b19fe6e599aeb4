/*
 * Gives the reasons a build can be blocked and the verdict record. ActiveGrace is one shared
 * instance that allows use with no message, and Blocked carries a reason and an optional message.
 */
namespace Veltaro.Host;

public enum BetaBlockReason
{
    Withdrawn,
    Superseded,
    MinVersion,
    Server,
}

public sealed record BetaVerdict
{
    public bool AllowsUse { get; private init; }
    public string? Message { get; private init; }
    public BetaBlockReason? BlockReason { get; private init; }

    public static readonly BetaVerdict ActiveGrace = new() { AllowsUse = true };

    public static BetaVerdict Blocked(BetaBlockReason reason, string? message) =>
        new() { AllowsUse = false, Message = message, BlockReason = reason };
}

/*
 * Records for setup check results and their optional fixes. WireName maps Ok, Warning and Problem
 * to lowercase names and any other value to "ok".
 */
using Veltaro.Device;

namespace Veltaro.Host;

public sealed record CheckSetupFix(CheckSetupFixKind Kind, string? AgentId);
public sealed record CheckSetupCheck(string Id, string Title, CheckSetupStatus Status, string Message, CheckSetupFix? Fix = null);
public static class CheckSetupStatusExtensions
{
    public static string WireName(this CheckSetupStatus status) => status switch
    {
        CheckSetupStatus.Ok => "ok",
        CheckSetupStatus.Warning => "warning",
        CheckSetupStatus.Problem => "problem",
        _ => "ok",
    };
}

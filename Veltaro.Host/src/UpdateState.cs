namespace Veltaro.Host;

/// <summary>What the updater shows: its state, the version it concerns and the line to show.</summary>
public sealed record UpdateState(UpdateStateKind Kind, string Version, string Message)
{
    public static readonly UpdateState Idle = new(UpdateStateKind.Idle, "", "");

    /// <summary>True while a check, download or install runs.</summary>
    public bool Working => Kind is UpdateStateKind.Checking or UpdateStateKind.Downloading or UpdateStateKind.Installing;
}

/// <summary>
/// Which release line the updater follows: the public installers from veltaro.com, or the
/// Enterprise ones. Each keeps its own accepted-envelope floor.
/// </summary>
public sealed class UpdateChannel
{
    public static readonly UpdateChannel Default = new(UpdateChannelKind.Standard);

    UpdateChannel(UpdateChannelKind kind) => Kind = kind;

    public UpdateChannelKind Kind { get; }
    public bool IsEnterprise => Kind == UpdateChannelKind.Enterprise;

    public string AcceptedEnvelopeKey => IsEnterprise ? "veltaro.updates.enterprise.acceptedEnvelope" : UpdateController.AcceptedEnvelopeKey;

    /// <summary>The only installer file name a release of this channel may have.</summary>
    public string InstallerName(string version) =>
        IsEnterprise ? $"Veltaro-Enterprise-{version}-x64.msi" : $"Veltaro-{version}-x64.msi";

    /// <summary>The address is built from the channel, never taken from the document.</summary>
    public Uri InstallerUri(string file) =>
        new((IsEnterprise ? "https://downloads.example/download/" : "https://veltaro.com/download/") + Uri.EscapeDataString(file));
}

/// <summary>A check, download or verification that did not give a trusted result.</summary>
public sealed class UpdateCheckException(UpdateCheckReason reason, string description) : Exception(description)
{
    public UpdateCheckReason Reason { get; } = reason;

    /// <summary>
    /// The user-facing line. Without a description of its own, an unreachable site says so and
    /// every stale, replayed or conflicting status reads as not verified.
    /// </summary>
    public string Description => description.Length > 0 ? description
        : Reason == UpdateCheckReason.Network ? UpdateHostCopy.CannotReachSite : UpdateHostCopy.StatusCouldNotBeVerified;

    public static UpdateCheckException Invalid(string description) => new(UpdateCheckReason.Invalid, description);
}

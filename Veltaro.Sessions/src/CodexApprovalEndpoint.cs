using System.Collections.Generic;

namespace Veltaro.Sessions;

/// <summary>
/// Describes the endpoint that Codex Desktop's <c>app-server</c> brokers
/// approval decisions against.
/// </summary>
public abstract record CodexApprovalEndpoint
{
    public sealed record LocalSocket(string Path) : CodexApprovalEndpoint;

    /// <summary>
    /// Equality compares Url with Uri's own equality.
    /// </summary>
    public sealed record LoopbackWebSocket(System.Uri Url) : CodexApprovalEndpoint;

    /// <summary>
    /// Record equality compares Arguments by list reference, so equal contents in separate lists
    /// are unequal.
    /// </summary>
    public sealed record SshProxy(string Host, IReadOnlyList<string> Arguments) : CodexApprovalEndpoint;
}

using System;

namespace Veltaro.Sessions;

/// <summary>
/// Immutable record, so a session sees the owner and callbacks fixed at lookup; a new target needs
/// a new instance.
/// </summary>
public sealed record AntigravityQuestionTransport(
    // Owner token stamped at lookup time.
    string Owner,
    // Whether the owning client is still current.
    Func<bool> IsCurrent,
    // Sends a question-response frame and reports whether the transport accepted it.
    Action<byte[], Action<bool>> Send,
    // Set where the target was already checked at lookup time.
    bool ValidatedAtLookup = false) {
    /// <summary>
    /// Builds a fresh transport from the shared endpoint on each call.
    /// </summary>
    public static AntigravityQuestionTransport Live() => AntigravityQuestionEndpoint.Shared.Transport();
}

namespace Veltaro.Sessions;

/// <summary>
/// Reads a conversation's trajectory steps (`{steps:[…]}`, at most
/// <see cref="AntigravityResponse.MaxBodyBytes"/>) from the running language server. The twin of
/// <see cref="AntigravityQuestionTransport"/>: immutable, owner and callbacks fixed at lookup.
/// </summary>
public sealed record AntigravityTextTransport(
    // Owner token stamped at lookup time.
    string Owner,
    // Whether the owning server is still current.
    Func<bool> IsCurrent,
    // Reads the steps of a conversation from a step offset; null on any failure.
    Action<string, int, Action<byte[]?>> ReadSteps,
    // Set where the target was already checked at lookup time.
    bool ValidatedAtLookup = false)
{
    /// <summary>Builds a fresh transport from the shared endpoint on each call.</summary>
    public static AntigravityTextTransport? Live() => AntigravityQuestionEndpoint.Shared.TextTransport();
}

/*
 * Immutable session data with value-based equality, including timestamps and the stored response.
 */
namespace Veltaro.Sessions;

/// <summary>
/// WireWrittenAt is optional and stays null when the caller omits it.
/// </summary>
public sealed record KimiCodeSession(
    string Id,
    string Title,
    string Cwd,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string LastTurnReason,
    KimiCodeResponse Response,
    DateTimeOffset? WireWrittenAt = null);

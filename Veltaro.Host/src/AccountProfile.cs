namespace Veltaro.Host;

/// <summary>
/// What the signed-in account looks like to us.
/// </summary>
public sealed record AccountProfile(
    string Id,
    string Email,
    string DisplayName,
    string Role,
    bool UpdateEmails,
    bool Developer = false,
    bool DemoAccess = false);

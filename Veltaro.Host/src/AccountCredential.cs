namespace Veltaro.Host;

/// <summary>
/// Everything the account client needs to stay signed in. Serialized once and
/// encrypted with the user account before it ever reaches disk.
/// </summary>
public sealed class AccountCredential
{
    /// <summary>
    /// Defaults to empty so deserialized data without this field still yields a non-null value.
    /// </summary>
    public string InstallationID { get; set; } = "";
    public string? Token { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? VerifiedAt { get; set; }
    public string? AccountID { get; set; }

    /// <summary>
    /// Every property is a string, a nullable value or immutable, so this copy shares no mutable
    /// state with the original.
    /// </summary>
    public AccountCredential Clone() => new()
    {
        InstallationID = InstallationID,
        Token = Token,
        ExpiresAt = ExpiresAt,
        VerifiedAt = VerifiedAt,
        AccountID = AccountID
    };
}

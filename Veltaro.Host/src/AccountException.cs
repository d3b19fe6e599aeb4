namespace Veltaro.Host;

/// <summary>
/// A failure worth describing to the person holding the device.
/// The message never carries the server's wording.
/// </summary>
public sealed class AccountException : Exception
{
    /// <summary>
    /// The message is always one of the fixed texts below, so it can be shown to the user as is.
    /// </summary>
    public AccountException(string source, AccountErrorKind kind, int status = 0) : base(source)
    {
        Kind = kind;
        Status = status;
    }

    public AccountErrorKind Kind { get; }
    /// <summary>
    /// Status stays zero for every kind except Http.
    /// </summary>
    public int Status { get; }

    public static AccountException Unavailable() =>
        new("the account service is unavailable", AccountErrorKind.Unavailable);

    public static AccountException InvalidResponse() =>
        new("the server response was not understood", AccountErrorKind.InvalidResponse);

    /// <summary>
    /// Only the status code.
    /// </summary>
    public static AccountException Http(int status) =>
        new($"server error {status}", AccountErrorKind.Http, status);

    public static AccountException Storage() =>
        new("local secure storage error", AccountErrorKind.Storage);
}

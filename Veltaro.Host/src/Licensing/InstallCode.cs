namespace Veltaro.Host.Licensing;

/// <summary>
/// The install code a purchase link carries, and its grammar.
/// </summary>
public static class InstallCode
{
    public const int Length = 26;
    public const string QueryName = "ic";

    /// <summary>
    /// A valid code is exactly 26 characters: digits and uppercase letters without I, L, O and U.
    /// Lowercase is rejected.
    /// </summary>
    public static bool IsValid(string? code) => code is { Length: Length }
        && code.All(ch => ch is >= '0' and <= '9' or >= 'A' and <= 'H' or >= 'J' and <= 'K' or >= 'M' and <= 'N' or >= 'P' and <= 'T' or >= 'V' and <= 'Z');

    public static string AppendToUrl(string url, string code)
    {
        // An invalid code leaves the URL unchanged rather than adding a bad parameter.
        if (!IsValid(code)) return url;
        // No escaping is needed, because the grammar allows only letters and digits.
        return url + (url.Contains('?') ? "&" : "?") + QueryName + "=" + code;
    }
}

using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>
/// The empty-key link check: blank clears the setting; otherwise a full link of at most 512
/// characters, https (or http to this machine only) or an app's own scheme, never one that runs
/// or reads local content.
/// </summary>
public static class EmptyKeyUrlValidator
{
    public const int MaxLength = 512;

    private static readonly HashSet<string> ForbiddenSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "file", "javascript", "vbscript", "data", "about", "blob", "ftp", "shell", "ms-settings", "search-ms",
        "ms-msdt", "mk", "jar", "res", "view-source", "chrome", "edge",
    };

    public static bool TryValidate(string? raw, out Uri? uri) => TryValidate(raw, out uri, out _);

    public static bool TryValidate(string? raw, out Uri? uri, out EmptyKeyUrlError? error)
    {
        uri = null;
        error = null;
        var text = (raw ?? "").Trim(' ', '\t', '\r', '\n');
        if (text.Length == 0) return true;
        if (text.Length > MaxLength) error = EmptyKeyUrlError.TooLong;
        else if (text.Any(char.IsWhiteSpace) || text.Any(char.IsControl)
            || !Uri.TryCreate(text, UriKind.Absolute, out var parsed))
            error = EmptyKeyUrlError.Malformed;
        else if (parsed.IsUnc || parsed.IsFile || ForbiddenSchemes.Contains(parsed.Scheme)) error = EmptyKeyUrlError.ForbiddenScheme;
        else if (!text.Contains("://", StringComparison.Ordinal)) error = EmptyKeyUrlError.Malformed;
        else if (parsed.Scheme == Uri.UriSchemeHttp && !parsed.IsLoopback) error = EmptyKeyUrlError.InsecureHTTP;
        else uri = parsed;
        return error is null;
    }
}

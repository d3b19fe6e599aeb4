namespace Veltaro.Host;
using System;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Validation shared by the SSH destination argument and the host tags.
/// </summary>
public static class RemoteAlias
{
    /// <summary>
    /// Reserved name for the local machine. It can never be used as a remote host tag.
    /// </summary>
    public const string LocalHost = "local";

    // ssh(1) destination safety. Veltaro uses this same word for host tags and
    // passes it as the final ssh argument; values beginning with "-" would
    // become ssh options. No whitespace or shell/control syntax is accepted.
    public static bool IsValidSshWord(string alias) => alias.Length is > 0 and <= 128 && char.IsAsciiLetterOrDigit(alias[0])
        && alias.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '@' or '_');
    /// <summary>
    /// Any letter case of "local" is rejected, so "Local" or "LOCAL" also cannot be used as a
    /// remote tag.
    /// </summary>
    public static bool IsValidHostTag(string alias) => IsValidSshWord(alias) && !alias.Equals(LocalHost, StringComparison.OrdinalIgnoreCase);
}

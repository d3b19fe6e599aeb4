/*
 * Recognises a handoff link using the veltaro scheme and the install command, and extracts its
 * install code from exactly one ic query parameter. FromArgs picks the first command-line argument
 * that parses as such a link.
 */
using System;
using System.Collections.Generic;
using Veltaro.Host.Licensing;

namespace Veltaro.App;

/// <summary>Parses the installer's handoff link.</summary>
public static class InstallLink
{
    public const string Command = "install";

    public static bool TryParse(Uri? uri, out string code)
    {
        code = "";
        if (uri is null || !uri.Scheme.Equals("veltaro", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // A link written without slashes after the scheme has no host, so the command comes from
        // the path.
        var host = uri.Host.Length > 0 ? uri.Host : uri.AbsolutePath.Trim('/');
        if (!host.ToLowerInvariant().Equals(Command, StringComparison.Ordinal))
        {
            return false;
        }
        string? value = null;
        var seen = 0;
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            // Pairs with an empty name, such as "=x", are skipped.
            if (equals == 0)
            {
                continue;
            }
            var key = Uri.UnescapeDataString(equals < 0 ? pair : pair[..equals]);
            if (key.Equals("ic", StringComparison.Ordinal))
            {
                seen++;
                // Only the first ic pair's value is read; a second ic still counts.
                if (seen == 1 && equals > 0)
                {
                    value = Uri.UnescapeDataString(pair[(equals + 1)..]);
                }
            }
        }
        // A repeated or missing ic rejects the link.
        if (seen != 1 || !InstallCode.IsValid(value))
        {
            return false;
        }
        code = value!;
        return true;
    }

    /// <summary>The first argument that is a valid handoff link, or null.</summary>
    public static Uri? FromArgs(IEnumerable<string> args)
    {
        foreach (var argument in args)
        {
            // Returns the link itself; callers parse it again for the code.
            if (Uri.TryCreate(argument, UriKind.Absolute, out var uri) && TryParse(uri, out _))
            {
                return uri;
            }
        }
        return null;
    }
}

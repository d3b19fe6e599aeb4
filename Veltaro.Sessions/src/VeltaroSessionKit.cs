using System.Security.Cryptography;
using System.Text;

namespace Veltaro.Sessions;

/// <summary>The outcome of one dashboard refresh, as <see cref="VeltaroSessionsDiagnostics"/> logs it.</summary>
public sealed record DashboardRefreshOutcome(bool Succeeded, string Component, string? Error = null);

/// <summary>Key fingerprints for the diagnostics log: never the key itself.</summary>
public static class VeltaroAuditPreview
{
    /// <summary>The first 12 hex digits of the key's SHA-256; empty for an empty key.</summary>
    public static string Fingerprint(string key) => key.Length == 0 ? ""
        : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..12].ToLowerInvariant();
}

/// <summary>Where the sessions kit keeps its own files.</summary>
public static class VeltaroSessionKit
{
    /// <summary>%LocalAppData%\Veltaro (the platform's local application data folder elsewhere).</summary>
    public static string ApplicationDataArea() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Veltaro");
}

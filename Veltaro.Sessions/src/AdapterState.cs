/*
 * Defines the registration error type, the per-agent management-list record, and the hash that
 * identifies an agent's announced registration. AdapterFailure builds its HTTP response once, in
 * its constructor, through ExternalAdapterSource.Error. ExternalAdapterInfo compares records by
 * content and derives RegistrationFingerprint from RegistrationFingerprint.Make. Make hashes the
 * descriptor's names and palette, the sorted URL schemes, the homepage, selected capability bits,
 * state colors and the icon's identity.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Veltaro.Sessions;

/// <summary>Structured registration failure; Response is ready to serialize.</summary>
public sealed class AdapterFailure : Exception
{
    public HttpResponse Response { get; }

    public AdapterFailure(int status, string code, string message, string? field = null, int? retryAfter = null)
        : base(message)
    {
        // The response is fixed at construction, so status, code, field and retryAfter are
        // captured together with the message.
        Response = ExternalAdapterSource.Error(status, code, message, field, retryAfter);
    }
}

/// <summary>One agent's line in the management list — no session content.</summary>
public sealed record ExternalAdapterInfo
{
    public required AgentDescriptor Descriptor { get; init; }
    public AgentKind Id => Descriptor.Id;
    public required ExternalAdapterAccess Access { get; init; }
    public required bool IsRegistered { get; init; }
    public required DateTimeOffset LastSeenAt { get; init; }
    public required IReadOnlyList<string> UrlSchemes { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
    public required int SessionCount { get; init; }
    public AdapterIconSpec? Icon { get; init; }

    /// <summary>Canonical fingerprint of the agent's announced identity.</summary>
    public string RegistrationFingerprint => Veltaro.Sessions.RegistrationFingerprint.Make(Descriptor, UrlSchemes, Icon);

    /// <summary>SequenceEqual on the schemes and warnings, icon bytes by content; other fields are plain values.</summary>
    public bool Equals(ExternalAdapterInfo? o) =>
        o is not null
        && Descriptor == o.Descriptor
        && Access == o.Access
        && IsRegistered == o.IsRegistered
        && LastSeenAt == o.LastSeenAt
        && UrlSchemes.SequenceEqual(o.UrlSchemes)
        && Warnings.SequenceEqual(o.Warnings)
        && SessionCount == o.SessionCount
        && IconsEqual(Icon, o.Icon);

    /// <summary>
    /// Icons are equal when both are null or the same reference, or when the bundle id, the hash
    /// and both encoded PNGs match byte for byte.
    /// </summary>
    private static bool IconsEqual(AdapterIconSpec? a, AdapterIconSpec? b) =>
        ReferenceEquals(a, b)
        || (a is not null && b is not null
            && a.AppBundleId == b.AppBundleId
            && a.PngSha256 == b.PngSha256
            && BytesEqual(a.Png28, b.Png28)
            && BytesEqual(a.Png56, b.Png56));

    private static bool BytesEqual(byte[]? a, byte[]? b) =>
        ReferenceEquals(a, b) || (a is not null && b is not null && a.AsSpan().SequenceEqual(b));

    /// <summary>
    /// Only Descriptor.Id, Access, IsRegistered and SessionCount feed the hash; the lists, the
    /// timestamp and the icon affect Equals alone.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Descriptor.Id, Access, IsRegistered, SessionCount);
}

/// <summary>The single canonical registration-identity fingerprint.</summary>
public static class RegistrationFingerprint
{
    /// <summary>Hash of canonical text over registration data only; LastSeenAt and
    /// SessionCount are not part of it.</summary>
    public static string Make(AgentDescriptor d, IEnumerable<string> urlSchemes, AdapterIconSpec? icon = null)
    {
        var p = d.Palette;
        // The parts keep a fixed order behind a version tag, and text fields are length-prefixed,
        // so a "|" or "," inside a name cannot make two different inputs yield the same joined
        // text; a missing attention hue is written as "-" so it stays distinct from any number.
        var parts = new List<string>
        {
            "veltaro-allow-v1",
            LengthPrefixed(d.DisplayName),
            LengthPrefixed(d.ShortName),
            DoubleBits(p.BaseHue),
            DoubleBits(p.Chroma),
            DoubleBits(p.Lightness),
            p.AttentionHue is { } attentionHue ? DoubleBits(attentionHue) : "-",
            string.Join(",", urlSchemes.OrderBy(s => s, StringComparer.Ordinal).Select(LengthPrefixed)),
            LengthPrefixed(d.Homepage ?? ""),
        };

        // Only these four capability flags affect the fingerprint, written as an unsigned decimal,
        // and the entry is left out when none are set, so other capability bits never change the
        // hash.
        var caps = d.Capabilities & (AgentCapabilities.TapEvents | AgentCapabilities.KeypadApprovals
            | AgentCapabilities.KeypadQuestions | AgentCapabilities.TapEventOnly);
        if (caps != 0)
            parts.Add("events:" + ((uint)caps).ToString(CultureInfo.InvariantCulture));

        // States are sorted ordinally by activity name, each color formatted as six lowercase hex
        // digits; for example a value of 0xFF8800 becomes "=#ff8800" after its name.
        if (p.States is { Count: > 0 })
            parts.Add("states:" + string.Join(",",
                p.States.OrderBy(kv => ExternalAdapterSource.ActivityName(kv.Key), StringComparer.Ordinal)
                    .Select(kv => ExternalAdapterSource.ActivityName(kv.Key) + "=#"
                        + kv.Value.ToString("x6", CultureInfo.InvariantCulture))));

        // The icon contributes its bundle id and the hash of the original decoded bytes, not of
        // the resized PNGs.
        if (icon is not null)
            parts.Add("icon:" + icon.AppBundleId + ":" + icon.PngSha256);

        // Joins the parts with "|", then takes the SHA-256 of the UTF-8 bytes as lowercase hex.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts)))).ToLowerInvariant();
    }

    // Length-prefixed UTF-8 (by size), "|"-joined: injective for any text.
    internal static string LengthPrefixed(string s) => Encoding.UTF8.GetByteCount(s).ToString() + ":" + s;

    // Raw bit pattern in hex; +0.0 folds -0.0, NaNs stay distinct by payload.
    internal static string DoubleBits(double x) => BitConverter.DoubleToUInt64Bits(x + 0).ToString("x");
}

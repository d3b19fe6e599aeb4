/*
 * Builds, encodes and decodes the Mac's route record, made of four fixed-length byte fields plus a
 * version. The constructor is the single length check, and FromRecord calls it after decoding, so
 * both paths apply the same rules. Each field uses its own base64 alphabet on the wire. The
 * decoder accepts both alphabets for routeToken and claimNonce, but only base64url for routeId and
 * accountTag. Failures throw RelayEnrolmentException with kind InvalidRoute, or BodyTooLarge for
 * oversized bodies.
 */
using System;
using System.Linq;

namespace Veltaro.PhonePad.Relay;

/// <summary>
/// The Mac's RelayRoute record (<c>PadType.RelayRoute</c>).
/// routeId is 16 raw bytes (base64url in-record),
/// routeToken is 32 raw bytes (base64url in-record),
/// claimNonce is 16 raw bytes (standard base64 in-record),
/// and accountTag is 16 raw bytes (base64url in-record).
/// The field is deliberately not named <c>tag</c>: <c>accountTag</c>
/// keeps it from resembling a message tag or auth tag.
/// </summary>
public sealed class RelayRouteMessage : IEquatable<RelayRouteMessage>
{
    /// <summary>Record format version. Must equal 1.</summary>
    public int V { get; }

    /// <summary>Mac-assigned 16-byte route identifier.</summary>
    public byte[] RouteId { get; }

    /// <summary>Mac-assigned 32-byte route token.</summary>
    public byte[] RouteToken { get; }

    /// <summary>Mac-minted 16-byte claim nonce.</summary>
    public byte[] ClaimNonce { get; }

    /// <summary>Mac-side 16-byte account tag.</summary>
    public byte[] AccountTag { get; }

    /// <summary>Build and validate a route in one shot.</summary>
    public RelayRouteMessage(byte[] routeId, byte[] routeToken, byte[] claimNonce,
        byte[] accountTag, int v = 1)
    {
        // Only ProtocolVersion (1) is accepted.
        if (v != RelayEnrolmentLimits.ProtocolVersion)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                $"unsupported version {v}");

        // routeId must be exactly 16 bytes.
        if (routeId.Length != 16)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "invalid routeId");

        // routeToken must be exactly 32 bytes.
        if (routeToken.Length != 32)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "invalid routeToken");

        // claimNonce must be exactly 16 bytes.
        if (claimNonce.Length != 16)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "invalid claimNonce");

        // accountTag must be exactly 16 bytes.
        if (accountTag.Length != 16)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "invalid accountTag");

        V = v;
        // Each array is copied, so later changes to the caller's buffers do not affect the
        // message.
        RouteId = routeId.ToArray();
        RouteToken = routeToken.ToArray();
        ClaimNonce = claimNonce.ToArray();
        AccountTag = accountTag.ToArray();
    }

    /// <summary>Model the closed record body.</summary>
    public JObj ToJObj() =>
        J.O(
            ("v", J.N(V)),
            ("routeId", J.S(RelayCoding.Base64UrlEncode(RouteId))),
            ("routeToken", J.S(RelayCoding.Base64UrlEncode(RouteToken))),
            ("claimNonce", J.S(Convert.ToBase64String(ClaimNonce))),
            ("accountTag", J.S(RelayCoding.Base64UrlEncode(AccountTag))));

    /// <summary>Encode to the PadRecord ready for the pad_store writer.</summary>
    public PadRecord ToPadRecord()
    {
        // A serialized body over 4096 bytes throws BodyTooLarge, with the byte count as detail,
        // instead of producing a record.
        var payload = PadJson.Write(ToJObj(), true);
        if (payload.Length > RelayEnrolmentLimits.MaxRecordBytes)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.BodyTooLarge,
                payload.Length.ToString());
        return new PadRecord(PadType.RelayRoute, payload);
    }

    /// <summary>Decode a RelayRoute record.</summary>
    public static RelayRouteMessage FromRecord(PadRecord record)
    {
        // The type and size checks happen before record.Object() parses the payload.
        if (record.Type != PadType.RelayRoute)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "wrong record type");
        if (record.Payload.Length > RelayEnrolmentLimits.MaxRecordBytes)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.BodyTooLarge,
                record.Payload.Length.ToString());
        if (record.Object() is not JObj obj)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "malformed json");

        // A missing or non-integer v, or any value other than 1, rejects.
        if (RelayCoding.StrictInt(obj.Get("v")) is not int v
            || v != RelayEnrolmentLimits.ProtocolVersion)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "invalid version");

        if (obj.Get("routeId") is not JStr routeIdObj)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "invalid routeId");
        // routeId is decoded as base64url only, with no standard-base64 fallback.
        byte[]? routeId = RelayCoding.Base64UrlDecode(routeIdObj.Value);
        if (routeId is null || routeId.Length != 16)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "invalid routeId");

        if (obj.Get("routeToken") is not JStr routeTokenObj)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "invalid routeToken");
        // base64url is tried first, and standard base64 only when that yields null, so a
        // routeToken in either alphabet decodes.
        var rtBytes = RelayCoding.Base64UrlDecode(routeTokenObj.Value)
            ?? RelayCoding.Base64Decode(routeTokenObj.Value);
        if (rtBytes is null || rtBytes.Length != 32)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "invalid routeToken");
        byte[] routeToken = rtBytes;

        if (obj.Get("claimNonce") is not JStr claimNonceObj)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "invalid claimNonce");
        // The order is the reverse of routeToken: standard base64 first, matching how ToJObj
        // writes claimNonce, then base64url as the fallback.
        byte[]? claimNonce = RelayCoding.Base64Decode(claimNonceObj.Value)
            ?? RelayCoding.Base64UrlDecode(claimNonceObj.Value);
        if (claimNonce is null || claimNonce.Length != 16)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "invalid claimNonce");

        if (obj.Get("accountTag") is not JStr accountTagObj)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "invalid accountTag");
        // accountTag is decoded as base64url only.
        byte[]? accountTag = RelayCoding.Base64UrlDecode(accountTagObj.Value);
        if (accountTag is null || accountTag.Length != 16)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute,
                "invalid accountTag");

        // The constructor repeats the length checks, which have already passed here, and copies
        // the arrays.
        return new RelayRouteMessage(
            routeId: routeId,
            routeToken: routeToken,
            claimNonce: claimNonce,
            accountTag: accountTag,
            v: v);
    }

    /// <summary>
    /// All four byte fields are compared by content, not by reference.
    /// </summary>
    public bool Equals(RelayRouteMessage? other) =>
        other is not null
        && V == other.V
        && RouteId.AsSpan().SequenceEqual(other.RouteId)
        && RouteToken.AsSpan().SequenceEqual(other.RouteToken)
        && ClaimNonce.AsSpan().SequenceEqual(other.ClaimNonce)
        && AccountTag.AsSpan().SequenceEqual(other.AccountTag);

    public override bool Equals(object? obj) => Equals(obj as RelayRouteMessage);

    /// <summary>
    /// The constructor fixes V at 1 and RouteId at 16 bytes, so every instance yields the same
    /// hash. Only Equals tells routes apart.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(V, RouteId.Length);
}

/*
 * Builds, encodes and decodes the relay offer record. The constructor is the only place the field
 * rules are checked, and FromRecord ends by calling it, so a decoded offer and a hand-built one
 * obey the same rules. ToPadRecord serializes the fields through ToJObj and enforces the body size
 * cap. FromRecord checks the record type, the size and the JSON shape, and decodes the base64
 * fields before the constructor runs. Every failure throws RelayEnrolmentException with kind
 * InvalidOffer, or BodyTooLarge for oversized bodies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Veltaro.PhonePad.Relay;

/// <summary>
/// The relay offer record the Mac emits (<c>PadType.RelayOffer</c>):
/// macId, encPublicKey (alias mxPub), offerId (16 bytes), macNonce
/// (16 bytes), and a non-empty endpoints list.
/// </summary>
public sealed class RelayOfferMessage : IEquatable<RelayOfferMessage>
{
    /// <summary>Record format version. Must equal 1.</summary>
    public int V { get; }

    /// <summary>Issuing Mac stable identity.</summary>
    public string MacId { get; }

    /// <summary>Mac X25519 public key, raw 32 bytes.</summary>
    public byte[] MxPub { get; }

    /// <summary>offerId, 16 bytes.</summary>
    public byte[] OfferId { get; }

    /// <summary>Mac-side nonce contribution, 16 bytes inside the offer.</summary>
    public byte[] MacNonce { get; }

    /// <summary>candidate HTTPS relay endpoints, non-empty, max 8, ≥9 bytes each</summary>
    public IReadOnlyList<string> Endpoints { get; }

    /// <summary>Build and validate an offer in one shot.</summary>
    public RelayOfferMessage(string macId, byte[] mxPub, byte[] offerId, byte[] macNonce,
        IReadOnlyList<string>? endpoints = null, int v = 1)
    {
        // The fallback is applied before validation, so the default list passes the same endpoint
        // checks as a caller's list.
        endpoints ??= RelayEnrolmentLimits.DefaultEndpoints;

        if (v != RelayEnrolmentLimits.ProtocolVersion)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                $"unsupported version {v}");

        // macId is trimmed, so a whitespace-only value becomes empty and is rejected. The cap
        // counts UTF-8 bytes, not characters: 128 ASCII characters pass, but 43 three-byte
        // characters (129 bytes) fail.
        var trimmedMac = macId.Trim();
        if (string.IsNullOrEmpty(trimmedMac) ||
            Encoding.UTF8.GetByteCount(trimmedMac) > RelayEnrolmentLimits.MaxMacIdBytes)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer, "invalid macId");

        // mxPub is the raw 32-byte wire form; wrong-length and all-zero keys are rejected.
        if (mxPub.Length != 32 || mxPub.All(b => b == 0))
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "invalid mxPub");

        // offerId is exactly 16 bytes.
        if (offerId.Length != 16)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "invalid offerId");

        // macNonce is exactly 16 bytes.
        if (macNonce.Length != 16)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "invalid macNonce");

        // The list must hold between 1 and 8 entries.
        if (endpoints.Count == 0 ||
            endpoints.Count > RelayEnrolmentLimits.MaxEndpoints)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "invalid endpoints");

        if (endpoints.Any(ep =>
                !ep.StartsWith("https://", StringComparison.Ordinal) ||
                Encoding.UTF8.GetByteCount(ep) > RelayEnrolmentLimits.MaxEndpointBytes ||
                Encoding.UTF8.GetByteCount(ep) <= "https://".Length))
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "invalid endpoints");

        V = v;
        MacId = trimmedMac;
        // ToArray copies every input, so later changes to the caller's arrays or list do not reach
        // this message. The trimmed macId is the one stored.
        MxPub = mxPub.ToArray();
        OfferId = offerId.ToArray();
        MacNonce = macNonce.ToArray();
        Endpoints = endpoints.ToArray();
    }

    /// <summary>Model the closed record body.</summary>
    public JObj ToJObj()
    {
        // Both wire spellings carry the same base64 value, and the decoder
        // rejects any difference between them.
        var endpoints = new JArr();
        // Endpoints are written in their stored order. Equals compares that order, so it survives
        // a round trip.
        foreach (var ep in Endpoints)
            endpoints.Add(J.S(ep));
        // offerId is written as base64url, while the key and the nonce use standard base64.
        // FromRecord mirrors this by trying base64url first for offerId.
        return J.O(
            ("v", J.N(V)),
            ("macId", J.S(MacId)),
            ("encPublicKey", J.S(Convert.ToBase64String(MxPub))),
            ("mxPub", J.S(Convert.ToBase64String(MxPub))),
            ("offerId", J.S(RelayCoding.Base64UrlEncode(OfferId))),
            ("macNonce", J.S(Convert.ToBase64String(MacNonce))),
            ("endpoints", endpoints));
    }

    /// <summary>Encode to the PadRecord ready for the pad_store writer.</summary>
    public PadRecord ToPadRecord()
    {
        // The cap applies to the serialized payload. A body over 4096 bytes throws BodyTooLarge,
        // with the byte count as detail, instead of producing a record.
        var payload = PadJson.Write(ToJObj(), true);
        if (payload.Length > RelayEnrolmentLimits.MaxRecordBytes)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.BodyTooLarge,
                payload.Length.ToString());
        return new PadRecord(PadType.RelayOffer, payload);
    }

    /// <summary>Decode a RelayOffer record.</summary>
    public static RelayOfferMessage FromRecord(PadRecord record)
    {
        // The type check comes first, then the size check, so an oversized payload is rejected
        // before any JSON parsing.
        if (record.Type != PadType.RelayOffer)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "wrong record type");
        if (record.Payload.Length > RelayEnrolmentLimits.MaxRecordBytes)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.BodyTooLarge,
                record.Payload.Length.ToString());
        // A payload whose top-level value is not a JSON object is reported as malformed json.
        if (record.Object() is not JObj obj)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "malformed json");

        // Only an integer accepted by StrictInt that equals ProtocolVersion (1) passes. A missing
        // v or any other value fails here.
        if (RelayCoding.StrictInt(obj.Get("v")) is not int v
            || v != RelayEnrolmentLimits.ProtocolVersion)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "invalid version");
        // Only the JSON type is checked here. Trimming and the byte cap happen in the constructor.
        if (obj.Get("macId") is not JStr macIdObj)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "missing macId");

        // The "as JStr" cast makes a non-string value under either key count as absent, so an
        // offer needs at least one string spelling of the key.
        string? encRaw = (obj.Get("encPublicKey") as JStr)?.Value;
        string? mxRaw = (obj.Get("mxPub") as JStr)?.Value;
        string presentEnc;
        // When both spellings are present, the base64 texts must match exactly (ordinal string
        // compare). Otherwise the offer is rejected as conflicting.
        if (encRaw is not null && mxRaw is not null)
        {
            if (encRaw != mxRaw)
                throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                    "conflicting mxPub/encPublicKey");
            presentEnc = encRaw;
        }
        else if (encRaw is not null)
        {
            presentEnc = encRaw;
        }
        else if (mxRaw is not null)
        {
            presentEnc = mxRaw;
        }
        else
        {
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "missing encPublicKey");
        }
        // The decoded key must be exactly 32 bytes. Undecodable text yields null and takes the
        // same rejection.
        byte[]? mxPub = RelayCoding.Base64Decode(presentEnc);
        if (mxPub is null || mxPub.Length != 32)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "invalid mxPub");

        if (obj.Get("offerId") is not JStr offerIdObj)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "invalid offerId");
        // base64url is tried first, and standard base64 is used only when that returns null, so
        // either alphabet is accepted for offerId.
        byte[]? offerId = RelayCoding.Base64UrlDecode(offerIdObj.Value)
            ?? RelayCoding.Base64Decode(offerIdObj.Value);
        if (offerId is null || offerId.Length != 16)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "invalid offerId");

        if (obj.Get("macNonce") is not JStr macNonceObj)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "invalid macNonce");
        // macNonce is decoded only as standard base64, matching how ToJObj writes it.
        byte[]? macNonce = RelayCoding.Base64Decode(macNonceObj.Value);
        if (macNonce is null || macNonce.Length != 16)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "invalid macNonce");

        // The count is checked here, before items are read. A missing field or a non-array value
        // also fails this test.
        if (obj.Get("endpoints") is not JArr endpointsArr ||
            endpointsArr.Count == 0 ||
            endpointsArr.Count > RelayEnrolmentLimits.MaxEndpoints)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidOffer,
                "invalid endpoints");

        var endpoints = new List<string>(endpointsArr.Count);
        // Only the string type is checked per item. The https prefix and byte limits are applied
        // when the constructor runs.
        foreach (var item in endpointsArr.Items)
        {
            // Non-string items reject.
            if (item is not JStr s) throw new RelayEnrolmentException(
                RelayEnrolmentErrorKind.InvalidOffer, "non-string endpoint");
            endpoints.Add(s.Value);
        }

        // The version is already known to be 1 but is passed through, so the constructor's own
        // version check still runs.
        return new RelayOfferMessage(
            macId: macIdObj.Value,
            mxPub: mxPub,
            offerId: offerId,
            macNonce: macNonce,
            endpoints: endpoints,
            v: v);
    }

    /// <summary>
    /// Byte arrays are compared by content, and Endpoints by order-sensitive sequence equality.
    /// </summary>
    public bool Equals(RelayOfferMessage? other) =>
        other is not null
        && V == other.V
        && MacId == other.MacId
        && MxPub.AsSpan().SequenceEqual(other.MxPub)
        && OfferId.AsSpan().SequenceEqual(other.OfferId)
        && MacNonce.AsSpan().SequenceEqual(other.MacNonce)
        && Endpoints.SequenceEqual(other.Endpoints);

    public override bool Equals(object? obj) => Equals(obj as RelayOfferMessage);

    /// <summary>
    /// V, MacId and Endpoints.Count all take part in Equals, so equal offers always produce equal
    /// hashes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(V, MacId, Endpoints.Count);
}

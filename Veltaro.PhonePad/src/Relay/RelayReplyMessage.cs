/*
 * Builds, encodes and decodes the phone's reply record. The constructor checks every field, and
 * FromRecord reuses it after parsing, so both paths end with the same validated object.
 * ToPadRecord writes the body through ToJObj and enforces the size cap. Most failures carry kind
 * InvalidReply. Key-length failures carry InvalidPeerKey with no detail, and oversized bodies
 * carry BodyTooLarge.
 */
using System;
using System.Linq;
using System.Text;

namespace Veltaro.PhonePad.Relay;

/// <summary>
/// The phone's RelayReply record (<c>PadType.RelayReply</c>). The wire
/// field <c>phoneId</c> names the phone, and <c>encPublicKey</c> (alias
/// <c>pxPub</c>) carries the phone's public key.
/// </summary>
public sealed class RelayReplyMessage : IEquatable<RelayReplyMessage>
{
    /// <summary>Record format version. Must equal 1.</summary>
    public int V { get; }

    /// <summary>Phone identity (36-character dashed lowercase UUID).</summary>
    public string PhoneId { get; }

    /// <summary>Raw 32-byte X25519 pad public key.</summary>
    public byte[] PxPub { get; }

    /// <summary>Optional push token. Null omits the field on the wire.</summary>
    public string? PushToken { get; }

    /// <summary>64-byte reply signature.</summary>
    public byte[] Sig { get; }

    /// <summary>Build and validate a reply in one shot.</summary>
    public RelayReplyMessage(string phoneId, byte[] pxPub, byte[] sig,
        string? pushToken = null, int v = 1)
    {
        // Only ProtocolVersion (1) is accepted.
        if (v != RelayEnrolmentLimits.ProtocolVersion)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidReply,
                $"unsupported version {v}");

        // phoneId must parse in the dashed "D" form and equal its own lowercase canonical text. An
        // uppercase UUID parses but fails the comparison. phoneId is not trimmed, so surrounding
        // spaces also reject.
        if (!Guid.TryParseExact(phoneId, "D", out var parsedId)
            || parsedId.ToString("D").ToLowerInvariant() != phoneId)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidReply,
                "invalid phoneId");

        // A wrong key length throws InvalidPeerKey with no detail, unlike the other field failures
        // here.
        if (pxPub.Length != 32)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidPeerKey);

        // null means no push token. A non-null token is trimmed first, and a blank result or one
        // over 512 UTF-8 bytes rejects.
        string? trimmedToken = null;
        if (pushToken is not null)
        {
            trimmedToken = pushToken.Trim();
            if (string.IsNullOrEmpty(trimmedToken)
                || Encoding.UTF8.GetByteCount(trimmedToken)
                    > RelayEnrolmentLimits.MaxPushTokenBytes)
                throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidReply,
                    "invalid pushToken");
        }

        // Only the signature length (64 bytes) is checked. Its content is not verified anywhere in
        // this class.
        if (sig.Length != 64)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidReply,
                "invalid signature length");

        V = v;
        PhoneId = phoneId;
        // Inputs are copied with ToArray, and the stored token is the trimmed one.
        PxPub = pxPub.ToArray();
        PushToken = trimmedToken;
        Sig = sig.ToArray();
    }

    /// <summary>Model the closed record body.</summary>
    public JObj ToJObj()
    {
        // Only the encPublicKey spelling is written, with no pxPub alias. FromRecord accepts
        // either spelling.
        var o = J.O(
            ("v", J.N(V)),
            ("phoneId", J.S(PhoneId)),
            ("encPublicKey", J.S(Convert.ToBase64String(PxPub))),
            ("sig", J.S(Convert.ToBase64String(Sig))));
        // A null token leaves the field out of the body, rather than writing a JSON null.
        if (PushToken is not null)
            o.Set("pushToken", J.S(PushToken));
        return o;
    }

    /// <summary>Encode to the PadRecord ready for the pad_store writer.</summary>
    public PadRecord ToPadRecord()
    {
        // A serialized body over 4096 bytes throws BodyTooLarge, with the byte count as detail.
        var payload = PadJson.Write(ToJObj(), true);
        if (payload.Length > RelayEnrolmentLimits.MaxRecordBytes)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.BodyTooLarge,
                payload.Length.ToString());
        return new PadRecord(PadType.RelayReply, payload);
    }

    /// <summary>Decode a RelayReply record.</summary>
    public static RelayReplyMessage FromRecord(PadRecord record)
    {
        // The type and size checks come before parsing, so wrong or oversized records never reach
        // the JSON reader.
        if (record.Type != PadType.RelayReply)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidReply,
                "wrong record type");
        if (record.Payload.Length > RelayEnrolmentLimits.MaxRecordBytes)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.BodyTooLarge,
                record.Payload.Length.ToString());
        if (record.Object() is not JObj obj)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidReply,
                "malformed json");

        // A missing or non-integer v, or any value other than 1, rejects.
        if (RelayCoding.StrictInt(obj.Get("v")) is not int v
            || v != RelayEnrolmentLimits.ProtocolVersion)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidReply,
                "invalid version");
        if (obj.Get("phoneId") is not JStr phoneIdObj)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidReply,
                "missing phoneId");
        // A non-string value under either key is treated as absent.
        string? encRaw = (obj.Get("encPublicKey") as JStr)?.Value;
        string? pxRaw = (obj.Get("pxPub") as JStr)?.Value;
        string presentEnc;
        // When both keys are present, their base64 texts must match exactly. If neither is a
        // string, the reply is rejected.
        if (encRaw is not null && pxRaw is not null)
        {
            if (encRaw != pxRaw)
                throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidReply,
                    "conflicting pxPub/encPublicKey");
            presentEnc = encRaw;
        }
        else if (encRaw is not null)
        {
            presentEnc = encRaw;
        }
        else if (pxRaw is not null)
        {
            presentEnc = pxRaw;
        }
        else
        {
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidReply,
                "missing encPublicKey");
        }
        // Undecodable text or a length other than 32 reports InvalidPeerKey, the same kind the
        // constructor uses.
        byte[]? pxPub = RelayCoding.Base64Decode(presentEnc);
        if (pxPub is null || pxPub.Length != 32)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidPeerKey);

        // An absent or explicit-null pushToken means none; any other
        // non-string value rejects.
        string? pushToken = null;
        // TryGetValue separates a missing key from an explicit null. Both leave pushToken null.
        if (obj.TryGetValue("pushToken", out var pushRaw) && pushRaw is not JNull)
        {
            if (pushRaw is not JStr pushStr)
                throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidReply,
                    "pushToken must be a string");
            pushToken = pushStr.Value;
        }

        if (obj.Get("sig") is not JStr sigObj)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidReply,
                "invalid sig");
        // The signature is decoded as standard base64 only, and must decode to exactly 64 bytes.
        byte[]? sig = RelayCoding.Base64Decode(sigObj.Value);
        if (sig is null || sig.Length != 64)
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidReply,
                "invalid sig");

        // The constructor then checks the phoneId form and trims and length-checks the push token.
        return new RelayReplyMessage(
            phoneId: phoneIdObj.Value,
            pxPub: pxPub,
            sig: sig,
            pushToken: pushToken,
            v: v);
    }

    /// <summary>
    /// PushToken is compared with ordinal string equality, so two null tokens are equal.
    /// </summary>
    public bool Equals(RelayReplyMessage? other) =>
        other is not null
        && V == other.V
        && PhoneId == other.PhoneId
        && PxPub.AsSpan().SequenceEqual(other.PxPub)
        && PushToken == other.PushToken
        && Sig.AsSpan().SequenceEqual(other.Sig);

    public override bool Equals(object? obj) => Equals(obj as RelayReplyMessage);

    /// <summary>
    /// V and PhoneId both take part in Equals, so equal replies always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(V, PhoneId);
}

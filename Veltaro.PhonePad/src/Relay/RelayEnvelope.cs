/*
 * Validates relay envelope fields and converts them between parsed JSON objects and canonical JSON
 * bytes. Raw JSON goes through FromJsonData to FromWireObject, which decodes and checks each field
 * and then calls the constructor, where the same rules are checked again. HeaderObject holds every
 * field except nonce and ciphertext, and WireObject adds those two to a fresh header. The sealed
 * and opened classes bundle a wire envelope with its derived keys, AAD and results, and the policy
 * record holds options for opening.
 */
using System;
using System.Linq;
using System.Text;

namespace Veltaro.PhonePad.Relay;

/// <summary>
/// Two envelopes are equal only when every field matches by content, with byte arrays compared
/// element by element.
/// </summary>
public sealed class RelayWireEnvelope : IEquatable<RelayWireEnvelope>
{
    public int Version { get; }
    public byte[] Route { get; }
    public byte[] Eid { get; }
    public byte[] Ca { get; }
    public byte[] Ep { get; }
    public byte[]? Pe { get; }
    public long Exp { get; }
    public int Sz { get; }
    public byte[] Nonce { get; }
    public byte[] Ct { get; }

    public RelayWireEnvelope(int version, byte[] route, byte[] eid, byte[] ca, byte[] ep, byte[]? pe,
        long exp, int sz, byte[] nonce, byte[] ct)
    {
        // Checks run in a fixed order, so the first rule broken decides the error. For example, sz
        // 16640 is a multiple of 256 but fails as OversizeCiphertext. Sz 300 fails alignment, and
        // so does sz 0 or any negative value.
        if (version != 2) throw RelayCoreException.WithCount(RelayCoreErrorKind.InvalidVersion, version);
        if (route.Length != 16) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "route");
        if (eid.Length != 16) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "eid");
        if (ca.Length != 8) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "ca");
        if (ep.Length != 32) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "ep");
        if (pe is not null && pe.Length != 32) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "pe");
        if (sz > 16384) throw RelayCoreException.WithCount(RelayCoreErrorKind.OversizeCiphertext, sz);
        if (sz < 256 || sz % 256 != 0)
            throw RelayCoreException.WithCount(RelayCoreErrorKind.InvalidSizeAlignment, sz);
        if (nonce.Length != 12) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "nonce");
        // Ciphertext must be exactly sz bytes, so a 512-byte ct needs sz 512. A mismatch is
        // reported as a size alignment error that carries sz, not the ct length.
        if (ct.Length != sz) throw RelayCoreException.WithCount(RelayCoreErrorKind.InvalidSizeAlignment, sz);

        // Each array is copied with ToArray, so changes the caller makes to its own arrays
        // afterwards do not reach this envelope.
        Version = version; Route = route.ToArray(); Eid = eid.ToArray(); Ca = ca.ToArray();
        Ep = ep.ToArray(); Pe = pe?.ToArray(); Exp = exp; Sz = sz; Nonce = nonce.ToArray(); Ct = ct.ToArray();
    }

    /// <summary>
    /// Route, eid and ca are decoded as Base64Url, while ep, n, ct and pe use standard Base64. A
    /// field that is missing, is not a string, or decodes to null is reported under its JSON key.
    /// </summary>
    public static RelayWireEnvelope FromWireObject(JObj wire)
    {
        int version = RelayCoding.StrictInt(wire.Get("v")) ?? throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "v");
        if (version != 2) throw RelayCoreException.WithCount(RelayCoreErrorKind.InvalidVersion, version);

        byte[]? route = wire.Get("route") is JStr routeText ? RelayCoding.Base64UrlDecode(routeText.Value) : null;
        if (route is null || route.Length != 16) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "route");
        byte[]? eid = wire.Get("eid") is JStr eidText ? RelayCoding.Base64UrlDecode(eidText.Value) : null;
        if (eid is null || eid.Length != 16) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "eid");
        byte[]? ca = wire.Get("ca") is JStr caText ? RelayCoding.Base64UrlDecode(caText.Value) : null;
        if (ca is null || ca.Length != 8) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "ca");
        byte[]? ep = wire.Get("ep") is JStr epText ? RelayCoding.Base64Decode(epText.Value) : null;
        if (ep is null || ep.Length != 32) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "ep");
        long exp = RelayCoding.StrictInt64(wire.Get("exp")) ?? throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "exp");
        // Range and alignment of sz are left to the constructor.
        int sz = RelayCoding.StrictInt(wire.Get("sz")) ?? throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "sz");
        byte[]? nonce = wire.Get("n") is JStr nonceText ? RelayCoding.Base64Decode(nonceText.Value) : null;
        if (nonce is null || nonce.Length != 12) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "n");
        // No length check here, because the constructor requires ct to be exactly sz bytes long.
        byte[] ct = (wire.Get("ct") is JStr ctText ? RelayCoding.Base64Decode(ctText.Value) : null) ?? throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "ct");
        byte[]? pe = null;
        // The pe field is optional. If it is absent or JSON null, Pe stays null, and any other
        // value must decode to exactly 32 bytes.
        if (wire.TryGetValue("pe", out JVal? peVal) && peVal is not JNull)
        {
            pe = peVal is JStr s ? RelayCoding.Base64Decode(s.Value) : null;
            if (pe is null || pe.Length != 32) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "pe");
        }
        return new RelayWireEnvelope(version, route, eid, ca, ep, pe, exp, sz, nonce, ct);
    }

    /// <summary>
    /// A parse failure and a root that is not a JSON object both raise MalformedEnvelope.
    /// </summary>
    public static RelayWireEnvelope FromJsonData(byte[] jsonData) =>
        PadJson.ParseOrNothing(jsonData) is JObj root ? FromWireObject(root) : throw new RelayCoreException(RelayCoreErrorKind.MalformedEnvelope, "top-level JSON object expected");

    /// <summary>
    /// The header is rebuilt on every access, and Version is not passed to it.
    /// </summary>
    public JObj HeaderObject => RelayEnvelopeCipher.HeaderObject(Route, Eid, Ca, Ep, Pe, Exp, Sz);

    /// <summary>
    /// A new header object is built on each read, so adding n and ct never changes what
    /// HeaderObject returns.
    /// </summary>
    public JObj WireObject { get { var obj = HeaderObject; obj.Set("n", J.S(Convert.ToBase64String(Nonce))); obj.Set("ct", J.S(Convert.ToBase64String(Ct))); return obj; } }
    /// <summary>
    /// AAD is the canonical JSON of the header alone, so it covers neither the nonce nor the
    /// ciphertext.
    /// </summary>
    public byte[] AadBytes() => RelayCoding.CanonicalJson(HeaderObject);
    public byte[] CanonicalJsonData() => RelayCoding.CanonicalJson(WireObject);
    public string CanonicalJsonString() => Encoding.UTF8.GetString(CanonicalJsonData());
    public string CollapseId() => RelayCoding.CollapseId(Route, Ca);

    /// <summary>
    /// Pe matches only when both are null, or both are non-null with equal bytes.
    /// </summary>
    public bool Equals(RelayWireEnvelope? other) =>
        other is not null && Version == other.Version && Route.SequenceEqual(other.Route) && Eid.SequenceEqual(other.Eid) && Ca.SequenceEqual(other.Ca) && Ep.SequenceEqual(other.Ep) && ((Pe is null && other.Pe is null) || (Pe is not null && other.Pe is not null && Pe.SequenceEqual(other.Pe))) && Exp == other.Exp && Sz == other.Sz && Nonce.SequenceEqual(other.Nonce) && Ct.SequenceEqual(other.Ct);
    public override bool Equals(object? obj) => Equals(obj as RelayWireEnvelope);
    /// <summary>
    /// The hash uses only the scalar fields and the route length, which stay the same for any two
    /// envelopes that compare equal.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Version, Exp, Sz, Route.Length);
}
/// <summary>
/// Carries the result of sealing. Sz, Ct and WireObject pass through to the wrapped envelope, and
/// RetainedEphemeral may be null.
/// </summary>
public sealed class RelaySealedEnvelope
{
    public RelayWireEnvelope Envelope { get; }
    public RelayDerivedKeys Derived { get; }
    public byte[] Aad { get; }
    public int PaddedPlaintextLen { get; }
    public string WireJson { get; }
    public RelayEphemeralKey? RetainedEphemeral { get; }

    public RelaySealedEnvelope(
        RelayWireEnvelope envelope,
        RelayDerivedKeys derived,
        byte[] aad,
        int paddedPlaintextLen,
        string wireJson,
        RelayEphemeralKey? retainedEphemeral)
    {
        Envelope = envelope;
        Derived = derived;
        Aad = aad;
        PaddedPlaintextLen = paddedPlaintextLen;
        WireJson = wireJson;
        RetainedEphemeral = retainedEphemeral;
    }

    public int Sz => Envelope.Sz;
    public byte[] Ct => Envelope.Ct;
    public JObj WireObject => Envelope.WireObject;
}

/// <summary>
/// Carries the result of opening. Counter and ReplayAcceptance are nullable and may be absent.
/// </summary>
public sealed class RelayOpenedEnvelope
{
    public RelayWireEnvelope Envelope { get; }
    public RelayDerivedKeys Derived { get; }
    public byte[] Aad { get; }
    public byte[] Plaintext { get; }
    public JObj PlaintextObject { get; }
    public ulong? Counter { get; }
    public RelayReplayAcceptance? ReplayAcceptance { get; }

    public RelayOpenedEnvelope(
        RelayWireEnvelope envelope,
        RelayDerivedKeys derived,
        byte[] aad,
        byte[] plaintext,
        JObj plaintextObject,
        ulong? counter,
        RelayReplayAcceptance? replayAcceptance)
    {
        Envelope = envelope;
        Derived = derived;
        Aad = aad;
        Plaintext = plaintext;
        PlaintextObject = plaintextObject;
        Counter = counter;
        ReplayAcceptance = replayAcceptance;
    }
}
/// <summary>
/// The default MaxClockSkewMs of 900000 equals 15 minutes. Structured plaintext, render validation
/// and erasing the request ephemeral on success are all on by default.
/// </summary>
public sealed record RelayOpenPolicy(
    long? NowMs = null,
    long? ExpectedDeadlineMs = null,
    long MaxClockSkewMs = 900000L,
    byte[]? ExpectedCa = null,
    bool RequireStructuredPlaintext = true,
    bool ValidateRender = true,
    bool EraseRequestEphemeralOnSuccess = true);

/*
 * Holds the fields of a pairing QR payload and turns them into a JSON object, which Encoded
 * serializes to bytes through PadJson.Write.
 */
namespace Veltaro.PhonePad;

/// <summary>
/// QR payload used by iOS to identify a current Mac LAN endpoint.
/// </summary>
public sealed record LocalPairingQR(
    string ProtocolName,
    int Version,
    string SessionID,
    string MacID,
    string Fingerprint,
    string[] Endpoints,
    string Secret,
    int WindowSeconds
)
{
    public byte[] Encoded() => PadJson.Write(ToObject(), true);

    /// <summary>
    /// Keys are listed in alphabetical order, and both int fields are cast to ulong because J.N is
    /// given unsigned numbers here.
    /// </summary>
    public JObj ToObject() => J.O(
        ("endpoints", J.A(Endpoints.Select(e => J.S(e)).ToArray())),
        ("fingerprint", J.S(Fingerprint)),
        ("macID", J.S(MacID)),
        ("protocolName", J.S(ProtocolName)),
        ("secret", J.S(Secret)),
        ("sessionID", J.S(SessionID)),
        ("version", J.N((ulong)Version)),
        ("windowSeconds", J.N((ulong)WindowSeconds))
    );
}

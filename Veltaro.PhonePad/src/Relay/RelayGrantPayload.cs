/*
 * Parses and validates a raw away-grant JSON payload, exposes its fields as typed properties and
 * keeps a private copy of the original bytes. Any structural problem, from unparsable JSON to a
 * bad nonce, surfaces as a MalformedGrant RelayCoreException. Equality compares the raw bytes, so
 * payloads with the same fields but different formatting are unequal.
 */
namespace Veltaro.PhonePad.Relay;

using Veltaro.PhonePad;

/// <summary>Decoder-validated away-grant payload (Account Plane schema v1).</summary>
public sealed class RelayGrantPayload : IEquatable<RelayGrantPayload>
{
    public int Version { get; }
    public string AccountId { get; }
    public string MacId { get; }
    public string Plan { get; }
    public long IssuedAtMs { get; }
    public long ExpiresAtMs { get; }
    public long EntitledUntilMs { get; }
    public byte[] Nonce { get; } // decoded 16 raw bytes (canonical wire is base64url; hex accepted on read)
    public byte[] RawPayload { get; }

    public RelayGrantPayload(byte[] rawPayload)
    {
        JObj j = PadJson.ParseOrNothing(rawPayload) as JObj;
        // All conditions must hold together: v is exactly integer 1, a and m are non-empty
        // strings, p is the string "away", iat, exp and ent pass StrictInt64, and n is a non-empty
        // string.
        if (j != null && RelayCoding.StrictInt(j.Get("v")) is 1
            && j.Get("a") is JStr aj && !string.IsNullOrEmpty(aj.Value)
            && j.Get("m") is JStr mj && !string.IsNullOrEmpty(mj.Value)
            && j.Get("p") is JStr pj && pj.Value == "away"
            && RelayCoding.StrictInt64(j.Get("iat")) is { } iat
            && RelayCoding.StrictInt64(j.Get("exp")) is { } exp
            && RelayCoding.StrictInt64(j.Get("ent")) is { } ent
            && j.Get("n") is JStr nj && !string.IsNullOrEmpty(nj.Value))
        {
            byte[] n = RelayCoding.Base64UrlDecode(nj.Value);
            if (n == null || n.Length != 16)
            {
                // Legacy form: a 32-char hex n is accepted on read.
                if (nj.Value.Length == 32)
                {
                    // A RelayCoreException from HexDecode becomes null, so the length check below
                    // reports MalformedGrant instead.
                    try { n = RelayCoding.HexDecode(nj.Value); } catch (RelayCoreException) { n = null; }
                }
                if (n == null || n.Length != 16)
                    throw new RelayCoreException(RelayCoreErrorKind.MalformedGrant);
            }
            Version = 1;
            AccountId = aj.Value;
            MacId = mj.Value;
            Plan = pj.Value;
            IssuedAtMs = iat;
            ExpiresAtMs = exp;
            EntitledUntilMs = ent;
            Nonce = n;
            // Copied so that later changes to the caller's array cannot change Equals results.
            RawPayload = rawPayload.ToArray();
        }
        else
        {
            throw new RelayCoreException(RelayCoreErrorKind.MalformedGrant);
        }
    }

    public bool Equals(RelayGrantPayload other) =>
        other is not null && RawPayload.AsSpan().SequenceEqual(other.RawPayload);

    public override bool Equals(object obj) => Equals(obj as RelayGrantPayload);

    /// <summary>
    /// Hashing only AccountId stays consistent with Equals, because equal raw bytes parse to the
    /// same AccountId.
    /// </summary>
    public override int GetHashCode() => AccountId.GetHashCode(StringComparison.Ordinal);
}

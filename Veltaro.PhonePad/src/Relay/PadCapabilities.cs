using System;
using System.Security.Cryptography;

namespace Veltaro.PhonePad.Relay;

/// <summary>
/// The capabilities object a relay offer advertises. A zero or out-of-range
/// value rejects the whole object; absent fields mean the feature is
/// unsupported.
/// </summary>
public readonly struct PadCapabilities : IEquatable<PadCapabilities>
{
    /// <summary>Peer supports relay-delivered frames (value 1).</summary>
    public int? Relay { get; }

    /// <summary>Peer supports relay route approval (value 1 or higher).</summary>
    public int? Approve { get; }

    /// <summary>Peer answers LAN discovery with an initiator-push route record (1).</summary>
    public int? LanAnswer { get; }

    public PadCapabilities(int? relay = null, int? approve = null, int? lanAnswer = null)
    {
        Relay = relay;
        Approve = approve;
        LanAnswer = lanAnswer;
    }

    /// <summary>
    /// Parse the optional capabilities field: a non-numeric, zero or
    /// overflowing value rejects.
    /// </summary>
    public static PadCapabilities? TryParse(JObj obj)
    {
        // Any one bad field rejects the whole object, so a caller gets null rather than a
        // partially filled set.
        int? relay = null;
        if (obj.TryGetValue("relay", out var rv))
        {
            var n = PadJson.Number(rv);
            // The upper bound keeps the int cast below from wrapping; values above int.MaxValue
            // reject rather than truncate.
            if (n is null || n.Value == 0 || n.Value > int.MaxValue) return null;
            relay = (int)n.Value;
        }
        int? approve = null;
        if (obj.TryGetValue("approve", out var av))
        {
            var n = PadJson.Number(av);
            if (n is null || n.Value == 0 || n.Value > int.MaxValue) return null;
            approve = (int)n.Value;
        }
        int? lanAnswer = null;
        if (obj.TryGetValue("lanAnswer", out var lv))
        {
            var n = PadJson.Number(lv);
            if (n is null || n.Value == 0 || n.Value > int.MaxValue) return null;
            lanAnswer = (int)n.Value;
        }
        // A present field is always at least 1 here, so a zero never reaches the Supports
        // properties.
        return new PadCapabilities(relay, approve, lanAnswer);
    }

    /// <summary>True when the peer advertises relay-delivered-frame support.</summary>
    public bool SupportsRelay => Relay == 1;

    /// <summary>True when the peer advertises relay route approval support.</summary>
    public bool SupportsApprove => Approve is not null && Approve >= 1;

    /// <summary>True when the peer answers LAN discovery with a route record.</summary>
    public bool SupportsLanAnswer => LanAnswer == 1;

    /// <summary>Model the capabilities object; absent fields are omitted.</summary>
    public JObj ToJObj()
    {
        // Only present fields are written, so parsing the output gives back an equal value.
        var o = new JObj();
        if (Relay is int r) o.Set("relay", J.N(r));
        if (Approve is int a) o.Set("approve", J.N(a));
        if (LanAnswer is int la) o.Set("lanAnswer", J.N(la));
        return o;
    }

    public bool Equals(PadCapabilities other) =>
        Relay == other.Relay && Approve == other.Approve && LanAnswer == other.LanAnswer;

    public override bool Equals(object? obj) =>
        obj is PadCapabilities other && Equals(other);

    /// <summary>
    /// Hashing the three nullable fields matches Equals, so absent and present-but-equal fields
    /// compare consistently.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Relay, Approve, LanAnswer);
}

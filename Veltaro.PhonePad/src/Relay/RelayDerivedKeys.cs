/*
 * Holds one envelope's two shared secrets, salt and two derived keys as private copies, with value
 * equality over all five byte arrays.
 */
namespace Veltaro.PhonePad.Relay;

/// <summary>The per-envelope derived keys, together with the inputs they were derived from.</summary>
public sealed class RelayDerivedKeys : IEquatable<RelayDerivedKeys>
{
    public byte[] StaticZ { get; }
    public byte[] EphemeralZ { get; }
    public byte[] Salt { get; }
    public byte[] KAuth { get; }
    public byte[] KMsg { get; }

    public RelayDerivedKeys(byte[] staticZ, byte[] ephemeralZ, byte[] salt, byte[] kAuth, byte[] kMsg)
    {
        // Each array is copied, so later changes to the caller's arrays do not alter these stored
        // values.
        StaticZ = staticZ.ToArray();
        EphemeralZ = ephemeralZ.ToArray();
        Salt = salt.ToArray();
        KAuth = kAuth.ToArray();
        KMsg = kMsg.ToArray();
    }

    public bool Equals(RelayDerivedKeys? other) =>
        other is not null &&
        StaticZ.AsSpan().SequenceEqual(other.StaticZ) &&
        EphemeralZ.AsSpan().SequenceEqual(other.EphemeralZ) &&
        Salt.AsSpan().SequenceEqual(other.Salt) &&
        KAuth.AsSpan().SequenceEqual(other.KAuth) &&
        KMsg.AsSpan().SequenceEqual(other.KMsg);

    public override bool Equals(object? obj) => Equals(obj as RelayDerivedKeys);
    /// <summary>
    /// Hashes only the three lengths, so equal instances always hash alike while key bytes stay out
    /// of the hash; instances with the same lengths collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Salt.Length, KAuth.Length, KMsg.Length);
    public override string ToString() => "RelayDerivedKeys(<redacted>)";
}

/*
 * Verifies Ed25519 signatures using BigInteger arithmetic modulo P = 2^255 - 19. Verify
 * decompresses the public key A and the signature's R from their 32-byte encodings and rejects
 * small-order points and any S of L or more. It then hashes R, A and the message with SHA-512,
 * reduces the hash mod L to get k, and checks S·B = R + k·A. Points stay in extended projective
 * coordinates throughout, and the static constructor must derive the base point B before Verify
 * can use it.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace Veltaro.PhonePad;

/// <summary>
/// Native verify-only Ed25519 (RFC 8032). This host only ever receives a detached
/// signature plus the phone's public key; it never signs.
/// </summary>
public static class Ed25519
{
    // Field / group constants.
    internal static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    internal static readonly BigInteger L =
        BigInteger.Parse("7237005577332262213973186563042994240857116359379907606001950938285454250989");
    /// <summary>
    /// Curve constant d = -121665/121666 mod P; the inverse comes from Fermat's rule, since x^(P-2)
    /// is x's inverse mod P.
    /// </summary>
    private static readonly BigInteger D = ModP(-121665 * BigInteger.ModPow(121666, P - 2, P));
    /// <summary>
    /// Squares to -1 mod P; RecoverX multiplies by it when its first root candidate squares to -x²
    /// instead of x².
    /// </summary>
    private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);

    /// <summary>
    /// Affine x = X/Z and y = Y/Z, and T = XY/Z, so Identity (0,1,1,0) is the affine point (0,1).
    /// </summary>
    internal readonly struct Point
    {
        public readonly BigInteger X, Y, Z, T;
        public Point(BigInteger x, BigInteger y, BigInteger z, BigInteger t)
        { X = x; Y = y; Z = z; T = t; }
        public static readonly Point Identity = new(BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero);
    }

    internal static readonly Point B;

    static Ed25519()
    {
        // The base point's y is 4/5 mod P; passing sign 0 makes RecoverX pick the even x.
        var by = ModP(BigInteger.Parse("4") * BigInteger.ModPow(BigInteger.Parse("5"), P - 2, P));
        var bx = RecoverX(by, 0) ?? throw new InvalidOperationException("base point");
        B = new Point(bx, by, BigInteger.One, ModP(bx * by));
    }

    // MARK: - Verify

    /// <summary>Raw RFC 8032 verification (no domain prefix).</summary>
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        if (publicKey.Length != 32 || signature.Length != 64) return false;

        var a = DecompressBytes(publicKey);
        var r = DecompressBytes(signature.AsSpan(0, 32).ToArray());
        if (a is null || r is null) return false;
        // Multiplying by 8 sends every small-order point to the identity, so such values of A or R
        // are refused.
        if (IsSmallOrder(a.Value) || IsSmallOrder(r.Value)) return false;

        var s = BigFromLittleEndian(signature.AsSpan(32, 32).ToArray());
        // Capping S below L gives each signature a single valid encoding.
        if (s >= L) return false; // malleability guard

        var k = ModL(BigFromLittleEndian(SHA512.HashData(
            signature.AsSpan(0, 32).ToArray().Concat(publicKey).Concat(message).ToArray())));

        var left = ScalarMultiply(s, B);
        var right = Add(r.Value, ScalarMultiply(k, a.Value));

        // Compares points without inversion: X1/Z1 = X2/Z2 exactly when X1·Z2 = X2·Z1 mod P, and
        // the same holds for Y.
        return left.X * right.Z % P == right.X * left.Z % P &&
               left.Y * right.Z % P == right.Y * left.Z % P;
    }

    private static bool IsIdentity(Point p) => p.X.IsZero && p.Y == p.Z;
    private static bool IsSmallOrder(Point p) => IsIdentity(ScalarMultiply(8, p));

    /// <summary>RFC 8032 §5.1.3 decompression: bit 255 is the x sign, low 255 bits the y.</summary>
    internal static Point? DecompressBytes(byte[] bytes)
    {
        var signX = bytes[31] >> 7;
        var y = BigFromLittleEndian(bytes);
        // Clears bit 255, the x sign, leaving only y.
        y &= (BigInteger.One << 255) - 1;
        if (y >= P) return null;
        var x = RecoverX(y, signX);
        return x.HasValue ? new Point(x.Value, y, BigInteger.One, ModP(x.Value * y)) : null;
    }

    private static BigInteger? RecoverX(BigInteger y, int signX)
    {
        var ySquared = ModP(y * y);
        var numerator = ModP(ySquared - 1);
        var denominatorInv = ModP(D * ySquared + 1);
        // Solves -x² + y² = 1 + d·x²·y² for x² = (y² - 1)/(d·y² + 1).
        var xSquared = ModP(numerator * BigInteger.ModPow(denominatorInv, P - 2, P));

        // Because P ≡ 5 mod 8, this power either is a square root or is off by a factor of
        // sqrt(-1); if neither works, no x exists.
        var x = BigInteger.ModPow(xSquared, (P + 3) / 8, P);
        if (ModP(x * x) != xSquared)
        {
            x = ModP(x * SqrtM1);
            if (ModP(x * x) != xSquared) return null;
        }
        // Zero has no negative, so sign bit 1 with x = 0 is an invalid encoding.
        if (x.IsZero && signX == 1) return null;
        if (x.IsEven != (signX == 0)) x = P - x;
        return x;
    }

    // MARK: - Edwards-curve arithmetic (extended coordinates, a = -1)

    internal static Point Add(Point p, Point q)
    {
        var A = ModP((p.Y - p.X) * (q.Y - q.X));
        var Bv = ModP((p.Y + p.X) * (q.Y + q.X));
        var C = ModP(ModP(2 * p.T) * ModP(D * q.T));
        var Dv = ModP(ModP(2 * p.Z) * q.Z);
        var E = Bv - A;
        var F = Dv - C;
        var G = Dv + C;
        var H = Bv + A;
        return new Point(ModP(E * F), ModP(G * H), ModP(F * G), ModP(E * H));
    }

    internal static Point Double(Point p)
    {
        var A = ModP(p.X * p.X);
        var B = ModP(p.Y * p.Y);
        var C = ModP(2 * p.Z * p.Z);
        // This local D is a·X² with a = -1, not the curve constant.
        var D = ModP(-A); // curve's a == -1
        var E = ModP(ModP((p.X + p.Y) * (p.X + p.Y)) - A - B);
        var G = D + B;
        var F = G - C;
        var H = D - B;
        return new Point(ModP(E * F), ModP(G * H), ModP(F * G), ModP(E * H));
    }

    internal static Point ScalarMultiply(BigInteger scalar, Point point)
    {
        var q = Point.Identity;
        var p = point;
        // Right-to-left double-and-add: for scalar 5 (binary 101) it adds p, skips 2p and adds 4p,
        // giving 5p.
        for (var e = scalar; !e.IsZero; e >>= 1)
        {
            if (!e.IsEven) q = Add(q, p);
            p = Double(p);
        }
        return q;
    }

    // MARK: - Helpers

    internal static BigInteger ModP(BigInteger value) => ((value % P) + P) % P;
    /// <summary>
    /// C# % keeps the dividend's sign, so adding the modulus before the second % keeps the result
    /// in [0, L).
    /// </summary>
    internal static BigInteger ModL(BigInteger value) => ((value % L) + L) % L;

    // BigInteger uses little-endian two's complement; append a zero (most significant) byte
    // so the value is non-negative.
    internal static BigInteger BigFromLittleEndian(byte[] bytes)
        => new(bytes.Append((byte)0).ToArray());
}

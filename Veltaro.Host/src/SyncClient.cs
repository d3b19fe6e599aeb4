/*
 * Holds the parts of settings sync: a typed exception with factory methods, a Base32 sync code
 * that converts between 20 bytes and its ORB1 text, a store that keeps that text encrypted in a
 * file, and stamp, clock and entry types that order values. HybridClock.Tick issues stamps that
 * compare above every stamp it has observed or issued. SyncEntry pairs a JSON value with the three
 * parts that SyncStamp compares.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Veltaro.Host;

public sealed class SyncException : Exception
{
    /// <summary>
    /// Status is set only by Http and Conflict only by ConflictOf, so every other kind leaves 0 and
    /// null.
    /// </summary>
    public SyncException(string message, SyncError kind,
                         int status = 0, SyncSnapshot? conflictSnapshot = null) : base(message)
    {
        Kind = kind;
        Status = status;
        Conflict = conflictSnapshot;
    }

    public SyncError Kind { get; }
    public int Status { get; }
    public SyncSnapshot? Conflict { get; }

    public static SyncException InvalidCode()
        => new("that sync code is invalid", SyncError.InvalidCode);

    public static SyncException InvalidResponse()
        => new("the server response was not understood", SyncError.InvalidResponse);

    public static SyncException Http(int status)
        => new("server error " + status, SyncError.Http, status: status);

    public static SyncException ConflictOf(SyncSnapshot snapshot)
        => new("version conflict", SyncError.Conflict, conflictSnapshot: snapshot);

    public static SyncException Removed()
        => new("synced settings were removed", SyncError.Removed);

    public static SyncException Storage()
        => new("local secure storage error", SyncError.Storage);
}

// Base32 (RFC 4648) over exactly 20 random bytes / 160 bits, arranged in
// eight dash-separated groups of four:
// ORB1-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX.
public sealed class SyncCode
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public byte[] Bytes { get; }

    public SyncCode(byte[] bytes) => Bytes = bytes;

    public SyncCode(string text) : this(Decode(text)) {}

    public static string Normalize(string text)
    {
        var cleaned = new string(text.ToUpperInvariant().Where(c =>
            !char.IsWhiteSpace(c) && c != '-').ToArray());
        // Dashes and whitespace are removed first, so a length of 36 means the ORB1 prefix plus 32
        // Base32 characters, whatever grouping the input used.
        if (!cleaned.StartsWith("ORB1", StringComparison.Ordinal) || cleaned.Length != 36)
        {
            throw SyncException.InvalidCode();
        }
        var chars = cleaned.Substring(4);
        return "ORB1-" + string.Join("-", Enumerable.Range(0, 8).Select(i => chars.Substring(i * 4, 4)));
    }

    private static byte[] Decode(string text)
    {
        // Skip(5) drops the "ORB1-" that Normalize always prepends.
        var body = new string(Normalize(text).Skip(5).Where(c => c != '-').ToArray());
        if (body.Length != 32) { throw SyncException.InvalidCode(); }
        int buffer = 0, bits = 0;
        var output = new System.Collections.Generic.List<byte>(20);
        foreach (var ch in body)
        {
            int value = Alphabet.IndexOf(ch);
            if (value < 0) { throw SyncException.InvalidCode(); }
            // Each character adds 5 bits, and a byte is emitted once 8 bits are buffered, after
            // which the emitted bits are masked away. 32 characters therefore give exactly 160
            // bits, which is 20 bytes with nothing left over.
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                output.Add((byte)((buffer >> bits) & 0xFF));
                buffer &= (1 << bits) - 1;
            }
        }
        return output.ToArray();
    }

    public static SyncCode Generate() => new(RandomNumberGenerator.GetBytes(20));

    public override string ToString()
    {
        int buffer = 0, bits = 0;
        var sb = new StringBuilder(32);
        foreach (var b in Bytes)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            // Each byte adds 8 bits, and every full 5-bit group becomes one character. With 20
            // bytes, the 160 bits yield exactly the 32 characters that the grouping loop reads.
            while (bits >= 5)
            {
                bits -= 5;
                sb.Append(Alphabet[(buffer >> bits) & 0x1F]);
            }
            buffer &= (1 << bits) - 1;
        }
        var grouped = new StringBuilder(32 + 7);
        for (int i = 0; i < 32; i += 4)
        {
            if (i > 0) { grouped.Append('-'); }
            grouped.Append(sb.ToString(i, 4));
        }
        return "ORB1-" + grouped;
    }
}

public sealed class DpapiSyncCodeStore : ISyncCodeStore
{
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("veltaro-sync-code-v1");
    private readonly string path;
    private readonly UserSecretsDpapi.Protector protect;
    private readonly UserSecretsDpapi.Protector unprotect;

    public DpapiSyncCodeStore(string? path = null)
    {
        this.path = path ?? Path.Combine(HookProtocol.StateDirectory, "secrets", "sync.bin");
        protect = UserSecretsDpapi.Protect;
        unprotect = UserSecretsDpapi.Unprotect;
    }

    // Internal tamper/error test seam without a public API hook.
    internal DpapiSyncCodeStore(
        string path,
        UserSecretsDpapi.Protector protect,
        UserSecretsDpapi.Protector unprotect) : this(path)
    {
        this.protect = protect;
        this.unprotect = unprotect;
    }

    public SyncCode? Load()
    {
        if (!File.Exists(path)) { return null; }
        // A reparse point at the path, such as a symbolic link, is refused as a storage error
        // instead of being followed.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw SyncException.Storage();
        }
        byte[] plain;
        try { plain = unprotect(File.ReadAllBytes(path), Entropy); }
        catch (CryptographicException) { throw SyncException.Storage(); }
        string text;
        // Bytes that are not valid UTF-8 are reported as an invalid code, and the SyncCode
        // constructor then checks the format and alphabet.
        try { text = new UTF8Encoding(false, true).GetString(plain); } // strict UTF-8
        catch (DecoderFallbackException) { throw SyncException.InvalidCode(); }
        return new SyncCode(text); // validates
    }

    public void Save(SyncCode code)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The encrypted value is the grouped ORB1 text, not the raw bytes, which matches what
            // Load decodes.
            var stored = protect(Encoding.UTF8.GetBytes(code.ToString()), Entropy);
            File.WriteAllBytes(path, stored);
        }
        catch (Exception e) when (e is IOException or CryptographicException)
        {
            throw SyncException.Storage();
        }
    }

    public void Remove()
    {
        // File.Delete does not throw when the file is absent, so removing a code that was never
        // saved succeeds.
        try { File.Delete(path); }
        catch (IOException) { throw SyncException.Storage(); }
    }
}

// Lexicographic (T, N, D) — T millis, N counter 0…1_000_000, D 1…64 UTF-8 bytes.
public readonly record struct SyncStamp(long T, int N, string D) : IComparable<SyncStamp>
{
    /// <summary>
    /// T is compared first, then N, and only on a tie the device string by ordinal value, so two
    /// stamps are equal only when all three parts match.
    /// </summary>
    public int CompareTo(SyncStamp other)
        => T != other.T ? T.CompareTo(other.T)
        : N != other.N ? N.CompareTo(other.N)
        : string.CompareOrdinal(D, other.D);

    public static bool operator <(SyncStamp a, SyncStamp b) => a.CompareTo(b) < 0;
    public static bool operator >(SyncStamp a, SyncStamp b) => a.CompareTo(b) > 0;

    /// <summary>
    /// T may be at most 366 days ahead of now: with now 0, a T of 31_622_400_000 passes and one
    /// more millisecond fails.
    /// </summary>
    public bool Valid(long now)
        => T >= 0
        && N >= 0 && N <= 1_000_000
        && D.Length > 0 && Encoding.UTF8.GetByteCount(D) <= 64
        && T <= now + 31_622_400_000L; // 366 days in milliseconds
}

// Hybrid logical clock: keeps the highest observed stamp. The counter resets
// when T advances and rolls T over when it reaches its limit.
public sealed class HybridClock
{
    public string DeviceID { get; set; } = "";
    public SyncStamp Hi { get; set; }

    public HybridClock(string deviceID)
    {
        DeviceID = deviceID;
        Hi = new SyncStamp(0, 0, deviceID);
    }

    public HybridClock() : this("") {}

    public void Observe(SyncStamp stamp)
    {
        // Only raises Hi, so older or equal stamps leave it unchanged.
        if (stamp.CompareTo(Hi) > 0) { Hi = stamp; }
    }

    public SyncStamp Tick(long now)
    {
        // Worked cases: Hi (100, 5) with now 90 gives (100, 6); now 120 gives (120, 0); Hi (100,
        // 1_000_000) with now 100 gives (101, 0). D is always this clock's DeviceID.
        long T = Math.Max(now, Hi.T);
        Hi = Hi.N < 1_000_000 || T != Hi.T
            ? new SyncStamp(T, T == Hi.T ? Hi.N + 1 : 0, DeviceID)
            : new SyncStamp(T + 1, 0, DeviceID);
        return Hi;
    }
}

// One assignment value and its authoritative stamp. Value and stamp are one
// record so the winning value is always available without a separate lookup.
public sealed class SyncEntry
{
    public required JsonNode? Val { get; set; }
    public long T { get; set; }
    public int N { get; set; }
    public required string D { get; set; }

    public SyncStamp Stamp => new(T, N, D);

    /// <summary>
    /// Two entries are the same only when all three stamp parts match and their JSON values are
    /// structurally equal.
    /// </summary>
    public bool SameAs(SyncEntry other)
        => T == other.T && N == other.N && D == other.D
           && JsonNode.DeepEquals(Val, other.Val);
}

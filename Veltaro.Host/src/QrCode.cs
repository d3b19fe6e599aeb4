using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Veltaro.Host;

/// <summary>
/// A byte-mode QR symbol encoder for versions 1–13 at error correction L or M.
/// Reed-Solomon over GF(256) computes the parity blocks, module placement +
/// zigzag traversal follow the standard, masking picks the lowest penalty score.
/// </summary>
public static class QrCode
{
    /// <summary>Error correction levels this encoder emits.</summary>
    public enum ErrorCorrection { L = 1, M = 0 }

    /// <summary>A finished symbol: the module matrix plus the coding decisions.</summary>
    public sealed class Symbol(bool[,] matrix, int version, int mask, byte[] codewords)
    {
        public bool[,] Matrix { get; } = matrix;
        public int Version { get; } = version;
        public int Mask { get; } = mask;
        public byte[] Codewords { get; } = codewords;
        public int Size { get; } = matrix.GetLength(0);
    }

    /// <summary>
    /// Encodes <paramref name="payload"/> as a byte-mode QR symbol. The
    /// version is the smallest one that fits the payload at the given
    /// correction level.
    /// </summary>
    public static Symbol Encode(string payload, ErrorCorrection level = ErrorCorrection.M)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(payload);
        int version = ChooseVersion(bytes.Length, level);
        byte[] data = DataCodewords(bytes, version, level);
        VersionSpec spec = Spec(version, level);
        byte[] codewords = Interleave(data, spec);
        bool[,] matrix = Place(version, level, codewords, out int mask);
        return new Symbol(matrix, version, mask, codewords);
    }

    private sealed record VersionSpec(int Total, int EcPerBlock, int[] Blocks);

    /// <summary>
    /// Encodes preferring ECC M and stepping down to ECC L when the payload
    /// doesn't fit. Only a payload that's too large even at ECC L propagates
    /// the failure.
    /// </summary>
    public static Symbol EncodeBest(string payload)
    {
        // ChooseVersion throws QrException when the payload exceeds version 13, so only a size
        // failure at M reaches the fallback to L.
        try { return Encode(payload, ErrorCorrection.M); }
        catch (QrException) { return Encode(payload, ErrorCorrection.L); }
    }

    private static VersionSpec Spec(int version, ErrorCorrection level)
    {
        int[] blocks = Blocks(version, level);
        // A table whose parity share is zero, negative or uneven across blocks would make every
        // later step misplace bytes, so it fails here instead.
        if (blocks.Sum() >= TotalCodewords[version - 1] ||
            (TotalCodewords[version - 1] - blocks.Sum()) % blocks.Length != 0)
        {
            throw new QrException($"internal table inconsistency for version {version}");
        }
        // Parity per block is the codewords left after data, split evenly, so version 1 M gives
        // (26 - 16) / 1 = 10 and version 5 M gives (134 - 86) / 2 = 24.
        return new VersionSpec(TotalCodewords[version - 1],
            (TotalCodewords[version - 1] - blocks.Sum()) / blocks.Length, blocks);
    }

    // ── ECC block structure: (block lengths in codewords) per version/level ──

    /// <summary>
    /// Data codewords per block for each version and level (versions 1–13).
    /// </summary>
    private static int[] Blocks(int version, ErrorCorrection level) => level switch
    {
        ErrorCorrection.L => version switch
        {
            1 => [19], 2 => [34], 3 => [55], 4 => [80], 5 => [108],
            6 => [68, 68], 7 => [78, 78], 8 => [97, 97], 9 => [116, 116],
            10 => [68, 68, 69, 69], 11 => [81, 81, 81, 81],
            12 => [92, 92, 93, 93], 13 => [107, 107, 107, 107],
            _ => throw new QrException($"version {version} is outside this encoder's tables"),
        },
        ErrorCorrection.M => version switch
        {
            1 => [16], 2 => [28], 3 => [44], 4 => [32, 32], 5 => [43, 43],
            6 => [27, 27, 27, 27], 7 => [31, 31, 31, 31],
            8 => [38, 38, 39, 39], 9 => [36, 36, 36, 37, 37],
            10 => [43, 43, 43, 43, 44], 11 => [50, 51, 51, 51, 51],
            12 => [36, 36, 36, 36, 36, 36, 37, 37],
            13 => [37, 37, 37, 37, 37, 37, 37, 37, 38],
            _ => throw new QrException($"version {version} is outside this encoder's tables"),
        },
        _ => throw new QrException($"version {version} is outside this encoder's tables"),
    };

    /// <summary>Raw data-codeword capacity of a version/level.</summary>
    internal static int DataCapacity(int version, ErrorCorrection level) => Blocks(version, level).Sum();

    /// <summary>Smallest version whose byte-mode capacity holds the payload.</summary>
    public static int ChooseVersion(int byteCount, ErrorCorrection level)
    {
        for (int version = 1; version <= 13; version++)
        {
            // The character-count field widens from 8 to 16 bits at version 10, and DataCodewords
            // must use the same cut-over.
            int countBits = version < 10 ? 8 : 16;
            int needBits = 4 + countBits + byteCount * 8;          // mode + count + data
            // A 20-byte payload at M needs 4 + 8 + 160 = 172 bits, which is over version 1's 128
            // but within version 2's 224, so version 2 is chosen.
            if (needBits <= DataCapacity(version, level) * 8) return version;
        }
        throw new QrException("payload too large for the encoder's QR versions");
    }

    /// <summary>Byte mode (0100) + count + payload + terminator, padded to a byte and codeword boundary.</summary>
    private static byte[] DataCodewords(byte[] payload, int version, ErrorCorrection level)
    {
        int capacity = DataCapacity(version, level);
        var bits = new List<bool>();
        void Append(int value, int count)
        {
            for (int i = count - 1; i >= 0; i--) bits.Add(((value >> i) & 1) == 1);
        }
        Append(0b0100, 4);
        Append(payload.Length, version < 10 ? 8 : 16);
        foreach (byte b in payload) Append(b, 8);
        // The terminator is up to four zero bits and is shortened or dropped when the data already
        // sits at or near capacity.
        Append(0, Math.Min(4, capacity * 8 - bits.Count));
        while (bits.Count % 8 != 0) bits.Add(false);
        var codewords = new List<byte>();
        for (int i = 0; i < bits.Count; i += 8)
        {
            int value = 0;
            for (int j = 0; j < 8; j++) if (bits[i + j]) value |= 1 << (7 - j);
            codewords.Add((byte)value);
        }
        byte[] pad = [0xEC, 0x11];
        // Remaining space is filled with the alternating bytes 0xEC and 0x11, always starting with
        // 0xEC.
        for (int i = 0; codewords.Count < capacity; i++) codewords.Add(pad[i % 2]);
        return codewords.ToArray();
    }

    // ── Reed-Solomon (GF(256), poly 0x11D, generator for ecPerBlock roots) ──

    private static byte[] Interleave(byte[] data, VersionSpec spec)
    {
        // Split into the per-block runs, then interleave the parity blocks
        // the same way the data went in: column by column.
        var dataBlocks = new List<byte[]>();
        int offset = 0;
        foreach (int length in spec.Blocks)
        {
            dataBlocks.Add(data[offset..(offset + length)]);
            offset += length;
        }
        byte[][] parityBlocks = dataBlocks.Select(block => Parity(block, spec.EcPerBlock)).ToArray();
        var result = new List<byte>();
        // Blocks may differ in length by one, so the last column takes bytes only from the longer
        // blocks.
        for (int c = 0; c < spec.Blocks.Max(); c++)
            foreach (byte[] block in dataBlocks)
                if (c < block.Length) result.Add(block[c]);
        // Every block has the same parity length, so parity columns interleave without gaps.
        for (int c = 0; c < spec.EcPerBlock; c++)
            foreach (byte[] parity in parityBlocks) result.Add(parity[c]);
        return result.ToArray();
    }

    // Codeword tables, GF(256) tables and the generator polynomial cache.
    private static readonly int[] TotalCodewords = [26, 44, 70, 100, 134, 172, 196, 242, 292, 346, 404, 466, 532];
    private static readonly int[] RemainderBits = [0, 7, 7, 7, 7, 7, 0, 0, 0, 0, 0, 0, 0];
    private static readonly short[] GfExp = BuildExp();
    private static readonly short[] GfLog = BuildLog();
    private static readonly Dictionary<int, byte[]> GeneratorCache = new();

    private static short[] BuildExp()
    {
        // The table holds 512 entries because a sum of two logs can reach 254 + 254 = 508.
        var exp = new short[512];
        int value = 1;
        for (int i = 0; i < 255; i++)
        {
            exp[i] = (short)value;
            value <<= 1;
            // Reducing by 0x11D keeps each power of the generator element within one byte.
            if (value >= 256) value ^= 0x11D;
        }
        // Doubled table avoids the mod-255 on every multiply below.
        Array.Copy(exp, 0, exp, 255, 255);
        return exp;
    }

    private static short[] BuildLog()
    {
        var log = new short[256];
        // Log of zero is left unset; GfMul returns before it is ever used.
        for (int i = 0; i < 255; i++) log[GfExp[i]] = (short)i;
        return log;
    }

    internal static byte GfMul(int a, int b)
    {
        if (a == 0 || b == 0) return 0;
        return (byte)GfExp[GfLog[a] + GfLog[b]];
    }

    /// <summary>
    /// The double modulo maps negative exponents into 0..254 too, so -1 reads the same entry as
    /// 254.
    /// </summary>
    internal static int GfPow(int exponent) => GfExp[((exponent % 255) + 255) % 255];

    internal static byte[] RsGenerator(int degree)
    {
        // The cache is static and may be filled from concurrent encodes, hence the lock.
        lock (GeneratorCache)
        {
            // A copy is returned so a caller writing into its generator cannot corrupt the cached
            // one.
            if (GeneratorCache.TryGetValue(degree, out byte[]? cached)) return (byte[])cached.Clone();
            var poly = new byte[] { 1 };
            for (int i = 0; i < degree; i++)
            {
                var next = new byte[poly.Length + 1];
                for (int j = 0; j < poly.Length; j++)
                {
                    // Each step multiplies by (x + α^i); coefficients are stored lowest power
                    // first, so the final entry is the leading 1.
                    next[j] ^= GfMul(poly[j], GfExp[i % 255]);
                    next[j + 1] ^= poly[j];
                }
                poly = next;
            }
            GeneratorCache[degree] = poly;
            return (byte[])poly.Clone();
        }
    }

    /// <summary>
    /// Remainder of <c>data(x) · x^degree</c> divided by the generator — the
    /// shift-register form: each data byte XORs into the register head,
    /// shifts out, and contributes its generator column when set.
    /// </summary>
    private static byte[] Parity(byte[] block, int ecPerBlock)
    {
        byte[] generator = RsGenerator(ecPerBlock);
        var register = new byte[ecPerBlock];
        foreach (byte t in block)
        {
            int feedback = t ^ register[0];
            Array.Copy(register, 1, register, 0, ecPerBlock - 1);
            register[^1] = 0;
            if (feedback != 0)
            {
                for (int j = 0; j < ecPerBlock; j++)
                    register[j] ^= GfMul(generator[ecPerBlock - 1 - j], feedback);
            }
        }
        return register;
    }

    // ── Module placement ──

    private static bool[,] Place(int version, ErrorCorrection level, byte[] codewords, out int mask)
    {
        // Each version adds four modules per side: version 1 is 21 and version 13 is 69.
        int size = 21 + 4 * (version - 1);
        var function = new bool[size, size];
        var matrix = new bool[size, size];
        void Set(int row, int column, bool dark)
        {
            function[row, column] = true;
            matrix[row, column] = dark;
        }
        void Reserve(int row, int column) => function[row, column] = true;

        // Finders + separators.
        for (int corner = 0; corner < 3; corner++)
        {
            int rowBase = corner == 2 ? size - 7 : 0, columnBase = corner == 1 ? size - 7 : 0;
            for (int dr = -1; dr <= 7; dr++)
                for (int dc = -1; dc <= 7; dc++)
                {
                    int row = rowBase + dr, column = columnBase + dc;
                    if (row < 0 || column < 0 || row >= size || column >= size) continue;
                    bool dark = dr is >= 0 and <= 6 && dc is >= 0 and <= 6 &&
                        (dr is 0 or 6 || dc is 0 or 6 || dr is >= 2 and <= 4 && dc is >= 2 and <= 4);
                    Set(row, column, dark);
                }
        }
        // Timing patterns.
        for (int i = 8; i < size - 8; i++)
        {
            Set(6, i, i % 2 == 0);
            Set(i, 6, i % 2 == 0);
        }
        // Alignment pattern centres (5×5, dark border + light middle + dark centre).
        int[] alignment = Alignment(version);
        int last = size - 7;
        foreach (int row in alignment)
            foreach (int column in alignment)
            {
                // These three centres would overlap finder patterns, so no alignment pattern goes
                // there.
                if (row == 6 && column == 6) continue;
                if (row == 6 && column == last) continue;
                if (row == last && column == 6) continue;
                for (int dr = -2; dr <= 2; dr++)
                    for (int dc = -2; dc <= 2; dc++)
                        Set(row + dr, column + dc, Math.Max(Math.Abs(dr), Math.Abs(dc)) != 1);
            }
        // The always-dark module, plus format-information reservations.
        Set(size - 8, 8, true);
        // Format modules are reserved now so the zigzag skips them, but their values are written
        // only once the mask is known.
        for (int i = 0; i < 9; i++)
            if (i != 6) { Reserve(i, 8); Reserve(8, i); }
        for (int i = 0; i < 8; i++)
        {
            Reserve(size - 1 - i, 8);
            Reserve(8, size - 1 - i);
        }
        // Version information (versions ≥ 7), written only after masking.
        if (version >= 7)
        {
            // Two 6-by-3 blocks of version information sit beside the top-right and bottom-left
            // finders.
            for (int i = 0; i < 18; i++)
            {
                Reserve(size - 11 + i % 3, i / 3);
                Reserve(i / 3, size - 11 + i % 3);
            }
        }

        // Data + ECC codeword bits into the remaining modules, zigzag up then
        // down from the bottom-right, skipping the timing column.
        var bits = new List<bool>(codewords.Length * 8 + RemainderBits[version - 1]);
        foreach (byte codeword in codewords)
            for (int i = 7; i >= 0; i--) bits.Add(((codeword >> i) & 1) == 1);
        while (bits.Count < codewords.Length * 8 + RemainderBits[version - 1]) bits.Add(false);

        // Evaluate all eight masks; keep the lowest score.
        int bestMask = 0;
        long bestPenalty = long.MaxValue;
        // The unmasked copy is overwritten on the first candidate, since any penalty beats
        // long.MaxValue.
        bool[,] best = (bool[,])matrix.Clone();
        for (int candidate = 0; candidate < 8; candidate++)
        {
            var attempt = (bool[,])matrix.Clone();
            int bits0 = 0;
            bool upward = true;
            for (int column = size - 1; column >= 1; column -= 2)
            {
                // Changing the loop variable to 5 makes the following pairs 5/4, 3/2 and 1/0, so
                // column 6 is never filled.
                if (column == 6) column = 5;   // skip the vertical timing column
                for (int step = 0; step < size; step++)
                {
                    int row = upward ? size - 1 - step : step;
                    for (int pair = 0; pair < 2; pair++)
                    {
                        int c = column - pair;
                        // Function modules consume no data bit and are never masked.
                        if (function[row, c]) continue;
                        // Positions past the bit list are filled with light modules before
                        // masking.
                        bool bit = bits0 < bits.Count && bits[bits0];
                        bits0++;
                        // A module is inverted where the mask expression evaluates to zero.
                        if (MaskBit(candidate, row, c) == 0) bit = !bit;
                        attempt[row, c] = bit;
                    }
                }
                upward = !upward;
            }
            long penalty = Penalty(attempt);
            // A strict comparison keeps the lowest-numbered mask when penalties tie.
            if (penalty < bestPenalty) { bestPenalty = penalty; bestMask = candidate; best = attempt; }
        }
        mask = bestMask;
        // Format and version modules are written after scoring, so they do not take part in the
        // penalty comparison.
        WriteFormat(best, size, level, bestMask);
        if (version >= 7) WriteVersion(best, size, version);
        return best;
    }

    private static int MaskBit(int mask, int row, int column) => mask switch
    {
        0 => (row + column) % 2,
        1 => row % 2,
        2 => column % 3,
        3 => (row + column) % 3,
        4 => (row / 2 + column / 3) % 2,
        5 => (row * column % 2) + (row * column % 3),
        6 => (row * column % 2 + row * column % 3) % 2,
        _ => ((row + column) % 2 + row * column % 3) % 2,
    };

    internal static int[] Alignment(int version) => version switch
    {
        1 => [],
        2 => [6, 18],
        3 => [6, 22],
        4 => [6, 26],
        5 => [6, 30],
        6 => [6, 34],
        7 => [6, 22, 38],
        8 => [6, 24, 42],
        9 => [6, 26, 46],
        10 => [6, 28, 50],
        11 => [6, 30, 54],
        12 => [6, 32, 58],
        _ => [6, 34, 62],
    };

    /// <summary>(15,5) BCH-shortened format bits for a level/mask, already XORed with the spec mask.</summary>
    internal static int FormatBits(ErrorCorrection level, int mask)
    {
        // Five data bits are level then mask; M with mask 0 gives data 0, a remainder of 0, and
        // 0x5412 after the XOR.
        int data = ((int)level << 3) | mask;   // M = 00, L = 01 per layout below
        int rem = data << 10;
        // This is polynomial division by 0x537 over GF(2), leaving a 10-bit BCH remainder.
        for (int i = 14; i >= 10; i--) if (((rem >> i) & 1) == 1) rem ^= 0x537 << (i - 10);
        return ((data << 10) | (rem & 0x3FF)) ^ 0x5412;
    }

    private static void WriteFormat(bool[,] matrix, int size, ErrorCorrection level, int mask)
    {
        int format = FormatBits(level, mask);
        bool Bit(int index) => ((format >> index) & 1) == 1;
        // Row 6 holds the timing pattern, so format bit 6 moves to row 7, and bits 9 to 14 skip
        // column 6 the same way.
        for (int i = 0; i <= 5; i++) matrix[i, 8] = Bit(i);
        matrix[7, 8] = Bit(6);
        matrix[8, 8] = Bit(7);
        matrix[8, 7] = Bit(8);
        for (int i = 9; i <= 14; i++) matrix[8, 14 - i] = Bit(i);
        // The second copy splits into bits 0 to 7 along row 8 at the right and bits 8 to 14 down
        // column 8 at the bottom.
        for (int i = 0; i <= 7; i++) matrix[8, size - 1 - i] = Bit(i);
        for (int i = 8; i <= 14; i++) matrix[size - 15 + i, 8] = Bit(i);
    }

    private static void WriteVersion(bool[,] matrix, int size, int version)
    {
        int rem = version << 12;
        // Division by 0x1F25 leaves the 12-bit remainder that follows the 6-bit version number, 18
        // bits in all.
        for (int i = 17; i >= 12; i--) if (((rem >> i) & 1) == 1) rem ^= 0x1F25 << (i - 12);
        int bits = (version << 12) | (rem & 0xFFF);
        for (int i = 0; i < 18; i++)
        {
            bool bit = ((bits >> i) & 1) == 1;
            matrix[size - 11 + i % 3, i / 3] = bit;
            matrix[i / 3, size - 11 + i % 3] = bit;
        }
    }

    /// <summary>The mask penalty rules summed — lowest wins.</summary>
    private static long Penalty(bool[,] m)
    {
        int size = m.GetLength(0);
        long score = 0;
        // Runs of five or more and finder-like patterns, measured from every
        // module along both axes.
        for (int row = 0; row < size; row++)
            for (int column = 0; column < size; column++)
                foreach (bool vertical in new[] { false, true })
                {
                    int run = 1;
                    while (row + (vertical ? run : 0) < size && column + (vertical ? 0 : run) < size &&
                        m[row + (vertical ? run : 0), column + (vertical ? 0 : run)] == m[row, column]) run++;
                    // A run of five scores 3, and every extra module adds 1.
                    if (run >= 5) score += 3 + run - 5;
                    // A finder-like window needs eleven modules along the axis; windows that would
                    // run past the edge are skipped.
                    if (row + (vertical ? 10 : 0) > size || column + (vertical ? 0 : 10) > size) continue;
                    bool Dark(int offset)
                    {
                        int r = row + (vertical ? offset : 0), c = column + (vertical ? 0 : offset);
                        return r < size && c < size && m[r, c];
                    }
                    // The 1:1:3:1:1 pattern with four trailing or leading light modules.
                    int[] head = [0, 2, 3, 4, 6];
                    int[] tail = [1, 5, 7, 8, 9];
                    if (head.All(k => Dark(k)) && tail.All(k => !Dark(k))) score += 40;
                    if (head.All(k => Dark(10 - k)) && tail.All(k => !Dark(10 - k))) score += 40;
                }
        // Rule 2 — 2×2 blocks of one colour.
        for (int row = 0; row < size - 1; row++)
            for (int column = 0; column < size - 1; column++)
                if (m[row, column] == m[row, column + 1] && m[row, column] == m[row + 1, column] &&
                    m[row, column] == m[row + 1, column + 1]) score += 3;
        // Rule 4 — dark balance, by distance from 50%.
        int dark = 0;
        for (int row = 0; row < size; row++)
            for (int column = 0; column < size; column++)
                if (m[row, column]) dark++;
        // With 21 modules a side, 230 dark of 441 gives 52%, a distance of 2 and 10 × 2 / 5 = 4
        // points.
        score += 10 * Math.Abs(dark * 100 / (size * size) - 50) / 5;
        return score;
    }

    public sealed class QrException(string message) : Exception(message);
}

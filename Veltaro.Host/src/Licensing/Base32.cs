using System.Text;

namespace Veltaro.Host.Licensing;

public static class Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    private static readonly sbyte[] DecodeTable = BuildDecodeTable();

    private static sbyte[] BuildDecodeTable()
    {
        var table = new sbyte[256];
        Array.Fill(table, (sbyte)-1);
        // Only uppercase letters get entries. Decode folds lowercase before the lookup, and every
        // other byte maps to -1.
        for (var i = 0; i < Alphabet.Length; i++) table[Alphabet[i]] = (sbyte)i;
        return table;
    }

    public static string Encode(byte[] data)
    {
        // Capacity is the output length without padding. For example, 5 bytes give (40 + 4) / 5 =
        // 8 characters.
        var output = new List<byte>((data.Length * 8 + 4) / 5);
        uint buffer = 0;
        var bits = 0;
        foreach (var b in data)
        {
            // Older bits shift out of the uint. Only the low bits still pending are read, through
            // the & 31 mask.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                output.Add((byte)Alphabet[(int)((buffer >> bits) & 31)]);
            }
        }
        // Leftover bits are zero-filled on the right, and no '=' padding is written. For example,
        // one byte gives one full character plus 3 bits, so 2 characters.
        if (bits > 0) output.Add((byte)Alphabet[(int)((buffer << (5 - bits)) & 31)]);
        return Encoding.ASCII.GetString([.. output]);
    }

    public static byte[]? Decode(string text)
    {
        var indices = new byte[text.Length];
        int count = 0;
        foreach (var ch in text)
        {
            if (ch is ' ' or '\t' or '\n' or '\r') continue;
            // ASCII fold rather than ToUpperInvariant: the latter maps some non-ASCII
            // letters onto ASCII ones, so a pasted token could fold into an alphabet symbol.
            var c = ch is >= 'a' and <= 'z' ? (char)(ch - 32) : ch;
            // The range test comes before the table index, so a char above 255 cannot index past
            // the 256-entry table.
            if (c >= 256 || DecodeTable[c] < 0) return null;
            indices[count++] = (byte)DecodeTable[c];
        }
        // Remainders of 1, 3 or 6 characters cannot come from whole bytes, so they are rejected.
        if (count % 8 is not (0 or 2 or 4 or 5 or 7)) return null;
        // For example, 8 characters give 5 bytes and 2 characters give 1 byte. The remainder bits
        // are checked below.
        var bytes = new byte[count * 5 / 8];
        uint buffer = 0;
        int bits = 0, bccount = 0;
        for (var i = 0; i < count; i++)
        {
            buffer = (buffer << 5) | indices[i];
            bits += 5;
            if (bits >= 8) { bits -= 8; bytes[bccount++] = (byte)((buffer >> bits) & 0xFF); }
        }
        // What is left over must be padding, and padding must be zero. Accepting other
        // remainder bits would make the same signature redeem under two different
        // spellings, which is exactly what a correct signature is supposed to rule out.
        if (bits > 0 && (buffer & ((1u << bits) - 1)) != 0) return null;
        return bytes;
    }
}

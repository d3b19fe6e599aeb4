/*
 * Checks that bytes form a complete 8-bit baseline 118×118 JPEG with one or three components,
 * returning the first problem found or null. Headers are walked up to start of scan, then the
 * image is decoded unless Problem finds it in TrustedKeyJpegs; DecodeProblem skips that lookup.
 * FullDecodeCount reads a counter bumped by every check that gets past the lookup.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Veltaro.Render.Keypad;

public static class KeyImageValidation
{
    static long decodes;
    public static long FullDecodeCount => Interlocked.Read(ref decodes);

    public static string? Problem(byte[] jpeg) => Verdict(jpeg, true);

    public static string? DecodeProblem(byte[] jpeg) => Verdict(jpeg, false);

    static string? Verdict(byte[] b, bool trustRecorded)
    {
        // Needs SOI at the start and EOI at the end; anything under four bytes fails here.
        if (b.Length < 4 || b[0] != 0xff || b[1] != 0xd8 || b[^2] != 0xff || b[^1] != 0xd9) { return "incomplete JPEG"; }
        int i = 2;
        bool frame = false;
        while (i + 3 < b.Length)
        {
            if (b[i] != 0xff) { return "malformed JPEG marker"; }
            byte m = b[i + 1];
            if (m == 0xda) { break; }
            int len = (b[i + 2] << 8) | b[i + 3];
            if (len < 2 || i + 2 + len > b.Length) { return "malformed JPEG segment"; }
            // SOF markers C0–CF other than C4, C8 and CC; of these only C0 passes the check below.
            bool standardFrame = m is >= 0xc0 and <= 0xcf and not 0xc4 and not 0xc8 and not 0xcc;
            if (standardFrame)
            {
                if (m != 0xc0 || len < 11 || b[i + 4] != 8) { return "JPEG is not 8-bit baseline"; }
                int height = (b[i + 5] << 8) | b[i + 6], width = (b[i + 7] << 8) | b[i + 8];
                if (width is not 118 || height is not 118) { return $"JPEG dimensions {width}x{height}, expected 118x118"; }
                if (b[i + 9] != 1 && b[i + 9] != 3) { return "unsupported JPEG components"; }
                frame = true;
            }
            i += 2 + len;
        }
        if (frame && trustRecorded && TrustedKeyJpegs.Contains(b)) { return null; }
        Interlocked.Increment(ref decodes);
        if (frame)
        {
            var decoded = TurboJpeg.Decode(b);
            if (decoded is (118, 118, _)) { return null; }
        }
        return "malformed JPEG";
    }
}

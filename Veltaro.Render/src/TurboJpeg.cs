/*
 * Declares the libjpeg-turbo 3 C functions and decodes an in-memory JPEG into a
 * four-byte-per-pixel array. Decode creates a decompressor handle, reads the header to learn the
 * size, allocates the buffer and decompresses into it. It destroys the handle before returning, on
 * success and on every failure. The Param constants are the indices that tj3Get and tj3Set take.
 */
using System.Runtime.InteropServices;

namespace Veltaro.Render;

/// <summary>
/// P/Invoke bindings for the libjpeg-turbo 3 API.
/// </summary>
public static class TurboJpeg
{
    private const string Lib = "turbojpeg";

    public const int InitCompress = 0, InitDecompress = 1;

    public const int ParamNoRealloc = 2, ParamQuality = 3, ParamSubsamp = 4,
        ParamJpegWidth = 5, ParamJpegHeight = 6, ParamOptimize = 11;
    public const int Samp444 = 0;
    public const int PixelRgbx = 2;
    /// <summary>
    /// Decode passes this as the apiVersion argument of tj3InitVersion.
    /// </summary>
    public const int VersionNumber = 3002000;

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint tj3InitVersion(int initType, int apiVersion);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void tj3Destroy(nint handle);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint tj3GetErrorStr(nint handle);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int tj3Set(nint handle, int param, int value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int tj3Get(nint handle, int param);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint tj3JPEGBufSize(int width, int height, int jpegSubsamp);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int tj3Compress8(nint handle, byte* srcBuf,
        int width, int pitch, int height, int pixelFormat,
        byte** jpegBuf, nuint* jpegSize);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int tj3DecompressHeader(nint handle, byte* jpegBuf,
        nuint jpegSize);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int tj3Decompress8(nint handle, byte* jpegBuf,
        nuint jpegSize, byte* dstBuf, int pitch, int pixelFormat);

    public static string ErrorOf(nint handle)
    {
        // The native error text is read as ANSI, and a null pointer falls back to the fixed
        // message.
        return Marshal.PtrToStringAnsi(tj3GetErrorStr(handle)) ?? "turbojpeg error";
    }

    /// <summary>
    /// Decodes a JPEG into four-byte RGBX pixels, or returns null on failure.
    /// </summary>
    public static unsafe (int w, int h, byte[] bgra)? Decode(ReadOnlySpan<byte> jpeg)
    {
        nint handle = tj3InitVersion(InitDecompress, VersionNumber);
        if (handle == 0) return null;
        try
        {
            // The span stays pinned across both native calls, so jpegPtr remains valid for the
            // header read and the decode.
            fixed (byte* jpegPtr = &jpeg.GetPinnableReference())
            {
                // A non-zero return means failure; the finally block still frees the handle.
                if (tj3DecompressHeader(handle, jpegPtr, (nuint)jpeg.Length) != 0) return null;
                int w = tj3Get(handle, ParamJpegWidth), h = tj3Get(handle, ParamJpegHeight);
                if (w <= 0 || h <= 0) return null;
                // The size is computed in long so it cannot wrap: 30000 × 30000 × 4 is 3.6
                // billion, which passes Array.MaxLength and gives null instead of overflowing int.
                if ((long)w * h * 4 > Array.MaxLength) return null;
                // The buffer takes four bytes per pixel in RGBX order, matching the w * 4 pitch.
                // Dimensions too large for one array are rejected above.
                var bgra = new byte[w * h * 4];
                fixed (byte* dst = bgra)
                    if (tj3Decompress8(handle, jpegPtr, (nuint)jpeg.Length, dst, w * 4, PixelRgbx) != 0)
                        return null;
                return (w, h, bgra);
            }
        }
        finally
        {
            // This runs for each return after the handle exists, including the null returns inside
            // the try block.
            tj3Destroy(handle);
        }
    }
}

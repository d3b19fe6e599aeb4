/*
 * Validates a base64 PNG icon and turns it into two re-encoded square PNGs, 28 and 56 px, plus a
 * lowercase hex SHA-256 of the decoded input bytes. Normalize checks the text first, then the
 * decoded size and the header dimensions, then decodes with SkiaSharp and passes the bitmap to
 * Encode once for each size. Every rejection is thrown as an AdapterFailure with status 422, coded
 * invalid_field or limit_exceeded.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;

namespace Veltaro.Sessions;

public sealed record AdapterIconSpec(
    byte[] Png28,
    byte[] Png56,
    string AppBundleId,
    string PngSha256);

public static class AdapterIconNormalizer
{
    public const int MaxAdapterIconInputBytes = 32 * 1024;
    public const int MaxBase64Chars = 43696;
    public const int MaxProviderIconPngBytes = 16 * 1024;

    private static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public static AdapterIconSpec? Normalize(string? pngBase64, string appBundleId)
    {
        // A null input is not an error: it yields a spec with null PNGs and hash that keeps only
        // the bundle id.
        if (pngBase64 is null) return new(null, null, appBundleId, null);
        // The text length is capped before any decoding, so oversized input never reaches the
        // base64 decoder.
        if (pngBase64.Length > MaxBase64Chars) throw Limit();
        if (pngBase64.Length == 0 || pngBase64.Any(char.IsWhiteSpace) || !pngBase64.All(c => c < 128))
            throw Invalid();
        byte[] data;
        try
        {
            data = Convert.FromBase64String(pngBase64);
        }
        catch (FormatException)
        {
            throw Invalid();
        }

        if (data.Length > MaxAdapterIconInputBytes) throw Limit();
        if (data.Length == 0) throw Invalid();
        // At least 24 bytes are needed to hold the signature, the IHDR chunk type at offsets 12 to
        // 15, and the big-endian width and height at 16 and 20; for example 64x64 passes, while
        // 64x32 or 300x300 is rejected.
        if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(Signature) ||
            data[12] != (byte)'I' || data[13] != (byte)'H' || data[14] != (byte)'D' || data[15] != (byte)'R')
            throw Invalid();
        var width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
        var height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
        if (width != height || width < 16 || width > 256) throw Invalid();

        try
        {
            using var bitmap = SkiaSharp.SKBitmap.Decode(data);
            // The decoded bitmap must match the header's dimensions, so a header that disagrees
            // with the pixel data is rejected.
            if (bitmap == null || bitmap.Width != width || bitmap.Height != height) throw Invalid();
            return new AdapterIconSpec(
                Encode(bitmap, 28),
                Encode(bitmap, 56),
                appBundleId,
                Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant());
        }
        catch (AdapterFailure)
        {
            // Rethrowing keeps a Limit failure from Encode as limit_exceeded instead of letting
            // the catch-all below turn it into invalid_field.
            throw;
        }
        catch
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Resizes to size x size premultiplied RGBA with high-quality filtering, re-encodes the result
    /// as PNG, and throws Limit when the output exceeds MaxProviderIconPngBytes.
    /// </summary>
    private static byte[] Encode(SkiaSharp.SKBitmap source, int size)
    {
        using var resized = source.Resize(
            new SkiaSharp.SKImageInfo(size, size, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul),
            SkiaSharp.SKFilterQuality.High);
        if (resized == null) throw Invalid();
        using var image = SkiaSharp.SKImage.FromBitmap(resized);
        using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        if (data == null) throw Invalid();
        var bytes = data.ToArray();
        if (bytes.Length > MaxProviderIconPngBytes) throw Limit();
        return bytes;
    }

    private static AdapterFailure Invalid() =>
        new(422, "invalid_field", "icon.png: a square PNG from 16 to 256 px is required", "icon.png");

    private static AdapterFailure Limit() => new(422, "limit_exceeded", "icon.png exceeds the adapter icon limit", "icon.png");
}

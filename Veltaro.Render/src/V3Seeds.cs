/*
 * Hashes a string as 32-bit FNV-1a over its UTF-8 bytes: xor each byte, then multiply.
 */
using System.Text;
namespace Veltaro.Render;

public static class V3Seeds
{
    public const uint FnvOffset = 2166136261u, FnvPrime = 16777619u;
    public static uint Fnv1a(string uid)
    {
        uint h = FnvOffset;
        foreach (var b in Encoding.UTF8.GetBytes(uid)) h = (h ^ b) * FnvPrime;
        return h;
    }
}

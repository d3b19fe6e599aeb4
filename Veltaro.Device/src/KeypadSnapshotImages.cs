using System.Threading;

namespace Veltaro.Device;

/// <summary>Thread-safe snapshot of the most recently PRESENTED image per key, for the preview.</summary>
public static class KeypadSnapshotImages
{
    /// <summary>
    /// One slot per key, 0..8; a slot stays null until that key is first recorded.
    /// </summary>
    private static readonly byte[][] last = new byte[9][];

    /// <summary>Stores the image last presented on a key; out-of-range keys are ignored.</summary>
    public static void Record(int key, byte[] jpeg)
    {
        if (key < 0 || key >= last.Length)
        {
            return;
        }

        Volatile.Write(ref last[key], jpeg);
    }

    /// <summary>A copy of each key's last presented JPEG, or null if never presented yet.</summary>
    public static byte[][] Capture()
    {
        // A shallow copy: the outer array is new, but each entry is the same byte array Record
        // stored.
        return (byte[][])last.Clone();
    }
}

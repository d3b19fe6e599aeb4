/*
 * Remembers up to Capacity JPEG byte arrays, compared by content, behind a single lock;
 * KeyImageValidation asks it whether a JPEG can skip full decoding. A queue keeps insertion order
 * so the oldest entry is evicted first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.Render.Keypad;

public static class TrustedKeyJpegs
{
    public const int Capacity = 64;
    static readonly object gate = new();
    static readonly HashSet<byte[]> keys = new(new Bytes());
    static readonly Queue<byte[]> order = new();

    public static void Record(byte[] jpeg)
    {
        if (jpeg.Length == 0) { return; }
        // Stores a copy, so later writes to the caller's array cannot change a stored key or its
        // hash.
        byte[] key = (byte[])jpeg.Clone();
        lock (gate)
        {
            if (!keys.Add(key)) { return; }
            order.Enqueue(key);
            if (order.Count <= Capacity) { return; }
            keys.Remove(order.Dequeue());
        }
    }

    public static bool Contains(byte[] jpeg)
    {
        lock (gate) { return keys.Contains(jpeg); }
    }

    public static void RemoveAllForTesting()
    {
        lock (gate)
        {
            keys.Clear();
            order.Clear();
        }
    }

    sealed class Bytes : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[]? a, byte[]? b) => a is not null && b is not null && a.AsSpan().SequenceEqual(b);
        public int GetHashCode(byte[] a) { var hash = new HashCode(); hash.AddBytes(a); return hash.ToHashCode(); }
    }
}

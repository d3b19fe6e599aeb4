/*
 * Tracks ephemeral keys awaiting a reply, keyed by the Base64 of each public key, with a route, ca
 * and expiry time per entry. One lock guards the dictionary. Removal methods take entries out
 * under the lock and call Erase on their keys only after releasing it. Keys leave by explicit
 * removal, expiry purge, route purge or EraseAll, and each path erases what it removes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.PhonePad.Relay;

/// <summary>
/// Эфемеры pending-окон, TTL, явный <see cref="RelayEphemeralKey.Erase"/>.
/// </summary>
public sealed class RelayPendingEphemerals
{
    public sealed class Entry
    {
        public Entry(byte[] routeId, byte[] ca, RelayEphemeralKey ephemeral, long expiresAtMs)
        {
            RouteId = routeId.ToArray();
            Ca = ca.ToArray();
            Ephemeral = ephemeral;
            ExpiresAtMs = expiresAtMs;
        }

        public byte[] RouteId { get; }
        public byte[] Ca { get; }
        public RelayEphemeralKey Ephemeral { get; }
        public long ExpiresAtMs { get; }
    }

    private readonly object gate = new();
    private readonly Dictionary<string, Entry> entries = new(System.StringComparer.Ordinal);

    public int Count
    {
        get { lock (gate) { return entries.Count; } }
    }

    /// <summary>
    /// Base64 gives the key bytes a string with value equality, so two arrays with the same content
    /// find the same entry.
    /// </summary>
    private static string KeyFor(byte[] epPub) => System.Convert.ToBase64String(epPub);

    public void Store(RelayEphemeralKey ephemeral, byte[] routeId, byte[] ca, long expiresAtMs)
    {
        if (routeId.Length != 16) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "route");
        if (ca.Length != 8) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "ca");
        if (ephemeral.IsErased) throw new RelayCoreException(RelayCoreErrorKind.EphemeralKeyErased);

        var k = KeyFor(ephemeral.PublicKeyRaw);
        lock (gate)
        {
            // Storing the same public key again replaces the entry, and a replaced key that is a
            // different object is erased first so it never lingers unreferenced.
            if (entries.TryGetValue(k, out var prev) && !ReferenceEquals(prev.Ephemeral, ephemeral)) prev.Ephemeral.Erase();
            entries[k] = new Entry(routeId, ca, ephemeral, expiresAtMs);
        }
    }

    /// <summary>
    /// The entry stays stored and its key is not erased, so the caller shares the same
    /// RelayEphemeralKey object.
    /// </summary>
    public Entry? Lookup(byte[] epPub)
    {
        var k = KeyFor(epPub);
        lock (gate) return entries.GetValueOrDefault(k);
    }

    /// <summary>Найти и удалить в одном подходе, erase вне блокировки.</summary>
    public bool EraseAndRemove(byte[] epPub)
    {
        var k = KeyFor(epPub);
        Entry? removed;
        lock (gate)
        {
            // Remove hands back the entry atomically, so of two concurrent calls for the same key
            // only one gets true and erases it.
            if (!entries.Remove(k, out removed)) return false;
        }
        removed.Ephemeral.Erase();
        return true;
    }

    public int PurgeExpired(long nowMs)
    {
        List<RelayEphemeralKey> erase = new();
        lock (gate)
        {
            // The keys are copied to a list first because the dictionary cannot change while it is
            // enumerated. The test is strict: with expiresAtMs 1000, an entry survives at nowMs
            // 1000 and is purged at 1001.
            foreach (var k in entries.Where(kv => nowMs > kv.Value.ExpiresAtMs).Select(kv => kv.Key).ToList())
            {
                if (entries.Remove(k, out var v)) erase.Add(v.Ephemeral);
            }
        }
        foreach (var e in erase) e.Erase();
        return erase.Count;
    }

    public int EraseRoute(byte[] routeId)
    {
        List<RelayEphemeralKey> erase = new();
        lock (gate)
        {
            // Routes are matched by byte content, not by array reference.
            foreach (var k in entries.Where(kv => kv.Value.RouteId.AsSpan().SequenceEqual(routeId.AsSpan())).Select(kv => kv.Key).ToList())
            {
                if (entries.Remove(k, out var v)) erase.Add(v.Ephemeral);
            }
        }
        foreach (var e in erase) e.Erase();
        return erase.Count;
    }

    public void EraseAll()
    {
        List<RelayEphemeralKey> erase;
        lock (gate)
        {
            erase = entries.Values.Select(v => v.Ephemeral).ToList();
            entries.Clear();
        }
        foreach (var e in erase) e.Erase();
    }
}

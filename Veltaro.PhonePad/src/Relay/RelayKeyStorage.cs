/*
 * Persists the device's long-term X25519 and Ed25519 key pairs through an IRelayKeyStorage under
 * two fixed account names, and wraps a route's id and paired public keys. LoadOrCreate and Rotate
 * read or write those two accounts and return a RelayDeviceKeys holding both pairs. The in-memory
 * storage serializes every access with one lock.
 */
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.PhonePad.Relay;

/// <summary>Хранилище ключей в памяти — для тестов/миграции.</summary>
public sealed class InMemoryRelayKeyStorage : IRelayKeyStorage
{
    private readonly object gate = new();
    private readonly Dictionary<string, byte[]> items = new(System.StringComparer.Ordinal);

    public byte[]? Load(string account)
    {
        // Load and Save both copy the byte arrays, so a caller and the stored value never share a
        // buffer.
        lock (gate) return items.TryGetValue(account, out var v) ? v.ToArray() : null;
    }
    public void Save(string account, byte[] data)
    {
        lock (gate) items[account] = data.ToArray();
    }
    public void Delete(string account)
    {
        lock (gate) items.Remove(account);
    }
}

/// <summary>
/// Долговременные X25519 (MX) + Ed25519 (Mac_ed) с ротацией.
/// </summary>
public sealed class RelayDeviceKeys
{
    /// <summary>
    /// Each pair is handled on its own: if only one account is stored, that pair is reused and only
    /// the missing one is generated and saved.
    /// </summary>
    public static RelayDeviceKeys LoadOrCreate(IRelayKeyStorage storage)
    {
        RelayStaticKeyPair mx;
        var mxBytes = storage.Load(MxAccount);
        if (mxBytes != null) mx = new RelayStaticKeyPair(mxBytes);
        else
        {
            mx = new RelayStaticKeyPair();
            storage.Save(MxAccount, mx.RawRepresentation);
        }

        RelaySigningKeyPair macEd;
        var edBytes = storage.Load(MacEdAccount);
        if (edBytes != null) macEd = new RelaySigningKeyPair(edBytes);
        else
        {
            macEd = new RelaySigningKeyPair();
            storage.Save(MacEdAccount, macEd.RawRepresentation);
        }
        return new RelayDeviceKeys(mx, macEd);
    }

    /// <summary>Новые долговременные MX/Mac_ed (смена ключей).</summary>
    public static RelayDeviceKeys Rotate(IRelayKeyStorage storage)
    {
        // Both accounts are overwritten unconditionally, MX first, and nothing here erases the
        // previous pairs.
        var mx = new RelayStaticKeyPair();
        var macEd = new RelaySigningKeyPair();
        storage.Save(MxAccount, mx.RawRepresentation);
        storage.Save(MacEdAccount, macEd.RawRepresentation);
        return new RelayDeviceKeys(mx, macEd);
    }

    public const string MxAccount = "mx.x25519.priv";
    public const string MacEdAccount = "mac_ed.ed25519.priv";

    public RelayStaticKeyPair Mx { get; }
    public RelaySigningKeyPair MacEd { get; }

    public RelayDeviceKeys(RelayStaticKeyPair mx, RelaySigningKeyPair macEd)
    {
        Mx = mx;
        MacEd = macEd;
    }
}

/// <summary>Парные публичные ключи маршрута.</summary>
public sealed class RelayRouteContext
{
    public byte[] RouteId { get; }
    public byte[] MxPub { get; }
    public byte[] PxPub { get; }
    public RelayStaticKeyPair LocalStaticKey { get; }

    public RelayRouteContext(byte[] routeId, byte[] mxPub, byte[] pxPub, RelayStaticKeyPair localStaticKey)
    {
        // These lengths match what DeriveKeys requires for route, mxPub and pxPub. The arrays are
        // copied, while the local static key pair is kept by reference.
        if (routeId.Length != 16) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "route");
        if (mxPub.Length != 32) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "mxPub");
        if (pxPub.Length != 32) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "pxPub");
        RouteId = routeId.ToArray();
        MxPub = mxPub.ToArray();
        PxPub = pxPub.ToArray();
        LocalStaticKey = localStaticKey;
    }
}

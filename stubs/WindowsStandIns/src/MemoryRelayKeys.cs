// Stand-in for the DPAPI relay key store (DpapiRelayKeyStorage): DPAPI is Windows-only, so the relay
// device keys are kept in memory for the run and made anew at the next start.
using Veltaro.PhonePad.Relay;

namespace Veltaro.Stubs.WindowsStandIns;

/// <summary>Relay key material per account, held only while the process runs.</summary>
public sealed class MemoryRelayKeys : IRelayKeyStorage
{
    private readonly Dictionary<string, byte[]> keys = new();

    public byte[]? Load(string account) { lock (keys) return keys.GetValueOrDefault(account); }

    public void Save(string account, byte[] data) { lock (keys) keys[account] = data; }

    public void Delete(string account) { lock (keys) keys.Remove(account); }
}

/*
 * Holds one identity blob in memory, copying it on every load and save and counting saves.
 */
namespace Veltaro.PhonePad;

public sealed class MemoryPadIdentityStore : IPadIdentityStore
{
    private byte[]? blob;
    public int Saves { get; private set; }
    public byte[]? Load() => blob?.Clone() as byte[];
    public void Save(byte[] blob) { this.blob = blob.Clone() as byte[]; Saves++; }
}

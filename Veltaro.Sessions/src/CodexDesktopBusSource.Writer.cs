namespace Veltaro.Sessions;

using System.IO.Pipes;

public sealed partial class CodexDesktopBusSource {
    /// <summary>
    /// The writer thread of one connection: each signal takes everything queued so far and writes
    /// it outside the gate, so a slow pipe never blocks the domain. A newer generation ends the
    /// thread; a failed write drops the connection it belongs to.
    /// </summary>
    private void WriteLoop(NamedPipeClientStream client, int gen, SemaphoreSlim signal) {
        while (true) {
            try { signal.Wait(); } catch (ObjectDisposedException) { return; }
            byte[] bytes;
            lock (gate) {
                if (generation != gen) return;
                bytes = [.. outbound];
                outbound.Clear();
            }
            if (bytes.Length == 0) continue;
            try { client.Write(bytes, 0, bytes.Length); client.Flush(); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) {
                Locked(() => { if (generation == gen) Disconnect(); });
                return;
            }
            // The deadline guards a queue that is not draining; a write that landed with nothing
            // queued behind it clears it.
            lock (gate) if (generation == gen && outbound.Count == 0) outboundDeadline = null;
        }
    }
}

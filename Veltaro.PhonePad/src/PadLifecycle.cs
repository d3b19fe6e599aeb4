/*
 * Tracks whether presented state and pending input are still current. A PadPresentationLease stays
 * valid until Invalidate is called or its PadAvailabilityGate changes state after the lease was
 * made. A PadInputTicket stays valid until it, or the CancelToken it shares with other tickets of
 * the same id, is invalidated. PadInputDelivery hands out those tickets, counts pending ones
 * against a limit and cancels all tickets of one id at once. Each class guards its fields with its
 * own lock.
 */
namespace Veltaro.PhonePad;

/// <summary>Presentation state for one epoch; the map can advance under the same epoch until the lease is invalidated.</summary>
public sealed class PadPresentationLease {
    private readonly object gate = new object();
    private readonly PadAvailabilityGate? availability; private readonly ulong availabilityGeneration;
    private string map; private bool valid = true;
    public uint Epoch { get; }
    public string Map { get { lock (gate) { return map; } } }
    public DateTimeOffset ReceivedAt { get; }
    public PadPresentationLease(uint epoch, string map, DateTimeOffset? receivedAt = null, PadAvailabilityGate? availability = null) {
        Epoch = epoch;
        this.map = map;
        ReceivedAt = receivedAt ?? DateTimeOffset.Now;
        this.availability = availability;
        // The gate's revision is captured now; any later state change bumps it and ends validity
        // even if the state returns, so a lease that captured 3 fails once the gate moves to 4 and
        // back at 5.
        availabilityGeneration = availability?.Generation ?? 0;
    }
    /// <summary>
    /// Without a gate only the lease's own flag counts.
    /// </summary>
    public bool IsValid { get { lock (gate) { return valid && (availability?.Allows(availabilityGeneration) ?? true); } } }
    /// <summary>
    /// Ignored once the lease is invalidated, but still applied when only the gate has moved on.
    /// </summary>
    public void AdvanceMap(string next) { lock (gate) { if (valid) map = next; } }
    public void Invalidate() { lock (gate) valid = false; }
}

/// <summary>Shared by every ticket begun under one id; cancelling the id invalidates them all.</summary>
internal sealed class CancelToken
{
    private readonly object gate = new object();
    private bool valid = true;
    public bool IsValid { get { lock (gate) return valid; } }
    public void Invalidate() { lock (gate) valid = false; }
}

public sealed class PadInputTicket
{
    private readonly object gate = new object();
    private readonly CancelToken? cancelToken;
    private bool valid = true;
    public PadPresentationLease? Presentation { get; }
    public PadInputTicket(PadPresentationLease? presentation = null) => Presentation = presentation;
    internal PadInputTicket(PadPresentationLease? presentation, CancelToken cancelToken) { Presentation = presentation; this.cancelToken = cancelToken; }
    public bool IsValid { get { lock (gate) { return valid && (cancelToken?.IsValid ?? true); } } }
    public void Invalidate() { lock (gate) valid = false; }
}

public sealed class PadAvailabilityGate
{
    private readonly object gate = new object();
    private PadHostStateKind state = PadHostStateKind.Starting;
    private ulong revision;
    public ulong Generation { get { lock (gate) return revision; } }
    /// <summary>
    /// Setting the current state again changes nothing, so it does not end any lease.
    /// </summary>
    public void Set(PadHostStateKind next) { lock (gate) { if (state == next) return; revision++; state = next; } }
    public bool Allows(ulong generation) { lock (gate) return PadHostStates.IsAvailable(state) && revision == generation; }
}

public sealed class PadInputDelivery
{
    private readonly object gate = new object();
    private readonly Dictionary<string, CancelToken> tokens = new Dictionary<string, CancelToken>();
    private readonly int limit;
    private int pendingCount;
    public int PendingCount { get { lock (gate) return pendingCount; } }
    /// <summary>
    /// Limits below 1 are raised to 1.
    /// </summary>
    public PadInputDelivery(int limit = 64) => this.limit = Math.Max(1, limit);
    public PadInputTicket Begin(string id, PadPresentationLease? presentation = null) {
        lock (gate) {
            if (pendingCount >= limit) throw new PadException(PadFailureKind.Capacity, null);
            // Tickets begun under the same id share one token until Cancel removes it; a later
            // Begin with that id gets a fresh token.
            if (!tokens.TryGetValue(id, out var token)) tokens[id] = token = new CancelToken();
            pendingCount++;
            return new PadInputTicket(presentation, token);
        }
    }
    /// <summary>
    /// Not tied to any ticket: callers pair one call with each Begin, and extra calls stop at zero.
    /// </summary>
    public void Completed() { lock (gate) pendingCount = Math.Max(0, pendingCount - 1); }
    public bool Cancel(string id) {
        lock (gate) {
            // An unknown id returns false; the pending count is untouched either way.
            if (!tokens.Remove(id, out var t)) return false;
            t.Invalidate();
            return true;
        }
    }
}

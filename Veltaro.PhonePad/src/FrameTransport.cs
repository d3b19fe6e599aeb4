namespace Veltaro.PhonePad {

public static class PadFrameBackpressure {
    /// <summary>Per-peer byte budget (1 MiB).</summary>
    public const int PeerBudgetBytes = 1_048_576;
    /// <summary>
    /// Shown with no use beyond its own declaration; the name alone suggests a per-key frame cap,
    /// so check callers before changing it.
    /// </summary>
    public const int FramesPerKey = 12;
}

public enum PadFailureKind {
    ProtocolViolation,
    Capacity,
    Persistence,
    /// <summary>A failure of the Windows host's own services: the DNS-SD announcement and the
    /// protected files.</summary>
    Network,
}

}

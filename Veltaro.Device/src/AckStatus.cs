namespace Veltaro.Device;

/// <summary>The outcome the device reports for an image packet.</summary>
public abstract record AckStatus
{
    /// <summary>True for Committed and Held: a complete, accepted image.</summary>
    public bool IsAccepted => this is Committed or Held;

    public sealed record PacketReceived : AckStatus;
    public sealed record Committed : AckStatus;
    public sealed record Held : AckStatus;
    public sealed record Busy : AckStatus;
    /// <summary>
    /// Any status pair that matches no other case; IsAccepted is false for it, as for
    /// PacketReceived and Busy.
    /// </summary>
    public sealed record Unknown(byte S1, byte S2) : AckStatus;
}

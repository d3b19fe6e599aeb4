using Veltaro.Sessions;

namespace Veltaro.Device;

/// <summary>
/// Sorts the keypad's input reports and reads the outcome bytes of an image ack. The ack table
/// here is the one a stand-in keypad must answer with (see <see cref="AckBytes"/>).
/// </summary>
public static class InputParser
{
    /// <summary>
    /// A key snapshot gives LcdKeys; a ReprogControlsV4 diverted-buttons event
    /// <c>[11 FF reprog 00 cid cid ...]</c> (up to four big-endian CIDs, zeros when released) gives
    /// PageButtons; a KeepAlive notification <c>[11 FF keepAlive 00 ...]</c> gives KeepAliveExpired.
    /// Notifications carry software id 0, so replies to our requests (software id 0x0E) never match.
    /// </summary>
    public static DeviceInput? Parse(byte[] report, InputIndices indices)
    {
        if (Wire.Keys(report) is { } keys) return new DeviceInput.LcdKeys(keys);
        if (report.Length < 4 || report[0] != Wire.ReportHIDPP || report[1] != Wire.DeviceIndex || report[3] != 0x00)
            return null;
        if (report[2] == indices.Reprog)
        {
            var buttons = new HashSet<PageButton>();
            for (int i = 4; i + 1 < Math.Min(report.Length, 12); i += 2)
            {
                var cid = (ushort)(report[i] << 8 | report[i + 1]);
                if (cid == Wire.CidPageLeft) buttons.Add(PageButton.Left);
                else if (cid == Wire.CidPageRight) buttons.Add(PageButton.Right);
            }
            return new DeviceInput.PageButtons(buttons);
        }
        return report[2] == indices.KeepAlive ? new DeviceInput.KeepAliveExpired() : null;
    }

    /// <summary>
    /// Ack bytes 5 and 6 of <c>[13 FF 02 2B status s1 s2]</c>: s1 is the result (0 accepted, 1 busy)
    /// and s2 the image state (0 packet stored, more to come; 1 image committed to the key; 2 image
    /// stored and held for a deferred update).
    /// </summary>
    public static AckStatus ParseAckStatus(byte s1, byte s2) => (s1, s2) switch
    {
        (0x00, 0x00) => new AckStatus.PacketReceived(),
        (0x00, 0x01) => new AckStatus.Committed(),
        (0x00, 0x02) => new AckStatus.Held(),
        (0x01, 0x00) => new AckStatus.Busy(),
        _ => new AckStatus.Unknown(s1, s2),
    };

    /// <summary>The (s1, s2) bytes that <see cref="ParseAckStatus"/> reads as the given status.</summary>
    public static (byte S1, byte S2) AckBytes(AckStatus status) => status switch
    {
        AckStatus.PacketReceived => (0x00, 0x00),
        AckStatus.Committed => (0x00, 0x01),
        AckStatus.Held => (0x00, 0x02),
        AckStatus.Busy => (0x01, 0x00),
        AckStatus.Unknown u => (u.S1, u.S2),
        _ => throw new ArgumentOutOfRangeException(nameof(status)),
    };
}

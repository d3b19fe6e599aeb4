/*
 * Maps the three wire direction codes onto two stream directions, with both phone-to-Mac codes
 * sharing one tag.
 */
namespace Veltaro.PhonePad.Relay;

public static class RelayDirectionExtensions
{
    /// <summary>
    /// Maps a wire direction code to its `RelayStreamDirection` tag.
    /// </summary>
    public static RelayStreamDirection StreamDirection(this RelayDirection direction)
    {
        switch (direction)
        {
            case RelayDirection.MacToPhone:
                return RelayStreamDirection.MacToPhone;
            case RelayDirection.PhoneToMacInitiated:
            case RelayDirection.PhoneToMacAnswer:
                return RelayStreamDirection.PhoneToMac;
            default:
                // Any other value, such as an undefined byte cast to the enum, throws
                // InvalidDirection carrying its numeric code.
                throw new RelayCoreException(RelayCoreErrorKind.InvalidDirection, $"invalid direction {(byte)direction}");
        }
    }
}

namespace Veltaro.PhonePad.Relay;

/// <summary>
/// Wire-size and decision constants for the relay enrolment records.
/// </summary>
public static class RelayEnrolmentLimits
{
    public const int ProtocolVersion = 1;
    /// <summary>
    /// Versioned separately from ProtocolVersion so the two can change independently.
    /// </summary>
    public const int LanAnswerProtocolVersion = 1;

    /// <summary>Maximum record body byte length.</summary>
    public const int MaxRecordBytes = 4096;
    public const int MaxEndpoints = 8;
    public const int MaxEndpointBytes = 256;
    public const int MaxMacIdBytes = 128;
    public const int MaxLabelBytes = 128;
    public const int MaxPushTokenBytes = 512;
    /// <summary>
    /// Seconds; kept as a double so it can be compared with fractional elapsed times.
    /// </summary>
    public const double OfferTimeoutSeconds = 120.0;

    /// <summary>
    /// Default endpoint list used when a caller supplies none for
    /// <c>RelayOfferMessage.Endpoints</c>.
    /// </summary>
    public static readonly string[] DefaultEndpoints = new[]
    {
        "https://relay.padrelay.example/v1",
    };
}

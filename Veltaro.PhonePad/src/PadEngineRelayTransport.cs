using Veltaro.PhonePad.Relay;

namespace Veltaro.PhonePad
{
    /// <summary>
    /// Adapts PadEngine to the relay's LAN transport interface, passing each call through
    /// unchanged.
    /// </summary>
    public sealed class PadEngineRelayTransport : IRelayLANTransport
    {
        public PadEngine Engine { get; }

        public PadEngineRelayTransport(PadEngine engine)
        {
            Engine = engine;
        }

        /// <summary>
        /// Null when the phone has no relay session; otherwise gives the connection id and whether
        /// the phone declared relay support.
        /// </summary>
        public (string ConnectionId, bool AcceptsRelayPayload)? ConnectedRelaySession(string phoneId)
        {
            return Engine.ConnectedRelaySession(phoneId);
        }

        public RelayEnrolmentResult<string> SendRelayOffer(string phoneId, PadRecord record)
        {
            return Engine.SendRelayOffer(phoneId, record);
        }

        public RelayEnrolmentResult<bool> SendRelayRoute(string connectionId, string phoneId, PadRecord record)
        {
            return Engine.SendRelayRoute(connectionId, phoneId, record);
        }
    }
}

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
        /// Null when the phone has no relay session; otherwise gives the session id and whether it
        /// is confirmed.
        /// </summary>
        public (string SessionId, bool Confirmed)? ConnectedRelaySession(string phoneId)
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

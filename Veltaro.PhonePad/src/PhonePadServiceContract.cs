/*
 * Holds the names the pad service is negotiated and advertised under, and builds its DNS-SD TXT
 * entries.
 */
using System.Collections.Generic;

namespace Veltaro.PhonePad;

/// The service identity: ALPN protocol names, DNS-SD service types and TXT
/// record values.
public static class PhonePadServiceContract
{
    public const string Alpn = "veltaro-pad/2";
    public const string EnterpriseAlpn = "veltaro-enterprise-pad/2";
    public const string ServiceType = "_veltaro-pad._tcp";
    public const string EnterpriseServiceType = "_veltaro-ent._tcp";

    public static bool AcceptsAlpn(string negotiated)
    {
        // Only the standard ALPN name is accepted; the enterprise name is not.
        return negotiated == Alpn;
    }

    public static Dictionary<string, string> TxtValues(
        string fingerprint,
        LocalCodePairingSession codeSession = null,
        string macID = null)
    {
        var values = new Dictionary<string, string>
        {
            ["v"] = "2",
            ["fp"] = fingerprint.ToLowerInvariant().Substring(0, 16),
        };
        // The pairing entries are added only when both a code session and a macID are supplied.
        if (codeSession != null && macID != null)
        {
            values["pc"] = codeSession.Pc;
            values["ps"] = codeSession.SessionID;
            values["pm"] = macID;
        }
        return values;
    }
}

/*
 * Spreads recheck times across machines by scaling a base period with a fixed per-machine factor
 * between 0.8 and 1.2.
 */
using System.Security.Cryptography;
using System.Text;

namespace Veltaro.Host.Licensing;

public static class LicenceRecheck
{
    public const long NotConfirmedSeconds = 15 * 60;
    public const long LostSeconds         = 60 * 60;
    public const double Jitter            = 0.2;
    public const long NudgeFloorSeconds   = 5 * 60;
    public const long MaxBackoffSeconds   = 60 * 60;

    public static double Factor(string machineID)
    {
        byte[] d = SHA256.HashData(Encoding.UTF8.GetBytes(machineID));
        // Reads the first two hash bytes as a 16-bit number; 0x8000 gives about 0.5, so the factor
        // is about 1.0.
        double f01 = ((d[0] << 8) | d[1]) / 65535.0;
        return 1.0 - Jitter + 2.0 * Jitter * f01;
    }

    public static long Interval(bool lost, string machineID)
        => (long)Math.Round((lost ? LostSeconds : NotConfirmedSeconds) * Factor(machineID));
}

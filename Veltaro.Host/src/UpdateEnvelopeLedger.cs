/*
 * Verifies a signed status envelope, requires its issue time to be at most 300 seconds ahead of or
 * one day behind now and before any expiry, then rejects it if older than, or different at the
 * same time from, the stored envelope; only a newer one is written.
 */
using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>Accepts a signed status envelope only while it is fresh and not older than the last one accepted.</summary>
public sealed class UpdateEnvelopeLedger(Func<byte[]?> read, Action<byte[]>? write = null)
{
    /// <summary>
    /// Negative so a clock running behind the issuer still accepts.
    /// </summary>
    static readonly TimeSpan MinAge = TimeSpan.FromSeconds(-300);
    static readonly TimeSpan MaxAge = TimeSpan.FromDays(1);

    public BetaStatusDocument Accept(byte[] envelope, byte[] publicKey, DateTimeOffset now)
    {
        BetaStatusDocument document;
        try
        {
            document = BetaStatusCodec.Verify(envelope, publicKey);
        }
        catch (BetaStatusException error)
        {
            throw UpdateCheckException.Invalid(error.Description);
        }
        // With now 1000, IssuedAt 1200 gives -200 and passes, while IssuedAt 1400 gives -400 and
        // fails.
        var age = now.ToUnixTimeSeconds() - document.IssuedAt;
        if (age < MinAge.TotalSeconds || age > MaxAge.TotalSeconds ||
            (document.NotAfter is { } notAfter && notAfter <= now.ToUnixTimeSeconds()))
            throw new UpdateCheckException(UpdateCheckReason.AuthorizationExpired, "");
        var stored = read();
        if (stored is not null)
        {
            // A failure here throws BetaStatusException unwrapped.
            var previous = BetaStatusCodec.Verify(stored, publicKey);
            if (document.IssuedAt < previous.IssuedAt)
                throw new UpdateCheckException(UpdateCheckReason.ReplayedStatus, "");
            if (document.IssuedAt == previous.IssuedAt)
            {
                if (!document.Equals(previous))
                    throw new UpdateCheckException(UpdateCheckReason.ConflictingStatus, "");
                // Identical re-delivery skips the write.
                return previous;
            }
        }
        write?.Invoke(envelope);
        return document;
    }
}

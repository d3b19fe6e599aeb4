using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Veltaro.Host.Licensing;
using Xunit;

namespace Veltaro.Tests.HostLicensing;

public class LicenseKeyTests
{
    /// <summary>A well-formed key signed by a key pair made here, which the shipped keys never are.</summary>
    static (string Key, string PublicKeyBase64) ForeignKey()
    {
        var seed = RandomNumberGenerator.GetBytes(32);
        var payload = Encoding.UTF8.GetBytes("{\"edition\":\"standard\",\"email\":\"a@b.example\",\"iat\":1700000000,\"name\":\"A\",\"v\":1}");
        var key = LicenseKey.Prefix + Base32.Encode(payload) + "." + Base32.Encode(LicenseKey.Sign(seed, payload));
        var publicKey = new Ed25519PrivateKeyParameters(seed, 0).GeneratePublicKey().GetEncoded();
        return (key, Convert.ToBase64String(publicKey));
    }

    [Fact]
    public void AKeyNotSignedWithTheShippedKeysIsRefused()
    {
        var (key, _) = ForeignKey();
        Assert.Throws<LicenseKeyException>(() => LicenseKey.Verify(key, LicenseKeys.LicensePublicKeyBase64));

        // Against another genuine key the signature check itself refuses it.
        var (_, otherPublicKey) = ForeignKey();
        var refused = Assert.Throws<LicenseKeyException>(() => LicenseKey.Verify(key, [otherPublicKey]));
        Assert.Equal(LicenseKeyError.BadSignature, refused.Error);
    }
}

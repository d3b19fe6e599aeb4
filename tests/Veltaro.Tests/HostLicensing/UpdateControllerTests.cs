using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Veltaro.Host;
using Xunit;

namespace Veltaro.Tests.HostLicensing;

/// <summary>In HostRunTests' collection: both point VELTARO_STATE_DIR, which the whole process reads, at their own folder.</summary>
[Collection("VELTARO_STATE_DIR")]
public class UpdateControllerTests
{
    /// <summary>
    /// Every request gets 200 and the same body, whatever URL is asked, so the controller only ever
    /// sees this envelope.
    /// </summary>
    sealed class Answer(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }

    [Fact]
    public async Task AnEnvelopeWithABadSignatureIsRefused()
    {
        var dir = Directory.CreateTempSubdirectory("veltaro-update-").FullName;
        // The refused status's cause goes to app.log in the state directory.
        Environment.SetEnvironmentVariable("VELTARO_STATE_DIR", dir);
        try
        {
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"v\":1,\"issuedAt\":1700000000}"));
            // 64 random bytes have the length of an Ed25519 signature, so the envelope is well
            // formed but its signature cannot verify.
            var signature = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
            var envelope = Encoding.UTF8.GetBytes($"{{\"payload\":\"{payload}\",\"signature\":\"{signature}\"}}");
            // No public key is passed, unlike the test below, so the random signature is checked
            // against the controller's own key.
            using var updates = new UpdateController("1.4.2", dir, new Answer(envelope));

            await updates.CheckAsync(userInitiated: true);

            Assert.Equal(UpdateStateKind.Failed, updates.State.Kind);
            Assert.Contains(UpdateHostCopy.StatusCouldNotBeVerified, updates.State.Message);
            // A refused envelope must leave no ready version and no installer file behind.
            Assert.Null(updates.ReadyVersion);
            Assert.False(File.Exists(updates.Workspace.InstallerPath));
        }
        finally
        {
            // Cleared so later tests in the collection do not inherit this folder.
            Environment.SetEnvironmentVariable("VELTARO_STATE_DIR", null);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task AStatusWithoutAWindowsSectionReadsNoWindows()
    {
        var dir = Directory.CreateTempSubdirectory("veltaro-update-").FullName;
        try
        {
            var key = new Ed25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
            var payload = Encoding.UTF8.GetBytes($"{{\"v\":1,\"channel\":\"beta\",\"state\":\"active\",\"issuedAt\":{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}}}");
            var signer = new Ed25519Signer();
            signer.Init(true, key);
            // The signature covers BetaStatusCodec.Context followed by the payload, in that order.
            // A signature over the payload alone would not pass the check that NoWindows depends
            // on.
            signer.BlockUpdate(BetaStatusCodec.Context, 0, BetaStatusCodec.Context.Length);
            signer.BlockUpdate(payload, 0, payload.Length);
            var envelope = Encoding.UTF8.GetBytes($"{{\"payload\":\"{Convert.ToBase64String(payload)}\",\"signature\":\"{Convert.ToBase64String(signer.GenerateSignature())}\"}}");
            // The generated pair's public key replaces the default, so this signature verifies and
            // the state comes from the payload, which has no windows section.
            using var updates = new UpdateController("1.4.2", dir, new Answer(envelope),
                publicKeyBase64: Convert.ToBase64String(key.GeneratePublicKey().GetEncoded()));

            await updates.CheckAsync(userInitiated: true);

            Assert.Equal(UpdateStateKind.NoWindows, updates.State.Kind);
        }
        finally { Directory.Delete(dir, true); }
    }
}

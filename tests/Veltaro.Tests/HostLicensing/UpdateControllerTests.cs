using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Veltaro.Host;
using Xunit;

namespace Veltaro.Tests.HostLicensing;

public class UpdateControllerTests
{
    sealed class Answer(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }

    sealed class Trusting : IAuthenticodeVerifier
    {
        public AuthenticodeOutcome Verify(string path) => AuthenticodeOutcome.Trusted;
    }

    [Fact]
    public async Task AnEnvelopeWithABadSignatureIsRefused()
    {
        var dir = Directory.CreateTempSubdirectory("veltaro-update-").FullName;
        try
        {
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"v\":1,\"issuedAt\":1700000000}"));
            var signature = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
            var envelope = Encoding.UTF8.GetBytes($"{{\"payload\":\"{payload}\",\"signature\":\"{signature}\"}}");
            using var updates = new UpdateController("1.4.2", dir, new Answer(envelope), new Trusting());

            await updates.CheckAsync(userInitiated: true);

            Assert.Equal(UpdateStateKind.Failed, updates.State.Kind);
            Assert.Contains(UpdateHostCopy.StatusCouldNotBeVerified, updates.State.Message);
            Assert.Null(updates.ReadyVersion);
            Assert.False(File.Exists(updates.Workspace.InstallerPath));
        }
        finally { Directory.Delete(dir, true); }
    }
}

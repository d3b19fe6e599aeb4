using System.Net;
using System.Net.Http;
using Veltaro.Host;
using Xunit;

namespace Veltaro.Tests.Host;

public class AccountSignInTests
{
    /// <summary>The account service: answers the handoff start and refuses every later request.</summary>
    sealed class Service : HttpMessageHandler
    {
        public readonly List<Uri> Asked = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Asked.Add(request.RequestUri!);
            var start = request.RequestUri!.AbsolutePath.EndsWith("/handoff/start");
            var reply = $$"""{"success":true,"deviceCode":"dc1","userCode":"ABCD-EFGH","verificationUrl":"https://veltaro.com/signin/code","expiresIn":600,"interval":5,"issuedAt":"{{DateTimeOffset.UtcNow:O}}"}""";
            return Task.FromResult(new HttpResponseMessage(start ? HttpStatusCode.OK : HttpStatusCode.NotFound)
            {
                Content = new StringContent(start ? reply : "{}"),
            });
        }
    }

    [Fact]
    public async Task SignInStartsAHandoffAndOpensItsVerificationPage()
    {
        var service = new Service();
        var opened = new List<Uri>();
        using var account = new AccountController(client: new AccountClient(service), machineID: () => "test-machine",
            openWebsite: opened.Add, pause: (_, _) => Task.CompletedTask, monitorConnectivity: false);

        await account.SignIn("Test PC", "1.4.2");

        Assert.Equal("/api/account/handoff/start", service.Asked[0].AbsolutePath);
        Assert.Equal(new Uri("https://veltaro.com/signin/code"), Assert.Single(opened));
    }

    [Fact]
    public async Task ARefusedPollEndsTheSignInSoTheUserCanStartAgain()
    {
        var opened = new List<Uri>();
        using var account = new AccountController(client: new AccountClient(new Service()), machineID: () => "test-machine",
            openWebsite: opened.Add, pause: (_, _) => Task.CompletedTask, monitorConnectivity: false);

        await account.SignIn("Test PC", "1.4.2");
        await account.SignIn("Test PC", "1.4.2");

        Assert.False(account.SigningIn);
        Assert.Equal(2, opened.Count);
    }
}

/*
 * Checks that a telemetry post answered with HTTP 200 and a non-JSON body is classed as Retry. A
 * handler returns the same HTML reply to every request.
 */
using System.Net;
using System.Net.Http;
using Veltaro.Host;
using Xunit;

namespace Veltaro.Tests.Host;

public class TelemetrySenderTests
{
    /// <summary>A server that answers 200 with a page that is not JSON.</summary>
    sealed class HtmlReply : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>ok</html>") });
    }

    [Fact]
    public async Task AnOkReplyWhoseBodyIsNotJsonIsRetried()
    {
        using var sender = new TelemetrySender("http://localhost/telemetry", "1.4.2", new HtmlReply());

        var result = await sender.Post("{}"u8.ToArray());

        // A 200 status alone is not counted as success, because the body must also parse as JSON.
        Assert.Equal(TelemetryOutcome.Retry, result.Outcome);
    }
}

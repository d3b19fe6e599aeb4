/*
 * Drives the external adapter HTTP API through Respond with in-memory requests. A bad bearer token
 * and a non-local host header are refused, while an adapter allowed in advance can register and
 * push a session that shows up in the latest snapshot.
 */
using System.Text;
using Veltaro.Sessions;
using Xunit;

namespace Veltaro.Tests.Sessions;

public class ExternalAdapterApiTests
{
    [Fact]
    public void AdapterRegistersPushesASessionAndAWrongTokenIsRefused()
    {
        using var api = new ExternalAdapterSource(isOwnLiveProcess: _ => false);
        api.SetToken("secret-token");
        // Every call sends the token set above and a localhost host unless overridden, so each
        // request differs only in the argument under test.
        HttpResponse Call(string method, string path, string body, string token = "secret-token", string host = "localhost") => api.Respond(new HttpRequest
        {
            Method = method,
            Path = path,
            Headers = new Dictionary<string, string> { ["host"] = host, ["content-type"] = "application/json", ["authorization"] = "Bearer " + token },
            Body = Encoding.UTF8.GetBytes(body),
        });

        Assert.Equal(401, Call("GET", "/a/v1/info", "", token: "wrong-token").Status);
        // The token is valid here, so the 400 comes from the host header alone.
        Assert.Equal(400, Call("GET", "/a/v1/info", "", host: "example.net").Status);
        // The user allowed this adapter beforehand, so its first registration is approved.
        api.SetPolicy([new AgentKind("com.example.agent")], []);
        Assert.Equal(201, Call("PUT", "/a/v1/adapters/com.example.agent", "{\"name\":\"Example\",\"palette\":{\"baseHue\":200}}").Status);
        var pushed = Call("POST", "/a/v1/adapters/com.example.agent/sessions/s1", "{\"title\":\"Build\",\"activity\":\"thinking\"}");
        Assert.Equal(200, pushed.Status);
        // The pushed activity string maps to the Thinking value, and the title is kept as sent.
        var session = Assert.Single(api.Latest.Sessions);
        Assert.Equal(SessionActivity.Thinking, session.Activity);
        Assert.Equal("Build", session.Title);
    }
}

/*
 * Sends JSON requests to two fixed account API bases, admitting only allow-listed paths, and
 * returns the raw response bytes with the HTTP status. Request bodies are re-serialized with keys
 * in ordinal order, and responses over 65536 bytes are rejected.
 */
namespace Veltaro.Host;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
public sealed class AccountClient : IAccountNetworking{
    readonly HttpClient http;
    public AccountClient(HttpMessageHandler? handler=null){
        var h=handler;
        // Without a caller-supplied handler, the default one follows no redirects, keeps no
        // cookies and bypasses any proxy.
        if(handler is null){var handlerOnly=new HttpClientHandler();handlerOnly.AllowAutoRedirect=false;handlerOnly.UseCookies=false;handlerOnly.UseProxy=false;h=handlerOnly;}
        http=new HttpClient(h){Timeout=TimeSpan.FromSeconds(15)};
        http.DefaultRequestHeaders.CacheControl=new CacheControlHeaderValue{NoCache=true,NoStore=true};
    }
    /// <summary>
    /// Besides the fixed names, "pad/phones/" followed by a GUID is allowed only if that GUID is
    /// already in lowercase hyphenated form; an uppercase copy of a valid id fails the round-trip
    /// comparison.
    /// </summary>
    public static bool Allows(string path)=>new[]{"handoff/start","handoff/poll","profile","session","sync","sync-secret","licence-key","pad/host","pad/phones"}.Contains(path)||
        path.StartsWith("pad/phones/",StringComparison.Ordinal)&&Guid.TryParseExact(path["pad/phones/".Length..],"d",out var id)&&id.ToString("D").ToLowerInvariant()==path["pad/phones/".Length..];
    public static bool AllowsAway(string path)=>path is "entitlement" or "checkout";
    public Task<(byte[] Body,int Status)> Request(string path,string method,string?token=null,JsonObject? body=null){
        // A rejected path throws before any network call is made.
        if(!Allows(path))throw AccountException.InvalidResponse();
        return SendJsonRequest("https://service.example/api/account/"+path,method,token,body);
    }
    public Task<(byte[] Body,int Status)> AwayRequest(string path,string method,string?token=null,JsonObject? body=null){
        if(!AllowsAway(path))throw AccountException.InvalidResponse();
        return SendJsonRequest("https://service.example/api/away/"+path,method,token,body);
    }
    async Task<(byte[] Body,int Status)> SendJsonRequest(string uri,string method,string?token,JsonObject? body){
        using var request=new HttpRequestMessage(new HttpMethod(method),uri);
        request.Headers.TryAddWithoutValidation("Content-Type","application/json");
        if(token is not null)request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
        // Each value is deep-cloned so the caller's nodes are not attached to the new object, and
        // sorting the keys makes equal content serialize identically.
        if(body is not null)request.Content=new StringContent(new JsonObject(body.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>new KeyValuePair<string,JsonNode?>(p.Key,p.Value?.DeepClone()))).ToJsonString(Json.NoSpaces),Encoding.UTF8,"application/json");
        using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // One byte beyond the limit lets an oversized body be detected: the loop stops at 65537
        // bytes, and any read above 65536 is rejected.
        var bytes=new byte[65537];
        var read=0;
        var stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using(stream.ConfigureAwait(false)){
            while(read<bytes.Length){var k=await stream.ReadAsync(bytes.AsMemory(read)).ConfigureAwait(false);if(k==0)break;read+=k;}
        }
        if(read>65536)throw AccountException.InvalidResponse();
        // Non-success statuses are returned, not thrown.
        return (bytes[..read],(int)response.StatusCode);
    }
}

/*
 * Tests the relay envelope cipher and the relay client's fallback to polling. The first test sets
 * up matching route contexts for the Mac and the phone from two static key pairs and a shared
 * random route, seals a push, shows that flipping one ciphertext bit makes opening fail, opens the
 * untouched push on the phone side, then seals the phone's answer to the push's ephemeral key and
 * opens it on the Mac with the ephemeral key it kept. The second test drives a client whose
 * websocket factory always throws and whose clock the test moves, checking when a websocket retry
 * from polling is due.
 */
using Veltaro.PhonePad;
using Veltaro.PhonePad.Relay;
using Xunit;

namespace Veltaro.Tests.PhonePad;

public class RelayEnvelopeTests
{
    [Fact]
    public void PushAndAnswerOpenOnTheOtherSideAndATamperedByteIsRefused()
    {
        var dir = Directory.CreateTempSubdirectory("veltaro-relay-").FullName;
        try
        {
            // Static key pairs for the Mac and the phone; both contexts carry both public keys and
            // differ only in their own pair.
            var mx = new RelayStaticKeyPair();
            var px = new RelayStaticKeyPair();
            // A 16 byte route id and 8 random bytes passed as the ca argument, shared by both
            // directions.
            var route = RelayCoding.RandomBytes(16);
            var ca = RelayCoding.RandomBytes(8);
            var mac = new RelayRouteContext(route, mx.PublicKeyRaw, px.PublicKeyRaw, mx);
            var phone = new RelayRouteContext(route, mx.PublicKeyRaw, px.PublicKeyRaw, px);
            // Five minutes from now, in Unix milliseconds.
            var deadline = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds();

            // Each side keeps its own counter file in the temporary folder. retainEphemeral keeps
            // the push's ephemeral key so the Mac can open the answer later.
            var push = RelayEnvelopeCipher.SealMessage(RelayDirection.MacToPhone, mac, ca,
                J.O(("type", J.S("note")), ("requestId", J.S("r1"))), deadline,
                new RelayCounterStore(dir, "mac.json"), retainEphemeral: true);

            // One changed ciphertext byte fails the AEAD.
            var tampered = push.WireObject;
            var ct = Convert.FromBase64String(((JStr)tampered.Get("ct")!).Value);
            // Flips the lowest bit of byte 5 of the decoded ciphertext before writing it back as
            // base64.
            ct[5] ^= 1;
            tampered.Set("ct", J.S(Convert.ToBase64String(ct)));
            var refused = Assert.Throws<RelayCoreException>(() =>
                RelayEnvelopeCipher.Open(tampered, RelayDirection.MacToPhone, phone));
            Assert.Equal(RelayCoreErrorKind.AeadOpenFailed, refused.Kind);

            // The untouched push opens on the phone side and yields the original request id.
            var opened = RelayEnvelopeCipher.Open(push.WireObject, RelayDirection.MacToPhone, phone);
            Assert.Equal("r1", ((JStr)opened.PlaintextObject.Get("requestId")!).Value);

            // The phone answers against the push's ephemeral; the Mac opens it with the retained key.
            var answer = RelayEnvelopeCipher.SealMessage(RelayDirection.PhoneToMacAnswer, phone, ca,
                J.O(("type", J.S("ans")), ("requestId", J.S("r1"))), deadline,
                new RelayCounterStore(dir, "phone.json"), pePub: push.Envelope.Ep);
            var answered = RelayEnvelopeCipher.Open(answer.WireObject, RelayDirection.PhoneToMacAnswer, mac,
                push.RetainedEphemeral);
            Assert.Equal("ans", ((JStr)answered.PlaintextObject.Get("type")!).Value);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task PollFallbackPollsAgainAfterAFailedWebSocketRetry()
    {
        // The client reads time only through this variable, so the test moves time forward by
        // adding to it.
        var clock = DateTimeOffset.UtcNow;
        var client = new RelayClient("mac-1", new RelaySigningKeyPair(), new FixedGrant(), new RelayRouteStore(null),
            wsFactory: new UnreachableRelay(), now: () => clock);
        // Three failed attempts enter poll fallback; once the retry window has passed, one more
        // websocket attempt fails.
        for (var attempt = 0; attempt < 3; attempt++) await client.RunSingleWebSocketAttemptAsync();
        // Moves the clock exactly one retry window forward.
        clock += TimeSpan.FromSeconds(client.Backoff.WsRetryFromPollSeconds);
        // Once the window has passed, a websocket retry from polling is due.
        Assert.True(client.ShouldRetryWebSocketFromPoll());
        await client.RunSingleWebSocketAttemptAsync();

        // A failed retry leaves the client in polling fallback.
        Assert.Equal(RelayConnectionStatusKind.PollingFallback, client.Status.Kind);
        // The failed retry starts a new window, so no retry is due at the same moment.
        Assert.False(client.ShouldRetryWebSocketFromPoll());
    }

    private sealed class FixedGrant : IRelayGrantProviding
    {
        /// <summary>
        /// Always hands out the same grant string.
        /// </summary>
        public Task<string> CurrentGrantAsync(CancellationToken cancellationToken = default) => Task.FromResult("grant");
    }

    /// <summary>
    /// Every connection attempt throws HttpRequestException, so no websocket attempt can succeed.
    /// </summary>
    private sealed class UnreachableRelay : IRelayWebSocketFactory
    {
        public Task<IRelayWebSocketConnection> ConnectAsync(Uri url, IReadOnlyDictionary<string, string> headers,
            CancellationToken cancellationToken = default) => throw new HttpRequestException("unreachable");
    }
}

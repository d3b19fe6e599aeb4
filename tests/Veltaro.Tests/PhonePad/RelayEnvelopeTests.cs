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
            var mx = new RelayStaticKeyPair();
            var px = new RelayStaticKeyPair();
            var route = RelayCoding.RandomBytes(16);
            var ca = RelayCoding.RandomBytes(8);
            var mac = new RelayRouteContext(route, mx.PublicKeyRaw, px.PublicKeyRaw, mx);
            var phone = new RelayRouteContext(route, mx.PublicKeyRaw, px.PublicKeyRaw, px);
            var deadline = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds();

            var push = RelayEnvelopeCipher.SealMessage(RelayDirection.MacToPhone, mac, ca,
                J.O(("type", J.S("note")), ("requestId", J.S("r1"))), deadline,
                new RelayCounterStore(dir, "mac.json"), retainEphemeral: true);

            // One changed ciphertext byte fails the AEAD.
            var tampered = push.WireObject;
            var ct = Convert.FromBase64String(((JStr)tampered.Get("ct")!).Value);
            ct[5] ^= 1;
            tampered.Set("ct", J.S(Convert.ToBase64String(ct)));
            var refused = Assert.Throws<RelayCoreException>(() =>
                RelayEnvelopeCipher.Open(tampered, RelayDirection.MacToPhone, phone));
            Assert.Equal(RelayCoreErrorKind.AeadOpenFailed, refused.Kind);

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
}

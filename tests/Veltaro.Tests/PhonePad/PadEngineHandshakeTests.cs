/*
 * Drives PadEngine through the LAN handshake with a real Ed25519 key from BouncyCastle. The engine
 * sends records and closes connections through callbacks the test collects in lists. A Hello from
 * a known phone must be answered with exactly one Challenge carrying a nonce; signing the
 * transcript built from the phone id, the "ab12" value given to the engine and that nonce must
 * earn Ready and one authenticated connection. A second connection that replays the first
 * connection's signature must be closed, and the count must stay at 1.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Veltaro.PhonePad;
using Xunit;

namespace Veltaro.Tests.PhonePad;

public class PadEngineHandshakeTests
{
    /// <summary>
    /// Knows exactly one phone: any other id yields null. Approval is valid for a day from now and
    /// is never persistent.
    /// </summary>
    private sealed class OnePhone(AuthorizedPhone phone) : IPadAuthorizer
    {
        public AuthorizedPhone Phone(string id) => id == phone.Id ? phone : null!;
        public DateTimeOffset? ValidUntil => DateTimeOffset.UtcNow.AddDays(1);
        public bool HasPersistentApproval => false;
        public void RequestRefresh(string reason) { }
    }

    [Fact]
    public void LanHandshakeReachesReadyOnlyWithTheRightSignature()
    {
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        var publicKey = key.GeneratePublicKey().GetEncoded();
        var phoneId = Guid.NewGuid().ToString("D");
        var sent = new List<PadRecord>();
        var closed = new List<string>();
        // The callbacks collect sent records and closed connection ids; the other two callbacks do
        // nothing.
        var engine = new PadEngine(new OnePhone(new AuthorizedPhone(phoneId, "Test phone", publicKey)), "ab12",
            (_, record) => sent.Add(record), closed.Add, (_, _, _) => { }, _ => { });
        // The host is marked ready before any connection opens.
        engine.SetAvailability(PadHostStateKind.Ready);

        engine.Open("c1", "127.0.0.1");
        engine.Receive("c1", PadRecord.Json(PadType.Hello, J.O(("version", J.N(2)), ("phoneID", J.S(phoneId)),
            ("name", J.S("Test phone")), ("publicKey", J.S(Convert.ToBase64String(publicKey))))));
        // After Hello the engine must have sent exactly one record, the challenge.
        var challenge = Assert.Single(sent);
        Assert.Equal(PadType.Challenge, challenge.Type);
        var nonce = Convert.FromBase64String(((JStr)challenge.Object().Get("nonce")!).Value);

        var signer = new Ed25519Signer();
        signer.Init(true, key);
        // Built with the same static method the engine checks against, so only the key and the
        // nonce decide whether the signature matches.
        var transcript = PadEngine.Transcript(phoneId, "ab12", nonce);
        signer.BlockUpdate(transcript, 0, transcript.Length);
        engine.Receive("c1", PadRecord.Json(PadType.Authenticate,
            J.O(("signature", J.S(Convert.ToBase64String(signer.GenerateSignature()))))));

        Assert.Contains(sent, r => r.Type == PadType.Ready);
        Assert.Equal(1, engine.AuthenticatedCount);
        Assert.Empty(closed);

        // A second connection signing the wrong nonce is refused.
        engine.Open("c2", "127.0.0.1");
        engine.Receive("c2", PadRecord.Json(PadType.Hello, J.O(("version", J.N(2)), ("phoneID", J.S(phoneId)),
            ("name", J.S("Test phone")), ("publicKey", J.S(Convert.ToBase64String(publicKey))))));
        // Init resets the signer, so the same transcript is signed again from scratch.
        signer.Init(true, key);
        signer.BlockUpdate(transcript, 0, transcript.Length);
        engine.Receive("c2", PadRecord.Json(PadType.Authenticate,
            J.O(("signature", J.S(Convert.ToBase64String(signer.GenerateSignature()))))));
        Assert.Contains("c2", closed);
        // The refused connection adds nothing to the authenticated count.
        Assert.Equal(1, engine.AuthenticatedCount);
    }
}

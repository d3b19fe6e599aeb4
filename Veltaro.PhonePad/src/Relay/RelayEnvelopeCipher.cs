namespace Veltaro.PhonePad.Relay;

using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

/// <summary>
/// The relay's version=2 sealed-envelope construction. Mirrors Swift's `RelayEnvelopeCipher`.
/// </summary>
public static class RelayEnvelopeCipher
{
    /// <summary>Builds the compact ordered AAD header object for an envelope.</summary>
    /// <param name="pePub">Omitted when `null` (unknown/other-end ephemeral key). Caller must validate the lengths.</param>
    public static JObj HeaderObject(byte[] route, byte[] eid, byte[] ca, byte[] epPub, byte[]? pePub, long exp, int sz)
    {
        // A negative expiry goes through a raw JNum rather than J.N, so it is still written into
        // the header instead of being rejected.
        var header = J.O(
            ("v", J.N(2)),
            ("route", J.S(RelayCoding.Base64UrlEncode(route))),
            ("eid", J.S(RelayCoding.Base64UrlEncode(eid))),
            ("ca", J.S(RelayCoding.Base64UrlEncode(ca))),
            ("ep", J.S(Convert.ToBase64String(epPub))),
            ("exp", exp >= 0 ? J.N(exp) : new JNum(exp)),
            ("sz", J.N(sz)));
        // "pe" is added after the fixed fields and only when known, so a MacToPhone or
        // PhoneToMacInitiated header never carries it and an answer's header always does.
        if (pePub is not null) header.Set("pe", J.S(Convert.ToBase64String(pePub)));
        return header;
    }

    /// <summary>The AAD bytes for a sealed or received envelope: the full object, minus only `n` and `ct`.</summary>
    public static byte[] AadBytes(JObj wire)
    {
        // The caller's object is cloned first, so dropping "n" and "ct" never changes the wire
        // object that is also handed to decryption.
        var clone = wire.Clone();
        clone.Remove("n");
        clone.Remove("ct");
        // The AAD is every other field in canonical form, so the receiver rebuilds the same bytes
        // the sender authenticated. Adding any new wire field makes it part of the AAD.
        return RelayCoding.CanonicalJson(clone);
    }

    /// <summary>
    /// Seals a message, sampling a fresh eid/nonce/ephemeral. (When building a response/ack
    /// envelope that needs to echo exact ids, call the fuller `Seal` directly.)
    /// When `retainEphemeral` is `true`, the ephemeral key handed to the sender is NOT erased after
    /// sealing — required when the answer is later opened with this same ephemeral.
    /// </summary>
    public static RelaySealedEnvelope SealMessage(
        RelayDirection direction,
        RelayRouteContext routeContext,
        byte[] ca,
        JObj payloadObject,
        long realDeadlineMs,
        RelayCounterStore counterStore,
        byte[]? pePub = null,
        bool retainEphemeral = false)
    {
        // Only a MacToPhone send may retain its ephemeral; refuse it for any other direction.
        if (retainEphemeral && direction != RelayDirection.MacToPhone)
            throw RelayCoreException.WithCount(RelayCoreErrorKind.InvalidDirection, (byte)direction);

        // If the payload carries a render subtree, validate its policy up front, so the seal
        // fails closed before any padding or encryption.
        if (payloadObject.Get("render") is JObj render) RelayCoding.ValidateRenderPolicy(render);

        // The eid, nonce and ephemeral are all drawn fresh on every call, so two seals of the same
        // payload share none of them.
        var eid = RelayCoding.RandomBytes(16);
        var nonce = RelayCoding.RandomBytes(RelayConstants.NonceBytes);
        var exp = RelayCoding.CoarseExpiry(realDeadlineMs);

        // The ephemeral is created outside the try, so the catch can always erase it, even if
        // preflight or counter allocation fails.
        var ephemeral = new RelayEphemeralKey();
        try
        {
            // Preflight oversize: `ctr` is included in the size, but must NOT advance the counter
            // store when the padded plaintext exceeds the cap. `PeekNextSendCounter` does not mutate.
            var preflightBody = payloadObject.Clone();
            // The preflight body must match the real body field for field; otherwise the size
            // check would measure a different plaintext from the one that is sent.
            preflightBody.Set("v", J.N(2));
            preflightBody.Set("ctr", J.N(counterStore.PeekNextSendCounter(routeContext.RouteId)));
            // This call throws when the padded body is over the cap, and it does so before
            // NextSendCounter runs, so an oversize payload uses no counter value.
            RelayCoding.PadPlaintext(RelayCoding.CanonicalJson(preflightBody));

            // Real send: now that we know the body fits, advance and use the counter for real.
            var counter = counterStore.NextSendCounter(routeContext.RouteId);
            var body = payloadObject.Clone();
            body.Set("v", J.N(2));
            body.Set("ctr", J.N(counter));
            var canonical = RelayCoding.CanonicalJson(body);

            return Seal(direction, routeContext.RouteId, eid, ca, routeContext.MxPub, routeContext.PxPub,
                routeContext.LocalStaticKey, ephemeral, pePub, exp, nonce, canonical, retainEphemeral);
        }
        catch
        {
            // Seal erases in its own finally, and Erase does nothing the second time, so erasing
            // again here is harmless. It also covers failures that happen before Seal is reached.
            ephemeral.Erase();
            throw;
        }
    }

    public static RelaySealedEnvelope Seal(
        RelayDirection direction,
        byte[] route,
        byte[] eid,
        byte[] ca,
        byte[] mxPub,
        byte[] pxPub,
        RelayStaticKeyPair staticKey,
        RelayEphemeralKey ephemeral,
        byte[]? pePub,
        long exp,
        byte[] nonce,
        byte[] plaintext,
        bool retainEphemeral = false) =>
        SealInternal(direction, route, eid, ca, mxPub, pxPub, staticKey, ephemeral, pePub, exp, nonce, plaintext,
            retainEphemeral, null);

    internal static RelaySealedEnvelope SealInternal(
        RelayDirection direction,
        byte[] route,
        byte[] eid,
        byte[] ca,
        byte[] mxPub,
        byte[] pxPub,
        RelayStaticKeyPair staticKey,
        RelayEphemeralKey ephemeral,
        byte[]? pePub,
        long exp,
        byte[] nonce,
        byte[] plaintext,
        bool retainEphemeral,
        byte[]? rawPaddedOverride)
    {
        try
        {
            if (nonce.Length != RelayConstants.NonceBytes) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "nonce");
            if (route.Length != 16) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "route");
            if (eid.Length != 16) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "eid");
            if (ca.Length != 8) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "ca");

            var ownEphemeral = ephemeral.PublicKeyRaw;
            byte[] staticZ;
            byte[] ephemeralZ;
            switch (direction)
            {
                case RelayDirection.MacToPhone:
                    if (pePub is not null) throw new RelayCoreException(RelayCoreErrorKind.UnexpectedPeerEphemeral, null);
                    // The Mac combines its static key and its ephemeral with the phone's static
                    // key, pxPub. No peer ephemeral exists yet, so a supplied pePub is rejected.
                    staticZ = staticKey.SharedSecret(pxPub);
                    ephemeralZ = ephemeral.SharedSecret(pxPub);
                    break;
                case RelayDirection.PhoneToMacAnswer:
                    if (pePub is null || pePub.Length != RelayConstants.KeyBytes)
                        throw new RelayCoreException(RelayCoreErrorKind.MissingPeerEphemeral, null);
                    staticZ = staticKey.SharedSecret(mxPub);
                    // An answer combines this side's fresh ephemeral with the requester's
                    // ephemeral, pePub, and the length check comes before any agreement is
                    // computed.
                    ephemeralZ = ephemeral.SharedSecret(pePub);
                    break;
                case RelayDirection.PhoneToMacInitiated:
                    if (pePub is not null) throw new RelayCoreException(RelayCoreErrorKind.UnexpectedPeerEphemeral, null);
                    staticZ = staticKey.SharedSecret(mxPub);
                    ephemeralZ = ephemeral.SharedSecret(mxPub);
                    break;
                default:
                    throw RelayCoreException.WithCount(RelayCoreErrorKind.InvalidDirection, (byte)direction);
            }

            var keys = RelayKeySchedule.DeriveKeys(
                direction, route, eid, ca, mxPub, pxPub, staticZ, ephemeralZ, ownEphemeral, pePub);

            // With an override, the raw bytes are treated as already padded, and the +16 adds the
            // 16-byte Poly1305 tag. For example, 240 override bytes give sz=256.
            var (padded, paddedLength) = rawPaddedOverride is { } raw ? (raw, raw.Length + 16) : RelayCoding.PadPlaintext(plaintext);
            // The header records the padded length including the tag, so "sz" in the AAD is the
            // ciphertext length and never the length of the plaintext.
            var header = HeaderObject(route, eid, ca, ownEphemeral, pePub, exp, paddedLength);
            var aad = RelayCoding.CanonicalJson(header);
            var sealed_ = AeadProcess(true, keys.KMsg, nonce, aad, padded);

            var wire = new RelayWireEnvelope(
                2, route, eid, ca, ownEphemeral, pePub, exp, paddedLength, nonce, sealed_);
            var canonicalWire = wire.CanonicalJsonString();

            // The sealed envelope keeps the ephemeral only when it is retained. Otherwise the
            // finally below zeroes it, and the envelope holds no live key.
            var erasable = retainEphemeral ? ephemeral : null;
            return new RelaySealedEnvelope(wire, keys, aad, padded.Length, canonicalWire, erasable);
        }
        finally
        {
            // Erasure runs on both the success and the failure path; only a retained MacToPhone
            // ephemeral survives.
            if (!retainEphemeral) ephemeral.Erase();
        }
    }

    public static RelayOpenedEnvelope Open(
        byte[] jsonData,
        RelayDirection direction,
        RelayRouteContext routeContext,
        RelayEphemeralKey? requestEphemeral = null,
        RelayCounterStore? counterStore = null,
        RelayOpenPolicy? policy = null)
    {
        if (PadJson.ParseOrNothing(jsonData) is not JObj obj)
            throw new RelayCoreException(RelayCoreErrorKind.MalformedEnvelope, "top-level JSON object expected");
        return Open(obj, direction, routeContext, requestEphemeral, counterStore, policy);
    }

    /// <summary>
    /// Opens a version=2 sealed envelope targeted at our local static key. `requestEphemeral` is the
    /// original request ephemeral key (required for answers). `counterStore` enables
    /// stateful replay tracking (records/lookups against the store); without it the duplicate-ctr /
    /// lower-ctr replay window is NOT evaluated — see `Open(wire, ..., lastCounter:, ...)` for the
    /// explicit caller-managed variant. `policy` supplies the cross-cutting expiry/route/CA checks
    /// — see `RelayOpenPolicy`.
    /// </summary>
    public static RelayOpenedEnvelope Open(
        JObj wire,
        RelayDirection direction,
        RelayRouteContext routeContext,
        RelayEphemeralKey? requestEphemeral = null,
        RelayCounterStore? counterStore = null,
        RelayOpenPolicy? policy = null) =>
        OpenInternal(wire, direction, routeContext.RouteId,
            routeContext.MxPub, routeContext.PxPub,
            routeContext.LocalStaticKey,
            requestEphemeral, counterStore, null,
            policy ?? new RelayOpenPolicy(null, null, 900_000L, null, true, true, true));

    /// <summary>
    /// Opens a version=2 sealed envelope targeted at our local static key without stateful replay
    /// tracking. `lastCounter` is the caller-supplied previous counter for the same direction and
    /// route ID — the explicit (non-store) variant, for callers that manage replay state
    /// themselves.
    /// </summary>
    public static RelayOpenedEnvelope Open(
        JObj wire,
        RelayDirection direction,
        RelayRouteContext routeContext,
        ulong? lastCounter,
        RelayEphemeralKey? requestEphemeral = null,
        RelayOpenPolicy? policy = null) =>
        OpenInternal(wire, direction, routeContext.RouteId,
            routeContext.MxPub, routeContext.PxPub,
            routeContext.LocalStaticKey,
            requestEphemeral, null, lastCounter,
            policy ?? new RelayOpenPolicy(null, null, 900_000L, null, true, true, true));

    private static RelayOpenedEnvelope OpenInternal(
        JObj wire,
        RelayDirection direction,
        byte[] expectedRoute,
        byte[] mxPub,
        byte[] pxPub,
        RelayStaticKeyPair recipientStaticKey,
        RelayEphemeralKey? requestEphemeral,
        RelayCounterStore? counterStore,
        ulong? lastCounterOverride,
        RelayOpenPolicy policy)
    {
        if (expectedRoute.Length != 16) throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "expectedRoute");
        if (mxPub.Length != RelayConstants.KeyBytes || pxPub.Length != RelayConstants.KeyBytes)
            throw new RelayCoreException(RelayCoreErrorKind.InvalidKeyLength, null);

        var envelope = RelayWireEnvelope.FromWireObject(wire);
        // The route and CA are checked before any key agreement, so a misrouted envelope costs no
        // X25519 work.
        if (!envelope.Route.AsSpan().SequenceEqual(expectedRoute))
            throw new RelayCoreException(RelayCoreErrorKind.RouteMismatch, null);
        if (policy.ExpectedCa is { } expectedCa && !envelope.Ca.AsSpan().SequenceEqual(expectedCa))
            throw new RelayCoreException(RelayCoreErrorKind.CollapseTokenMismatch, null);

        byte[] staticZ;
        byte[] ephemeralZ;
        switch (direction)
        {
            case RelayDirection.MacToPhone:
                if (envelope.Pe is not null) throw new RelayCoreException(RelayCoreErrorKind.UnexpectedPeerEphemeral, null);
                staticZ = recipientStaticKey.SharedSecret(mxPub);
                // This mirrors the sealing side: our static key with the sender's ephemeral ("ep")
                // gives the same secret the sender made from its ephemeral and our static key.
                ephemeralZ = recipientStaticKey.SharedSecret(envelope.Ep);
                break;
            case RelayDirection.PhoneToMacAnswer:
                if (envelope.Pe is null || requestEphemeral is null) throw new RelayCoreException(RelayCoreErrorKind.MissingPeerEphemeral, null);
                // An ephemeral that was already erased means its answer was opened before, or that
                // the key was given up, so a second answer cannot be decrypted.
                if (requestEphemeral.IsErased) throw new RelayCoreException(RelayCoreErrorKind.EphemeralKeyErased, null);
                // The answer must echo the exact request ephemeral; an answer aimed at some other
                // request fails here before any decryption.
                if (!envelope.Pe.AsSpan().SequenceEqual(requestEphemeral.PublicKeyRaw))
                    throw new RelayCoreException(RelayCoreErrorKind.PeerEphemeralMismatch, null);
                staticZ = recipientStaticKey.SharedSecret(pxPub);
                ephemeralZ = requestEphemeral.SharedSecret(envelope.Ep);
                break;
            case RelayDirection.PhoneToMacInitiated:
                if (envelope.Pe is not null) throw new RelayCoreException(RelayCoreErrorKind.UnexpectedPeerEphemeral, null);
                staticZ = recipientStaticKey.SharedSecret(pxPub);
                ephemeralZ = recipientStaticKey.SharedSecret(envelope.Ep);
                break;
            default:
                throw RelayCoreException.WithCount(RelayCoreErrorKind.InvalidDirection, (byte)direction);
        }

        var keys = RelayKeySchedule.DeriveKeys(
            direction, envelope.Route, envelope.Eid, envelope.Ca,
            mxPub, pxPub, staticZ, ephemeralZ, envelope.Ep, envelope.Pe);
        // The AAD is rebuilt from the received object, so any change to a header field makes the
        // AEAD open fail.
        var aad = AadBytes(wire);

        byte[] padded;
        try
        {
            padded = AeadProcess(false, keys.KMsg, envelope.Nonce, aad, envelope.Ct);
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException)
        {
            // Only a tag or authentication failure is mapped to AeadOpenFailed; any other
            // exception passes through unchanged.
            throw new RelayCoreException(RelayCoreErrorKind.AeadOpenFailed, null);
        }

        var plaintext = RelayCoding.UnpadPlaintext(padded, envelope.Sz);
        var obj = PadJson.ParseOrNothing(plaintext) as JObj;
        if (policy.RequireStructuredPlaintext && obj is null)
            throw new RelayCoreException(RelayCoreErrorKind.InvalidPlaintextJson, null);

        ulong? ctr = null;
        if (obj is not null)
        {
            // pv is null when "v" is missing or not an integer, and it is then reported as -1.
            if (policy.RequireStructuredPlaintext && RelayCoding.StrictInt(obj.Get("v")) is var pv && pv != 2)
                throw RelayCoreException.WithCount(RelayCoreErrorKind.InvalidVersion, pv ?? -1);
            // A counter is required whenever replay tracking is on or the message is structured. A
            // present "ctr" must be a strict nonzero uint64, because 0 is never a valid counter.
            if (obj.ContainsKey("ctr") || counterStore is not null || lastCounterOverride is not null || policy.RequireStructuredPlaintext)
            {
                if (RelayCoding.StrictUInt64(obj.Get("ctr")) is not { } c || c == 0)
                    throw new RelayCoreException(RelayCoreErrorKind.InvalidCounter, "0");
                ctr = c;
            }
            if (policy.ValidateRender && obj.Get("render") is JObj render)
            {
                // The render subtree is validated and any declared `stateHash` is cross-checked
                // BEFORE the message can be accepted. This runs ahead of the expiry checks and of
                // recording the counter, so a malformed or tampered message is rejected without
                // being recorded in the counter store.
                RelayCoding.ValidateRenderPolicy(render);
                if (obj.Get("stateHash") is JStr declaredHash &&
                    !string.Equals(RelayCoding.RenderStateHash(render).Hash, declaredHash.Value, StringComparison.Ordinal))
                    throw new RelayCoreException(RelayCoreErrorKind.StateHashMismatch, null);
            }
            if (policy.NowMs is { } now)
            {
                if (policy.ExpectedDeadlineMs is { } deadline && now > deadline)
                    throw RelayCoreException.Expired(deadline, now);
                if (obj.Get("request") is JObj req && RelayCoding.StrictInt64(req.Get("expiresAtMs")) is { } reqExp && now > reqExp)
                    throw RelayCoreException.Expired(reqExp, now);
                if (RelayCoding.StrictInt64(obj.Get("expiresAtMs")) is { } rootExp && now > rootExp)
                    throw RelayCoreException.Expired(rootExp, now);
                if (RelayCoding.StrictInt64(obj.Get("atMs")) is { } atMs)
                {
                    // The absolute difference is worked out by subtracting in each direction, so
                    // both a future and a past "atMs" count. skew < 0 can only appear after
                    // overflow at extreme values.
                    var skew = atMs >= now ? atMs - now : now - atMs;
                    if (skew < 0 || skew > policy.MaxClockSkewMs)
                        throw new RelayCoreException(RelayCoreErrorKind.ClockSkewExceeded, $"atMs={atMs} nowMs={now}");
                }
            }
        }
        else
        {
            // Plaintext that is not JSON has no counter, so it cannot pass replay tracking and is
            // refused whenever a store or a last counter is given.
            if (counterStore is not null || lastCounterOverride is not null)
                throw new RelayCoreException(RelayCoreErrorKind.InvalidCounter, "0");
            if (policy.NowMs is { } now && policy.ExpectedDeadlineMs is { } deadline && now > deadline)
                throw RelayCoreException.Expired(deadline, now);
        }

        RelayReplayAcceptance? acceptance = null;
        // The counter is recorded only after decryption and every policy check have passed, so a
        // rejected message never uses up a counter value.
        if (counterStore is not null)
            acceptance = counterStore.RecordInboundCounter(ctr ?? throw new RelayCoreException(RelayCoreErrorKind.InvalidCounter, "0"), envelope.Route);
        else if (lastCounterOverride is { } last)
            acceptance = new RelayReplayWindow(last).Validate(ctr ?? throw new RelayCoreException(RelayCoreErrorKind.InvalidCounter, "0"));

        // The request ephemeral is erased only on success, so a forged or failed answer does not
        // stop the genuine answer from being opened later.
        if (direction == RelayDirection.PhoneToMacAnswer && policy.EraseRequestEphemeralOnSuccess)
            requestEphemeral?.Erase();

        return new RelayOpenedEnvelope(envelope, keys, aad, plaintext, obj, ctr, acceptance);
    }

    /// <summary>AEAD-process (ChaCha20-Poly1305, 16-byte tag) via the BouncyCastle ChaCha20-Poly1305 AEAD cipher.</summary>
    private static byte[] AeadProcess(bool forEncryption, byte[] key, byte[] nonce, byte[] aad, byte[] input)
    {
        var aead = new ChaCha20Poly1305();
        aead.Init(forEncryption, new AeadParameters(new KeyParameter(key), 128, nonce, aad));
        // GetOutputSize gives an upper bound, and the buffer is cut down to the bytes actually
        // written.
        var output = new byte[aead.GetOutputSize(input.Length)];
        var n = aead.ProcessBytes(input, 0, input.Length, output, 0);
        n += aead.DoFinal(output, n);
        return n == output.Length ? output : output[..n];
    }
}

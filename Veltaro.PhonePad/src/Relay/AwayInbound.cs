/*
 * Authenticates phone answers to held Away requests and applies them, either from a relay envelope
 * (AcceptAsync) or from a plain LAN message (AcceptLanAnswerAsync). Both paths run the same
 * ordered gate. The answer's computer, phone, session, request, input digest and state hash are
 * matched against the request currently held, policy is re-checked, the choice is parsed through
 * ParseChoice and PicksFit, and an already applied nonce is rejected. Only after the hold delegate
 * reports the choice delivered do they record the nonce, consume the tracked request, add a
 * session grant, write an audit event and send cancellations. Validation failures return a refused
 * AwayInboundResult instead of throwing, and LanAnswerResultPayload turns a result into the LAN
 * reply object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Veltaro.PhonePad.Relay;

/// <summary>
/// Percorso inbound di autenticazione e applicazione delle risposte Away:
/// apertura dell'envelope prima del pairing state, verifica prima di nonce/pending/state,
/// risposta applied/refused.
/// </summary>
public static class AwayInbound
{
    /// <summary>
    /// Checks run in a fixed order: route, the pending push keyed by the peer ephemeral, envelope
    /// open, counter, payload fields, policy, choice and nonce. The counter, nonce, tracked request
    /// and grant are recorded only after delivery succeeds, so an answer refused earlier does not
    /// consume them.
    /// </summary>
    public static async Task<AwayInboundResult> AcceptAsync(RelayWireEnvelope wireEnvelope, AwayEngine engine)
    {
        // The route comes from the envelope's route id, and a null result means no authorized
        // route matches.
        var route = engine.RouteStore.AuthorizedRouteForRouteId(wireEnvelope.Route);
        if (route is null)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.UnknownRoute);
        if (route.Status != RelayRouteStatus.Active)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.RouteNotActive);
        // The peer ephemeral (pe) is the key used to find the pushed request, so without it there
        // is nothing to open the envelope against.
        if (wireEnvelope.Pe is not { } peerEphemeral)
            return AwayInboundResult.Refused(
                AwayInboundRefusalKind.CryptoOrWireFailure,
                "missing peer ephemeral (pe)");

        // Both the route id and the peer ephemeral are passed, so the push whose key opens the
        // envelope is the one being answered.
        var trackedOpt = engine.LookupPushedRequest(route.RouteId, peerEphemeral);
        if (trackedOpt is not (var tracked, var push))
            return AwayInboundResult.Refused(AwayInboundRefusalKind.NoPendingPushForRoute);
        // The push's ephemeral key is needed to open the envelope, so once it is erased no answer
        // to that push can be decrypted.
        if (push.Ephemeral.IsErased)
            return AwayInboundResult.Refused(
                AwayInboundRefusalKind.CryptoOrWireFailure,
                "ephemeralKeyErased");

        // One clock reading is used for the open policy, the grant and the audit event, so all
        // three share the same instant.
        var now = engine.CurrentTime();
        var nowMs = now.ToUnixTimeMilliseconds();
        // The envelope deadline is the tracked request's extended deadline.
        var notAfterMs = tracked.ExtendedDeadline.ToUnixTimeMilliseconds();

        RelayRouteContext routeContext;
        // Building the route context from the device keys can throw, and that is reported as a
        // crypto failure instead of escaping.
        try { routeContext = route.RouteContext(engine.DeviceKeys); }
        catch (Exception ex) { return AwayInboundResult.Refused(AwayInboundRefusalKind.CryptoOrWireFailure, ex.Message); }

        RelayOpenedEnvelope opened;
        try
        {
            // Opening checks direction, source and expiry against the push. MaxClockSkewMs 900_000
            // is 15 minutes, the longest validity window the policy accepts for an envelope.
            opened = RelayEnvelopeCipher.Open(
                wireEnvelope.WireObject,
                RelayDirection.PhoneToMacAnswer,
                routeContext,
                push.Ephemeral,
                null,
                new RelayOpenPolicy(
                    NowMs: nowMs,
                    ExpectedDeadlineMs: notAfterMs,
                    MaxClockSkewMs: 900_000,
                    ExpectedCa: push.Ca,
                    RequireStructuredPlaintext: true));
        }
        catch (Exception ex)
        {
            // Every exception from opening collapses into one refusal kind, with the exception
            // message kept as detail.
            return AwayInboundResult.Refused(AwayInboundRefusalKind.CryptoOrWireFailure, ex.Message);
        }

        // The counter is validated here but recorded only after delivery, so a refused answer does
        // not advance it.
        if (opened.Counter is not { } ctr)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.CryptoOrWireFailure, "missing counter");
        try { engine.CounterStore.ValidateInboundCounter(ctr, route.RouteId); }
        catch (Exception ex) { return AwayInboundResult.Refused(AwayInboundRefusalKind.CryptoOrWireFailure, ex.Message); }

        // The plaintext must be a JSON object whose type is "ans"; any other message type sent in
        // this direction is refused.
        if (opened.PlaintextObject is not { } obj || obj.Get("type") is not JStr typeStr || typeStr.Value != "ans")
            return AwayInboundResult.Refused(AwayInboundRefusalKind.InvalidAnswerPayload, "expected type=ans");
        var config = engine.Config;

        // Each identifier is compared with local state, not just checked for presence: computerId
        // with the config, phoneId with the route, and sessionUid and requestId with the tracked
        // request.
        if (obj.Get("computerId") is not JStr ansComputerId || ansComputerId.Value != config.ComputerId)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.WrongComputer);
        if (obj.Get("phoneId") is not JStr ansPhoneId || ansPhoneId.Value != route.PhoneId)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.InvalidAnswerPayload, "phoneId mismatch");
        if (obj.Get("sessionUid") is not JStr ansSessionUid || ansSessionUid.Value != tracked.Request.SessionUID)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.RequestMismatch);
        // Without a hold delegate the session-waiting check is skipped, and the tracked request
        // stands in for the held one.
        if (engine.HoldDelegate is { } waitDel &&
            !waitDel.IsSessionWaiting(ansSessionUid.Value, tracked.Request.IsQuestion))
            return AwayInboundResult.Refused(AwayInboundRefusalKind.SessionNotWaiting);
        if (obj.Get("requestId") is not JStr ansRequestId || ansRequestId.Value != tracked.Request.RequestID)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.RequestMismatch);
        // With a delegate, the request it currently holds under that id is used, so an answer for
        // a request the delegate no longer holds is refused as a mismatch.
        var currentHeld = engine.HoldDelegate is { } held
            ? held.CurrentHeldRequest(ansRequestId.Value)
            : tracked.Request;
        if (currentHeld is null)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.RequestMismatch);
        // An empty held digest refuses every answer, so a request without a digest cannot be
        // answered this way.
        if (obj.Get("inputDigest") is not JStr ansInputDigest ||
            string.IsNullOrEmpty(currentHeld.InputDigest) ||
            ansInputDigest.Value != currentHeld.InputDigest)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.InputDigestMismatch);
        // The answered state hash must equal both the hash sent in the push and a hash recomputed
        // now from the held request. If the held request changed after the push, the recomputed
        // hash differs and the answer is refused. A render or hashing exception also counts as a
        // mismatch.
        if (obj.Get("stateHash") is not JStr ansStateHash)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.StateHashMismatch);
        try
        {
            var currentRender = engine.BuildRender(currentHeld, config.ComputerName);
            var (_, recomputedHash) = currentRender.StateHash();
            if (ansStateHash.Value != push.StateHash || ansStateHash.Value != recomputedHash)
                return AwayInboundResult.Refused(AwayInboundRefusalKind.StateHashMismatch);
        }
        catch
        {
            return AwayInboundResult.Refused(AwayInboundRefusalKind.StateHashMismatch);
        }
        // Policy is read again after all payload checks and just before any effect: away mode
        // enabled, subscribed, the request's agent enabled, and the route still Active.
        if (!config.Enabled || !config.Subscribed || !config.EnabledAgents.Contains(currentHeld.AgentID) ||
            route.Status != RelayRouteStatus.Active)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.PolicyRefused, "away_policy_inactive");
        if (obj.Get("choice") is not JObj choiceObj)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.InvalidAnswerPayload, "missing choice");

        // ParseChoice returns exactly one of choice or refusal, and the refusal is passed through
        // with its own kind and reason.
        var (parsedChoice, choiceRefusal) = ParseChoice(choiceObj, currentHeld);
        if (choiceRefusal is not null)
            return new AwayInboundResult(false, null, choiceRefusal);

        var nonceValue = obj.Get("nonce");
        // An empty nonce is treated as missing, and a nonce already applied is refused as a
        // replay.
        if (nonceValue is not JStr nonce || string.IsNullOrEmpty(nonce.Value))
            return AwayInboundResult.Refused(AwayInboundRefusalKind.InvalidAnswerPayload, "missing nonce");
        if (engine.HasAppliedNonce(nonce.Value))
            return AwayInboundResult.Refused(AwayInboundRefusalKind.ReplayedNonce);

        // Allow and AllowSession both deliver a plain approval, and the session grant for
        // AllowSession is added separately after delivery. Without a hold delegate nothing is
        // delivered, yet the answer is still applied.
        if (engine.HoldDelegate is { } deliverDel)
        {
            var delivery = parsedChoice!.Kind switch
            {
                AwayAnswerChoiceKind.Allow or AwayAnswerChoiceKind.AllowSession
                    => deliverDel.DeliverRelayApproval(currentHeld.RequestID, true, tracked.ExtendedDeadline),
                AwayAnswerChoiceKind.Deny
                    => deliverDel.DeliverRelayApproval(currentHeld.RequestID, false, tracked.ExtendedDeadline),
                AwayAnswerChoiceKind.QuestionPicks
                    => deliverDel.DeliverRelayQuestion(
                        currentHeld.RequestID, currentHeld.InputDigest, parsedChoice.Picks!, tracked.ExtendedDeadline),
                _ => AwayDeliveryOutcome.Invalid
            };
            // Any outcome other than Delivered refuses, and the outcome is carried along so the
            // caller can tell, for example, Expired from Invalid.
            if (delivery != AwayDeliveryOutcome.Delivered)
                return AwayInboundResult.Refused(
                    AwayInboundRefusalKind.DeliveryFailed,
                    delivery.ToString(),
                    outcome: delivery);
        }

        // Recording the counter is the first post-delivery step; if it throws, a refusal is
        // returned and the nonce, grant, audit and confirmation steps are skipped.
        try { engine.CounterStore.RecordInboundCounter(ctr, route.RouteId); }
        catch (Exception ex) { return AwayInboundResult.Refused(AwayInboundRefusalKind.CryptoOrWireFailure, ex.Message); }

        engine.RecordAppliedNonce(nonce.Value);
        // Consuming the tracked request returns the pushes to cancel, and these are passed to the
        // applied confirmation.
        var cancelPushes = engine.ConsumeTrackedRequest(currentHeld.RequestID, route.RouteId);
        AwaySessionGrant? createdGrant = null;
        // A grant is created only for AllowSession. It is keyed by session, agent, tool and input
        // digest, and labelled with the route.
        if (parsedChoice!.Kind == AwayAnswerChoiceKind.AllowSession)
            createdGrant = engine.GrantStore.AddGrant(
                currentHeld.SessionUID,
                currentHeld.AgentID,
                currentHeld.ToolName,
                currentHeld.InputDigest,
                route.Label,
                now);

        engine.RecordAudit(new AwayAuditEvent(
            Guid.NewGuid(),
            now,
            route.Label,
            currentHeld.SessionUID,
            currentHeld.ToolName,
            parsedChoice.AuditLabel));

        // The confirmation goes back on the same route, with the push's Ca and the extended
        // deadline.
        await engine.SendAppliedConfirmationAsync(
            currentHeld.RequestID,
            currentHeld.SessionUID,
            route,
            push.Ca,
            cancelPushes,
            tracked.ExtendedDeadline).ConfigureAwait(false);

        // The applied answer keeps the envelope counter; the LAN path stores 0 in this slot.
        var appliedAnswer = new AwayAppliedAnswer(
            route.RouteId,
            route.PhoneId,
            route.Label,
            currentHeld.SessionUID,
            currentHeld.RequestID,
            currentHeld.ToolName,
            parsedChoice,
            nonce.Value,
            ctr,
            now,
            createdGrant);
        return AwayInboundResult.Success(appliedAnswer);
    }

    /// <summary>
    /// LAN answer path: non apre l'envelope del relay e non avanza il counter.
    /// </summary>
    public static async Task<AwayInboundResult> AcceptLanAnswerAsync(
        string phoneId, JObj obj, AwayEngine engine, string? phoneLabel = null)
    {
        // LAN answers arrive as plain JSON with no envelope, counter or pushed-request lookup, so
        // the request is found by requestId and the deadline is checked explicitly further down.
        var config = engine.Config;
        var now = engine.CurrentTime();
        if (obj.Get("computerId") is not JStr ansComputerId || ansComputerId.Value != config.ComputerId)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.WrongComputer);
        // phoneId is optional here: when absent the check is skipped, and when present it must be
        // a string equal to the caller-supplied phoneId.
        if (obj.TryGetValue("phoneId", out var ansPhoneIdRaw)
            && (ansPhoneIdRaw is not JStr ansPhoneId || ansPhoneId.Value != phoneId))
            return AwayInboundResult.Refused(AwayInboundRefusalKind.InvalidAnswerPayload, "phoneId mismatch");
        // sessionUid and requestId are only checked for presence at first; they are matched
        // against the held request once it has been looked up.
        if (obj.Get("sessionUid") is not JStr ansSessionUid || string.IsNullOrEmpty(ansSessionUid.Value))
            return AwayInboundResult.Refused(AwayInboundRefusalKind.InvalidAnswerPayload, "missing sessionUid");
        if (obj.Get("requestId") is not JStr ansRequestId || string.IsNullOrEmpty(ansRequestId.Value))
            return AwayInboundResult.Refused(AwayInboundRefusalKind.InvalidAnswerPayload, "missing requestId");

        // The tracked request may be null here. With a hold delegate the held request alone
        // decides, and without one a missing tracked request leads to a refusal.
        var tracked = engine.LookupTrackedRequest(ansRequestId.Value);
        var currentHeld = engine.HoldDelegate is { } held
            ? held.CurrentHeldRequest(ansRequestId.Value)
            : tracked?.Request;
        if (currentHeld is null)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.RequestMismatch);

        if (ansSessionUid.Value != currentHeld.SessionUID)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.RequestMismatch);
        if (engine.HoldDelegate is { } waitDel &&
            !waitDel.IsSessionWaiting(ansSessionUid.Value, currentHeld.IsQuestion))
            return AwayInboundResult.Refused(AwayInboundRefusalKind.SessionNotWaiting);
        if (obj.Get("inputDigest") is not JStr ansInputDigest ||
            string.IsNullOrEmpty(currentHeld.InputDigest) ||
            ansInputDigest.Value != currentHeld.InputDigest)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.InputDigestMismatch);
        // Only the recomputed hash is compared, because there is no push hash to check against.
        if (obj.Get("stateHash") is not JStr ansStateHash)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.StateHashMismatch);
        try
        {
            var currentRender = engine.BuildRender(currentHeld, config.ComputerName);
            var (_, recomputedHash) = currentRender.StateHash();
            if (ansStateHash.Value != recomputedHash)
                return AwayInboundResult.Refused(AwayInboundRefusalKind.StateHashMismatch);
        }
        catch
        {
            return AwayInboundResult.Refused(AwayInboundRefusalKind.StateHashMismatch);
        }
        // The LAN policy check tests only the enabled flag and the agent list; subscription and
        // route status are not consulted.
        if (!config.Enabled || !config.EnabledAgents.Contains(currentHeld.AgentID))
            return AwayInboundResult.Refused(AwayInboundRefusalKind.PolicyRefused, "away_policy_inactive");
        if (obj.Get("choice") is not JObj choiceObj)
            return AwayInboundResult.Refused(AwayInboundRefusalKind.InvalidAnswerPayload, "missing choice");

        var (parsedChoice, choiceRefusal) = ParseChoice(choiceObj, currentHeld);
        if (choiceRefusal is not null)
            return new AwayInboundResult(false, null, choiceRefusal);

        var nonceValue = obj.Get("nonce");
        if (nonceValue is not JStr nonce || string.IsNullOrEmpty(nonce.Value))
            return AwayInboundResult.Refused(AwayInboundRefusalKind.InvalidAnswerPayload, "missing nonce");
        if (engine.HasAppliedNonce(nonce.Value))
            return AwayInboundResult.Refused(AwayInboundRefusalKind.ReplayedNonce);

        // The deadline falls back to the held request's base deadline when nothing is tracked. For
        // example, with no tracked entry and a base deadline of 10:00, an answer at 10:01 is
        // refused with outcome Expired before any delivery.
        var deadline = tracked?.ExtendedDeadline ?? currentHeld.BaseDeadline;
        if (now > deadline)
            return AwayInboundResult.Refused(
                AwayInboundRefusalKind.DeliveryFailed, "Expired", outcome: AwayDeliveryOutcome.Expired);

        if (engine.HoldDelegate is { } deliverDel)
        {
            var delivery = parsedChoice!.Kind switch
            {
                AwayAnswerChoiceKind.Allow or AwayAnswerChoiceKind.AllowSession
                    => deliverDel.DeliverRelayApproval(currentHeld.RequestID, true, deadline),
                AwayAnswerChoiceKind.Deny
                    => deliverDel.DeliverRelayApproval(currentHeld.RequestID, false, deadline),
                AwayAnswerChoiceKind.QuestionPicks
                    => deliverDel.DeliverRelayQuestion(
                        currentHeld.RequestID, currentHeld.InputDigest, parsedChoice.Picks!, deadline),
                _ => AwayDeliveryOutcome.Invalid
            };
            if (delivery != AwayDeliveryOutcome.Delivered)
                return AwayInboundResult.Refused(
                    AwayInboundRefusalKind.DeliveryFailed,
                    delivery.ToString(),
                    outcome: delivery);
        }

        // The nonce and the tracked request are consumed only after delivery, and no counter is
        // recorded on this path.
        engine.RecordAppliedNonce(nonce.Value);
        var cancelPushes = engine.ConsumeTrackedRequestFromLan(currentHeld.RequestID);

        var pairedRoute = engine.RouteStore.RouteForPhoneId(phoneId);
        // Label precedence is the caller's phoneLabel, then the paired route's label, then
        // "Phone"; the route id falls back to an empty collection when no route is paired.
        var resolvedLabel = phoneLabel ?? pairedRoute?.Label ?? "Phone";
        var resolvedRouteId = pairedRoute?.RouteId ?? [];

        AwaySessionGrant? createdGrant = null;
        if (parsedChoice!.Kind == AwayAnswerChoiceKind.AllowSession)
            createdGrant = engine.GrantStore.AddGrant(
                currentHeld.SessionUID, currentHeld.AgentID, currentHeld.ToolName,
                currentHeld.InputDigest, resolvedLabel, now);

        engine.RecordAudit(new AwayAuditEvent(
            Guid.NewGuid(), now, resolvedLabel,
            currentHeld.SessionUID, currentHeld.ToolName, parsedChoice.AuditLabel));

        // Cancellations are sent only when consuming the request returned pushes to cancel.
        if (cancelPushes.Count > 0)
        {
            await engine.SendLanAppliedCancellationsAsync(
                currentHeld.RequestID, currentHeld.SessionUID, cancelPushes, deadline
            ).ConfigureAwait(false);
        }

        // The counter is 0 because LAN answers carry none.
        var applied = new AwayAppliedAnswer(
            resolvedRouteId, phoneId, resolvedLabel,
            currentHeld.SessionUID, currentHeld.RequestID,
            currentHeld.ToolName, parsedChoice, nonce.Value, 0, now, createdGrant);
        return AwayInboundResult.Success(applied);
    }

    /// <summary>
    /// Echoes requestId and nonce, and sets ok and status from IsApplied. The reason is empty on
    /// success; otherwise it is the refusal's reason code, or "refused" when no refusal is
    /// attached.
    /// </summary>
    public static JObj LanAnswerResultPayload(
        string requestId, string nonce, AwayInboundResult result)
    {
        if (result.IsApplied)
            return J.O(
                ("requestId", J.S(requestId)),
                ("nonce", J.S(nonce)),
                ("ok", J.B(true)),
                ("status", J.S("applied")),
                ("reason", J.S("")));
        return J.O(
            ("requestId", J.S(requestId)),
            ("nonce", J.S(nonce)),
            ("ok", J.B(false)),
            ("status", J.S("refused")),
            ("reason", J.S(result.Refusal?.ReasonCode ?? "refused")));
    }

    /// <summary>
    /// Maps choice.k to a choice for the held request's kind. Approvals accept allow, deny and
    /// allow_session (the last only when eligible), and questions accept picks or option. Exactly
    /// one member of the returned pair is non-null.
    /// </summary>
    private static (AwayAnswerChoice?, AwayInboundRefusal?) ParseChoice(JObj choiceObj, AwayHeldRequest req)
    {
        if (choiceObj.Get("k") is not JStr kStr)
            return (null, new AwayInboundRefusal(AwayInboundRefusalKind.InvalidAnswerPayload, "missing choice.k"));

        if (!req.IsQuestion)
        {
            return kStr.Value switch
            {
                "allow" => (AwayAnswerChoice.Allow(), null),
                "deny" => (AwayAnswerChoice.Deny(), null),
                "allow_session" when req.AllowSessionEligible => (AwayAnswerChoice.AllowSession(), null),
                "allow_session" => (null, new AwayInboundRefusal(
                    AwayInboundRefusalKind.PolicyRefused, "allow_session_not_eligible")),
                _ => (null, new AwayInboundRefusal(
                    AwayInboundRefusalKind.PolicyRefused, "unsupported_approval_choice_" + kStr.Value))
            };
        }

        var questions = req.QuestionSpecs;
        switch (kStr.Value)
        {
            case "picks":
                if (choiceObj.Get("picks") is not JArr picksValue)
                    return (null, new AwayInboundRefusal(
                        AwayInboundRefusalKind.InvalidAnswerPayload, "invalid picks array"));

                var decoded = new List<IReadOnlyList<int>>();
                // A non-empty array with no nested arrays is the flat form. For example, [2] for
                // one question becomes [[2]]; [0,1] for two single-select questions becomes
                // [[0],[1]]; and [0,1] for two questions where one is multi-select is refused.
                if (picksValue.Count > 0 && picksValue.Items.All(item => item is not JArr))
                {
                    List<int> flat = new(picksValue.Count);
                    foreach (var item in picksValue.Items)
                    {
                        // One pick that StrictInt does not accept as an integer refuses the whole
                        // answer.
                        if (RelayCoding.StrictInt(item) is not { } pick)
                            return (null, new AwayInboundRefusal(
                                AwayInboundRefusalKind.InvalidAnswerPayload, "non-integer pick"));
                        flat.Add(pick);
                    }

                    // With one question the whole flat list belongs to it, so [0,2] picks two
                    // options, which PicksFit still rejects if that question is single-select.
                    if (questions.Count == 1)
                    {
                        decoded.Add(flat);
                    }
                    else if (questions.Count == flat.Count &&
                             questions.All(q => !q.MultiSelect))
                    {
                        foreach (var p in flat)
                            decoded.Add(new[] { p });
                    }
                    else
                    {
                        return (null, new AwayInboundRefusal(
                            AwayInboundRefusalKind.PolicyRefused, "picks_do_not_fit"));
                    }
                }
                else
                {
                    // In the nested form each element must itself be an array, one group per
                    // question, for example [[0,2],[1]]. A mixed array such as [0,[1]] lands here
                    // and is refused. An empty array also lands here and yields no groups, which
                    // PicksFit accepts only when there are no questions.
                    foreach (var item in picksValue.Items)
                    {
                        if (item is not JArr groupArr)
                            return (null, new AwayInboundRefusal(
                                AwayInboundRefusalKind.InvalidAnswerPayload, "invalid picks array"));
                        JArr group = groupArr;

                        List<int> picks = new(group.Count);
                        foreach (var item2 in group.Items)
                        {
                            if (RelayCoding.StrictInt(item2) is not { } pick)
                                return (null, new AwayInboundRefusal(
                                    AwayInboundRefusalKind.InvalidAnswerPayload, "non-integer pick"));
                            picks.Add(pick);
                        }

                        decoded.Add(picks);
                    }
                }

                // Both the flat and the nested decodings go through PicksFit before being
                // accepted.
                if (!PicksFit(decoded, questions))
                    return (null, new AwayInboundRefusal(
                        AwayInboundRefusalKind.PolicyRefused, "picks_do_not_fit"));
                return (AwayAnswerChoice.QuestionPicks(decoded), null);

            case "option":
                // option is a shorthand for one single-select question, and i must be a strict
                // integer in range. With 3 options, i=2 gives [[2]] and i=3 is refused.
                if (questions.Count != 1 || questions[0].MultiSelect
                    || RelayCoding.StrictInt(choiceObj.Get("i")) is not { } optIndex
                    || optIndex < 0 || optIndex >= questions[0].Options.Count)
                    return (null, new AwayInboundRefusal(
                        AwayInboundRefusalKind.PolicyRefused, "option_choice_invalid"));
                return (AwayAnswerChoice.QuestionPicks(new[] { new[] { optIndex } }), null);

            default:
                return (null, new AwayInboundRefusal(
                    AwayInboundRefusalKind.PolicyRefused, "unsupported_question_choice_" + kStr.Value));
        }
    }

    /// <summary>
    /// Groups are matched to questions by position. Each group must be non-empty, hold exactly one
    /// pick for a single-select question, contain no duplicates and index only existing options.
    /// For a multi-select question with 3 options, [0,2] fits, while [1,1] and [3] do not.
    /// </summary>
    private static bool PicksFit(
        IReadOnlyList<IReadOnlyList<int>> picks,
        IReadOnlyList<AwayQuestionSpec> questions)
    {
        if (picks.Count != questions.Count)
            return false;
        for (var question = 0; question < questions.Count; question++)
        {
            var questionPicks = picks[question];
            var spec = questions[question];
            if (questionPicks.Count == 0)
                return false;
            if (!spec.MultiSelect && questionPicks.Count != 1)
                return false;
            if (questionPicks.Distinct().Count() != questionPicks.Count)
                return false;
            if (questionPicks.Any(index => index < 0 || index >= spec.Options.Count))
                return false;
        }

        return true;
    }
}

/*
 * Runs relay route enrolment between this machine and an already authorized phone over a LAN
 * transport and an enrolment backend. Enrolment starts either from a click-confirmed request or
 * from auto-enrolment. An offer is sent to the phone, the phone's signed reply is checked, the
 * backend enrols the route, and the route message is sent back and saved. The pending
 * confirmation, the active offer, the backend reference and a generation counter are all guarded
 * by one lock, and phase callbacks are invoked after that lock is released. Clearing a
 * confirmation or an offer also bumps the generation, so work started under an older value drops
 * its result. The route store, counter store and pending ephemerals are updated together when
 * routes are added, pruned, revoked or cleared on sign-out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Veltaro.PhonePad.Relay;

/// Owns relay enrolment orchestration without depending on any concrete transport or window type.
/// A per-coordinator generation counter acts as the cancellation token: a background backend
/// completion may send the phone-bound route message only while its captured generation is still current.
/// Only the phone-bound offer/route messages cross the LAN link; raw backend responses are never forwarded.
public sealed class RelayEnrolmentCoordinator
{
    /// <summary>
    /// Receives a phase snapshot taken under the gate, but is invoked after the gate is released;
    /// because of ConfigureAwait(false), it can run on a background continuation after the backend
    /// await.
    /// </summary>
    public Action<EnrolmentPhase>? OnPhaseChanged { get; set; }
    /// <summary>
    /// Receives the route store's current list after a route is enrolled, pruned, revoked or
    /// cleared on sign-out.
    /// </summary>
    public Action<IReadOnlyList<EnrolledRelayRoute>>? OnRoutesChanged { get; set; }

    /// <summary>
    /// Guards generation, pendingConfirmation, activeOffer and backend; the code never holds it
    /// while awaiting or while invoking the callbacks.
    /// </summary>
    private readonly object gate = new();

    // MARK: - State

    private readonly bool relaySupported;
    private readonly IPadAuthorizer authorizer;
    private readonly IRelayLANTransport transport;
    private readonly RelayRouteStore routeStore;
    private readonly RelayCounterStore? counterStore;
    private readonly RelayPendingEphemerals? pendingEphemerals;
    private readonly IRelayKeyStorage keyStorage;
    private IRelayEnrolmentBackend backend;
    private readonly Func<string> macIdProvider;
    private readonly Func<string> accountIdProvider;
    private readonly Func<IReadOnlyList<string>> endpointsProvider;
    private readonly Func<bool> isDisplayAway;
    private readonly Func<double> now;
    private readonly Func<DateTimeOffset> wallNow;
    private readonly Func<int, byte[]> randomBytes;

    /// <summary>
    /// Incremented whenever a confirmation or offer is started or discarded; an ActiveOffer records
    /// the value it was created under, and any later mismatch marks that attempt as superseded.
    /// </summary>
    private ulong generation;
    /// <summary>
    /// Normally at most one of these is set; when both are set, CurrentPhaseLocked reports the
    /// offer.
    /// </summary>
    private PendingConfirmation? pendingConfirmation;
    private ActiveOffer? activeOffer;

    public RelayEnrolmentCoordinator(
        IPadAuthorizer authorizer,
        IRelayLANTransport transport,
        RelayRouteStore routeStore,
        IRelayKeyStorage keyStorage,
        Func<string> macIdProvider,
        bool? relaySupported = null,
        RelayCounterStore? counterStore = null,
        RelayPendingEphemerals? pendingEphemerals = null,
        IRelayEnrolmentBackend? backend = null,
        Func<string>? accountIdProvider = null,
        Func<IReadOnlyList<string>>? endpointsProvider = null,
        Func<bool>? isDisplayAway = null,
        Func<double>? now = null,
        Func<DateTimeOffset>? wallNow = null,
        Func<int, byte[]>? randomBytes = null)
    {
        // Defaults to true; when false, each enrolment entry point returns EnterpriseNotSupported
        // before touching any state.
        this.relaySupported = relaySupported ?? true;
        this.authorizer = authorizer;
        this.transport = transport;
        this.routeStore = routeStore;
        this.counterStore = counterStore;
        this.pendingEphemerals = pendingEphemerals;
        this.keyStorage = keyStorage;
        // SetBackend can replace this default later; each enrolment attempt takes its own snapshot
        // of the field under the gate.
        this.backend = backend ?? new UnconfiguredRelayEnrolmentBackend();
        this.macIdProvider = macIdProvider;
        // With no provider supplied, the account id passed to the backend request is null.
        this.accountIdProvider = accountIdProvider ?? (() => null);
        this.endpointsProvider = endpointsProvider ?? (() => RelayEnrolmentLimits.DefaultEndpoints);
        this.isDisplayAway = isDisplayAway ?? (() => false);
        // Monotonic seconds used only for offer expiry, for example 5_000 ms of TickCount64 gives
        // 5.0, so changes to the wall clock do not shorten or extend an offer.
        this.now = now ?? (() => Environment.TickCount64 / 1_000.0);
        // Wall-clock time, used for authorization validity and for the CreatedAt and enrolledAt
        // timestamps.
        this.wallNow = wallNow ?? (() => DateTimeOffset.UtcNow);
        this.randomBytes = randomBytes ?? RelayCoding.RandomBytes;
    }

    public abstract record EnrolmentPhase
    {
        /// No pending click and no active offer.
        public sealed record Idle : EnrolmentPhase;

        /// An authorized, connected phone is waiting for a UI click to confirm the offer.
        public sealed record AwaitingClick(PendingConfirmation Confirmation) : EnrolmentPhase;

        /// Offer sent to the phone; waiting for its signed reply until the offer expires.
        public sealed record AwaitingPhoneReply(ActiveOfferSummary Offer) : EnrolmentPhase;

        /// Phone reply verified; the route is being enrolled with the relay backend.
        public sealed record EnrollingWithRelay(string PhoneId, string Label) : EnrolmentPhase;
    }

    public EnrolmentPhase Phase
    {
        get
        {
            lock (gate) return CurrentPhaseLocked();
        }
    }

    /// <summary>
    /// Caller must hold gate; an active offer takes precedence over a pending confirmation, and
    /// AwaitingBackend separates EnrollingWithRelay from AwaitingPhoneReply.
    /// </summary>
    private EnrolmentPhase CurrentPhaseLocked()
    {
        var active = activeOffer;
        if (active != null)
        {
            if (active.AwaitingBackend)
            {
                return new EnrolmentPhase.EnrollingWithRelay(active.PhoneId, active.Label);
            }
            return new EnrolmentPhase.AwaitingPhoneReply(active.Summary);
        }

        var pending = pendingConfirmation;
        return pending != null ? new EnrolmentPhase.AwaitingClick(pending) : new EnrolmentPhase.Idle();
    }

    public sealed record PendingConfirmation(
        Guid Id,
        string PhoneId,
        string Label,
        string Platform,
        string ConnectionId,
        DateTimeOffset CreatedAt);

    public sealed record ActiveOfferSummary(
        string PhoneId,
        string Label,
        string ConnectionId,
        double ExpiresAt);

    /// <summary>
    /// Snapshot of an offer already sent, holding everything needed to verify the phone's reply and
    /// build the backend request; only AwaitingBackend changes after creation, and only under gate.
    /// </summary>
    private sealed class ActiveOffer
    {
        public byte[] OfferId { get; init; } = Array.Empty<byte>();
        public byte[] MacNonce { get; init; } = Array.Empty<byte>();
        public ulong Generation { get; init; }
        public string ConnectionId { get; init; } = "";
        public string PhoneId { get; init; } = "";
        public string Label { get; init; } = "";
        public string Platform { get; init; } = "";
        public byte[] PhoneEdPub { get; init; } = Array.Empty<byte>();
        public byte[] MxPub { get; init; } = Array.Empty<byte>();
        public IReadOnlyList<string> Endpoints { get; init; } = Array.Empty<string>();
        public double ExpiresAt { get; init; }
        public bool AwaitingBackend { get; set; }
        public bool AutoEnrolled { get; init; }
        /// <summary>
        /// Built fresh on each read, so phase records never share this mutable object.
        /// </summary>
        public ActiveOfferSummary Summary => new(PhoneId, Label, ConnectionId, ExpiresAt);
    }

    /// <summary>
    /// Read straight from the route store without taking gate.
    /// </summary>
    public IReadOnlyList<EnrolledRelayRoute> Routes => routeStore.Routes;

    /// Swap the enrolment backend. Takes gate so a swap never lands between the snapshots
    /// taken by an in-flight enrolment.
    public void SetBackend(IRelayEnrolmentBackend nextBackend)
    {
        lock (gate)
        {
            backend = nextBackend;
        }
    }

    // MARK: - Shared validation / send

    /// Shared re-check: the authorized-phone store is consulted again on every call, and an
    /// expected key, when given, must match the stored public key.
    private AuthorizedPhone? FindAuthorizedPhone(string phoneId, byte[]? expectedKey = null)
    {
        // Authorization holds with persistent approval, or while wall time is strictly before
        // ValidUntil; with ValidUntil at 12:00, a check at 11:59 passes and one at exactly 12:00
        // fails.
        var ok = authorizer.HasPersistentApproval
            || (authorizer.ValidUntil is { } validUntil && wallNow() < validUntil);
        if (!ok)
        {
            return null;
        }
        var phone = authorizer.Phone(phoneId);
        // The Id comparison also rejects a record that the store returned for a different phone
        // id.
        if (phone == null || phone.Id != phoneId)
        {
            return null;
        }
        // Byte-wise comparison pins the phone to the key captured earlier; a null expectedKey
        // skips this pin.
        if (expectedKey != null && !phone.PublicKey.AsSpan().SequenceEqual(expectedKey))
        {
            return null;
        }
        return phone;
    }

    public RelayEnrolmentResult<PendingConfirmation> RequestConfirmation(
        string phoneId,
        string label,
        string platform)
    {
        // Checks run in a fixed order (relay support, display away, authorization, live session,
        // payload support), and each maps to its own error kind, so the first failing one decides
        // the result.
        if (!relaySupported)
        {
            return RelayEnrolmentResult<PendingConfirmation>.Failure(RelayEnrolmentErrorKind.EnterpriseNotSupported);
        }
        if (isDisplayAway())
        {
            return RelayEnrolmentResult<PendingConfirmation>.Failure(RelayEnrolmentErrorKind.MacLockedOrAway);
        }
        if (FindAuthorizedPhone(phoneId) == null)
        {
            return RelayEnrolmentResult<PendingConfirmation>.Failure(RelayEnrolmentErrorKind.PhoneRevoked);
        }
        if (transport.ConnectedRelaySession(phoneId) is not { } session)
        {
            return RelayEnrolmentResult<PendingConfirmation>.Failure(RelayEnrolmentErrorKind.PhoneNotConnected);
        }
        if (!session.AcceptsRelayPayload)
        {
            return RelayEnrolmentResult<PendingConfirmation>.Failure(RelayEnrolmentErrorKind.PhoneUnsupported);
        }
        // The session's ConnectionId is recorded so that HandleConnectionLost can drop this
        // confirmation when that link goes away.
        var confirmation = new PendingConfirmation(
            Guid.NewGuid(), phoneId, label, platform, session.ConnectionId, wallNow());
        EnrolmentPhase phase;
        lock (gate)
        {
            // An offer still waiting for the backend, or not yet expired, blocks a new
            // confirmation; an expired offer still waiting for a reply is discarded here instead
            // of waiting for Tick.
            if (activeOffer != null)
            {
                if (activeOffer.AwaitingBackend || now() < activeOffer.ExpiresAt)
                {
                    return RelayEnrolmentResult<PendingConfirmation>.Failure(RelayEnrolmentErrorKind.EnrolmentAlreadyInProgress);
                }
                activeOffer = null;
            }
            // The bump makes any SendOfferCore still running with the old generation return
            // Cancelled instead of installing its offer.
            generation += 1;
            pendingConfirmation = confirmation;
            phase = CurrentPhaseLocked();
        }
        OnPhaseChanged?.Invoke(phase);
        return RelayEnrolmentResult<PendingConfirmation>.Success(confirmation);
    }

    public RelayEnrolmentResult<RelayOfferMessage> ConfirmAndSendOffer(Guid confirmationId)
    {
        if (!relaySupported)
        {
            return RelayEnrolmentResult<RelayOfferMessage>.Failure(RelayEnrolmentErrorKind.EnterpriseNotSupported);
        }
        PendingConfirmation confirmation;
        ulong my;
        lock (gate)
        {
            // Only the latest confirmation id is accepted, and it is consumed here, so a second
            // click with the same id fails ClickConfirmationRequired instead of sending a second
            // offer.
            if (pendingConfirmation == null || pendingConfirmation.Id != confirmationId)
            {
                return RelayEnrolmentResult<RelayOfferMessage>.Failure(RelayEnrolmentErrorKind.ClickConfirmationRequired);
            }
            confirmation = pendingConfirmation;
            pendingConfirmation = null;
            // The captured value is what SendOfferCore compares against before it records the
            // offer.
            generation += 1;
            my = generation;
        }
        // SendOfferCore runs outside the gate, because it does key storage and transport I/O.
        return SendOfferCore(confirmation.PhoneId, confirmation.Label, confirmation.Platform, my, autoEnrolled: false);
    }

    public RelayEnrolmentResult<RelayOfferMessage> AutoEnrollConnectedPhone(
        string phoneId,
        string label = "Phone",
        string platform = "ios")
    {
        if (!relaySupported)
        {
            return RelayEnrolmentResult<RelayOfferMessage>.Failure(RelayEnrolmentErrorKind.EnterpriseNotSupported);
        }
        ulong my;
        lock (gate)
        {
            // Same busy rule as RequestConfirmation: only an expired offer that is not waiting on
            // the backend may be replaced.
            if (activeOffer != null)
            {
                if (activeOffer.AwaitingBackend || now() < activeOffer.ExpiresAt)
                {
                    return RelayEnrolmentResult<RelayOfferMessage>.Failure(RelayEnrolmentErrorKind.EnrolmentAlreadyInProgress);
                }
                activeOffer = null;
            }
            // Auto-enrolment supersedes any click confirmation still waiting.
            pendingConfirmation = null;
            generation += 1;
            my = generation;
        }
        // Blank or whitespace-only values fall back to these defaults, for example a label of "  "
        // becomes "Phone".
        var safeLabel = string.IsNullOrWhiteSpace(label) ? "Phone" : label;
        var safePlatform = string.IsNullOrWhiteSpace(platform) ? "ios" : platform;
        return SendOfferCore(phoneId, safeLabel, safePlatform, my, autoEnrolled: true);
    }

    /// Synchronous by design so the composed offer can be returned to the caller.
    private RelayEnrolmentResult<RelayOfferMessage> SendOfferCore(
        string phoneId,
        string label,
        string platform,
        ulong myGeneration,
        bool autoEnrolled)
    {
        // Auto-enrolled offers skip the display-away checks; manual ones check both before
        // composing and right before sending.
        if (!autoEnrolled && isDisplayAway())
        {
            // Each failure republishes the current phase; after ConfirmAndSendOffer has consumed
            // the confirmation, that is normally Idle, which moves the UI out of its waiting
            // state.
            NotifyPhase();
            return RelayEnrolmentResult<RelayOfferMessage>.Failure(RelayEnrolmentErrorKind.MacLockedOrAway);
        }
        // Authorization and the session are checked again because time has passed since the
        // confirmation was created, and the phone returned here supplies the key snapshot.
        if (FindAuthorizedPhone(phoneId) is not { } phone)
        {
            NotifyPhase();
            return RelayEnrolmentResult<RelayOfferMessage>.Failure(RelayEnrolmentErrorKind.PhoneRevoked);
        }
        if (transport.ConnectedRelaySession(phoneId) is not { } session)
        {
            NotifyPhase();
            return RelayEnrolmentResult<RelayOfferMessage>.Failure(RelayEnrolmentErrorKind.PhoneNotConnected);
        }
        if (!session.AcceptsRelayPayload)
        {
            NotifyPhase();
            return RelayEnrolmentResult<RelayOfferMessage>.Failure(RelayEnrolmentErrorKind.PhoneUnsupported);
        }
        RelayDeviceKeys keys;
        try
        {
            // Key load or creation failures become PersistenceFailed with the exception message.
            keys = RelayDeviceKeys.LoadOrCreate(keyStorage);
        }
        catch (Exception e)
        {
            NotifyPhase();
            return RelayEnrolmentResult<RelayOfferMessage>.Failure(RelayEnrolmentErrorKind.PersistenceFailed, e.Message);
        }
        byte[] offerId;
        byte[] macNonce;
        RelayOfferMessage offer;
        PadRecord record;
        try
        {
            // The offer id and nonce are 16 random bytes each; both are later bound by the phone's
            // signature in VerifyOffer.
            offerId = randomBytes(16);
            macNonce = randomBytes(16);
            offer = new RelayOfferMessage(
                macId: macIdProvider(),
                mxPub: keys.Mx.PublicKeyRaw,
                offerId: offerId,
                macNonce: macNonce,
                endpoints: endpointsProvider(),
                v: 1);
            // Encoding sits in the same try, because constructing the message or converting it can
            // throw RelayEnrolmentException carrying its own kind.
            record = offer.ToPadRecord();
        }
        // A malformed offer must reset the enrolling UI rather than leave it stuck.
        catch (RelayEnrolmentException e)
        {
            NotifyPhase();
            return RelayEnrolmentResult<RelayOfferMessage>.Failure(e.Kind, e.Detail);
        }
        catch (Exception e)
        {
            NotifyPhase();
            return RelayEnrolmentResult<RelayOfferMessage>.Failure(RelayEnrolmentErrorKind.InvalidOffer, e.Message);
        }
        if (!autoEnrolled && isDisplayAway())
        {
            NotifyPhase();
            return RelayEnrolmentResult<RelayOfferMessage>.Failure(RelayEnrolmentErrorKind.MacLockedOrAway);
        }
        // On success, the transport returns the connection id the offer went out on; that id, not
        // the earlier session's, is what the reply must arrive on.
        var sendResult = transport.SendRelayOffer(phoneId, record);
        if (!sendResult.IsSuccess)
        {
            NotifyPhase();
            return RelayEnrolmentResult<RelayOfferMessage>.Failure(sendResult.Error!.Value, sendResult.ErrorDetail);
        }
        // The phone key is copied from the authorized record at send time, and later checks
        // compare against this copy; ExpiresAt is 120 monotonic seconds out, so an offer sent at
        // now 1000.0 rejects replies from 1120.0 onward.
        var newActiveOffer = new ActiveOffer
        {
            Generation = myGeneration,
            OfferId = offerId,
            MacNonce = macNonce,
            ConnectionId = sendResult.Value!,
            PhoneId = phoneId,
            Label = label,
            Platform = platform,
            PhoneEdPub = phone.PublicKey.ToArray(),
            MxPub = keys.Mx.PublicKeyRaw,
            Endpoints = offer.Endpoints,
            ExpiresAt = now() + 120,
            AutoEnrolled = autoEnrolled,
        };
        EnrolmentPhase phase;
        lock (gate)
        {
            // A changed generation means the attempt was cancelled or replaced while sending; the
            // offer has already gone to the phone but is not recorded, so the phone's reply will
            // not match a recorded offer.
            if (generation != myGeneration)
            {
                return RelayEnrolmentResult<RelayOfferMessage>.Failure(RelayEnrolmentErrorKind.Cancelled);
            }
            activeOffer = newActiveOffer;
            phase = CurrentPhaseLocked();
        }
        // The callback runs after the gate is released, with the phase captured inside it.
        OnPhaseChanged?.Invoke(phase);
        return RelayEnrolmentResult<RelayOfferMessage>.Success(offer);
    }

    public async Task<RelayEnrolmentResult<EnrolledRelayRoute>> HandleRelayReplyAsync(
        string connectionId,
        AuthorizedPhone phone,
        PadRecord record)
    {
        if (!relaySupported)
        {
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(RelayEnrolmentErrorKind.EnterpriseNotSupported);
        }
        // Payloads above 4096 bytes are rejected before parsing, for example 4097 bytes gives
        // BodyTooLarge with detail "4097"; CancelActiveOffer bumps the generation even when no
        // offer exists.
        if (record.Payload.Length > 4096)
        {
            CancelActiveOffer();
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(RelayEnrolmentErrorKind.BodyTooLarge, record.Payload.Length.ToString());
        }
        bool isAutoEnrolled;
        lock (gate)
        {
            isAutoEnrolled = activeOffer?.AutoEnrolled == true;
        }
        // Manual enrolments are cancelled while the display is away; auto-enrolled ones continue.
        if (!isAutoEnrolled && isDisplayAway())
        {
            CancelActiveOffer();
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(RelayEnrolmentErrorKind.MacLockedOrAway);
        }
        // These are assigned under the gate only on the success path; the null-forgiving
        // placeholders are read only when failure is still null after the lock.
        ActiveOffer active = null!;
        RelayReplyMessage replyMessage = null!;
        IRelayEnrolmentBackend enrolmentBackend = null!;
        RelayDeviceKeys keys = null!;
        EnrolmentPhase enrollingPhase = null!;
        RelayEnrolmentErrorKind? failure = null;
        string? failureDetail = null;
        EnrolmentPhase? failurePhase = null;
        lock (gate)
        {
            // Order matters: missing offer, duplicate while the backend is busy, expiry, wrong
            // peer, then reply parsing and cryptographic checks; only the later failures clear the
            // offer.
            if (activeOffer == null)
            {
                failure = RelayEnrolmentErrorKind.NoActiveOffer;
            }
            else if (activeOffer.AwaitingBackend)
            {
                // Duplicate relay reply while the backend call is still in flight.
                failure = RelayEnrolmentErrorKind.EnrolmentAlreadyInProgress;
            }
            else if (now() >= activeOffer.ExpiresAt)
            {
                activeOffer = null;
                generation += 1;
                failure = RelayEnrolmentErrorKind.OfferExpired;
                failurePhase = CurrentPhaseLocked();
            }
            else if (activeOffer.ConnectionId != connectionId
                || activeOffer.PhoneId != phone.Id
                || !activeOffer.PhoneEdPub.AsSpan().SequenceEqual(phone.PublicKey))
            {
                failure = RelayEnrolmentErrorKind.UnexpectedPeer;
            }
            else
            {
                try
                {
                    replyMessage = RelayReplyMessage.FromRecord(record);
                }
                catch (RelayEnrolmentException e)
                {
                    // An invalid reply clears the active offer and returns to Idle, so one
                    // bad or stray reply cannot wedge pairing.
                    activeOffer = null;
                    generation += 1;
                    failure = e.Kind;
                    failureDetail = e.Detail;
                    failurePhase = CurrentPhaseLocked();
                }
                // Re-read after the catch, so it is null whenever parsing threw and cleared the
                // offer.
                var offer = activeOffer;
                if (failure == null)
                {
                    // Reached only when FromRecord returned null without throwing; the offer is
                    // left in place.
                    if (replyMessage == null || offer == null)
                    {
                        failure = RelayEnrolmentErrorKind.InvalidReply;
                        failurePhase = CurrentPhaseLocked();
                    }
                    else if (replyMessage.PhoneId != offer.PhoneId)
                    {
                        activeOffer = null;
                        generation += 1;
                        failure = RelayEnrolmentErrorKind.InvalidReply;
                        failureDetail = "phoneId mismatch";
                        failurePhase = CurrentPhaseLocked();
                    }
                    else if (FindAuthorizedPhone(offer.PhoneId, offer.PhoneEdPub) == null)
                    {
                        activeOffer = null;
                        generation += 1;
                        failure = RelayEnrolmentErrorKind.PhoneRevoked;
                        failurePhase = CurrentPhaseLocked();
                    }
                    else
                    {
                        try
                        {
                            keys = RelayDeviceKeys.LoadOrCreate(keyStorage);
                        }
                        catch (Exception e)
                        {
                            activeOffer = null;
                            generation += 1;
                            failure = RelayEnrolmentErrorKind.PersistenceFailed;
                            failureDetail = e.Message;
                            failurePhase = CurrentPhaseLocked();
                        }
                        if (failure == null)
                        {
                            try
                            {
                                // The shared secret is computed only to prove that the phone's
                                // public key is usable; the result is discarded, and any exception
                                // maps to InvalidPeerKey.
                                keys.Mx.SharedSecret(replyMessage.PxPub);
                            }
                            catch
                            {
                                activeOffer = null;
                                generation += 1;
                                failure = RelayEnrolmentErrorKind.InvalidPeerKey;
                                failurePhase = CurrentPhaseLocked();
                            }
                        }
                        // The signature must cover this offer's id, nonce and machine key plus the
                        // phone's key, and it is verified against the phone signing key captured
                        // at offer time.
                        if (failure == null && !RelaySigningKeyPair.VerifyOffer(
                                replyMessage.Sig,
                                offer.OfferId,
                                offer.MacNonce,
                                offer.MxPub,
                                replyMessage.PxPub,
                                offer.PhoneEdPub))
                        {
                            activeOffer = null;
                            generation += 1;
                            failure = RelayEnrolmentErrorKind.InvalidPhoneSignature;
                            failurePhase = CurrentPhaseLocked();
                        }
                        if (failure == null)
                        {
                            // AwaitingBackend moves the phase to EnrollingWithRelay, blocks Tick
                            // expiry, duplicate replies and new confirmations; the backend is
                            // snapshotted under the same lock, so a later SetBackend does not
                            // affect this attempt.
                            offer.AwaitingBackend = true;
                            active = offer;
                            enrolmentBackend = backend;
                            enrollingPhase = CurrentPhaseLocked();
                        }
                    }
                }
            }
        }
        // A null failurePhase means the state did not change, so only the error is returned.
        if (failure is { } failureKind)
        {
            if (failurePhase != null)
            {
                OnPhaseChanged?.Invoke(failurePhase);
            }
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(failureKind, failureDetail);
        }
        OnPhaseChanged?.Invoke(enrollingPhase);

        // The request combines the offer snapshot, the verified reply and this machine's signing
        // public key; the version is 1.
        var request = new RelayEnrollRequest(
            accountIdProvider(),
            macIdProvider(),
            active.PhoneId,
            active.Label,
            active.Platform,
            keys.MacEd.PublicKeyRaw,
            active.PhoneEdPub,
            active.MxPub,
            replyMessage.PxPub,
            active.OfferId,
            active.MacNonce,
            replyMessage.Sig,
            active.Endpoints,
            1);

        RelayEnrollResponse enrollResponse;
        try
        {
            // Backend completes on a background thread; never block the UI.
            enrollResponse = await enrolmentBackend.EnrollRouteAsync(request, keys.MacEd).ConfigureAwait(false);
        }
        catch (RelayEnrolmentException e)
        {
            ClearOfferIfGenerationMatches(active.Generation);
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(e.Kind, e.Detail);
        }
        catch (Exception e)
        {
            ClearOfferIfGenerationMatches(active.Generation);
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(RelayEnrolmentErrorKind.BackendFailed, e.Message);
        }

        // Anything that cleared or replaced the offer during the await (cancel, connection loss,
        // sign-out, revoked phone) makes this Cancelled, and the route is neither stored nor sent.
        if (!IsGenerationStillActive(active.Generation))
        {
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(RelayEnrolmentErrorKind.Cancelled);
        }
        // Display state, authorization and the live session are all checked again, because the
        // backend call may have taken a long time.
        if (!active.AutoEnrolled && isDisplayAway())
        {
            ClearOfferIfGenerationMatches(active.Generation);
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(RelayEnrolmentErrorKind.MacLockedOrAway);
        }
        if (FindAuthorizedPhone(active.PhoneId, active.PhoneEdPub) == null)
        {
            ClearOfferIfGenerationMatches(active.Generation);
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(RelayEnrolmentErrorKind.PhoneRevoked);
        }
        // The phone must still be on the exact connection the offer used; a reconnect under a new
        // connection id fails PhoneNotConnected.
        if (transport.ConnectedRelaySession(active.PhoneId) is not { } liveSession
            || liveSession.ConnectionId != active.ConnectionId
            || !liveSession.AcceptsRelayPayload)
        {
            ClearOfferIfGenerationMatches(active.Generation);
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(RelayEnrolmentErrorKind.PhoneNotConnected);
        }

        PadRecord routeRecord;
        EnrolledRelayRoute route;
        try
        {
            // The phone-bound route message carries only selected response fields; errors while
            // encoding map to InvalidRoute.
            var routeMsg = new RelayRouteMessage(
                enrollResponse.RouteId,
                enrollResponse.RouteToken,
                enrollResponse.ClaimNonce,
                enrollResponse.AccountTag,
                1);
            routeRecord = routeMsg.ToPadRecord();
            // The route is stored first as PendingClaim and marked active only after the route
            // message is delivered.
            route = new EnrolledRelayRoute(
                routeId: enrollResponse.RouteId,
                macId: request.MacId,
                phoneId: active.PhoneId,
                label: active.Label,
                platform: active.Platform,
                pxPub: replyMessage.PxPub,
                phoneEdPub: active.PhoneEdPub,
                accountTag: enrollResponse.AccountTag,
                endpoints: active.Endpoints,
                enrolledAt: wallNow(),
                status: RelayRouteStatus.PendingClaim);
        }
        catch (RelayEnrolmentException e)
        {
            // Malformed route data from the backend cancels the offer.
            ClearOfferIfGenerationMatches(active.Generation);
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(e.Kind, e.Detail);
        }
        catch (Exception e)
        {
            ClearOfferIfGenerationMatches(active.Generation);
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(RelayEnrolmentErrorKind.InvalidRoute, e.Message);
        }

        IReadOnlyList<EnrolledRelayRoute> rememberedRoutes;
        try
        {
            // Entries in the returned list whose RouteId differs from the new one are treated
            // below as routes displaced by this enrolment.
            rememberedRoutes = routeStore.Upsert(route);
        }
        catch (RelayEnrolmentException e)
        {
            ClearOfferIfGenerationMatches(active.Generation);
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(e.Kind, e.Detail);
        }
        catch (Exception e)
        {
            ClearOfferIfGenerationMatches(active.Generation);
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(RelayEnrolmentErrorKind.PersistenceFailed, e.Message);
        }

        // The route is sent on the offer's connection, not on whichever session is current.
        var send = transport.SendRelayRoute(active.ConnectionId, active.PhoneId, routeRecord);
        if (!send.IsSuccess)
        {
            // Rollback is best-effort: the new route is removed, the other returned routes are
            // re-upserted, and store errors are ignored so the send error is still returned.
            try { routeStore.Remove(route.RouteId); } catch { }
            // Reinstate any other routes returned by the upsert.
            foreach (var prior in rememberedRoutes)
            {
                if (!prior.RouteId.AsSpan().SequenceEqual(route.RouteId))
                {
                    try { routeStore.Upsert(prior); } catch { }
                }
            }
            ClearOfferIfGenerationMatches(active.Generation);
            return RelayEnrolmentResult<EnrolledRelayRoute>.Failure(send.Error!.Value, send.ErrorDetail);
        }

        // A MarkActive failure is ignored; if the store has no entry, the local PendingClaim route
        // is returned instead.
        try { routeStore.MarkActive(route.RouteId); } catch { }
        var persisted = routeStore.RouteForRouteId(route.RouteId) ?? route;
        // Displaced routes lose their counters and pending ephemerals; the new route's state is
        // kept.
        foreach (var oldRoute in rememberedRoutes)
        {
            if (!oldRoute.RouteId.AsSpan().SequenceEqual(route.RouteId))
            {
                try { counterStore?.RemoveRoute(oldRoute.RouteId); } catch { }
                pendingEphemerals?.EraseRoute(oldRoute.RouteId);
            }
        }
        // Clearing the offer bumps the generation and publishes the resulting phase, normally
        // Idle.
        ClearOfferIfGenerationMatches(active.Generation);
        OnRoutesChanged?.Invoke(routeStore.Routes);
        return RelayEnrolmentResult<EnrolledRelayRoute>.Success(persisted);
    }

    /// <summary>
    /// Local removal decides the result: false if the store throws or has no such route, true once
    /// it is removed, whatever the relay does afterwards.
    /// </summary>
    public async Task<bool> RevokeRouteAsync(byte[] routeId)
    {
        EnrolledRelayRoute? removed;
        try
        {
            removed = routeStore.Remove(routeId);
        }
        catch
        {
            return false;
        }
        if (removed == null)
        {
            return false;
        }
        try
        {
            counterStore?.RemoveRoute(removed.RouteId);
        }
        catch { }
        pendingEphemerals?.EraseRoute(removed.RouteId);
        OnRoutesChanged?.Invoke(routeStore.Routes);

        IRelayEnrolmentBackend backend;
        // The backend is snapshotted under the gate so a concurrent SetBackend cannot change it
        // mid-call.
        lock (gate) backend = this.backend;
        try
        {
            var keys = RelayDeviceKeys.LoadOrCreate(keyStorage);
            await backend.RevokeRouteAsync(removed.RouteId, removed.MacId, keys.MacEd).ConfigureAwait(false);
        }
        catch
        {
            // Local forget still succeeded; a relay-side failure must not reinstate the route.
        }
        return true;
    }

    /// <summary>
    /// Generation is bumped even when nothing was pending, which also makes an in-flight reply
    /// handler return Cancelled; the callback fires only if something was cleared.
    /// </summary>
    public void CancelPendingEnrolment()
    {
        bool messageNeeded;
        EnrolmentPhase phase;
        lock (gate)
        {
            messageNeeded = pendingConfirmation != null || activeOffer != null;
            pendingConfirmation = null;
            activeOffer = null;
            generation += 1;
            phase = CurrentPhaseLocked();
        }
        if (messageNeeded)
        {
            OnPhaseChanged?.Invoke(phase);
        }
    }

    public void HandleDisplayAwayChanged(bool away)
    {
        if (!away)
        {
            return;
        }
        bool messageNeeded;
        EnrolmentPhase phase;
        lock (gate)
        {
            // A pending click confirmation is always dropped, but only manual offers are
            // cancelled; auto-enrolled offers survive the display going away.
            var cancelActive = activeOffer != null && activeOffer.AutoEnrolled != true;
            messageNeeded = pendingConfirmation != null || cancelActive;
            pendingConfirmation = null;
            if (cancelActive)
            {
                activeOffer = null;
            }
            if (messageNeeded)
            {
                generation += 1;
            }
            // The generation is bumped only when something was cleared, so an away event with
            // nothing pending does not disturb unrelated work.
            phase = CurrentPhaseLocked();
        }
        if (messageNeeded)
        {
            OnPhaseChanged?.Invoke(phase);
        }
    }

    public void HandleConnectionLost(string connectionId)
    {
        bool cleared;
        EnrolmentPhase phase;
        lock (gate)
        {
            var c = false;
            // Matching is by connection id; the confirmation and the offer are checked
            // independently, and both may be cleared by one call.
            if (pendingConfirmation?.ConnectionId == connectionId)
            {
                pendingConfirmation = null;
                c = true;
            }
            if (activeOffer?.ConnectionId == connectionId)
            {
                activeOffer = null;
                c = true;
            }
            if (c)
            {
                generation += 1;
            }
            cleared = c;
            phase = CurrentPhaseLocked();
        }
        if (cleared)
        {
            OnPhaseChanged?.Invoke(phase);
        }
    }

    public void HandleAuthorizedPhonesChanged(IReadOnlySet<string> authorizedPhoneIDs)
    {
        bool messageNeeded;
        EnrolmentPhase phase;
        lock (gate)
        {
            var c = false;
            // Anything whose phone id is missing from the new set is dropped, and this runs before
            // the route prune below.
            if (pendingConfirmation != null && !authorizedPhoneIDs.Contains(pendingConfirmation.PhoneId))
            {
                pendingConfirmation = null;
                c = true;
            }
            if (activeOffer != null && !authorizedPhoneIDs.Contains(activeOffer.PhoneId))
            {
                activeOffer = null;
                c = true;
            }
            if (c)
            {
                generation += 1;
            }
            messageNeeded = c;
            phase = CurrentPhaseLocked();
        }
        if (messageNeeded)
        {
            OnPhaseChanged?.Invoke(phase);
        }

        // Pruning runs only once the authorizer has loaded its phone list and can read its
        // confirmed store; otherwise saved routes are kept.
        if (!authorizer.HasLoadedPhoneList || authorizer.IsConfirmedStoreUnreadable)
        {
            return;
        }
        // The authorized-phone store changed, so drop any saved route whose phone is no
        // longer confirmed.
        try
        {
            // A route is pruned if its phone left the set or is no longer confirmed for the key
            // stored with the route; expiry is ignored, so a lapsed time window alone keeps
            // routes.
            var pruned = routeStore.PruneWhere(route =>
                !authorizedPhoneIDs.Contains(route.PhoneId) ||
                !authorizer.IsPhoneConfirmedIgnoringExpiry(route.PhoneId, route.PhoneEdPub));
            if (pruned.Count > 0)
            {
                foreach (var route in pruned)
                {
                    try { counterStore?.RemoveRoute(route.RouteId); } catch { }
                    pendingEphemerals?.EraseRoute(route.RouteId);
                }
                OnRoutesChanged?.Invoke(routeStore.Routes);
            }
        }
        catch
        {
            // Prune is best-effort; a failed write must not break the authorized-phones path.
        }
    }

    /// <summary>
    /// Sign-out cancels enrolment, erases counters and ephemerals for every stored route, then
    /// clears the store (passing clearDisk through) and publishes whatever remains.
    /// </summary>
    public void HandleSignedOut(bool clearDisk)
    {
        CancelPendingEnrolment();
        foreach (var route in routeStore.Routes)
        {
            try { counterStore?.RemoveRoute(route.RouteId); } catch { }
            pendingEphemerals?.EraseRoute(route.RouteId);
        }
        try { routeStore.Clear(clearDisk); } catch { }
        OnRoutesChanged?.Invoke(routeStore.Routes);
    }

    /// <summary>
    /// Expires only offers still waiting for a phone reply at or past ExpiresAt; offers waiting on
    /// the backend are never expired here, so this must be called periodically for timeouts to
    /// apply.
    /// </summary>
    public void Tick()
    {
        bool messageNeeded;
        EnrolmentPhase phase;
        lock (gate)
        {
            if (activeOffer != null && !activeOffer.AwaitingBackend && now() >= activeOffer.ExpiresAt)
            {
                activeOffer = null;
                generation += 1;
                messageNeeded = true;
            }
            else
            {
                messageNeeded = false;
            }
            phase = CurrentPhaseLocked();
        }
        if (messageNeeded)
        {
            OnPhaseChanged?.Invoke(phase);
        }
    }

    /// <summary>
    /// Generation is bumped unconditionally, so any in-flight send holding an older value is
    /// rejected; the callback fires only if an offer existed.
    /// </summary>
    private void CancelActiveOffer()
    {
        bool messageNeeded;
        EnrolmentPhase phase;
        lock (gate)
        {
            messageNeeded = activeOffer != null;
            activeOffer = null;
            generation += 1;
            phase = CurrentPhaseLocked();
        }
        if (messageNeeded)
        {
            OnPhaseChanged?.Invoke(phase);
        }
    }

    /// <summary>
    /// Clears only the offer created under expectedGen; if a newer offer replaced it, state and
    /// phase are left untouched.
    /// </summary>
    private void ClearOfferIfGenerationMatches(ulong expectedGen)
    {
        bool messageNeeded;
        EnrolmentPhase phase;
        lock (gate)
        {
            if (activeOffer?.Generation == expectedGen)
            {
                activeOffer = null;
                generation += 1;
                messageNeeded = true;
            }
            else
            {
                messageNeeded = false;
            }
            phase = CurrentPhaseLocked();
        }
        if (messageNeeded)
        {
            OnPhaseChanged?.Invoke(phase);
        }
    }

    /// <summary>
    /// True only while the current offer carries expectedGen; a cleared or replaced offer gives
    /// false.
    /// </summary>
    private bool IsGenerationStillActive(ulong expectedGen)
    {
        lock (gate)
        {
            return activeOffer?.Generation == expectedGen;
        }
    }

    /// <summary>
    /// Takes its own snapshot through Phase; callers invoke it outside the gate, so the callback
    /// runs unlocked.
    /// </summary>
    private void NotifyPhase()
    {
        OnPhaseChanged?.Invoke(Phase);
    }
}

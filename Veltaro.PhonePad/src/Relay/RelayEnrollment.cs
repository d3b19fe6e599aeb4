/*
 * Defines the route-enrollment request and response values and a backend that refuses to enroll.
 * RelayEnrollRequest stores copies of its keys, ids and endpoints and turns them into a JSON
 * object with a fixed set of fields plus an optional accountId and grant. That object is
 * serialized canonically as the request body. RelayEnrollResponse parses the four returned values
 * from JSON and checks their lengths. Both types compare by content.
 * UnconfiguredRelayEnrolmentBackend implements IRelayEnrolmentBackend by failing every enrollment
 * and completing revocation without doing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Veltaro.PhonePad.Relay
{
    // ==========================================================
    // Signed enroll request (exact bytes)
    // ==========================================================
    
    /// <summary>
    /// Enroll request body. Its canonical JSON carries the phone signature and,
    /// when given, the grant.
    /// </summary>
    public sealed class RelayEnrollRequest : IEquatable<RelayEnrollRequest>
    {
        /// <summary>
        /// Emitted under the key "v" in the request JSON.
        /// </summary>
        public int Version { get; }
        public string? AccountId { get; }
        public string MacId { get; }
        public string PhoneId { get; }
        public string Label { get; }
        public string Platform { get; }
        public byte[] MacEdPub { get; }
        public byte[] PhoneEdPub { get; }
        public byte[] MxPub { get; }
        public byte[] PxPub { get; }
        public byte[] OfferId { get; }
        public byte[] MacNonce { get; }
        /// <summary>
        /// Endpoints are compared in Equals, but ToJObj does not emit them.
        /// </summary>
        public IReadOnlyList<string> Endpoints { get; }
        public byte[] PhoneSig { get; }

        public RelayEnrollRequest(
            string? accountId,
            string macId,
            string phoneId,
            string label,
            string platform,
            byte[] macEdPub,
            byte[] phoneEdPub,
            byte[] mxPub,
            byte[] pxPub,
            byte[] offerId,
            byte[] macNonce,
            byte[] phoneSig,
            IReadOnlyList<string> endpoints,
            int version = 1)
        {
            Version = version;
            AccountId = accountId;
            MacId = macId;
            PhoneId = phoneId;
            Label = label;
            Platform = platform;
            // ToArray copies each array and list, so later changes to the caller's buffers do not
            // affect the request; a null argument throws here.
            MacEdPub = macEdPub.ToArray();
            PhoneEdPub = phoneEdPub.ToArray();
            MxPub = mxPub.ToArray();
            PxPub = pxPub.ToArray();
            OfferId = offerId.ToArray();
            MacNonce = macNonce.ToArray();
            PhoneSig = phoneSig.ToArray();
            Endpoints = endpoints.ToArray();
        }

        /// <summary>Canonical request JSON object (fixed field order).</summary>
        public JObj ToJObj(string? grant = null)
        {
            // Keys, nonce and signature are encoded as standard base64, while OfferId alone is
            // encoded as base64url.
            var obj = J.O(
                ("v", J.N(Version)),
                ("macId", J.S(MacId)),
                ("phoneId", J.S(PhoneId)),
                ("label", J.S(Label)),
                ("platform", J.S(Platform)),
                ("macEdPub", J.S(Convert.ToBase64String(MacEdPub))),
                ("phoneEdPub", J.S(Convert.ToBase64String(PhoneEdPub))),
                ("mxPub", J.S(Convert.ToBase64String(MxPub))),
                ("pxPub", J.S(Convert.ToBase64String(PxPub))),
                ("offerId", J.S(RelayCoding.Base64UrlEncode(OfferId))),
                ("macNonce", J.S(Convert.ToBase64String(MacNonce))),
                ("phoneSig", J.S(Convert.ToBase64String(PhoneSig))));
            // Added only when AccountId is not blank, and trimmed first. Example: " acct " becomes
            // "acct", and "   " is omitted entirely.
            if (!string.IsNullOrWhiteSpace(AccountId)) obj.Set("accountId", J.S(AccountId!.Trim()));
            // The grant is added only when it is non-empty; a whitespace-only grant is still
            // included as given.
            if (!string.IsNullOrEmpty(grant)) obj.Set("grant", J.S(grant!));
            return obj;
        }

        /// <summary>canonicalJson of the request object, with the optional grant.</summary>
        public byte[] CanonicalJson(string? grant = null) =>
            RelayCoding.CanonicalJson(ToJObj(grant));

        /// <summary>
        /// AccountId is compared untrimmed here, so " a" and "a" are unequal even though both
        /// serialize to the same accountId.
        /// </summary>
        public bool Equals(RelayEnrollRequest? other) =>
            other is not null && Version == other.Version && AccountId == other.AccountId
            && MacId == other.MacId && PhoneId == other.PhoneId && Label == other.Label
            && Platform == other.Platform
            && MacEdPub.AsSpan().SequenceEqual(other.MacEdPub)
            && PhoneEdPub.AsSpan().SequenceEqual(other.PhoneEdPub)
            && MxPub.AsSpan().SequenceEqual(other.MxPub)
            && PxPub.AsSpan().SequenceEqual(other.PxPub)
            && OfferId.AsSpan().SequenceEqual(other.OfferId)
            && MacNonce.AsSpan().SequenceEqual(other.MacNonce)
            && PhoneSig.AsSpan().SequenceEqual(other.PhoneSig)
            && Endpoints.SequenceEqual(other.Endpoints);

        public override bool Equals(object? obj) => Equals(obj as RelayEnrollRequest);
        /// <summary>
        /// Uses only fields that Equals also compares, so equal requests always hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Version, MacId, PhoneId);
    }

    // ==========================================================
    // Enroll response — secret-bearing; never logged
    // ==========================================================
    
    /// <summary>
    /// 200 enroll response. routeId/routeToken/claimNonce are secret-bearing and must
    /// never be placed into logs or error strings.
    /// Decodes routeToken as base64url or base64, claimNonce as base64 or base64url,
    /// routeId and accountTag as base64url.
    /// </summary>
    public sealed class RelayEnrollResponse : IEquatable<RelayEnrollResponse>
    {
        public byte[] RouteId { get; }
        public byte[] RouteToken { get; }
        public byte[] ClaimNonce { get; }
        public byte[] AccountTag { get; }

        public RelayEnrollResponse(byte[] routeId, byte[] routeToken, byte[] claimNonce, byte[] accountTag)
        {
            // Required lengths are 16, 32, 16 and 16 bytes; the error carries only the field name,
            // never the value.
            if (routeId.Length != 16) throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute, "invalid routeId");
            if (routeToken.Length != 32) throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute, "invalid routeToken");
            if (claimNonce.Length != 16) throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute, "invalid claimNonce");
            if (accountTag.Length != 16) throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute, "invalid accountTag");
            RouteId = routeId.ToArray();
            RouteToken = routeToken.ToArray();
            ClaimNonce = claimNonce.ToArray();
            AccountTag = accountTag.ToArray();
        }

        public static RelayEnrollResponse FromJObj(JObj obj)
        {
            // routeToken is tried as base64url first, then base64, and claimNonce in the reverse
            // order. A missing field, a non-string value, or an undecodable value falls through to
            // the malformed error, and lengths are checked by the constructor.
            if (obj.Get("routeId") is JStr routeIdStr
                && RelayCoding.Base64UrlDecode(routeIdStr.Value) is { } routeId
                && obj.Get("routeToken") is JStr routeTokenStr
                && (RelayCoding.Base64UrlDecode(routeTokenStr.Value) ?? RelayCoding.Base64Decode(routeTokenStr.Value)) is { } routeToken
                && obj.Get("claimNonce") is JStr claimNonceStr
                && (RelayCoding.Base64Decode(claimNonceStr.Value) ?? RelayCoding.Base64UrlDecode(claimNonceStr.Value)) is { } claimNonce
                && obj.Get("accountTag") is JStr accountTagStr
                && RelayCoding.Base64UrlDecode(accountTagStr.Value) is { } accountTag)
                return new RelayEnrollResponse(routeId, routeToken, claimNonce, accountTag);
            throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute, "malformed enroll response");
        }

        public bool Equals(RelayEnrollResponse? other) =>
            other is not null
            && RouteId.AsSpan().SequenceEqual(other.RouteId)
            && RouteToken.AsSpan().SequenceEqual(other.RouteToken)
            && ClaimNonce.AsSpan().SequenceEqual(other.ClaimNonce)
            && AccountTag.AsSpan().SequenceEqual(other.AccountTag);

        public override bool Equals(object? obj) => Equals(obj as RelayEnrollResponse);
        /// <summary>
        /// Only the array lengths feed the hash, and the constructor fixes those lengths, so every
        /// instance gets the same hash and no secret byte contributes to it.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(RouteId.Length, RouteToken.Length);
    }
    
    /// <summary>
    /// Unconfigured backend: enrollment fails closed with RelayClientNotConfigured and
    /// revoke completes without doing anything. No route id, route token, or success
    /// state is ever produced.
    /// </summary>
    public sealed class UnconfiguredRelayEnrolmentBackend : IRelayEnrolmentBackend
    {
        /// <summary>
        /// Returns a faulted task rather than throwing, so the RelayClientNotConfigured error
        /// surfaces only when the task is awaited.
        /// </summary>
        public Task<RelayEnrollResponse> EnrollRouteAsync(
            RelayEnrollRequest request, RelaySigningKeyPair signingKey) =>
            Task.FromException<RelayEnrollResponse>(new RelayEnrolmentException(
                RelayEnrolmentErrorKind.RelayClientNotConfigured));

        /// <summary>
        /// Completes at once and ignores all of its arguments.
        /// </summary>
        public Task RevokeRouteAsync(byte[] routeId, string macId, RelaySigningKeyPair signingKey)
            => Task.CompletedTask;
    }
}

/*
 * Keeps the list of enrolled relay routes for paired phones in memory and mirrors it to a
 * versioned JSON file. EnrolledRelayRoute validates every field in its constructor, so routes
 * built in code and routes read back through FromJObj pass the same checks. RelayRouteStore loads
 * the file once when it is constructed, then serializes every change under one lock. Each change
 * builds the next list, writes it to disk, and only then swaps it into memory, so a failed write
 * leaves the in-memory routes unchanged. Authorization is not decided here; it comes from the
 * IsAuthorized predicate the host supplies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Veltaro.PhonePad.Relay;

namespace Veltaro.PhonePad.Relay
{
    /// <summary>A paired phone’s relay route.</summary>
    public sealed class EnrolledRelayRoute : IEquatable<EnrolledRelayRoute>
    {
        /// <summary>
        /// Always 16 bytes, and a private copy of the caller's array.
        /// </summary>
        public byte[] RouteId { get; }
        public string MacId { get; }
        public string PhoneId { get; }
        public string Label { get; }
        public string Platform { get; }
        /// <summary>Peer X25519 public key used for key agreement.</summary>
        public byte[] PxPub { get; }
        /// <summary>Phone Ed25519 public key.</summary>
        public byte[] PhoneEdPub { get; }
        public byte[] AccountTag { get; }
        /// <summary>
        /// Between one and eight entries, each an https URL of at most 256 UTF-8 bytes.
        /// </summary>
        public IReadOnlyList<string> Endpoints { get; }
        public DateTimeOffset EnrolledAt { get; }
        /// <summary>
        /// The only settable member; MarkActive in the store changes it on the live instance.
        /// </summary>
        public RelayRouteStatus Status { get; set; }

        /// <summary>
        /// URL-safe Base64 of RouteId, which the store also uses as a string key when matching
        /// routes in PruneWhere.
        /// </summary>
        public string Id => RelayCoding.Base64UrlEncode(RouteId);

        public string RouteIdBase64Url => RelayCoding.Base64UrlEncode(RouteId);

        public EnrolledRelayRoute(
            byte[] routeId,
            string macId,
            string phoneId,
            string label,
            string platform,
            byte[] pxPub,
            byte[] phoneEdPub,
            byte[] accountTag,
            IReadOnlyList<string> endpoints,
            DateTimeOffset enrolledAt,
            RelayRouteStatus status = RelayRouteStatus.PendingClaim)
        {
            // Checks run in declaration order, so the first failing field decides the error kind.
            // Key problems raise InvalidPeerKey with no message; everything else raises
            // InvalidRoute.
            if (routeId.Length != 16) throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute, "invalid routeId length");
            if (string.IsNullOrWhiteSpace(macId) || Encoding.UTF8.GetByteCount(macId) > 128) throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute, "invalid macId");
            // Only the lowercase hyphenated GUID form passes: "D" parsing accepts uppercase hex,
            // but re-formatting and lowercasing must then give back the same text, so "3F2A…"
            // fails where "3f2a…" passes.
            if (!Guid.TryParseExact(phoneId, "D", out var phoneUuid) ||
                phoneUuid.ToString("D").ToLowerInvariant() != phoneId)
                throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute, "invalid phoneId");
            if (string.IsNullOrWhiteSpace(label) || Encoding.UTF8.GetByteCount(label) > 128)
                throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute, "invalid label");
            if (platform != "ios" && platform != "android")
                throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute, "invalid platform");
            // Both keys must be exactly 32 bytes and not made entirely of zero bytes.
            if (pxPub.Length != 32 || pxPub.All(b => b == 0))
                throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidPeerKey, null);
            if (phoneEdPub.Length != 32 || phoneEdPub.All(b => b == 0))
                throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidPeerKey, null);
            if (accountTag.Length != 16) throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute, "invalid accountTag");
            if (endpoints.Count == 0 || endpoints.Count > 8 ||
                endpoints.Any(ep => !ep.StartsWith("https://", StringComparison.Ordinal) || Encoding.UTF8.GetByteCount(ep) > 256))
                throw new RelayEnrolmentException(RelayEnrolmentErrorKind.InvalidRoute, "invalid endpoints");
            // The arrays and the endpoint list are copied, so later changes to the caller's
            // buffers don't reach the stored route.
            RouteId = routeId.ToArray();
            MacId = macId;
            PhoneId = phoneId;
            Label = label;
            Platform = platform;
            PxPub = pxPub.ToArray();
            PhoneEdPub = phoneEdPub.ToArray();
            AccountTag = accountTag.ToArray();
            Endpoints = endpoints.ToArray();
            EnrolledAt = enrolledAt;
            Status = status;
        }

        /// <summary>
        /// Joins this route's id and peer key with the host's device keys.
        /// </summary>
        public RelayRouteContext RouteContext(RelayDeviceKeys deviceKeys) =>
            new RelayRouteContext(RouteId, deviceKeys.Mx.PublicKeyRaw, PxPub, deviceKeys.Mx);

        /// <summary>
        /// Byte fields use standard Base64 here, not the URL-safe form used by Id, so a route id
        /// appears differently in the file than in Id.
        /// </summary>
        public JObj ToJObj()
        {
            var arr = new JArr();
            foreach (var ep in Endpoints) arr.Add(J.S(ep));
            // The enrolled time is written in UTC at whole-second precision. A route with a
            // fractional second therefore reads back with a different EnrolledAt and no longer
            // equals the original.
            return J.O(
                ("routeId", J.S(Convert.ToBase64String(RouteId))),
                ("macId", J.S(MacId)),
                ("phoneId", J.S(PhoneId)),
                ("label", J.S(Label)),
                ("platform", J.S(Platform)),
                ("pxPub", J.S(Convert.ToBase64String(PxPub))),
                ("phoneEdPub", J.S(Convert.ToBase64String(PhoneEdPub))),
                ("accountTag", J.S(Convert.ToBase64String(AccountTag))),
                ("endpoints", arr),
                ("enrolledAt", J.S(EnrolledAt.UtcDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture))),
                ("status", J.S(Status == RelayRouteStatus.Active ? "active" : "pendingClaim")));
        }

        /// <summary>
        /// Any missing field, wrong JSON type, failed Base64 decode or unparsable date raises
        /// PersistenceFailed. Field content errors still surface later from the constructor as
        /// InvalidRoute or InvalidPeerKey.
        /// </summary>
        public static EnrolledRelayRoute FromJObj(JObj obj)
        {
            if (obj.Get("routeId") is not JStr rid || RelayCoding.Base64Decode(rid.Value) is not { } routeId ||
                obj.Get("macId") is not JStr mid ||
                obj.Get("phoneId") is not JStr phid ||
                obj.Get("label") is not JStr lab ||
                obj.Get("platform") is not JStr plat ||
                obj.Get("pxPub") is not JStr pxp || RelayCoding.Base64Decode(pxp.Value) is not { } pxPub ||
                obj.Get("phoneEdPub") is not JStr peEd || RelayCoding.Base64Decode(peEd.Value) is not { } phoneEdPub ||
                obj.Get("accountTag") is not JStr at || RelayCoding.Base64Decode(at.Value) is not { } accTag ||
                obj.Get("endpoints") is not JArr epArr ||
                obj.Get("enrolledAt") is not JStr enrSt || !DateTimeOffset.TryParse(
                    enrSt.Value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out var enrolledAt) ||
                obj.Get("status") is not JStr statusRaw)
                throw new RelayEnrolmentException(RelayEnrolmentErrorKind.PersistenceFailed, "malformed route entry");
            var eps = new List<string>(epArr.Count);
            foreach (var eval in epArr.Items)
            {
                if (eval is not JStr s) throw new RelayEnrolmentException(RelayEnrolmentErrorKind.PersistenceFailed, "malformed endpoint");
                eps.Add(s.Value);
            }
            // "enrolled" is also read as PendingClaim. ToJObj never writes that value, so the next
            // save rewrites it as "pendingClaim".
            var status = statusRaw.Value switch
            {
                "active" => RelayRouteStatus.Active,
                "pendingClaim" or "enrolled" => RelayRouteStatus.PendingClaim,
                _ => throw new RelayEnrolmentException(RelayEnrolmentErrorKind.PersistenceFailed, "invalid status"),
            };
            return new EnrolledRelayRoute(routeId, mid.Value, phid.Value, lab.Value, plat.Value, pxPub, phoneEdPub, accTag, eps, enrolledAt, status);
        }

        /// <summary>
        /// Compares all fields, byte arrays and endpoints by content and in order.
        /// </summary>
        public bool Equals(EnrolledRelayRoute? other)
        {
            if (other is null) return false;
            return RouteId.AsSpan().SequenceEqual(other.RouteId) &&
                   MacId == other.MacId &&
                   PhoneId == other.PhoneId &&
                   Label == other.Label &&
                   Platform == other.Platform &&
                   PxPub.AsSpan().SequenceEqual(other.PxPub) &&
                   PhoneEdPub.AsSpan().SequenceEqual(other.PhoneEdPub) &&
                   AccountTag.AsSpan().SequenceEqual(other.AccountTag) &&
                   Endpoints.SequenceEqual(other.Endpoints) &&
                   EnrolledAt == other.EnrolledAt &&
                   Status == other.Status;
        }

        public override bool Equals(object? obj) => Equals(obj as EnrolledRelayRoute);

        /// <summary>
        /// Hashes only three of the compared fields. That stays consistent with Equals, because
        /// equal routes agree on these three.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(PhoneId, MacId, Status);
    }

    public sealed class RelayRouteStore
    {
        public const string DefaultFilename = "relay-routes.json";
        private const int SchemaVersion = 1;

        /// <summary>
        /// Shares its default directory with RelayCounterStore.
        /// </summary>
        public static string DefaultDirectory => RelayCounterStore.DefaultDirectory;
        public string? FilePath { get; }
        /// <summary>
        /// Guards routes; every read or replacement of the list happens while holding it.
        /// </summary>
        private readonly object gate = new();
        private readonly List<EnrolledRelayRoute> routes = new();

        /// <summary>Decides whether a route is authorized by this host.</summary>
        public Func<EnrolledRelayRoute, bool>? IsAuthorized { get; set; }

        /// <summary>
        /// With a null directory, FilePath stays null and the store lives only in memory, because
        /// PersistLocked returns early. A missing file starts an empty store. An unreadable file, a
        /// version other than SchemaVersion, or any bad entry throws instead of loading part of the
        /// file.
        /// </summary>
        public RelayRouteStore(string? directory, string filename = DefaultFilename)
        {
            if (directory is null) return;
            FilePath = Path.Combine(directory, filename);
            if (!File.Exists(FilePath)) return;
            byte[] data;
            try { data = File.ReadAllBytes(FilePath); }
            catch (Exception e) { throw new RelayEnrolmentException(RelayEnrolmentErrorKind.PersistenceFailed, $"read failed: {e.Message}"); }
            if (PadJson.ParseOrNothing(data) is not JObj root ||
                RelayCoding.StrictInt(root.Get("version")) != SchemaVersion ||
                root.Get("routes") is not JArr arr)
                throw new RelayEnrolmentException(RelayEnrolmentErrorKind.PersistenceFailed, "corrupt route store");
            // Only duplicate route ids are rejected on load; two entries with the same phone id
            // would both load.
            var seenRouteIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in arr.Items)
            {
                if (item is not JObj o) throw new RelayEnrolmentException(RelayEnrolmentErrorKind.PersistenceFailed, "corrupt route item");
                var route = EnrolledRelayRoute.FromJObj(o);
                if (!seenRouteIds.Add(RelayCoding.Base64UrlEncode(route.RouteId)))
                    throw new RelayEnrolmentException(RelayEnrolmentErrorKind.PersistenceFailed, "duplicate routeId");
                routes.Add(route);
            }
        }

        public IReadOnlyList<EnrolledRelayRoute> Routes
        {
            // Returns a new sorted copy: newest EnrolledAt first, ties broken by Label, ignoring
            // case under the current culture. Callers can't change the store's list through it.
            get { lock (gate) return routes.OrderByDescending(r => r.EnrolledAt).ThenBy(r => r.Label, StringComparer.CurrentCultureIgnoreCase).ToList(); }
        }

        public IReadOnlyList<EnrolledRelayRoute> AuthorizedRoutes
        {
            get
            {
                // With no predicate set, nothing counts as authorized. The predicate runs on the
                // copy, outside the lock.
                var check = IsAuthorized;
                if (check is null) return Array.Empty<EnrolledRelayRoute>();
                return Routes.Where(check).ToList();
            }
        }

        public EnrolledRelayRoute? RouteForRouteId(byte[] routeId)
        {
            lock (gate) return routes.FirstOrDefault(r => r.RouteId.AsSpan().SequenceEqual(routeId));
        }

        /// <summary>
        /// Returns null for an unknown route, for a route the predicate rejects, or when no
        /// predicate is set.
        /// </summary>
        public EnrolledRelayRoute? AuthorizedRouteForRouteId(byte[] routeId)
        {
            var check = IsAuthorized;
            if (check is null) return null;
            var route = RouteForRouteId(routeId);
            return route is not null && check(route) ? route : null;
        }

        /// <summary>
        /// Returns the first match in insertion order, not in the order Routes uses.
        /// </summary>
        public EnrolledRelayRoute? RouteForPhoneId(string phoneId)
        {
            lock (gate) return routes.FirstOrDefault(r => r.PhoneId == phoneId);
        }

        /// <summary>
        /// Replaces every route that shares the new route's phone id or route id, so each phone
        /// keeps one route. For example, with A (phone p1, route r1) and B (phone p2, route r2),
        /// upserting C (phone p1, route r2) removes both and returns [A, B]. The new route goes at
        /// the end of the list.
        /// </summary>
        public IReadOnlyList<EnrolledRelayRoute> Upsert(EnrolledRelayRoute route)
        {
            lock (gate)
            {
                var replaced = routes.Where(r => r.PhoneId == route.PhoneId ||
                                                 r.RouteId.AsSpan().SequenceEqual(route.RouteId)).ToList();
                var next = routes.Where(r => r.PhoneId != route.PhoneId &&
                                             !r.RouteId.AsSpan().SequenceEqual(route.RouteId)).ToList();
                next.Add(route);
                // The write comes before the in-memory swap, so if it throws, routes still holds
                // the old list.
                PersistLocked(next);
                routes.Clear();
                routes.AddRange(next);
                return replaced;
            }
        }

        public void MarkActive(byte[] routeId)
        {
            lock (gate)
            {
                var idx = routes.FindIndex(r => r.RouteId.AsSpan().SequenceEqual(routeId));
                // An unknown id, or a route that is already Active, returns without writing the
                // file.
                if (idx < 0 || routes[idx].Status == RelayRouteStatus.Active) return;
                // Writes a list holding an Active copy of the route, then sets Status on the
                // existing instance instead of replacing it. Any caller holding that instance sees
                // the change.
                var next = routes.Select((r, i) => i == idx
                    ? new EnrolledRelayRoute(r.RouteId, r.MacId, r.PhoneId, r.Label, r.Platform, r.PxPub,
                        r.PhoneEdPub, r.AccountTag, r.Endpoints, r.EnrolledAt, RelayRouteStatus.Active)
                    : r).ToList();
                PersistLocked(next);
                routes[idx].Status = RelayRouteStatus.Active;
            }
        }

        /// <summary>
        /// Returns null without writing when no route has this id.
        /// </summary>
        public EnrolledRelayRoute? Remove(byte[] routeId)
        {
            lock (gate)
            {
                var removed = routes.FirstOrDefault(r => r.RouteId.AsSpan().SequenceEqual(routeId));
                if (removed is null) return null;
                var next = routes.Where(r => !r.RouteId.AsSpan().SequenceEqual(routeId)).ToList();
                PersistLocked(next);
                routes.Clear();
                routes.AddRange(next);
                return removed;
            }
        }

        /// <summary>
        /// Removes every route for the phone and returns them; if none match, it returns an empty
        /// list and writes nothing.
        /// </summary>
        public IReadOnlyList<EnrolledRelayRoute> Remove(string phoneId)
        {
            lock (gate)
            {
                var removed = routes.Where(r => r.PhoneId == phoneId).ToList();
                if (removed.Count == 0) return Array.Empty<EnrolledRelayRoute>();
                var next = routes.Where(r => r.PhoneId != phoneId).ToList();
                PersistLocked(next);
                routes.Clear();
                routes.AddRange(next);
                return removed;
            }
        }

        /// <summary>Drop routes whose phone is not in the given set.</summary>
        public IReadOnlyList<EnrolledRelayRoute> PruneMissingPhones(IReadOnlySet<string> authorizedPhoneIDs)
        {
            lock (gate)
            {
                // Membership is decided by the set's own comparer, so a set built
                // case-insensitively also keeps phone ids that differ only in case.
                var removed = routes.Where(r => !authorizedPhoneIDs.Contains(r.PhoneId)).ToList();
                if (removed.Count == 0) return Array.Empty<EnrolledRelayRoute>();
                var next = routes.Where(r => authorizedPhoneIDs.Contains(r.PhoneId)).ToList();
                PersistLocked(next);
                routes.Clear();
                routes.AddRange(next);
                return removed;
            }
        }

        public IReadOnlyList<EnrolledRelayRoute> PruneUnauthorized()
        {
            var check = IsAuthorized;
            // With no predicate set, nothing is pruned, rather than everything.
            if (check is null) return Array.Empty<EnrolledRelayRoute>();
            return PruneWhere(route => !check(route));
        }

        /// <summary>
        /// Works in two phases so the caller's predicate never runs under the lock. Routes added
        /// between the phases are never tested. Routes already removed drop out of the second
        /// match, which can make the result empty.
        /// </summary>
        public IReadOnlyList<EnrolledRelayRoute> PruneWhere(Func<EnrolledRelayRoute, bool> shouldPrune)
        {
            List<EnrolledRelayRoute> snapshot;
            lock (gate)
            {
                snapshot = routes.ToList();
            }
            // The predicate runs on a snapshot outside the lock.
            var pruneIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var route in snapshot)
            {
                if (shouldPrune(route)) pruneIds.Add(RelayCoding.Base64UrlEncode(route.RouteId));
            }
            if (pruneIds.Count == 0) return Array.Empty<EnrolledRelayRoute>();
            lock (gate)
            {
                // Matches by the Base64Url form of the route id, so a route re-added with the same
                // id after the snapshot is also removed.
                var removed = routes.Where(r => pruneIds.Contains(RelayCoding.Base64UrlEncode(r.RouteId))).ToList();
                if (removed.Count == 0) return Array.Empty<EnrolledRelayRoute>();
                var next = routes.Where(r => !pruneIds.Contains(RelayCoding.Base64UrlEncode(r.RouteId))).ToList();
                PersistLocked(next);
                routes.Clear();
                routes.AddRange(next);
                return removed;
            }
        }

        /// <summary>
        /// The in-memory list is cleared first. With removeFile, errors while deleting the file are
        /// swallowed. Without it, an empty list is written, and a failed write throws with memory
        /// already cleared.
        /// </summary>
        public void Clear(bool removeFile = true)
        {
            lock (gate)
            {
                routes.Clear();
                if (FilePath is null) return;
                if (removeFile)
                {
                    try { if (File.Exists(FilePath)) File.Delete(FilePath); }
                    catch { }
                }
                else
                {
                    PersistLocked(routes);
                }
            }
        }

        /// <summary>
        /// Callers must hold gate; it writes nextRoutes as the whole file but leaves the routes
        /// field to the caller.
        /// </summary>
        private void PersistLocked(List<EnrolledRelayRoute> nextRoutes)
        {
            if (FilePath is null) return;
            var dir = Path.GetDirectoryName(FilePath)!;
            try
            {
                Directory.CreateDirectory(dir);
                // On Unix the directory is limited to owner read, write and execute, even when it
                // already existed.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            catch (Exception ex)
            {
                throw new RelayEnrolmentException(RelayEnrolmentErrorKind.PersistenceFailed, $"directory setup failed: {ex.Message}");
            }
            var arr = new JArr();
            foreach (var r in nextRoutes) arr.Add(r.ToJObj());
            var bytes = PadJson.Write(J.O(("version", J.N(SchemaVersion)), ("routes", arr)), true)!;
            // The temporary file sits in the target's directory under a unique dot-prefixed name,
            // so the final move is a rename inside that directory.
            var tmp = Path.Combine(dir, $".{Path.GetFileName(FilePath)}.tmp.{Guid.NewGuid():N}");
            try
            {
                if (!OperatingSystem.IsWindows())
                {
                    // CreateNew fails instead of reusing a leftover file. The new file is
                    // owner-only on Unix, and Flush(true) pushes the bytes to disk before the
                    // rename.
                    using var fs = new FileStream(tmp, new FileStreamOptions
                    {
                        Mode = FileMode.CreateNew,
                        Access = FileAccess.Write,
                        Share = FileShare.None,
                        UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                        Options = FileOptions.WriteThrough
                    });
                    fs.Write(bytes);
                    fs.Flush(true);
                }
                else
                {
                    using var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
                    fs.Write(bytes);
                    fs.Flush(true);
                }
                // Overwrites the old file in one move, so readers see either the previous contents
                // or the new ones, never a partial write.
                File.Move(tmp, FilePath, true);
            }
            catch (Exception ex)
            {
                // Deletes the temporary file before rethrowing. Errors from that cleanup are
                // swallowed so they can't replace the original failure.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw new RelayEnrolmentException(RelayEnrolmentErrorKind.PersistenceFailed, $"write failed: {ex.Message}");
            }
        }
    }
}

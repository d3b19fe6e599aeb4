/*
 * Keeps per-route send and receive counter floors in memory, keyed by the base64url text of a
 * 16-byte route id, and mirrors them to a versioned JSON file. The constructor loads any existing
 * file and rejects it whole if anything is malformed. Each mutating method builds a copy of the
 * map with its change applied, writes that copy to disk, and only then updates the in-memory map,
 * all under one lock. If a write throws, memory still matches the last file written. Routes with
 * no entry read as next send 1 and last received 0.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Veltaro.PhonePad.Relay
{
    /// <summary>
    /// Replay/counter floor store, persisted as relay.json under the
    /// application data folder. Keyed by routeId; corrupt or unsupported content is a
    /// hard failure.
    /// </summary>
    public sealed class RelayCounterStore
    {
        /// <summary>
        /// The file's "version" must equal this exactly; any other value makes the constructor
        /// throw PersistenceFailed.
        /// </summary>
        private const int SchemaVersion = 1;
        public const string DefaultFilename = "relay.json";

        public static string DefaultDirectory =>
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Veltaro", "PhonePad");

        /// <summary>
        /// Serializes every read and write of routes and every file write, so allocation and
        /// persistence cannot interleave between threads.
        /// </summary>
        private readonly object gate = new();
        public string FilePath { get; }
        /// <summary>
        /// Ordinal comparison makes keys match only as exact base64url text, case included.
        /// </summary>
        private readonly Dictionary<string, RelayRouteCounters> routes =
            new(StringComparer.Ordinal);

        public RelayCounterStore(string? directory = null, string filename = DefaultFilename)
        {
            var dir = directory ?? DefaultDirectory;
            FilePath = System.IO.Path.Combine(dir, filename);
            // A missing file means an empty store; the file is first created by the first mutating
            // call.
            if (!System.IO.File.Exists(FilePath)) return;
            byte[] data;
            try
            {
                data = System.IO.File.ReadAllBytes(FilePath);
            }
            catch (Exception e)
            {
                throw new RelayCoreException(
                    RelayCoreErrorKind.PersistenceFailed, "read failed: " + e.Message);
            }
            // Parse failure, a version other than SchemaVersion, or a missing routes object all
            // end in the same PersistenceFailed error.
            if (PadJson.ParseOrNothing(data) is not JObj obj
                || RelayCoding.StrictInt(obj.Get("version")) != SchemaVersion
                || obj.Get("routes") is not JObj map)
                throw new RelayCoreException(
                    RelayCoreErrorKind.PersistenceFailed, "corrupt or unsupported counter store");
            // Each entry's key must decode to exactly 16 bytes, nextSendCtr must be at least 1,
            // and lastRecvCtr may be any unsigned 64-bit value; one bad entry rejects the whole
            // file.
            foreach (var (key, value) in map.Members)
            {
                var id = RelayCoding.Base64UrlDecode(key);
                if (id == null || id.Length != 16 || value is not JObj entry
                    || RelayCoding.StrictUInt64(entry.Get("nextSendCtr")) is not ulong next
                    || next < 1
                    || RelayCoding.StrictUInt64(entry.Get("lastRecvCtr")) is not ulong recv)
                    throw new RelayCoreException(
                        RelayCoreErrorKind.PersistenceFailed, "invalid route counter entry");
                routes[key] = new RelayRouteCounters(next, recv);
            }
        }

        /// <summary>
        /// Every per-route public method goes through this, so a route id that is not 16 bytes
        /// throws InvalidFieldLength before the lock is taken.
        /// </summary>
        private static string RouteKey(byte[] routeId)
        {
            if (routeId.Length != 16)
                throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "route");
            return RelayCoding.Base64UrlEncode(routeId);
        }

        /// <summary>Current persisted counter floor for a route.</summary>
        public RelayRouteCounters State(byte[] routeId)
        {
            var key = RouteKey(routeId);
            // An unknown route yields the default (1, 0), but that default is not stored, so State
            // never changes the map or the file.
            lock (gate)
                return routes.TryGetValue(key, out var c)
                    ? c : new RelayRouteCounters(1, 0);
        }

        /// <summary>The counter the next outbound envelope would carry (without consuming).</summary>
        public ulong PeekNextSendCounter(byte[] routeId) => State(routeId).NextSendCtr;

        /// <summary>Highest accepted inbound counter for a route (0 = none), without mutating.</summary>
        public ulong LastReceivedCounter(byte[] routeId) => State(routeId).LastRecvCtr;

        /// <summary>
        /// Allocate and durably record the next send counter (committed
        /// BEFORE the dispatch attempt). The value is persisted with
        /// send+1 before it is returned, so a crash mid-dispatch can never reuse it.
        /// </summary>
        public ulong NextSendCounter(byte[] routeId)
        {
            var key = RouteKey(routeId);
            lock (gate)
            {
                var current = routes.TryGetValue(key, out var c)
                    ? c : new RelayRouteCounters(1, 0);
                var send = current.NextSendCtr;
                if (send < 1) throw RelayCoreException.CounterRegression(1, send);
                // MaxValue is never handed out because send + 1 would overflow, so the largest
                // counter issued is MaxValue - 1.
                if (send == ulong.MaxValue)
                    throw new RelayCoreException(
                        RelayCoreErrorKind.CounterOverflow, null);
                // Example: a stored floor of 5 returns 5 and persists 6 as the next floor.
                var next = new RelayRouteCounters(send + 1, current.LastRecvCtr);
                // Persisting before updating memory means that if the write throws, routes is
                // untouched and no counter is returned.
                PersistLocked(new Dictionary<string, RelayRouteCounters>(routes,
                    StringComparer.Ordinal) { [key] = next });
                routes[key] = next;
                return send;
            }
        }

        /// <summary>Validate an inbound counter against the live route state without recording it.</summary>
        public RelayReplayAcceptance ValidateInboundCounter(ulong counter, byte[] routeId)
        {
            var key = RouteKey(routeId);
            lock (gate)
            {
                var current = routes.TryGetValue(key, out var c)
                    ? c : new RelayRouteCounters(1, 0);
                // The window is rebuilt from the stored receive floor on each call, and nothing is
                // written here.
                var window = new RelayReplayWindow(current.LastRecvCtr);
                return window.Validate(counter);
            }
        }

        /// <summary>
        /// Record an accepted inbound counter (advanced AFTER the full receive
        /// verification succeeds). Rejects any move backwards.
        /// </summary>
        public RelayReplayAcceptance RecordInboundCounter(ulong counter, byte[] routeId)
        {
            var key = RouteKey(routeId);
            lock (gate)
            {
                var current = routes.TryGetValue(key, out var c)
                    ? c : new RelayRouteCounters(1, 0);
                var window = new RelayReplayWindow(current.LastRecvCtr);
                // Whatever verdict Accept gives is returned, and the window's LastCounter becomes
                // the new receive floor while the send floor carries over unchanged.
                var verdict = window.Accept(counter);
                var next = new RelayRouteCounters(current.NextSendCtr, window.LastCounter);
                // This call rewrites the file every time it runs.
                PersistLocked(new Dictionary<string, RelayRouteCounters>(routes,
                    StringComparer.Ordinal) { [key] = next });
                routes[key] = next;
                return verdict;
            }
        }

        /// <summary>
        /// Advance the persisted send and receive floors directly, without allocating a
        /// send counter or running the replay window. Monotone enforced: moving either
        /// floor backwards is rejected.
        /// </summary>
        public void AdvanceFloor(
            byte[] routeId,
            ulong? nextSendCtr = null,
            ulong? lastRecvCtr = null)
        {
            var key = RouteKey(routeId);
            lock (gate)
            {
                var current = routes.TryGetValue(key, out var c)
                    ? c : new RelayRouteCounters(1, 0);
                // A null argument leaves that floor as it is; with both null the file is still
                // rewritten with unchanged values.
                ulong next = current.NextSendCtr, recv = current.LastRecvCtr;
                if (nextSendCtr is ulong send)
                {
                    // An equal value is allowed. Example: with a floor of 7, passing 7 succeeds
                    // and 6 throws CounterRegression(7, 6). Zero is always rejected.
                    if (send < 1 || send < current.NextSendCtr)
                        throw RelayCoreException.CounterRegression(
                            current.NextSendCtr, send);
                    next = send;
                }
                if (lastRecvCtr is ulong recvCtr)
                {
                    // The receive floor may stay the same or grow; 0 is accepted only while the
                    // floor is still 0.
                    if (recvCtr < current.LastRecvCtr)
                        throw RelayCoreException.CounterRegression(
                            current.LastRecvCtr, recvCtr);
                    recv = recvCtr;
                }
                var updated = new RelayRouteCounters(next, recv);
                PersistLocked(new Dictionary<string, RelayRouteCounters>(routes,
                    StringComparer.Ordinal) { [key] = updated });
                routes[key] = updated;
            }
        }

        /// <summary>
        /// Removing a route that is not tracked returns early with no file write.
        /// </summary>
        public void RemoveRoute(byte[] routeId)
        {
            var key = RouteKey(routeId);
            lock (gate)
            {
                if (!routes.ContainsKey(key)) return;
                var next = new Dictionary<string, RelayRouteCounters>(routes, StringComparer.Ordinal);
                next.Remove(key);
                PersistLocked(next);
                routes.Remove(key);
            }
        }

        /// <summary>
        /// Returns newly decoded byte arrays, so callers cannot alter the stored keys; a key that
        /// fails to decode is skipped.
        /// </summary>
        public IReadOnlyList<byte[]> TrackedRoutes()
        {
            lock (gate)
            {
                var list = new List<byte[]>(routes.Count);
                foreach (var k in routes.Keys)
                    if (RelayCoding.Base64UrlDecode(k) is { } id) list.Add(id);
                return list;
            }
        }

        /// <summary>
        /// The caller must hold gate. The whole map is written to a temporary file in the same
        /// directory and then moved over FilePath, so the target is replaced in one step by a
        /// complete file.
        /// </summary>
        private void PersistLocked(Dictionary<string, RelayRouteCounters> nextRoutes)
        {
            var dir = System.IO.Path.GetDirectoryName(FilePath)!;
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                // On non-Windows systems the directory is set to owner read, write and execute on
                // every write, not only when it is created.
                if (!OperatingSystem.IsWindows())
                    System.IO.File.SetUnixFileMode(dir,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            catch (Exception e)
            {
                throw new RelayCoreException(
                    RelayCoreErrorKind.PersistenceFailed, "directory setup failed: " + e.Message);
            }
            var obj = new JObj();
            foreach (var (key, counters) in nextRoutes)
                obj.Set(key, J.O(("nextSendCtr", J.N(counters.NextSendCtr)),
                                  ("lastRecvCtr", J.N(counters.LastRecvCtr))));
            // The canonical writer gives the same bytes for the same map.
            var data = PadJson.Write(J.O(
                ("version", J.N(SchemaVersion)),
                ("routes", obj)), canonical: true);
            // The hidden temp name gets a random GUID suffix, and CreateNew makes creation fail
            // rather than overwrite an existing file.
            var tempPath = System.IO.Path.Combine(
                dir, "." + System.IO.Path.GetFileName(FilePath) + ".tmp." + Guid.NewGuid().ToString("N"));
            try
            {
                if (!OperatingSystem.IsWindows())
                {
                    using var stream = new FileStream(tempPath,
                        new FileStreamOptions
                        {
                            Mode = FileMode.CreateNew,
                            Access = FileAccess.Write,
                            Share = FileShare.None,
                            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                            Options = FileOptions.WriteThrough,
                        });
                    stream.Write(data);
                    // Flush(true) pushes the data to the storage device before the move makes the
                    // new file visible under FilePath.
                    stream.Flush(true);
                }
                else
                {
                    using var stream = new FileStream(tempPath,
                        FileMode.CreateNew, FileAccess.Write, FileShare.None,
                        4096, FileOptions.WriteThrough);
                    stream.Write(data);
                    stream.Flush(true);
                }
                System.IO.File.Move(tempPath, FilePath, overwrite: true);
            }
            catch (Exception e)
            {
                // Cleanup errors are swallowed so that the original write error is the one
                // reported.
                try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); }
                catch { /* best effort */ }
                throw new RelayCoreException(
                    RelayCoreErrorKind.PersistenceFailed, "write failed: " + e.Message);
            }
        }
    }
}

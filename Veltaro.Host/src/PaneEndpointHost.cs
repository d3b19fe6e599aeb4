/*
 * Runs a loopback HTTP endpoint. Local pane viewers use it to long-poll the latest keypad frame,
 * post input and declare whether they are visible. PublishFrame and UpdateAvailability change the
 * shared frame state under one lock, advance a sequence number and wake parked /state requests.
 * Each woken request gets either a delta since its afterSeq or a full snapshot. The same requests
 * also feed a demand calculation: parked requests, or the last recent subscriber, are filtered by
 * whether their peer process owns the foreground window, and the result is raised through events
 * after the lock is released. Start must run before anything is served. Stop releases parked
 * requests and timers and removes the discovery file.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Veltaro.PhonePad;
using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>
/// A loopback-only HTTP host for native pane viewers on this machine. It shares the latest published
/// frame with every viewer and reports the viewers' combined demand.
/// </summary>
public sealed class PaneEndpointHost : IDisposable
{
    /// <summary>
    /// Used both as the listen backlog and as the cap on connections served at once. The accept
    /// loop closes the 65th concurrent connection without sending a response.
    /// </summary>
    public const int MaxOpenConnections = 64;
    /// <summary>
    /// Upper bound for the timeoutMs query of a /state long poll, and its value when the query
    /// omits timeoutMs.
    /// </summary>
    public const int MaxTimeoutMs = 15_000;
    /// <summary>
    /// When no /state request is parked, the most recent subscriber still counts toward demand
    /// until this long after its timestamp, so demand does not drop between one poll and the next.
    /// </summary>
    public static readonly TimeSpan SubscriberTtl = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Lives for one TCP connection across its keep-alive requests. It holds the resolved peer PID
    /// and the visibility last declared or derived on that connection.
    /// </summary>
    private sealed class ConnectionState
    {
        public int? PeerPid { get; init; }
        public SubscriberVisibility? Visibility { get; set; }
    }

    /// <summary>
    /// Hidden never counts toward demand. Legacy is used for callers that never declared
    /// visibility: they always count, and get 30 fps when in the foreground or OnStateChange
    /// otherwise. Foreground counts only while its peer is actually in the foreground.
    /// </summary>
    private enum SubscriberVisibilityKind
    {
        Hidden = 0,
        Legacy = 1,
        Foreground = 2,
    }

    /// <summary>
    /// Foreground clamps the rate into 1..30, so Foreground(0) gives 1 and Foreground(60) gives 30.
    /// Legacy carries a fixed 30.
    /// </summary>
    private readonly record struct SubscriberVisibility(SubscriberVisibilityKind Kind, int MaxFps)
    {
        public static readonly SubscriberVisibility Hidden = new(SubscriberVisibilityKind.Hidden, 0);
        public static readonly SubscriberVisibility Legacy = new(SubscriberVisibilityKind.Legacy, 30);

        public static SubscriberVisibility Foreground(int maxFps) =>
            new(SubscriberVisibilityKind.Foreground, Math.Clamp(maxFps, 1, 30));
    }

    /// <summary>
    /// Snapshot of the latest subscriber request. It keeps demand alive for SubscriberTtl after a
    /// poll returns and before the next one parks.
    /// </summary>
    private sealed record RecentSubscriber(
        DateTimeOffset At,
        SubscriberVisibility Visibility,
        int? PeerPid,
        PaneFormFactor FormFactor);

    /// <summary>
    /// Guards every mutable field below. Demand events are computed under it but dispatched only
    /// after it is released.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Parked /state long polls. While any exist they alone decide demand, and recentSubscriber is
    /// ignored.
    /// </summary>
    private readonly List<PollWaiter> waiters = [];
    /// <summary>
    /// Visibility declared per peer PID with the time it was declared. Other connections from the
    /// same process inherit it for PeerOverrideTtl, and SweepTtl removes entries older than that.
    /// </summary>
    private readonly Dictionary<int, (SubscriberVisibility Visibility, DateTimeOffset At)> peerVisibilityOverrides = [];
    /// <summary>
    /// Last values handed out by EmitDemandLocked, compared against so that unchanged demand raises
    /// no event.
    /// </summary>
    private PaneDemand lastReportedDemand = PaneDemand.None;
    private string hostState = "starting";
    private string checkSetupStatus = "ok";
    /// <summary>
    /// Advanced on every visible change of published state; clients send it back as afterSeq. A
    /// request with afterSeq 0 is always answered with a full snapshot.
    /// </summary>
    private ulong seq = 1;
    /// <summary>
    /// Advanced whenever the frame's identity changes (key, layout, mode, page or presented
    /// approvals). Input commands must quote the current value or they get 409.
    /// </summary>
    private ulong epoch = 1;
    private string? lastEpochKey = "";
    private string mode = "grid";
    private int page;
    private int pageCount = 1;
    private PaneLayoutDescriptor layout = PaneLayoutDescriptor.Create(PaneFormFactor.Keypad, 2);
    /// <summary>
    /// Per-key tiles. The Epoch slot holds the HashPixels value of the tile's pixels, not the frame
    /// epoch. LastSeq is the seq at which this tile's JPEG last changed or was marked for a full
    /// resend, which lets delta responses skip unchanged tiles.
    /// </summary>
    private readonly Dictionary<int, (ulong Epoch, int Width, int Height, byte[] Jpeg, ulong LastSeq)> tiles = [];
    /// <summary>
    /// Keys dropped from the grid and the seq at which they were dropped, so delta responses can
    /// list them in clearedTiles.
    /// </summary>
    private readonly Dictionary<int, ulong> removedAtSeq = [];
    private List<PaneFocusRect> rects = [];
    /// <summary>
    /// The single composited image used when focus geometry is published. Its Epoch slot holds the
    /// ComputeFocusHash value. It is null in grid mode.
    /// </summary>
    private (ulong Epoch, int Width, int Height, byte[] Jpeg, ulong LastSeq)? focusCanvas;
    /// <summary>
    /// These three are part of the frame identity compared in PublishFrame and are exposed together
    /// through CurrentFrameBinding.
    /// </summary>
    private PanePresentedApproval? presentedApproval;
    private PanePresentedApproval? presentedDenyApproval;
    private string? presentedQuestionRequestId;
    /// <summary>
    /// False until a frame is published in the ready state, and reset whenever the host leaves
    /// ready.
    /// </summary>
    private bool hasFrame;
    private TcpListener? listener;
    private CancellationTokenSource? lifetime;
    private Thread? acceptLoop;
    private System.Threading.Timer? ttlTimer;
    private System.Threading.Timer? foregroundTimer;
    /// <summary>
    /// Count of live connection threads, changed only with Interlocked.
    /// </summary>
    private int openConnections;
    private long jpegEncodes;
    /// <summary>
    /// Bearer token required on every request. It is null while stopped, so every request then gets
    /// 401.
    /// </summary>
    private string? token;
    private string? discoveryFile;
    private RecentSubscriber? recentSubscriber;
    /// <summary>
    /// Form factor most recently named by a /state or visibility request. It is used for demand
    /// when no subscriber supplies one.
    /// </summary>
    private PaneFormFactor requestedFormFactor;
    private int lastReportedSubscriberCount;
    private PaneFormFactor lastReportedFormFactor;
    private bool takeoverActive;
    private bool keypadConnected;
    private bool keypadReleased;
    private bool phoneEnabled;
    private bool phoneConnected;
    private int phoneCount;
    /// <summary>
    /// A client whose afterSeq is below this value gets a full snapshot, because tile history
    /// before this seq has been discarded.
    /// </summary>
    private ulong fullSnapshotSeq;

    /// <summary>
    /// Time allowed from a request's first byte until its head is parsed.
    /// </summary>
    public static readonly TimeSpan HeadDeadline = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Time allowed from a request's first byte until its body is complete.
    /// </summary>
    public static readonly TimeSpan RequestDeadline = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Send timeout applied to every response write.
    /// </summary>
    public static readonly TimeSpan WriteDeadline = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan PeerOverrideTtl = TimeSpan.FromSeconds(60);
    /// <summary>
    /// While any counted subscriber has a peer PID, demand is re-evaluated at this interval so that
    /// focus changes reach the events.
    /// </summary>
    private static readonly TimeSpan ForegroundPollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Demand change captured under the lock and dispatched after it is released.
    /// </summary>
    private readonly record struct DemandNotification(
        int Count,
        PaneDemand Demand,
        PaneFormFactor Factor,
        bool ImmediateFrame);

    /// <summary>Raised on a demand change with the active subscriber count and form factor.</summary>
    public event Action<int, PaneFormFactor>? DemandChanged;

    /// <summary>Priority-aware demand edge. ImmediateFrame asks for one current frame to be published
    /// right away.</summary>
    public event Action<int, PaneDemand, PaneFormFactor, bool>? DemandModeChanged;

    /// <summary>
    /// Called on the connection thread without the lock held. While it is null, valid input
    /// requests get 503.
    /// </summary>
    public Func<PaneInputCommand, PaneInputResult>? OnInput { get; set; }

    /// <summary>Resolves the connecting endpoint to its owning local PID (default: Windows TCP-PID table).
    /// Tests inject deterministic values here.</summary>
    public Func<IPEndPoint, IPEndPoint, int?>? ResolvePeerPid { get; set; }

    /// <summary>True iff the OS foreground window belongs to this peer PID (default: GetForegroundWindow +
    /// visibility/minimized checks + process-tree walk). Tests inject a stub.</summary>
    public Func<int, bool>? IsPeerForeground { get; set; }
    /// <summary>
    /// Null while the host is stopped.
    /// </summary>
    public int? Port { get; private set; }
    /// <summary>
    /// Recomputed on every read, which can call the foreground check while holding the lock.
    /// </summary>
    public int SubscriberCount { get { lock (gate) return EffectiveDemandLocked(DateTimeOffset.UtcNow).Count; } }
    public PaneDemand CurrentDemand { get { lock (gate) return EffectiveDemandLocked(DateTimeOffset.UtcNow).Demand; } }
    public bool IsTtlTimerRunning { get { lock (gate) return ttlTimer is not null; } }
    public bool IsForegroundTimerRunning { get { lock (gate) return foregroundTimer is not null; } }
    public long JpegEncodes => Interlocked.Read(ref jpegEncodes);
    public ulong CurrentSeq { get { lock (gate) return seq; } }
    public ulong CurrentEpoch { get { lock (gate) return epoch; } }

    /// <summary>
    /// Read under one lock so the epoch and the approvals always describe the same published frame.
    /// </summary>
    public (ulong Epoch, PanePresentedApproval? SafeApproval, PanePresentedApproval? DenyApproval, string? QuestionRequestId) CurrentFrameBinding
    {
        get { lock (gate) return (epoch, presentedApproval, presentedDenyApproval, presentedQuestionRequestId); }
    }

    /// <summary>
    /// Also the foreground timer's callback. It re-emits demand and stops any timers that are no
    /// longer needed.
    /// </summary>
    public void RefreshDemand()
    {
        DemandNotification? notification;
        lock (gate)
        {
            notification = EmitDemandLocked();
            StopTimersIfIdleLocked(DateTimeOffset.UtcNow);
        }
        DispatchDemand(notification);
    }

    /// <returns>The bound loopback port.</returns>
    public int Start(string? discoveryPath = null, int port = 0, string? suppliedToken = null)
    {
        // A second Start while running returns the existing port and ignores its arguments. Port 0
        // lets the OS choose. If the discovery file cannot be written, the listener is stopped and
        // the exception propagates with no fields changed.
        lock (gate)
        {
            if (listener is not null) return Port!.Value;
            var generated = suppliedToken ?? PaneEndpointDiscovery.MakeToken();
            var l = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
            l.Start(MaxOpenConnections);
            var bound = ((IPEndPoint)l.LocalEndpoint).Port;
            try
            {
                // The discovery file gets the bound port and token before the host publishes its
                // own state.
                if (discoveryPath is not null) PaneEndpointDiscovery.Write(discoveryPath, bound, generated);
            }
            catch
            {
                l.Stop();
                throw;
            }

            // Fields are set only after the discovery file succeeded, so a failed Start leaves the
            // host stopped.
            listener = l;
            Port = bound;
            token = generated;
            discoveryFile = discoveryPath;
            lifetime = new CancellationTokenSource();
            var stopToken = lifetime.Token;
            // The thread captures this listener and cancellation token, so after Stop and a new
            // Start each accept loop keeps its own pair.
            acceptLoop = new Thread(() => AcceptLoop(l, stopToken))
            {
                IsBackground = true,
                Name = "Veltaro pane endpoint",
            };
            acceptLoop.Start();
            return bound;
        }
    }

    /// <summary>
    /// Under the lock it cancels the lifetime, stops the listener (which ends the blocking accept),
    /// disposes both timers and takes the parked requests. Outside the lock it raises the now-empty
    /// demand, releases each parked request, removes the discovery file under the token it wrote,
    /// and waits up to 2 s for the accept thread. A repeated call finds every field null and does
    /// little.
    /// </summary>
    public void Stop()
    {
        Thread? t;
        string? file;
        string? previousToken;
        List<PollWaiter> releasing;
        DemandNotification? notification;
        lock (gate)
        {
            file = discoveryFile;
            previousToken = token;
            discoveryFile = null;
            token = null;
            // Cancelling first makes parked requests' Signal.Wait throw
            // OperationCanceledException, so they close without writing.
            lifetime?.Cancel();
            listener?.Stop();
            listener = null;
            Port = null;
            ttlTimer?.Dispose();
            ttlTimer = null;
            foregroundTimer?.Dispose();
            foregroundTimer = null;
            t = acceptLoop;
            acceptLoop = null;
            releasing = [.. waiters];
            waiters.Clear();
            recentSubscriber = null;
            peerVisibilityOverrides.Clear();
            // With no waiters and no recent subscriber, demand computes to a count of 0 and no
            // activity, so listeners see demand end.
            notification = EmitDemandLocked();
        }
        DispatchDemand(notification);
        // Release parked long-polls so their serving threads can finish.
        foreach (var w in releasing)
        {
            // A released request may already have disposed its signal in its own finally block.
            try { w.Signal.Set(); } catch (ObjectDisposedException) { }
        }

        if (file is not null && previousToken is not null) PaneEndpointDiscovery.Remove(file, previousToken);
        t?.Join(TimeSpan.FromSeconds(2));
    }

    public void Dispose() => Stop();

    /// <summary>
    /// The short overload keeps the current keypad, phone and setup-status fields as they are and
    /// changes only the host state and takeover flag.
    /// </summary>
    public void UpdateAvailability(PadHostStateKind state, bool takeover) =>
        UpdateAvailabilityCore(state, takeover, true, false, false, false, false, 0, "ok");

    /// <summary>
    /// phoneCount is clamped to at least 0 before it is compared or stored.
    /// </summary>
    public void UpdateAvailability(PadHostStateKind state, bool takeover,
        bool keypadConnected, bool phoneConnected, int phoneCount, bool phoneEnabled = false, bool keypadReleased = false,
        string checkSetupStatus = "ok") =>
        UpdateAvailabilityCore(state, takeover, false, keypadConnected, keypadReleased, phoneEnabled, phoneConnected,
            Math.Max(0, phoneCount), checkSetupStatus);

    private void UpdateAvailabilityCore(PadHostStateKind state, bool takeover, bool keepConnectivity,
        bool nextKeypad, bool nextKeypadReleased, bool nextPhoneEnabled, bool nextPhone, int nextPhoneCount, string nextCheckSetupStatus)
    {
        // Kinds not listed in StateWord become "starting".
        string nextState = StateWord(state);
        // A null or empty status is stored as "ok".
        string nextKeypadStatus = string.IsNullOrEmpty(nextCheckSetupStatus) ? "ok" : nextCheckSetupStatus;
        DemandNotification? notification = null;
        lock (gate)
        {
            bool nextPhoneConnectivity = keepConnectivity ? phoneConnected : nextPhone;
            bool nextPhoneEnabledValue = keepConnectivity ? phoneEnabled : nextPhoneEnabled;
            bool nextKeypadConnectivity = keepConnectivity ? keypadConnected : nextKeypad;
            // keypadReleased can be true only while the keypad is also reported connected.
            bool nextKeypadReleasedValue = keepConnectivity ? keypadReleased : nextKeypadConnectivity && nextKeypadReleased;
            int nextPhoneCountValue = keepConnectivity ? phoneCount : nextPhoneCount;
            string nextCheckSetupStatusValue = keepConnectivity ? checkSetupStatus : nextKeypadStatus;
            bool takeoverChanged = hostState != nextState || takeoverActive != takeover;
            bool connectivityChanged = keypadConnected != nextKeypadConnectivity
                || keypadReleased != nextKeypadReleasedValue
                || phoneEnabled != nextPhoneEnabledValue
                || phoneConnected != nextPhoneConnectivity
                || phoneCount != nextPhoneCountValue
                || !string.Equals(checkSetupStatus, nextCheckSetupStatusValue, StringComparison.Ordinal);
            // Unchanged input returns without advancing seq, so parked requests are not woken.
            if (!takeoverChanged && !connectivityChanged) return;
            hostState = nextState;
            takeoverActive = takeover;
            keypadConnected = nextKeypadConnectivity;
            keypadReleased = nextKeypadReleasedValue;
            phoneEnabled = nextPhoneEnabledValue;
            phoneConnected = nextPhoneConnectivity;
            phoneCount = nextPhoneCountValue;
            checkSetupStatus = nextCheckSetupStatusValue;
            // Leaving ready drops all frame content, advances seq and marks a full snapshot, so no
            // stale tiles leak into the next responses. Example: at seq 7 this sets seq and
            // fullSnapshotSeq to 8, and a request parked with afterSeq 7 is answered with an empty
            // full snapshot.
            if (nextState != "ready")
            {
                hasFrame = false;
                tiles.Clear();
                removedAtSeq.Clear();
                focusCanvas = null;
                rects = [];
                presentedApproval = null;
                presentedDenyApproval = null;
                presentedQuestionRequestId = null;
                seq++;
                fullSnapshotSeq = seq;
            }
            else if (hasFrame)
            {
                seq++;
            }
            notification = WakeWaitersLocked();
        }
        DispatchDemand(notification);
    }

    /// <summary>
    /// Ignored unless the host is ready. With focus geometry the keys are composited into one
    /// canvas that replaces all tiles. Without it, each key's JPEG is re-encoded only when its
    /// pixel hash or size changes. Nothing advances when the frame, takeover, rects and content are
    /// all unchanged and force is false. Otherwise seq advances; an identity change also advances
    /// the epoch and forces a full snapshot, and the header fields are stored before parked
    /// requests are woken.
    /// </summary>
    public void PublishFrame(string epochKey, string frameMode, int framePage, int framePageCount,
        bool takeover, PaneLayoutDescriptor frameLayout,
        IReadOnlyList<(int Key, int Width, int Height, int[] BgraTopDown)> keys, PadFocusGeometry? focusGeometry, IReadOnlyList<PaneFocusRect> focusRects,
        PanePresentedApproval? framePresentedApproval = null, PanePresentedApproval? framePresentedDenyApproval = null,
        string? framePresentedQuestionRequestId = null,
        bool force = false)
    {
        DemandNotification? notification = null;
        lock (gate)
        {
            if (hostState != "ready") return;

            // A null rect list is stored as an empty list.
            var nextRects = focusRects?.ToList() ?? [];
            // Any of these differences starts a new epoch. Earlier input is then rejected with
            // 409, and every client receives a full snapshot.
            bool frameEpochChanged = !hasFrame
                || lastEpochKey != epochKey
                || layout != frameLayout
                || mode != frameMode
                || page != framePage
                || pageCount != framePageCount
                || !Equals(presentedApproval, framePresentedApproval)
                || !Equals(presentedDenyApproval, framePresentedDenyApproval)
                || !string.Equals(presentedQuestionRequestId, framePresentedQuestionRequestId, StringComparison.Ordinal);
            bool takeoverChanged = takeoverActive != takeover;
            bool rectsChanged = !rects.SequenceEqual(nextRects);

            if (focusGeometry is not null)
            {
                // The hash covers the geometry and each region's key pixels, so an unchanged hash
                // and size mean the previous JPEG can be reused.
                var geomHash = ComputeFocusHash(focusGeometry, keys);
                bool canvasChanged = focusCanvas is null
                    || focusCanvas.Value.Epoch != geomHash
                    || focusCanvas.Value.Width != focusGeometry.Width
                    || focusCanvas.Value.Height != focusGeometry.Height;
                // tiles.Count == 0 is part of the early-exit test, so a switch from grid to focus
                // always continues and clears the old tiles.
                if (!force && !frameEpochChanged && !takeoverChanged && !rectsChanged && !canvasChanged && tiles.Count == 0) return;
                // The stored JPEG is reused when the canvas is unchanged, which avoids a fresh
                // encode.
                byte[]? canvasJpeg = canvasChanged ? CompositeFocusCanvasJpeg(focusGeometry, keys) : focusCanvas!.Value.Jpeg;
                seq++;
                if (frameEpochChanged)
                {
                    epoch++;
                    fullSnapshotSeq = seq;
                    removedAtSeq.Clear();
                }
                else
                {
                    if (force) fullSnapshotSeq = seq;
                    // Within the same epoch, every grid tile that was shown is recorded as removed
                    // at this seq, so delta clients drop it.
                    foreach (var removedKey in tiles.Keys) removedAtSeq[removedKey] = seq;
                }
                tiles.Clear();
                // LastSeq moves only on a new epoch, on force or on new canvas content. Example:
                // the canvas is stored at seq 5 and only the rects change at seq 6; a request with
                // afterSeq 5 then gets the hitboxes but no canvas image.
                focusCanvas = (geomHash, focusGeometry.Width, focusGeometry.Height, canvasJpeg!,
                    frameEpochChanged || force || canvasChanged ? seq : focusCanvas!.Value.LastSeq);
            }
            else
            {
                // Every key's pixels are hashed so they can be compared with the stored tiles.
                var nextKeys = new Dictionary<int, (ulong Sha, int Width, int Height, int[] Pixels)>(keys.Count);
                foreach (var entry in keys) nextKeys[entry.Key] = (HashPixels(entry.BgraTopDown, entry.Width, entry.Height), entry.Width, entry.Height, entry.BgraTopDown);

                var changedKeys = new List<int>();
                foreach (var (key, next) in nextKeys)
                {
                    // On an epoch change every key counts as changed.
                    if (frameEpochChanged || !tiles.TryGetValue(key, out var existing)
                        || existing.Epoch != next.Sha || existing.Width != next.Width || existing.Height != next.Height)
                        changedKeys.Add(key);
                }
                var removedKeys = tiles.Keys.Where(k => !nextKeys.ContainsKey(k)).ToList();
                // Leaving focus mode is itself a change that must be published.
                bool clearedFocus = focusCanvas is not null;

                if (!force && !frameEpochChanged && !takeoverChanged && !rectsChanged && !clearedFocus && changedKeys.Count == 0 && removedKeys.Count == 0) return;

                seq++;
                if (frameEpochChanged)
                {
                    epoch++;
                    fullSnapshotSeq = seq;
                    removedAtSeq.Clear();
                }
                else
                {
                    // Removed keys are stamped with this seq. Keys present again are taken out of
                    // removedAtSeq so they are not reported as cleared.
                    if (force) fullSnapshotSeq = seq;
                    foreach (var key in removedKeys) removedAtSeq[key] = seq;
                    foreach (var key in nextKeys.Keys) removedAtSeq.Remove(key);
                }
                var nextTiles = new Dictionary<int, (ulong, int, int, byte[], ulong)>(nextKeys.Count);
                foreach (var (key, next) in nextKeys)
                {
                    // An unchanged tile keeps its JPEG. Its LastSeq is refreshed only on a new
                    // epoch or force, so that it is resent in full.
                    if (tiles.TryGetValue(key, out var ex) && ex.Epoch == next.Sha && ex.Width == next.Width && ex.Height == next.Height)
                    {
                        nextTiles[key] = (ex.Epoch, ex.Width, ex.Height, ex.Jpeg, frameEpochChanged || force ? seq : ex.LastSeq);
                    }
                    else
                    {
                        // Only new or changed keys are encoded, and each encode is counted in
                        // jpegEncodes.
                        var jpeg = PhoneFrames.EncodeBgraJpeg(next.Pixels, next.Width, next.Height);
                        Interlocked.Increment(ref jpegEncodes);
                        nextTiles[key] = (next.Sha, next.Width, next.Height, jpeg, seq);
                    }
                }
                tiles.Clear();
                foreach (var (key, tile) in nextTiles) tiles[key] = tile;
                // Grid mode never keeps a focus canvas.
                focusCanvas = null;
            }

            lastEpochKey = epochKey;
            layout = frameLayout;
            mode = frameMode;
            page = framePage;
            pageCount = framePageCount;
            takeoverActive = takeover;
            rects = nextRects;
            presentedApproval = framePresentedApproval;
            presentedDenyApproval = framePresentedDenyApproval;
            presentedQuestionRequestId = framePresentedQuestionRequestId;
            hasFrame = true;
            // Parked requests are woken only after every header field is stored, so their
            // responses see the whole frame.
            notification = WakeWaitersLocked();
        }
        DispatchDemand(notification);
    }

    // FNV-1a over the raw BGRA ints. Deterministic and allocation-free.
    private static ulong HashPixels(int[] pixels, int width, int height)
    {
        // Width and height are mixed in before the pixels, so the same pixel array in a different
        // shape gives a different hash.
        ulong hash = 14695981039346656037;
        hash = (hash ^ (uint)width) * 1099511628211;
        hash = (hash ^ (uint)height) * 1099511628211;
        for (int i = 0; i < pixels.Length; i++)
            unchecked { hash = (hash ^ (uint)pixels[i]) * 1099511628211; }
        return hash;
    }

    // Hash covers the geometry and the key pixel data.
    private static ulong ComputeFocusHash(PadFocusGeometry geometry, IReadOnlyList<(int Key, int Width, int Height, int[] BgraTopDown)> keys)
    {
        // Regions are hashed in order, and a region with no matching key still contributes its
        // geometry. Duplicate Key values in keys make ToDictionary throw ArgumentException.
        ulong hash = 14695981039346656037;
        hash = (hash ^ (uint)geometry.Width) * 1099511628211;
        hash = (hash ^ (uint)geometry.Height) * 1099511628211;
        var keyByKey = keys.ToDictionary(k => k.Key);
        foreach (var region in geometry.Regions)
        {
            hash = (hash ^ (uint)region.Key) * 1099511628211;
            hash = (hash ^ (uint)region.X) * 1099511628211;
            hash = (hash ^ (uint)region.Y) * 1099511628211;
            hash = (hash ^ (uint)region.Width) * 1099511628211;
            hash = (hash ^ (uint)region.Height) * 1099511628211;
            if (keyByKey.TryGetValue(region.Key, out var k))
                hash = (hash ^ HashPixels(k.BgraTopDown, k.Width, k.Height)) * 1099511628211;
        }
        return hash;
    }

    // Compositor: stitch sourceWidth x sourceHeight key pixel arrays into a width x height canvas.
    // No resampling — clamp source copy dimensions to canvas bounds.
    private byte[] CompositeFocusCanvasJpeg(PadFocusGeometry geometry, IReadOnlyList<(int Key, int Width, int Height, int[] BgraTopDown)> keys)
    {
        // A zero or negative canvas size is treated as 1.
        int cw = Math.Max(1, geometry.Width);
        int ch = Math.Max(1, geometry.Height);
        var canvas = new int[cw * ch];
        // start with an opaque near-black background
        Array.Fill(canvas, unchecked((int)0xFF0C0A09));
        var keyByKey = keys.ToDictionary(k => k.Key);
        foreach (var region in geometry.Regions)
        {
            if (!keyByKey.TryGetValue(region.Key, out var data)) continue;
            // Copies are clipped at the canvas's right and bottom edges without scaling. Example:
            // with cw 100, region.X 80 and a 40-pixel-wide key, copyW is 20.
            int copyW = Math.Min(data.Width, Math.Max(0, cw - region.X));
            int copyH = Math.Min(data.Height, Math.Max(0, ch - region.Y));
            // Regions with a negative origin are skipped entirely rather than clipped. Each row is
            // copied from source stride data.Width into canvas stride cw.
            if (copyW <= 0 || copyH <= 0 || region.X < 0 || region.Y < 0) continue;
            for (int r = 0; r < copyH; r++)
                Array.Copy(data.BgraTopDown, r * data.Width, canvas, (region.Y + r) * cw + region.X, copyW);
        }
        // Counted here because this encode happens outside PublishFrame's tile loop.
        Interlocked.Increment(ref jpegEncodes);
        return PhoneFrames.EncodeBgraJpeg(canvas, cw, ch);
    }

    private static string StateWord(PadHostStateKind state) => state switch
    {
        PadHostStateKind.Ready => "ready",
        PadHostStateKind.Starting => "starting",
        PadHostStateKind.LicenseRequired => "licenseRequired",
        PadHostStateKind.BetaExpired => "betaExpired",
        _ => "starting",
    };

    /// <summary>
    /// Parked requests take precedence. Only when none are parked does the recent subscriber count,
    /// and only within SubscriberTtl. A subscriber without a peer PID is treated as foreground and
    /// needs no polling. The form factor comes from the last subscriber counted, falling back to
    /// requestedFormFactor. Example: a Legacy waiter in the background plus a Foreground 12 fps
    /// waiter in the foreground give count 2 and Live(12).
    /// </summary>
    private (int Count, PaneDemand Demand, PaneFormFactor Factor, bool NeedsForegroundPoll) EffectiveDemandLocked(DateTimeOffset now)
    {
        int activeCount = 0;
        int maxLiveFps = 0;
        bool hasOnStateChange = false;
        bool needsFgPoll = false;
        var factor = requestedFormFactor;
        // The foreground check runs while the lock is held, and by default it makes Win32 calls.
        var fgCheck = IsPeerForeground ?? DefaultIsPeerForeground;

        void Consider(SubscriberVisibility vis, int? peerPid, PaneFormFactor ff)
        {
            if (vis.Kind == SubscriberVisibilityKind.Hidden) return;
            // Any counted subscriber with a known PID needs periodic foreground rechecks, whether
            // or not it is in the foreground right now.
            if (peerPid is not null) needsFgPoll = true;
            bool fg = peerPid is null || fgCheck(peerPid.Value);
            switch (vis.Kind)
            {
                case SubscriberVisibilityKind.Legacy:
                    activeCount++;
                    factor = ff;
                    // A Legacy subscriber in the background still counts, but only asks for
                    // updates on state changes.
                    if (fg) maxLiveFps = Math.Max(maxLiveFps, 30);
                    else hasOnStateChange = true;
                    break;

                case SubscriberVisibilityKind.Foreground:
                    // A Foreground subscriber whose process is not in the foreground is not
                    // counted at all.
                    if (!fg) return;
                    activeCount++;
                    factor = ff;
                    maxLiveFps = Math.Max(maxLiveFps, Math.Clamp(vis.MaxFps, 1, 30));
                    break;
            }
        }

        if (waiters.Count > 0)
        {
            foreach (var w in waiters) Consider(w.Visibility, w.PeerPid, w.FormFactor);
        }
        else if (recentSubscriber is { } recent && now - recent.At < SubscriberTtl)
        {
            Consider(recent.Visibility, recent.PeerPid, recent.FormFactor);
        }

        // Live at the highest requested rate wins, then OnStateChange, then None.
        var demand = maxLiveFps > 0
            ? PaneDemand.Live(maxLiveFps)
            : hasOnStateChange ? PaneDemand.OnStateChange : PaneDemand.None;
        return (activeCount, demand, factor, needsFgPoll);
    }

    /// <summary>
    /// Starts the subscriber-TTL and foreground-refresh timers while requests are open or a peer override
    /// remains.
    /// </summary>
    private void EnsureTimersStartedLocked(DateTimeOffset now)
    {
        // No timers are created while the host is stopped.
        if (listener is null) return;
        // The TTL sweep runs every second while anything could still expire.
        if ((waiters.Count > 0 || recentSubscriber is not null || peerVisibilityOverrides.Count > 0) && ttlTimer is null)
            ttlTimer = new System.Threading.Timer(_ => SweepTtl(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        // The foreground poll is started or stopped to match whether any counted subscriber has a
        // peer PID.
        bool needsFgPoll = EffectiveDemandLocked(now).NeedsForegroundPoll;
        if (needsFgPoll && foregroundTimer is null)
        {
            foregroundTimer = new System.Threading.Timer(_ => RefreshDemand(),
                null, ForegroundPollInterval, ForegroundPollInterval);
        }
        else if (!needsFgPoll && foregroundTimer is not null)
        {
            foregroundTimer.Dispose();
            foregroundTimer = null;
        }
    }

    /// <summary>
    /// Each timer is disposed once nothing needs it, so an idle host runs no timers.
    /// </summary>
    private void StopTimersIfIdleLocked(DateTimeOffset now)
    {
        if (!EffectiveDemandLocked(now).NeedsForegroundPoll && foregroundTimer is not null)
        {
            foregroundTimer.Dispose();
            foregroundTimer = null;
        }
        if (waiters.Count == 0 && recentSubscriber is null && peerVisibilityOverrides.Count == 0 && ttlTimer is not null)
        {
            ttlTimer.Dispose();
            ttlTimer = null;
        }
    }

    /// <summary>
    /// Asks for an immediate frame when demand is active and either the caller forces it, demand
    /// crosses into Live, or demand goes from inactive to active. It returns null when nothing
    /// changed and no immediate frame is due. Example: going from Live(30) to Live(12) yields a
    /// notification with ImmediateFrame false.
    /// </summary>
    private DemandNotification? EmitDemandLocked(bool forceImmediate = false)
    {
        var now = DateTimeOffset.UtcNow;
        var (count, demand, factor, _) = EffectiveDemandLocked(now);
        bool crossesToLive =
            demand.Kind == PaneDemandKind.Live
            && lastReportedDemand.Kind != PaneDemandKind.Live;
        bool becomesActive = demand.IsActive && !lastReportedDemand.IsActive;
        var immediate = demand.IsActive && (forceImmediate || crossesToLive || becomesActive);

        // Reported values are updated only when a notification is returned, so the next call
        // compares against what listeners were actually told.
        if (!immediate && count == lastReportedSubscriberCount && demand == lastReportedDemand && factor == lastReportedFormFactor)
            return null;

        lastReportedSubscriberCount = count;
        lastReportedDemand = demand;
        lastReportedFormFactor = factor;
        return new DemandNotification(count, demand, factor, immediate);
    }

    /// <summary>
    /// Runs without the lock, so handlers may call back into the host. DemandModeChanged is raised
    /// before DemandChanged.
    /// </summary>
    private void DispatchDemand(DemandNotification? notif)
    {
        if (notif is not { } n) return;
        DemandModeChanged?.Invoke(n.Count, n.Demand, n.Factor, n.ImmediateFrame);
        DemandChanged?.Invoke(n.Count, n.Factor);
    }

    private void SweepTtl()
    {
        DemandNotification? notification = null;
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;

            // The recent subscriber expires only while nothing is parked, because parked requests
            // already define demand.
            if (waiters.Count == 0 && recentSubscriber is { } recentEntry && now - recentEntry.At >= SubscriberTtl)
                recentSubscriber = null;
            // Peer overrides older than PeerOverrideTtl are removed.
            if (peerVisibilityOverrides.Count > 0)
                foreach (var pid in peerVisibilityOverrides
                    .Where(kv => now - kv.Value.At >= PeerOverrideTtl)
                    .Select(kv => kv.Key).ToList())
                    peerVisibilityOverrides.Remove(pid);
            notification = EmitDemandLocked();
            StopTimersIfIdleLocked(now);
        }
        DispatchDemand(notification);
    }

    // Caller holds gate. Answers the parked waiters whose state has moved on.
    private DemandNotification? WakeWaitersLocked()
    {
        // Walks backwards so RemoveAt keeps the remaining indexes valid. Each response is built
        // under the lock, so it matches the state that woke it. Each woken request becomes the
        // recent subscriber, which keeps demand alive until its next poll parks.
        if (waiters.Count == 0) return null;
        var now = DateTimeOffset.UtcNow;

        for (int i = waiters.Count - 1; i >= 0; i--)
        {
            var w = waiters[i];
            // Outside ready, a request is answered when its view is stale: the state differs from
            // the one it parked under, it asked from 0, or seq has moved past its afterSeq. Hidden
            // requests are included.
            bool leaveReady = hostState != "ready"
                && (hostState != w.InitialHostState || w.AfterSeq == 0 || seq > w.AfterSeq);
            // In ready, only requests that are not Hidden are answered, and only once a frame
            // exists and is newer than afterSeq. A Hidden request stays parked until its timeout.
            bool deliverFrame = hostState == "ready" && w.Visibility.Kind != SubscriberVisibilityKind.Hidden
                && hasFrame && (w.AfterSeq == 0 || seq > w.AfterSeq);

            if (leaveReady || deliverFrame)
            {
                w.Response = BuildStateResponseLocked(w.AfterSeq);
                waiters.RemoveAt(i);
                recentSubscriber = new RecentSubscriber(now, w.Visibility, w.PeerPid, w.FormFactor);
                try { w.Signal.Set(); }
                catch (ObjectDisposedException) { }
            }
        }

        return EmitDemandLocked();
    }

    // Caller holds gate.
    private HttpResponse BuildStateResponseLocked(ulong afterSeq)
    {
        var tilesJson = new Dictionary<string, object?>();
        var clearedTiles = new List<int>();
        // Example: with fullSnapshotSeq 10, afterSeq 9 gets a full snapshot. With afterSeq 10 and
        // seq 12, only tiles whose LastSeq is above 10 are sent.
        bool fullSnapshot = afterSeq == 0 || afterSeq < fullSnapshotSeq;
        // Tiles are sent only in grid mode, while focusCanvas is null.
        if (hostState == "ready" && hasFrame && focusCanvas is null)
        {
            foreach (var (key, tile) in tiles)
                if (fullSnapshot || tile.LastSeq > afterSeq)
                    tilesJson[key.ToString()] = new { mime = "image/jpeg", data = Convert.ToBase64String(tile.Jpeg), width = tile.Width, height = tile.Height };
            // clearedTiles appear only in deltas, list only keys not currently present, and are
            // sorted so the output is stable.
            if (!fullSnapshot)
                foreach (var (key, removedSeq) in removedAtSeq)
                    if (removedSeq > afterSeq && !tiles.ContainsKey(key)) clearedTiles.Add(key);
            clearedTiles.Sort();
        }
        object? focusCanvasJson = null;
        var hitboxes = new List<object?>();
        // The canvas and the hitboxes are filled in only in focus mode while ready.
        if (hostState == "ready" && mode == "focus")
        {
            if (focusCanvas is { } fc && (fullSnapshot || fc.LastSeq > afterSeq))
                focusCanvasJson = new { mime = "image/jpeg", data = Convert.ToBase64String(fc.Jpeg), width = fc.Width, height = fc.Height };
            foreach (var r in rects)
                hitboxes.Add(new { id = r.Id, key = r.Key, role = r.Role, action = r.Action, label = r.Label, x = r.X, y = r.Y, w = r.W, h = r.H });
        }
        var payload = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["hostState"] = hostState,
            ["seq"] = seq,
            ["epoch"] = epoch,
            ["mode"] = mode,
            ["page"] = page,
            ["pageCount"] = pageCount,
            ["takeoverActive"] = takeoverActive,
            ["keypadConnected"] = keypadConnected,
            ["keypadReleased"] = keypadReleased,
            ["phoneEnabled"] = phoneEnabled,
            ["phoneConnected"] = phoneConnected,
            ["phoneCount"] = phoneCount,
            ["checkSetupStatus"] = checkSetupStatus,
            ["layout"] = new
            {
                formFactor = layout.FormFactor,
                columns = layout.Columns,
                tileWidth = layout.TileWidth,
                tileHeight = layout.TileHeight,
                hubWidth = layout.HubWidth,
                hubHeight = layout.HubHeight,
                gap = layout.Gap,
                backingScale = layout.BackingScale,
                focusCanvasWidth = layout.FocusCanvasWidth,
                focusCanvasHeight = layout.FocusCanvasHeight,
            },
            ["tiles"] = tilesJson,
            ["clearedTiles"] = clearedTiles,
        };
        if (hostState == "ready" && mode == "focus")
        {
            if (focusCanvasJson is not null) payload["focusCanvas"] = focusCanvasJson;
            payload["focusHitboxes"] = hitboxes;
            // In focus mode the hitboxes are also sent under the key "rects".
            payload["rects"] = hitboxes;
        }
        else
        {
            // Outside focus mode the canvas is explicitly null and the hitbox list is empty.
            payload["focusCanvas"] = null;
            payload["focusHitboxes"] = hitboxes;
        }

        return new HttpResponse(200, JsonSerializer.Serialize(payload));
    }

    /// <summary>
    /// Ends when the listener is stopped and accept throws. Each accepted connection gets its own
    /// background thread, whose finally block always disposes the client and gives back its slot in
    /// the count.
    /// </summary>
    private void AcceptLoop(TcpListener l, CancellationToken stopToken)
    {
        while (!stopToken.IsCancellationRequested)
        {
            TcpClient client;
            try { client = l.AcceptTcpClient(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }
            // Over capacity, the connection is closed without any response.
            if (Interlocked.Increment(ref openConnections) > MaxOpenConnections)
            {
                Interlocked.Decrement(ref openConnections);
                client.Dispose();
                continue;
            }

            var connection = new Thread(() =>
            {
                try { Serve(client, stopToken); }
                catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidOperationException) { }
                finally { client.Dispose(); Interlocked.Decrement(ref openConnections); }
            })
            { IsBackground = true, Name = "Veltaro pane connection" };
            connection.Start();
        }
    }

    /// <summary>
    /// Reads into a buffer that starts at 64 KiB and doubles, parses requests in a loop and answers
    /// each one in turn. Bytes left after a request stay at the front of the buffer for the next
    /// parse. If peer PID lookup fails, the PID stays null.
    /// </summary>
    private void Serve(TcpClient client, CancellationToken stopToken)
    {
        client.NoDelay = true;
        var socket = client.Client;
        int? peerPid = null;
        try
        {
            if (socket.RemoteEndPoint is IPEndPoint remote && socket.LocalEndPoint is IPEndPoint local)
                peerPid = (ResolvePeerPid ?? DefaultResolvePeerPid)(remote, local);
        }
        catch { }
        var conn = new ConnectionState { PeerPid = peerPid };
        byte[] raw = new byte[65_536];
        int rawLength = 0;
        var progress = new HttpParseProgress();
        var started = DateTime.UtcNow;

        while (!stopToken.IsCancellationRequested)
        {
            var parsed = HttpRequestParser.Parse(raw, rawLength, progress);
            if (parsed is HttpParseResult.Failure failure)
            {
                // A parse failure is answered with its status and the connection is closed.
                Send(socket, new HttpResponse(failure.Status, $$"""{"error":"{{failure.Reason}}"}"""), closeAfter: true);
                return;
            }
            if (parsed is HttpParseResult.Request complete)
            {
                int remaining = rawLength - complete.Consumed;
                if (remaining > 0) Buffer.BlockCopy(raw, complete.Consumed, raw, 0, remaining);
                rawLength = remaining;
                // A second request on a drained keep-alive socket must not inherit the prior body's
                // completion state (body equality, Content-Length re-send rejection).
                progress = new HttpParseProgress();
                started = DateTime.UtcNow;
                var request = complete.Value;
                var closeAfter = !request.KeepAlive;
                // A null response means the client is gone or the host is stopping, and nothing is
                // written.
                var response = HandleRequest(request, socket, conn, stopToken);
                if (response is null)
                {
                    // Client disconnected or host stopping: close without writing.
                    return;
                }
                Send(socket, response, closeAfter);
                if (closeAfter) return;
                continue;
            }

            // The deadline counts from the request's first byte: 2 s until the head is parsed, 5 s
            // until the whole request is in.
            var headRemaining = (progress.HeadComplete
                ? started + RequestDeadline
                : started + HeadDeadline) - DateTime.UtcNow;
            // An idle keep-alive connection may wait up to 30 s for its next request.
            if (rawLength == 0 && !progress.HeadComplete)
                headRemaining = TimeSpan.FromSeconds(30);
            // Once the deadline passes, the connection is closed without a response.
            if (headRemaining <= TimeSpan.Zero) return;
            if (rawLength == raw.Length)
            {
                // The buffer grows 65,536 → 131,072 → … → 2,097,152 → 4,194,304, and the 413 is
                // sent only when the 4,194,304-byte buffer is full.
                if (raw.Length >= 2_179_076)
                {
                    Send(socket, new HttpResponse(413, """{"error":"request too large"}"""), closeAfter: true);
                    return;
                }
                Array.Resize(ref raw, raw.Length * 2);
            }

            // The receive timeout is set to the time left. At least 1 ms is used because a timeout
            // of 0 would mean waiting forever.
            socket.ReceiveTimeout = Math.Max(1, (int)Math.Ceiling(headRemaining.TotalMilliseconds));
            int read;
            try { read = socket.Receive(raw, rawLength, raw.Length - rawLength, SocketFlags.None); }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut) { return; }
            // A read of 0 means the peer closed the connection.
            if (read == 0) return;
            // The keep-alive idle window closes on the next request's first byte, not on its head's.
            if (rawLength == 0) started = DateTime.UtcNow;
            rawLength += read;
        }
    }

    /// <summary>
    /// Matching ignores case. Only the exact loopback names are allowed, and a port suffix must be
    /// an integer from 1 to 65535, so "localhost:abc" and "localhost:0" are rejected.
    /// </summary>
    private static bool IsAllowedHostHeader(string? host)
    {
        if (string.IsNullOrEmpty(host)) return true; // absent Host header allowed
        var lower = host.ToLowerInvariant();
        if (lower == "localhost" || lower == "127.0.0.1" || lower == "[::1]") return true; // bare loopback
        if (lower.StartsWith("localhost:", StringComparison.Ordinal) ||
            lower.StartsWith("127.0.0.1:", StringComparison.Ordinal) ||
            lower.StartsWith("[::1]:", StringComparison.Ordinal))
        {
            var portPart = lower[(lower.LastIndexOf(':') + 1)..];
            return int.TryParse(portPart, out var p) && p > 0 && p <= 65535;
        }
        return false;
    }

    /// <summary>
    /// Matching is case-sensitive. Unknown strings map to -1, and the result is accepted only when
    /// Enum.IsDefined holds for it.
    /// </summary>
    private static bool TryParseFormFactor(string raw, out PaneFormFactor factor)
    {
        factor = raw switch
        {
            "auto" => PaneFormFactor.Auto,
            "keypad" => PaneFormFactor.Keypad,
            "portrait" => PaneFormFactor.Portrait,
            "landscape" => PaneFormFactor.Landscape,
            "list" => PaneFormFactor.List,
            _ => (PaneFormFactor)(-1)
        };
        return Enum.IsDefined(factor);
    }

    // Returns null only when a parked /state request ends without a response (client gone or host
    // stopping) — the caller must close without writing.
    private HttpResponse? HandleRequest(HttpRequest req, Socket socket, ConnectionState conn, CancellationToken stopToken)
    {
        // 1. Origin check — first, unconditional: a browser page is always rejected.
        if (req.Headers.ContainsKey("origin"))
            return new HttpResponse(403, """{"error":"forbidden_origin"}""");

        // 2. Host-header allowlist — defence-in-depth against DNS rebinding.
        if (req.Headers.TryGetValue("host", out var hostHeader) && !IsAllowedHostHeader(hostHeader))
            return new HttpResponse(400, """{"error":"bad_host"}""");

        // 3. Bearer token check.
        string? currentToken;
        // The token is read under the lock. After Stop it is null, and every request gets 401.
        lock (gate) currentToken = token;
        var authHeader = req.Headers.GetValueOrDefault("authorization");
        // The scheme prefix is matched without regard to case. The token itself is compared by
        // PaneEndpointDiscovery.TokenMatches.
        if (currentToken is null || authHeader is null ||
            !authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ||
            !PaneEndpointDiscovery.TokenMatches(authHeader["Bearer ".Length..], currentToken))
            return new HttpResponse(401, """{"error":"unauthorized"}""");

        switch (req.Path)
        {
            case "/v1/pane/state" when req.Method == "GET":
                return HandleState(req, socket, conn, stopToken);

            case "/v1/pane/input" when req.Method == "POST":
                return HandleInput(req);

            case "/v1/pane/visibility" when req.Method == "POST":
                return HandleVisibility(req, conn);

            // Clears this connection's visibility and its process's override. The recent
            // subscriber is dropped only when nothing is parked, so demand can end at once. The
            // reply is 204.
            case "/v1/pane/unsubscribe" when req.Method == "POST":
                DemandNotification? unsubscribeNotification;
                lock (gate)
                {
                    conn.Visibility = null;
                    if (conn.PeerPid is int unsubscribePid)
                        peerVisibilityOverrides.Remove(unsubscribePid);
                    if (waiters.Count == 0) recentSubscriber = null;
                    unsubscribeNotification = EmitDemandLocked();
                    StopTimersIfIdleLocked(DateTimeOffset.UtcNow);
                }
                DispatchDemand(unsubscribeNotification);
                return new HttpResponse(204, "");

            // A known path with the wrong method gets 405. Every other path gets NotFound.
            case "/v1/pane/state" or "/v1/pane/input" or "/v1/pane/visibility" or "/v1/pane/unsubscribe":
                return new HttpResponse(405, """{"error":"method not allowed"}""");

            default:
                return HttpResponse.NotFound;
        }
    }

    /// <summary>
    /// Expects a JSON object with a boolean visible, an optional fps or maxFps (fps wins when both
    /// are present) and an optional formFactor. A visible connection with a peer PID also retargets
    /// that process's parked polls.
    /// </summary>
    private HttpResponse? HandleVisibility(HttpRequest req, ConnectionState conn)
    {
        bool visible;
        int maxFps = 30;
        PaneFormFactor? nextForeignForm = null;
        try
        {
            using var doc = JsonDocument.Parse(req.Body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return new HttpResponse(400, """{"error":"invalid_visibility"}""");
            if (!root.TryGetProperty("visible", out var visibleValue) ||
                visibleValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return new HttpResponse(400, """{"error":"invalid_visibility"}""");
            visible = visibleValue.GetBoolean();
            // The rate must be an integer of at least 1, and values above 30 are capped. When
            // neither field is present, fpsValue is undefined and 30 is kept. Example:
            // {"visible":true,"fps":60} becomes Foreground(30), while fps 0 or 2.5 gets 400.
            if ((root.TryGetProperty("fps", out var fpsValue) || root.TryGetProperty("maxFps", out fpsValue)) &&
                (fpsValue.ValueKind != JsonValueKind.Number || !fpsValue.TryGetInt32(out var rawFps) || rawFps < 1))
                return new HttpResponse(400, """{"error":"invalid_fps"}""");
            else if (fpsValue.ValueKind == JsonValueKind.Number) maxFps = Math.Min(30, fpsValue.GetInt32());
            if (root.TryGetProperty("formFactor", out var factorValue))
            {
                if (factorValue.ValueKind != JsonValueKind.String ||
                    !TryParseFormFactor(factorValue.GetString()!, out var parsed))
                    return new HttpResponse(400, """{"error":"invalid_formFactor"}""");
                nextForeignForm = parsed;
            }
        }
        catch (JsonException)
        {
            return new HttpResponse(400, """{"error":"invalid_visibility"}""");
        }

        // With visible false the connection is Hidden, whatever rate was sent.
        var visibility = visible
            ? SubscriberVisibility.Foreground(maxFps)
            : SubscriberVisibility.Hidden;
        var now = DateTimeOffset.UtcNow;
        DemandNotification? notification = null;
        lock (gate)
        {
            bool wasLive = lastReportedDemand.Kind == PaneDemandKind.Live;
            conn.Visibility = visibility;
            if (nextForeignForm is { } next) requestedFormFactor = next;
            // The override and the rewrite of parked polls make visibility declared on one
            // connection apply to its process's other connections.
            if (conn.PeerPid is int pid)
            {
                peerVisibilityOverrides[pid] = (visibility, now);
                foreach (var w in waiters)
                    if (w.PeerPid == pid) { w.Visibility = visibility; if (nextForeignForm is { } rf) w.FormFactor = rf; }
            }
            recentSubscriber = new RecentSubscriber(now, visibility, conn.PeerPid, requestedFormFactor);
            EnsureTimersStartedLocked(now);
            // Becoming visible while demand is not already Live asks for a frame right away.
            notification = EmitDemandLocked(forceImmediate: visible && !wasLive);
            StopTimersIfIdleLocked(now);
        }
        DispatchDemand(notification);
        return new HttpResponse(204, "");
    }

    /// <summary>
    /// Reads afterSeq, timeoutMs (0 to 15000, where 0 means do not wait), formFactor, fps or
    /// maxFps, and visible from the query. It then either answers at once or parks a waiter and
    /// waits for it in 100 ms slices. Any exit path removes the waiter and re-emits demand.
    /// </summary>
    private HttpResponse? HandleState(HttpRequest req, Socket socket, ConnectionState conn, CancellationToken stopToken)
    {
        var query = ParseQuery(req.Query);
        ulong afterSeq = 0;
        if (query.TryGetValue("afterSeq", out var rawAfter) && !ulong.TryParse(rawAfter, out afterSeq))
            return new HttpResponse(400, """{"error":"invalid_afterSeq"}""");
        int timeoutMs = MaxTimeoutMs;
        if (query.TryGetValue("timeoutMs", out var rawTimeout))
        {
            if (!int.TryParse(rawTimeout, out var parsedTimeout) || parsedTimeout < 0)
                return new HttpResponse(400, """{"error":"invalid_timeoutMs"}""");
            timeoutMs = Math.Min(MaxTimeoutMs, parsedTimeout);
        }
        var factor = PaneFormFactor.Auto;
        if (query.TryGetValue("formFactor", out var rawFormFactor) && !TryParseFormFactor(rawFormFactor, out factor))
            return new HttpResponse(400, """{"error":"invalid_formFactor"}""");

        int declaredMaxFps = 30;
        bool hasDeclaredMaxFps = false;
        // Rates are parsed with NumberStyles.None, so forms such as "+5" or " 5" are rejected,
        // while afterSeq and timeoutMs use default integer parsing.
        if (query.TryGetValue("fps", out var rawFps) || query.TryGetValue("maxFps", out rawFps))
        {
            if (!int.TryParse(rawFps, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedFps) || parsedFps < 1)
                return new HttpResponse(400, """{"error":"invalid_fps"}""");
            declaredMaxFps = Math.Min(30, parsedFps);
            hasDeclaredMaxFps = true;
        }

        // An explicit `visible` is authoritative for this connection and its peer PID; callers that omit
        // it keep their stored or inherited visibility, falling back to Legacy.
        SubscriberVisibility? declaredVisibility = null;
        if (query.TryGetValue("visible", out var rawVisible))
        {
            // The visible value is matched without regard to case: 1 or true, 0 or false.
            declaredVisibility = rawVisible.ToLowerInvariant() switch
            {
                "1" or "true" => SubscriberVisibility.Foreground(declaredMaxFps),
                "0" or "false" => SubscriberVisibility.Hidden,
                _ => null,
            };
            if (declaredVisibility is null)
                return new HttpResponse(400, """{"error":"invalid_visible"}""");
        }

        DemandNotification? wakeNotification = null;
        DemandNotification? recordNotification = null;
        HttpResponse? immediate = null;
        PollWaiter? waiter = null;
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            bool wasLive = lastReportedDemand.Kind == PaneDemandKind.Live;
            SubscriberVisibility effective;
            if (declaredVisibility is { } declared)
            {
                effective = declared;
                if (conn.PeerPid is int declaredPid)
                {
                    // An explicit declaration also becomes the process's override and retargets
                    // that process's parked polls.
                    peerVisibilityOverrides[declaredPid] = (declared, now);
                    foreach (var existingWaiter in waiters)
                        if (existingWaiter.PeerPid == declaredPid) existingWaiter.Visibility = declared;
                }
            }
            else
            {
                // The order is: this connection's stored visibility, then the process's override
                // if it is under 60 s old, then Legacy. A Foreground value picks up a newly given
                // rate. Example: another connection of the same process declared visible at 10 fps
                // 5 s ago and this request sends fps=20, so the result is Foreground(20).
                effective = conn.Visibility is { } stored
                    ? (hasDeclaredMaxFps && stored.Kind == SubscriberVisibilityKind.Foreground
                        ? SubscriberVisibility.Foreground(declaredMaxFps) : stored)
                    : conn.PeerPid is int pid && peerVisibilityOverrides.TryGetValue(pid, out var inherited)
                        && now - inherited.At < PeerOverrideTtl
                        ? (hasDeclaredMaxFps && inherited.Visibility.Kind == SubscriberVisibilityKind.Foreground
                            ? SubscriberVisibility.Foreground(declaredMaxFps) : inherited.Visibility)
                    : SubscriberVisibility.Legacy;
            }
            conn.Visibility = effective;
            // Every /state call replaces requestedFormFactor, with Auto when the query omits it.
            requestedFormFactor = factor;
            recentSubscriber = new RecentSubscriber(now, effective, conn.PeerPid, factor);
            EnsureTimersStartedLocked(now);
            recordNotification = EmitDemandLocked(
                forceImmediate: declaredVisibility is { Kind: SubscriberVisibilityKind.Foreground } && !wasLive);

            // Outside ready, a request with afterSeq 0 or a stale afterSeq is answered at once
            // even when Hidden. Otherwise it parks, even with timeoutMs 0, and the wait loop
            // returns 204 on its first pass.
            if (hostState != "ready")
            {
                if (afterSeq == 0 || seq == 0 || seq > afterSeq)
                    immediate = BuildStateResponseLocked(afterSeq);
            }
            else if (effective.Kind != SubscriberVisibilityKind.Hidden && hasFrame && (afterSeq == 0 || seq > afterSeq))
            {
                immediate = BuildStateResponseLocked(afterSeq);
            }
            else if (timeoutMs == 0)
            {
                // In ready with timeoutMs 0 and nothing new, the reply is 204 without parking.
                immediate = new HttpResponse(204, "");
            }

            if (immediate is not null)
            {
                StopTimersIfIdleLocked(now);
            }
            else
            {
                waiter = new PollWaiter
                {
                    AfterSeq = afterSeq,
                    InitialHostState = hostState,
                    Visibility = effective,
                    PeerPid = conn.PeerPid,
                    FormFactor = factor,
                    Connection = conn,
                };
                waiters.Add(waiter);
                EnsureTimersStartedLocked(now);
                // Adding a waiter can change demand, since parked requests now take precedence
                // over the recent subscriber.
                wakeNotification = EmitDemandLocked();
            }
        }

        // DemandNotification dispatch and the park happen outside the gate.
        DispatchDemand(recordNotification);
        DispatchDemand(wakeNotification);

        if (immediate is not null) return immediate;

        try
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                var remaining = deadline - DateTime.UtcNow;
                // On timeout the waiter becomes the recent subscriber, so demand lasts through the
                // TTL. Its Response is still used if a wake set it just before removal, which is
                // why the 204 is only a fallback.
                if (remaining <= TimeSpan.Zero)
                {
                    DemandNotification? timeoutNotification;
                    lock (gate)
                    {
                        var parkedLeaveAt = DateTimeOffset.UtcNow;
                        waiters.Remove(waiter!);
                        recentSubscriber = new RecentSubscriber(parkedLeaveAt, waiter!.Visibility, waiter.PeerPid, waiter.FormFactor);
                        timeoutNotification = EmitDemandLocked();
                        StopTimersIfIdleLocked(parkedLeaveAt);
                    }
                    DispatchDemand(timeoutNotification);
                    return waiter!.Response ?? new HttpResponse(204, "");
                }

                var slice = (int)Math.Min(100, Math.Ceiling(remaining.TotalMilliseconds));
                // Throws OperationCanceledException once Stop cancels the lifetime token.
                if (waiter!.Signal.Wait(slice, stopToken))
                {
                    return waiter.Response ?? new HttpResponse(204, "");
                }

                try
                {
                    // A socket that is readable with no bytes available means the peer closed.
                    // Pipelined bytes keep Available above 0, so they are not mistaken for a
                    // close.
                    if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
                    {
                        DemandNotification? disconnectNotification;
                        lock (gate)
                        {
                            waiters.Remove(waiter!);
                            // The recent subscriber is dropped only when no other request is
                            // parked, so a disconnect ends demand at once instead of after the
                            // TTL.
                            if (waiters.Count == 0) recentSubscriber = null;
                            disconnectNotification = EmitDemandLocked();
                            StopTimersIfIdleLocked(DateTimeOffset.UtcNow);
                        }
                        DispatchDemand(disconnectNotification);
                        return null;
                    }
                }
                catch (SocketException)
                {
                    DemandNotification? errorNotification;
                    lock (gate)
                    {
                        waiters.Remove(waiter!);
                        if (waiters.Count == 0) recentSubscriber = null;
                        errorNotification = EmitDemandLocked();
                        StopTimersIfIdleLocked(DateTimeOffset.UtcNow);
                    }
                    DispatchDemand(errorNotification);
                    return null;
                }
            }
        }
        catch (OperationCanceledException)
        {
            DemandNotification? stopNotification;
            lock (gate)
            {
                waiters.Remove(waiter!);
                stopNotification = EmitDemandLocked();
                StopTimersIfIdleLocked(DateTimeOffset.UtcNow);
            }
            DispatchDemand(stopNotification);
            // Host stopping: response intentionally dropped.
            return null;
        }
        finally
        {
            // Disposed on every exit. Stop and WakeWaitersLocked catch ObjectDisposedException for
            // this reason.
            waiter!.Signal.Dispose();
        }
    }

    /// <summary>
    /// The order is: not ready gives 403 with the host state, a body that does not parse gives 400,
    /// a wrong epoch gives 409 with the current epoch, no handler gives 503. Otherwise the
    /// handler's status and body are returned as they are.
    /// </summary>
    private HttpResponse HandleInput(HttpRequest req)
    {
        ulong currentEpoch;
        lock (gate)
        {
            if (hostState != "ready")
                return new HttpResponse(403, $$"""{"error":"host_not_ready","hostState":"{{hostState}}"}""");
            currentEpoch = epoch;
        }

        var command = ParseInputCommand(req.Body);
        if (command is null) return new HttpResponse(400, """{"error":"invalid_input"}""");
        if (command.Epoch != currentEpoch)
            return new HttpResponse(409, $$"""{"error":"stale_epoch","epoch":{{currentEpoch}}}""");
        var handler = OnInput;
        if (handler is null) return new HttpResponse(503, """{"error":"unavailable"}""");
        var result = handler(command);
        return new HttpResponse(result.Status, result.Body);
    }

    /// <summary>
    /// Needs a uint64 epoch and one of six kind strings. event is optional, defaults to tap and
    /// also allows longPress. key needs an integer from 0 to HardwareKeyCount - 1, focusTap needs
    /// finite x and y in [0, 1], and openSettings needs one of three target strings. Example:
    /// {"epoch":3,"kind":"key","key":5} gives a Key command for key 5 with a tap.
    /// </summary>
    private static PaneInputCommand? ParseInputCommand(byte[] body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Root must be a JSON object: bare scalars are invalid_input.
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("epoch", out var epochValue) ||
                epochValue.ValueKind != JsonValueKind.Number || !epochValue.TryGetUInt64(out var epoch)) return null;
            if (!root.TryGetProperty("kind", out var kindValue) || kindValue.ValueKind != JsonValueKind.String)
                return null;
            var kindName = kindValue.GetString();
            var kind = kindName switch
            {
                "key" => PaneInputKind.Key,
                "pagePrev" => PaneInputKind.PagePrev,
                "pageNext" => PaneInputKind.PageNext,
                "focusTap" => PaneInputKind.FocusTap,
                "back" => PaneInputKind.Back,
                "openSettings" => PaneInputKind.OpenSettings,
                _ => (PaneInputKind?)null
            };
            if (kind is null) return null;
            var inputEvent = PaneInputEvent.Tap;
            if (root.TryGetProperty("event", out var eventValue))
            {
                // kindName is reused here for the event string and later for the settings target.
                if (eventValue.ValueKind != JsonValueKind.String || (kindName = eventValue.GetString()) is null) return null;
                inputEvent = kindName switch { "tap" => PaneInputEvent.Tap, "longPress" => PaneInputEvent.LongPress, _ => (PaneInputEvent)(-1) };
                if (!Enum.IsDefined(inputEvent)) return null;
            }
            return kind.Value switch
            {
                PaneInputKind.Key => root.TryGetProperty("key", out var keyValue) && keyValue.ValueKind == JsonValueKind.Number
                    && keyValue.TryGetInt32(out var key) && key is >= 0 and <= PadGridLayout.HardwareKeyCount - 1
                    ? new PaneInputCommand(epoch, kind.Value, key, InputEvent: inputEvent)
                    : null,
                PaneInputKind.FocusTap => root.TryGetProperty("x", out var xValue) &&
                    xValue.ValueKind == JsonValueKind.Number && xValue.TryGetDouble(out var x) &&
                    double.IsFinite(x) && x is >= 0 and <= 1 &&
                    root.TryGetProperty("y", out var yValue) &&
                    yValue.ValueKind == JsonValueKind.Number && yValue.TryGetDouble(out var yc) &&
                    double.IsFinite(yc) && yc is >= 0 and <= 1
                    ? new PaneInputCommand(epoch, kind.Value, InputEvent: inputEvent, NormalizedX: x, NormalizedY: yc)
                    : null,
                PaneInputKind.OpenSettings => root.TryGetProperty("target", out var t) && t.ValueKind == JsonValueKind.String &&
                    (kindName = t.GetString()) is "keypad" or "phone" or "checkSetup"
                    ? new PaneInputCommand(epoch, kind.Value, InputEvent: inputEvent, SettingsTarget: kindName)
                    : null,
                _ => new PaneInputCommand(epoch, kind.Value, InputEvent: inputEvent),
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Splits on '&amp;' and unescapes names and values. A part without '=' gets an empty value, a
    /// repeated name keeps its last value, and '+' is not turned into a space.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(query)) return map;
        foreach (var part in query.Split('&'))
        {
            int i = part.IndexOf('=');
            if (i < 0) map[Uri.UnescapeDataString(part)] = "";
            else map[Uri.UnescapeDataString(part[..i])] = Uri.UnescapeDataString(part[(i + 1)..]);
        }
        return map;
    }

    /// <summary>
    /// Blocks until every byte is written. A reader that stalls past WriteDeadline makes Send throw
    /// SocketException, which the connection thread catches before closing.
    /// </summary>
    private static void Send(Socket socket, HttpResponse response, bool closeAfter)
    {
        socket.SendTimeout = (int)WriteDeadline.TotalMilliseconds;
        var bytes = response.Serialized(closeAfter);
        int sent = 0;
        while (sent < bytes.Length) sent += socket.Send(bytes, sent, bytes.Length - sent, SocketFlags.None);
    }

    /// <summary>
    /// Pure decision: a subscriber is "foreground" iff its owning GUI PID is the OS foreground
    /// window's process (or shares its parent chain) AND that window is visible and not minimized.
    ///
    /// Injectable via IProcessTree, top-level windows, and foreground state so tests pin behaviour without
    /// touching the desktop.
    /// </summary>
    public static bool EvaluatePeerForeground(
        int peerPid,
        IProcessTree tree,
        IReadOnlyList<WindowInfo> topLevelWindows,
        int? foregroundPid,
        bool foregroundVisibleAndNotMinimized)
    {
        // A PID that cannot be resolved, or one with no GUI-owning ancestor, counts as foreground.
        // Example: peer 500 whose parent 400 owns a top-level window, while the foreground window
        // belongs to 400, gives true.
        if (peerPid <= 0) return true; // not resolvable
        var guiPids = new HashSet<int>();
        foreach (var w in topLevelWindows) if (w.Pid > 0) guiPids.Add(w.Pid);
        var owningGuiPid = FindOwningGuiPid(peerPid, tree, guiPids);
        if (owningGuiPid is null) return true;
        // A hidden or minimised foreground window, or one without a PID, counts as not foreground.
        if (!foregroundVisibleAndNotMinimized) return false;
        if (foregroundPid is not int fg || fg <= 0) return false;
        if (fg == owningGuiPid.Value) return true;
        // A peer that shares the same parent chain as fg is in scope too.
        return IsSameOrAncestor(fg, owningGuiPid.Value, tree) || IsSameOrAncestor(owningGuiPid.Value, fg, tree);
    }

    // Walk child→parent from pid until we hit a PID present in guiPids (or a chain end).
    private static int? FindOwningGuiPid(int pid, IProcessTree tree, HashSet<int> guiPids)
    {
        // Follows at most 20 parents. It stops with null on a cycle, on an unknown parent, or when
        // the parent is PID 1 or lower.
        int p = pid;
        var seen = new HashSet<int>();
        for (int i = 0; i < 20 && p > 1; i++)
        {
            if (!seen.Add(p)) return null;
            if (guiPids.Contains(p)) return p;
            var parent = tree.ParentOf(p);
            if (parent is null) return null;
            if (parent.Value <= 1) return null;
            p = parent.Value;
        }
        return null;
    }

    // Returns true iff `candidateAncestorPid` equals `childPid` or is strictly on childPid's parent chain.
    private static bool IsSameOrAncestor(int childPid, int candidateAncestorPid, IProcessTree tree)
    {
        // Uses the same 20-step, cycle-checked walk as FindOwningGuiPid and returns false when the
        // chain ends.
        int p = childPid;
        var seen = new HashSet<int>();
        for (int i = 0; i < 20 && p > 1; i++)
        {
            if (!seen.Add(p)) break;
            if (p == candidateAncestorPid) return true;
            var parent = tree.ParentOf(p);
            if (parent is null) break;
            if (parent.Value <= 1) break;
            p = parent.Value;
        }
        return false;
    }

    private static int? DefaultResolvePeerPid(IPEndPoint remote, IPEndPoint local)
    {
        // Works only on Windows with IPv4 ends; anything else returns null. It looks for the
        // client socket's own row, whose local end is the server's remote end, and returns the
        // process that owns it. Any exception also returns null.
        if (!OperatingSystem.IsWindows()) return null;
        if (remote.AddressFamily != AddressFamily.InterNetwork || local.AddressFamily != AddressFamily.InterNetwork) return null;
        try
        {
            // GetAddressBytes gives network byte order, and reading those bytes with BitConverter
            // gives the same layout the table uses for its addresses.
            uint remoteBe = BitConverter.ToUInt32(remote.Address.GetAddressBytes(), 0);
            uint localBe  = BitConverter.ToUInt32(local.Address.GetAddressBytes(), 0);
            int remotePort = remote.Port, localPort = local.Port;
            int size = 0;
            // The first call, with no buffer, only learns the size the table needs.
            uint rc = PeerNative.GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 5, 0);
            if (rc != 122 /*ERROR_INSUFFICIENT_BUFFER*/ && rc != 0) return null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var buf = Marshal.AllocHGlobal(Math.Max(size, 64));
                try
                {
                    rc = PeerNative.GetExtendedTcpTable(buf, ref size, false, 2, 5, 0);
                    // If the table grew between calls, the buffer is freed and allocated again
                    // with the new size, up to three times.
                    if (rc == 122) continue;
                    if (rc != 0) return null;
                    int numEntries = Marshal.ReadInt32(buf);
                    int rowSize = Marshal.SizeOf<PeerNative.MibTcpRowOwnerPid>();
                    var rows = buf + 4;
                    for (int i = 0; i < numEntries; i++)
                    {
                        var rowPtr = rows + i * rowSize;
                        var row = Marshal.PtrToStructure<PeerNative.MibTcpRowOwnerPid>(rowPtr);
                        // Ports sit in the low 16 bits in network byte order and are swapped here.
                        // Example: port 50000 (0xC350) is stored as 0x50C3.
                        int rowLocalPort  = ((int)row.dwLocalPort  & 0xFF) << 8 | ((int)row.dwLocalPort  >>> 8 & 0xFF);
                        int rowRemotePort = ((int)row.dwRemotePort & 0xFF) << 8 | ((int)row.dwRemotePort >>> 8 & 0xFF);
                        if (row.dwLocalAddr == remoteBe && rowLocalPort == remotePort &&
                            row.dwRemoteAddr == localBe  && rowRemotePort == localPort)
                            return (int)row.dwOwningPid;
                    }
                    return null;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
        }
        catch { }
        return null;
    }

    private static bool DefaultIsPeerForeground(int peerPid)
    {
        // Off Windows, and on any exception, the peer counts as foreground.
        if (!OperatingSystem.IsWindows()) return true;
        try
        {
            var hwnd = PeerNative.GetForegroundWindow();
            int? fgPid = null;
            bool visibleNotMinimized = false;
            if (hwnd != 0)
            {
                PeerNative.GetWindowThreadProcessId(hwnd, out uint fgProcessId);
                fgPid = fgProcessId > 0 ? (int)fgProcessId : null;
                // The foreground window has to be both visible and not minimised for its process
                // to count.
                visibleNotMinimized = PeerNative.IsWindowVisible(hwnd) && !PeerNative.IsIconic(hwnd);
            }
            var tree = new Win32ProcessTree();
            var ops = new Win32WindowOps();
            var windows = ops.TopLevel();
            return EvaluatePeerForeground(peerPid, tree, windows, fgPid, visibleNotMinimized);
        }
        catch { return true; }
    }

    private static class PeerNative
    {
        /// <summary>
        /// Six 32-bit fields matching the row layout of the owner-PID table read above.
        /// </summary>
        public struct MibTcpRowOwnerPid
        {
            public uint dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid;
        }
        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, [MarshalAs(UnmanagedType.Bool)] bool bOrder, int ulAf, int tableClass, uint reserved);
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hwnd);
    }

    /// <summary>
    /// One parked /state request. Visibility and FormFactor can change while it is parked because
    /// of visibility declarations. Response is set under the lock before Signal is set. The owning
    /// request disposes Signal when it returns.
    /// </summary>
    private sealed class PollWaiter
    {
        public ulong AfterSeq { get; init; }
        public required string InitialHostState { get; init; }
        public SubscriberVisibility Visibility { get; set; }
        public int? PeerPid { get; init; }
        public PaneFormFactor FormFactor { get; set; }
        public ConnectionState? Connection { get; init; }
        public HttpResponse? Response { get; set; }
        public ManualResetEventSlim Signal { get; } = new();
    }
}

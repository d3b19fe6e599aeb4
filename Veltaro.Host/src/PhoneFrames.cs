/*
 * Turns pad layouts into encoded key images along two independent paths. Phone requests go through
 * Request, which hands at most one job at a time to a lazily started background thread; that
 * thread calls Render under renderGate. Render splits the demand for each tile layout into
 * keypad-grid keys, focus-layout regions or individually painted tiles, then passes each layout's
 * JPEG list to the publish callback. Popover requests are queued by RequestPopover or
 * RequestPopoverFocus and drained on a thread-pool task, which paints only the newest pending
 * request, under popoverGate, as opaque pixels and hands them to its deliver callback. Each path
 * keeps its own renderers cached by pixel size, and Dispose stops the worker before releasing
 * them.
 */
namespace Veltaro.Host;

using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Veltaro.PhonePad;
using Veltaro.Render;
using Veltaro.Render.Keypad;
using AgentPalettes = Veltaro.Render.AgentPalettes;
using Veltaro.Sessions;
using SkiaSharp;
using System.Linq;

/// Paints keys on a background worker for latest-pending PhonePad requests plus a
/// queued popover path. Keeps the rendered keypad JPEGs per key so unchanged keys
/// are not re-encoded.
public sealed class PhoneFrames : IDisposable {
    /// <summary>
    /// Guards the phone-path renderer caches, padJpeg, padExportJpeg, pendingJob and the worker
    /// flags. Render holds it for a whole pass, and Dispose takes it before releasing the
    /// renderers.
    /// </summary>
    private readonly object renderGate = new();
    /// <summary>
    /// Phone-path tile renderers, one per (width, height). PaintPixels creates each on first use
    /// and reuses it for later paints at that size; the hub dictionary below works the same way for
    /// hub keys.
    /// </summary>
    private readonly Dictionary<(int w, int h), TileRenderer> tiles = new();
    private readonly Dictionary<(int w, int h), HubRenderer> hubs = new();

    /// <summary>
    /// Guards the popover caches and the mirror renderer. Popover paints take only this lock, never
    /// renderGate, so they do not wait on a phone pass.
    /// </summary>
    private readonly object popoverGate = new();
    private readonly Dictionary<(int w, int h), TileRenderer> popoverTiles = new();
    private readonly Dictionary<(int w, int h), HubRenderer> popoverHubs = new();

    /// <summary>
    /// Everything one phone pass needs, captured by Request and replayed by WorkLoop as the
    /// arguments of Render.
    /// </summary>
    private sealed record PhoneJob(PadPlan Plan, DateTimeOffset Now, PadLook Look,
        IReadOnlyDictionary<PadTileLayout, IReadOnlySet<int>> Demand,
        HubSummary? Hub,
        Action<PadTileLayout, int, int, string, List<(int Key, byte[] Jpeg)>, ulong> Publish,
        Action<PadStateOutput>? PublishState,
        IReadOnlyDictionary<int, int[]>? Orbs = null,
        IReadOnlyList<SessionSnapshot>? Sessions = null);

    /// <summary>
    /// One queued popover request. A non-null Geometry sends it down the focus path, and Plan is
    /// then also set; otherwise Mirror chooses between the mirror frame set and the grid painted at
    /// Sizes.
    /// </summary>
    private sealed record PopoverRequest(PadLayout Layout, PadPlan? Plan, DateTimeOffset Now, PadLook Look,
        IReadOnlyList<(int W, int H)> Sizes,
        IReadOnlyDictionary<int, int[]>? Orbs,
        Action<PopoverFrame> Deliver,
        bool? RibbonComposition, bool Mirror, PagerBarFrame? Pager,
        double RequestScroll, DemoLoopClock? DemoClock,
        PadFocusGeometry? Geometry = null, HubSummary? Hub = null,
        (int Width, int Height)? Tile = null);

    private KeypadRenderer? padRenderer;
    private KeypadRenderer? mirrorRenderer;
    /// <summary>
    /// Last scale-1 keypad JPEG for each of the nine grid keys, indexed by key. Entries survive
    /// between passes and are overwritten only for keys that are rendered again.
    /// </summary>
    private readonly byte[][] padJpeg = new byte[9][];
    /// <summary>
    /// Keypad JPEGs for scales above 1, keyed by scale. RenderPad clears it on every pass, so it
    /// only holds what the latest pass encoded.
    /// </summary>
    private readonly Dictionary<int, byte[][]> padExportJpeg = new();
    private readonly FocusTileWorker focusWorker = new();
    private readonly PadStateProjector projector = new();
    /// <summary>
    /// The single job handed from Request to WorkLoop. It is set only while workerRunning was
    /// false, and the worker takes it and sets it back to null.
    /// </summary>
    private PhoneJob? pendingJob;
    /// <summary>
    /// True from the moment Request accepts a job until the worker finishes it, even when the pass
    /// fails. This flag is what makes Request drop calls that arrive in the meantime.
    /// </summary>
    private bool workerRunning;
    private bool workerStopping;
    private Thread? workerThread;
    /// <summary>
    /// Wakes WorkLoop both for a new job and for shutdown.
    /// </summary>
    private readonly ManualResetEventSlim workerWake = new(false);
    /// <summary>
    /// Each path records its render failures in its own throttle and clears the record after a
    /// successful pass.
    /// </summary>
    private readonly RepeatedLogThrottle phoneFrameErrorThrottle =
        new("PHONE_FRAMES_ERROR", static line => System.Diagnostics.Trace.TraceError(line));
    private readonly RepeatedLogThrottle popoverFrameErrorThrottle =
        new("POPOVER_FRAMES_ERROR", static line => System.Diagnostics.Trace.TraceError(line));

    /// Coordinator-encoded JPEG passes on PhonePad tile paths.
    private long phoneJpegEncodes;
    /// Count of JPEG encodes for PhonePad paint output.
    public long PhoneJpegEncodes => Interlocked.Read(ref phoneJpegEncodes);
    /// Clear the phone encode budget counter.
    public void ResetPhoneJpegEncodes() => Interlocked.Exchange(ref phoneJpegEncodes, 0);

    /// Placeholder JPEG memoized for the most recent agent key.
    private static string? cachedPlaceholderKey;
    /// <summary>
    /// Static, so all instances share this cached image. It pairs with cachedPlaceholderKey, and
    /// Placeholder writes both together.
    /// </summary>
    private static byte[]? cachedPlaceholder;

    /// <summary>
    /// Guards popoverPending and popoverRunning, so enqueuing a request and the drain's decision to
    /// stop cannot interleave.
    /// </summary>
    private readonly object popoverQueue = new();
    private PopoverRequest? popoverPending;
    private bool popoverRunning;
    /// <summary>
    /// Volatile, so a popover request on another thread sees the write made by Dispose without
    /// taking a lock.
    /// </summary>
    private volatile bool disposed;
    /// Count of layout passes encoded for the popover path.
    public long PopoverPasses => Interlocked.Read(ref popoverPasses);
    /// Count of orbs supplied with popover requests.
    public long PopoverOrbFrames => Interlocked.Read(ref popoverOrbFrames);
    /// Count of queued frame requests coalesced before encoding.
    public long PopoverReplaced => Interlocked.Read(ref popoverReplaced);

    /// Count of layout passes encoded for the popover path.
    private long popoverPasses;
    /// Count of queued popover requests replaced before encoding began.
    private long popoverReplaced;
    /// Number of orbs supplied with popover requests.
    private long popoverOrbFrames;

    /// Count of tile text rasterizations for the popover pass.
    public int PopoverTextRasterizations
    {
        get
        {
            // Sums over every cached popover tile renderer under popoverGate, so a concurrent
            // paint cannot add to the dictionary while it is being read.
            lock (popoverGate) return popoverTiles.Values.Sum(t => t.TextRasterizations);
        }
    }

    /// Export scale of the one-shot mirror frame set.
    public const int MirrorScale = 2;

    /// Mirror key-image edge in pixels (118 × 2).
    public const int MirrorKeyPixels = 236;

    /// Count of PhonePad paint passes encoded.
    public long PhonePasses { get; private set; }
    /// Count of PhonePad paint requests skipped by the busy worker flag.
    public long SkippedBusy { get; private set; }

    /// Render changed PhonePad keys through the latest-pending synchronous worker path.
    public void Request(PadLayout layout, TopicPresentation topics,
        DateTimeOffset now, int page, int pageCount, PadLook look,
        IReadOnlyDictionary<PadTileLayout, IReadOnlySet<int>> demand,
        Action<PadTileLayout, int, int, string, List<(int Key, byte[] Jpeg)>, ulong> publish,
        IReadOnlyDictionary<int, int[]>? orbs = null) =>
        Request(new PadPlan { Layout = layout, Page = page, PageCount = pageCount, Topics = topics },
            now, look, demand, null, publish, null, orbs);

    /// Render changed PhonePad keys through the latest-pending synchronous worker path.
    public void Request(PadPlan plan, DateTimeOffset now, PadLook look,
        IReadOnlyDictionary<PadTileLayout, IReadOnlySet<int>> demand, HubSummary? hub,
        Action<PadTileLayout, int, int, string, List<(int Key, byte[] Jpeg)>, ulong> publish,
        Action<PadStateOutput>? publishState = null,
        IReadOnlyDictionary<int, int[]>? orbs = null,
        IReadOnlyList<SessionSnapshot>? sessions = null) {
        // A pass is needed only when some layout demands at least one key, or when a state
        // consumer is waiting. Otherwise nothing is queued or counted.
        bool hasWork = false;
        foreach (var keys in demand.Values)
            if (keys.Count > 0) { hasWork = true; break; }
        if (!hasWork && publishState == null)
            return;
        lock (renderGate) {
            // While a pass is in flight, a new request is dropped rather than queued, and is only
            // counted in SkippedBusy.
            if (workerRunning) { SkippedBusy++; return; }
            workerRunning = true;
            pendingJob = new PhoneJob(plan, now, look, demand, hub, publish, publishState, orbs, sessions);
            // The worker thread starts on the first accepted request and is never replaced. As a
            // background thread it does not hold the process open at exit.
            if (workerThread == null)
            {
                workerThread = new Thread(WorkLoop) { IsBackground = true, Name = "veltaro-phone-frames" };
                workerThread.Start();
            }
        }
        // Signalled after the lock is released, so the woken worker can take renderGate at once.
        workerWake.Set();
    }

    private void WorkLoop()
    {
        while (true)
        {
            workerWake.Wait();
            // The event is cleared before the job is read, so a Set made after this point wakes
            // the loop again on its next Wait.
            workerWake.Reset();
            if (workerStopping) return;
            PhoneJob? job;
            lock (renderGate)
            {
                job = pendingJob;
                // A wake with no job, such as the shutdown signal, goes back to waiting unless the
                // worker is stopping.
                if (job == null) { if (workerStopping) break; continue; }
                pendingJob = null;
            }
            try
            {
                Render(job.Plan, job.Now, job.Look, job.Demand, job.Hub, job.Publish,
                    job.PublishState, job.Orbs, job.Sessions);
                phoneFrameErrorThrottle.Clear();
            }
            catch (Exception error)
            {
                // Background JPEG/rasterization must not terminate the host process.
                phoneFrameErrorThrottle.Record(error);
            }
            finally
            {
                // Cleared in finally, so a pass that throws still lets the next Request through.
                lock (renderGate) workerRunning = false;
            }
        }
    }

    /// Paint requested PhonePad keys on the calling thread; the worker started by Request runs this.
    public void Render(PadLayout layout, TopicPresentation topics,
        DateTimeOffset now, int page, int pageCount, PadLook look,
        IReadOnlyDictionary<PadTileLayout, IReadOnlySet<int>> demand,
        Action<PadTileLayout, int, int, string, List<(int Key, byte[] Jpeg)>, ulong> publish,
        IReadOnlyDictionary<int, int[]>? orbs = null) =>
        Render(new PadPlan { Layout = layout, Page = page, PageCount = pageCount, Topics = topics },
            now, look, demand, null, publish, null, orbs);

    /// Paint requested PhonePad keys and publish the shared state it already projects.
    public void Render(PadPlan plan, DateTimeOffset now, PadLook look,
        IReadOnlyDictionary<PadTileLayout, IReadOnlySet<int>> demand, HubSummary? hub,
        Action<PadTileLayout, int, int, string, List<(int Key, byte[] Jpeg)>, ulong> publish,
        Action<PadStateOutput>? publishState = null,
        IReadOnlyDictionary<int, int[]>? orbs = null,
        IReadOnlyList<SessionSnapshot>? sessions = null) {
        // The whole pass runs under renderGate, so two passes never touch the shared renderers or
        // padJpeg at once. A Request arriving meanwhile waits on this lock before it checks
        // workerRunning.
        lock (renderGate) {
            PhonePasses++;
            PadLayout layout = plan.Layout;
            string map = PhoneMap.Of(layout, plan.Topics);
            // UtcTicks counts 100-nanosecond steps, so dividing by 10 gives microseconds. For
            // example, one second later the phase is 1,000,000 larger.
            ulong orbPhase = (ulong)(now.UtcTicks / 10);
            RenderState? state = null;
            bool renderedPageKeypads = false;
            // Layouts that are not the 3x3 grid take the focus path only when this focus is
            // non-null and a geometry can be built for the layout. Otherwise they fall through to
            // plain tile painting.
            PadFocus? focus = PadFocusFactory.Of(plan);

            foreach (var (phoneLayout, keys) in demand) {
                if (keys.Count == 0) continue;
                var frames = new List<(int Key, byte[] Jpeg)>();
                if (phoneLayout.Kind == PadTileKind.Pad3x3) {
                    // Grid tiles are sized in multiples of the 118-pixel base key. A width of 236
                    // gives scale 2 and 118 gives 1; 200 also gives 1, because the division
                    // truncates.
                    int scale = phoneLayout.TileWidth / 118;
                    // The keypad is rendered once per pass for all grid layouts together. Demanded
                    // keys from every Pad3x3 layout are merged per scale, keeping only indices 0
                    // to 8.
                    if (!renderedPageKeypads) {
                        var scaleKeys = new Dictionary<int, HashSet<int>>();
                        foreach (var (demandLayout, demandKeys) in demand) {
                            if (demandLayout.Kind != PadTileKind.Pad3x3 || demandKeys.Count == 0) continue;
                            int demandScale = demandLayout.TileWidth / 118;
                            if (!scaleKeys.TryGetValue(demandScale, out var set)) scaleKeys[demandScale] = set = new HashSet<int>();
                            foreach (int key in demandKeys)
                                if (key is >= 0 and < 9) set.Add(key);
                        }
                        RenderPad(layout, now, look, scaleKeys);
                        renderedPageKeypads = true;
                    }
                    // Scale 1 reads the persistent padJpeg, while other scales read this pass's
                    // export. A scale that rendered nothing yields null, so its keys are skipped.
                    var exportJpeg = scale == 1 ? padJpeg : padExportJpeg.GetValueOrDefault(scale);
                    foreach (int key in keys.OrderBy(k => k)) {
                        if (key is < 0 or >= 9) continue;
                        byte[]? jpeg = exportJpeg is null ? null : exportJpeg[key];
                        // A key with no JPEG is left out of frames rather than sent empty.
                        if (jpeg is not null)
                            frames.Add((key, jpeg));
                    }
                } else if (focus is not null &&
                    PadFocusGeometry.TryCreate(focus, phoneLayout) is { } geometry) {
                    // Identifies this layout's tile and hub sizes for the focus worker. For
                    // example, tile 236×236 with hub 480×236 gives "phone:236x236:480x236".
                    string fontKey = $"phone:{phoneLayout.TileWidth}x{phoneLayout.TileHeight}:{phoneLayout.HubWidth}x{phoneLayout.HubHeight}";
                    var pixels = focusWorker.FocusTiles(plan, focus, geometry, now, hub,
                        fontKey, (phoneLayout.TileWidth, phoneLayout.TileHeight), keys,
                        look.Specs, look.Brightness, look.TextHidden, look.KeyGlyphs,
                        wording: StatusWording.Phone,
                        look.ProviderAppIcons, look.ProviderIconPngs, default(KeypadTheme), null);
                    // The placeholder is fetched at most once per layout and reused for every key
                    // in that layout that lacks a tile.
                    byte[]? placeholder = null;
                    foreach (int key in keys.OrderBy(k => k))
                    {
                        if (pixels.TryGetValue(key, out var focusPixels) &&
                            geometry.Region(key) is { } region)
                        {
                            // Each region is encoded at its own geometry size, not at the layout's
                            // tile size.
                            frames.Add((key, Encode(focusPixels, region.Width, region.Height)));
                            Interlocked.Increment(ref phoneJpegEncodes);
                        }
                        else
                        {
                            // A missing focus tile gets a placeholder instead of failing the whole frame set.
                            bool wasEncoded = false;
                            placeholder ??= Placeholder(PadFocusFactory.SessionOf(plan)?.Agent.RawValue, look, out wasEncoded);
                            // wasEncoded stays false when ??= finds the placeholder already set,
                            // or when the shared cache hits. The encode counter therefore grows
                            // only when new JPEG bytes were produced.
                            if (wasEncoded) Interlocked.Increment(ref phoneJpegEncodes);
                            frames.Add((key, placeholder));
                        }
                    }
                } else {
                    // The render state is built lazily, once per pass, and shared by every
                    // tile-painted layout in that pass.
                    state ??= E1Adapter.State(layout, now, StatusWording.Phone, look.Specs, look.Brightness, look.TextHidden, look.KeyGlyphs);
                    foreach (int key in keys.OrderBy(k => k)) {
                        // Size is looked up per key, so keys in one layout can differ in size;
                        // each key uses the renderer cached for its own size.
                        var (w, h) = phoneLayout.Size(key);
                        var painted = PaintIfChanged(state, layout, key, w, h, now, tiles, hubs, look, orbs);
                        // Null means the paint reported no change, and such a key is simply
                        // omitted. With PaintPixels as written, only the hub key can report no
                        // change, because tile paints always report one.
                        if (painted is not null)
                        {
                            Interlocked.Increment(ref phoneJpegEncodes);
                            frames.Add((key, painted));
                        }
                    }
                }
                // Called for every layout with demanded keys, even when frames ended up empty,
                // together with the map and the orb phase.
                publish(phoneLayout, plan.Page, plan.PageCount, map, frames, orbPhase);
            }

            // Runs after every layout has been published. When the projector returns null, nothing
            // is sent.
            if (publishState != null)
            {
                var output = projector.Update(plan, look.Specs, look.Brightness,
                    look.TextHidden, look.KeyGlyphs,
                    RefTime.Of(now), hub, null, null, map, StatusWording.Phone,
                    look.ProviderAppIcons, look.ProviderIconPngs, look.Keypad.KeypadTheme,
                    look.Keypad.AgentKeypadThemes, sessions);
                if (output != null) publishState(output);
            }
        }
    }

    private static byte[] Placeholder(string? agent, PadLook look, out bool encoded)
    {
        // Reuse the encoded placeholder while the agent stays the same.
        string agentKey = agent ?? string.Empty;
        var cached = cachedPlaceholder;
        // A null agent and an empty agent name both map to string.Empty, so they share one cached
        // image.
        if (cached is not null && cachedPlaceholderKey == agentKey)
        {
            encoded = false;
            return cached;
        }
        // A null agent falls back to a fixed default agent name when the palette is chosen.
        var p = AgentPalettes.Of(null, agent ?? "claude-code");
        // A 16×16 block of one colour. For example, a background of 0x80102030 is stored as
        // 0x00102030 and encoded as 0xFF102030.
        var px = new int[16 * 16];
        Array.Fill(px, (int)p.Bg & 0xFFFFFF); // agent background; Encode restores opacity
        cachedPlaceholder = Encode(px, 16, 16);
        cachedPlaceholderKey = agentKey;
        encoded = true;
        return cachedPlaceholder;
    }

    private void RenderPad(PadLayout layout, DateTimeOffset now, PadLook look,
        IReadOnlyDictionary<int, HashSet<int>> scaleKeys)
    {
        // The pad renderer is created once, and its appearance is refreshed on every pass, so a
        // changed keypad appearance applies without rebuilding the renderer.
        padRenderer ??= new KeypadRenderer(look.Keypad) { UsesLegacyKeypadHub = false };
        padRenderer.Appearance = look.Keypad;
        // Export images from the previous pass are discarded before any scale is rendered.
        padExportJpeg.Clear();
        foreach (int scale in scaleKeys.Keys.OrderBy(s => s)) {
            var keys = scaleKeys[scale];
            if (keys.Count == 0) continue;
            if (scale == 1) {
                HashSet<int>? renderKeys = null;
                // For scale 1, the renderer receives the indices 0 to 8 that were not demanded;
                // for example, a demand of {0,4} gives {1,2,3,5,6,7,8}. When all nine keys are
                // demanded it receives null.
                if (keys.Count < 9) {
                    renderKeys = new HashSet<int>();
                    for (int key = 0; key < 9; key++)
                        if (!keys.Contains(key)) renderKeys.Add(key);
                }
                foreach (var key in padRenderer.Render(layout, RefTime.Of(now), renderKeys)) {
                    // Only demanded keys update padJpeg. An empty JPEG is stored but not counted
                    // as an encode.
                    if (key.Index is >= 0 and < 9 && keys.Contains(key.Index)) {
                        padJpeg[key.Index] = key.Jpeg;
                        if (key.Jpeg.Length != 0) Interlocked.Increment(ref phoneJpegEncodes);
                    }
                }
            } else {
                // Each scale above 1 starts from a fresh nine-slot array every pass, so undemanded
                // keys stay null and Render skips them.
                var exportJpeg = new byte[9][];
                foreach (var key in padRenderer.RenderExport(layout, RefTime.Of(now), scale, keys)) {
                    if (key.Index is >= 0 and < 9 && keys.Contains(key.Index)) {
                        // Each export image arrives as RGBA and is converted and encoded here,
                        // counted once per key.
                        exportJpeg[key.Index] = EncodeRgba(key.Rgba, key.Width, key.Height);
                        Interlocked.Increment(ref phoneJpegEncodes);
                    }
                }
                padExportJpeg[scale] = exportJpeg;
            }
        }
    }

    /// Encode opaque BGRA pixels to JPEG.
    public static byte[] EncodeBgraJpeg(int[] pixels, int w, int h)
    {
        // Pixels are copied as given and encoded at quality 80; alpha is not forced here. pixels
        // must hold no more than w*h values, because that is the size of the bitmap buffer.
        using var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque));
        Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 80);
        return data.ToArray();
    }

    private static byte[] EncodeRgba(byte[] rgba, int w, int h)
    {
        // Keypad export is RGBA; swap red and blue into the opaque BGRA layout of the bitmap.
        var bgra = new byte[rgba.Length];
        // Each pixel's bytes are reordered. For example, RGBA bytes 10,20,30,0 become
        // 30,20,10,255, and the source alpha byte is discarded.
        for (int s = 0; s < rgba.Length; s += 4) {
            bgra[s] = rgba[s + 2];
            bgra[s + 1] = rgba[s + 1];
            bgra[s + 2] = rgba[s];
            bgra[s + 3] = 255;
        }
        using var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque));
        Marshal.Copy(bgra, 0, bitmap.GetPixels(), bgra.Length);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 80);
        return data.ToArray();
    }

    /// Maximum request scroll reported by the most recent focus popover render.
    public double LastRequestScrollMax { get; private set; }

    /// Request a one-shot popover render. Only the latest pending request is kept; a stale queued one is overwritten before encoding begins. The deliver callback receives opaque tile pixels and may be invoked on another thread.
    public void RequestPopover(PadLayout layout, DateTimeOffset now, PadLook look,
        IReadOnlyList<(int W, int H)> sizes,
        Action<PopoverFrame> deliver,
        IReadOnlyDictionary<int, int[]>? orbs = null, bool? ribbonComposition = null,
        bool mirror = false, PagerBarFrame? pager = null,
        double requestScroll = 0,
        DemoLoopClock? demoClock = null) {
        // After Dispose, requests are ignored and deliver is never called.
        if (disposed) return;
        // Adds the number of keys that carry orbs in this request. The count is made even if the
        // request is later replaced.
        if (orbs != null) Interlocked.Add(ref popoverOrbFrames, orbs.Count);
        bool start;
        lock (popoverQueue) {
            // A request still waiting is overwritten, and the overwrite is counted in
            // PopoverReplaced.
            if (popoverPending != null) Interlocked.Increment(ref popoverReplaced);
            popoverPending = new PopoverRequest(layout, null, now, look, sizes, orbs, deliver,
                ribbonComposition, mirror, pager, requestScroll, demoClock);
            // Only a caller that finds no drain running starts one. Other callers rely on the
            // running drain to pick up the newest request.
            start = !popoverRunning;
            if (start) popoverRunning = true;
        }
        if (start) Task.Run(DrainPopover);
    }

    /// Request the same slot/content focus rendering as PhonePad's dedicated image route.
    public void RequestPopoverFocus(PadPlan plan, PadFocusGeometry geometry, DateTimeOffset now,
        PadLook look, HubSummary? hub, Action<PopoverFrame> deliver,
        double requestScroll = 0,
        (int Width, int Height)? tile = null, DemoLoopClock? demoClock = null,
        PagerBarFrame? pager = null)
    {
        if (disposed) return;
        bool start;
        lock (popoverQueue)
        {
            if (popoverPending != null) Interlocked.Increment(ref popoverReplaced);
            // Focus requests carry no slot sizes and no orbs. The plan's layout is the one
            // reported in the delivered frame.
            popoverPending = new PopoverRequest(plan.Layout, plan, now, look,
                Array.Empty<(int, int)>(), null, deliver, null, false, pager,
                requestScroll, demoClock, geometry, hub, tile);
            start = !popoverRunning;
            if (start) popoverRunning = true;
        }
        if (start) Task.Run(DrainPopover);
    }

    /// <summary>
    /// Loops until it finds the queue empty. popoverRunning is cleared under the same lock as that
    /// check, so a request enqueued just afterwards sees no drain and starts a new one.
    /// </summary>
    private void DrainPopover() {
        while (true) {
            PopoverRequest? request;
            lock (popoverQueue) {
                request = popoverPending;
                if (request == null) { popoverRunning = false; return; }
                popoverPending = null;
            }
            try {
                // The scroll maximum is reset for non-focus requests; the focus path sets it
                // itself.
                if (request.Geometry is null) LastRequestScrollMax = 0;
                // Focus takes priority over mirror, and mirror over the plain grid. A focus
                // request without a tile size uses 384×208.
                var frames = request.Geometry is { } geometry
                    ? PopoverFocusFrameSet(request.Plan!, geometry, request.Now, request.Look,
                        request.Tile ?? (384, 208), request.Hub, requestScroll: request.RequestScroll,
                        demoClock: request.DemoClock)
                    : request.Mirror
                        ? PopoverMirrorFrameSet(request.Layout, request.Now, request.Look,
                            demoClock: request.DemoClock)
                        : PopoverFrameSet(request.Layout, request.Now, request.Look,
                            request.Sizes, request.Orbs, request.RibbonComposition,
                            requestScroll: request.RequestScroll,
                            demoClock: request.DemoClock);
                Interlocked.Increment(ref popoverPasses);
                // Called on the drain's thread-pool thread, with the request's pager passed
                // through unchanged.
                request.Deliver(new PopoverFrame(request.Layout, request.Now, frames, request.Pager));
                popoverFrameErrorThrottle.Clear();
            } catch (Exception e) {
                // A failing request is recorded and skipped without calling its deliver callback,
                // and the loop moves on to the next pending request.
                popoverFrameErrorThrottle.Record(e);
            }
        }
    }

    /// Focus geometry for explicit popover slot sizes: a 3x3 grid whose two dividers scale with the tile width.
    public static PadFocusGeometry? FocusGeometry(
        IReadOnlyList<(int W, int H)> sizes, PadFocus focus)
    {
        // Without slot sizes there is no geometry. Otherwise only the first slot size is used,
        // raised to at least 16 on each side.
        if (sizes.Count == 0) return null;
        int tileWidth = Math.Max(16, sizes[0].W);
        int tileHeight = Math.Max(16, sizes[0].H);
        // For example, sizes[0] = (96, 72) gives a divider of 3 and a geometry of 294×222. A size
        // of (10, 10) is raised to 16×16 with a divider of 1, giving 50×50.
        int divider = Math.Max(1, tileWidth / 32);
        return new PadFocusGeometry(focus,
            3 * tileWidth + 2 * divider,
            3 * tileHeight + 2 * divider,
            compactSystemChrome: true);
    }

    /// Paint the popover grid at the requested slot sizes and return opaque pixels per key.
    public List<(int Key, int W, int H, int[] Opaque)> PopoverFrameSet(
        PadLayout layout, DateTimeOffset now, PadLook look, IReadOnlyList<(int W, int H)> sizes,
        IReadOnlyDictionary<int, int[]>? orbs = null, bool? ribbonComposition = null,
        bool panel = true, DateTimeOffset? labelNow = null, double requestScroll = 0,
        DemoLoopClock? demoClock = null)
    {
        lock (popoverGate) {
            if (disposed) return new();
            // The label time drives the wording state and the scene clock, while now still drives
            // animation time.
            DateTimeOffset labelTime = labelNow ?? now;
            var state = E1Adapter.State(layout, labelTime, panel ? StatusWording.Keypad : StatusWording.Phone,
                look.Specs, look.Brightness, look.TextHidden, look.KeyGlyphs);
            var frames = new List<(int Key, int W, int H, int[] Opaque)>(sizes.Count);
            // Paints at most nine keys, and fewer when sizes is shorter; key i uses sizes[i].
            for (int key = 0; key < 9 && key < sizes.Count; key++) {
                // Each side is clamped; for example, 4000 becomes 2048 and 8 becomes 16.
                int w = Math.Clamp(sizes[key].W, 16, 2048);
                int h = Math.Clamp(sizes[key].H, 16, 2048);
                var px = PaintPixels(state, layout, key, w, h, now, popoverTiles, popoverHubs, look, orbs,
                    ribbonComposition, panel, labelTime, demoClock).Pixels;
                // The painted pixels are the frame buffer of the renderer cached for this size.
                // They are copied into a fresh array, so the caller keeps its own pixels when a
                // later key of the same size repaints that buffer.
                var opaque = new int[px.Length];
                Opaque(px, opaque);
                frames.Add((key, w, h, opaque));
            }
            return frames;
        }
    }

    /// Paint the focus layout for a popover and return opaque pixels per geometry region.
    public List<(int Key, int W, int H, int[] Opaque)> PopoverFocusFrameSet(
        PadPlan plan, PadFocusGeometry geometry, DateTimeOffset now, PadLook look,
        (int Width, int Height) tile, HubSummary? hub = null, DateTimeOffset? labelNow = null,
        double requestScroll = 0, DemoLoopClock? demoClock = null)
    {
        lock (popoverGate) {
            if (disposed) return new();
            PadFocus? focus = PadFocusFactory.Of(plan);
            // When the plan yields no focus, there is nothing to lay out and the result is empty.
            if (focus is null) return new();
            // Unlike the phone focus path, which passes a default theme and no agent themes, this
            // passes the look's keypad theme and agent themes.
            var pixels = focusWorker.FocusTiles(plan, focus, geometry, now, hub,
                $"layout:focus:{geometry.Width}x{geometry.Height}", tile, null,
                look.Specs, look.Brightness, look.TextHidden, look.KeyGlyphs,
                StatusWording.Phone,
                look.ProviderAppIcons, look.ProviderIconPngs, look.Keypad.KeypadTheme,
                look.Keypad.AgentKeypadThemes, labelNow, requestScroll, demoClock);
            // Copied right after the paint and still under popoverGate, so the value matches this
            // request.
            LastRequestScrollMax = focusWorker.LastRequestScrollMax;
            var frames = new List<(int Key, int W, int H, int[] Opaque)>(pixels.Count);
            // Frames follow the geometry's region order. Regions for which the worker returned no
            // pixels are left out.
            foreach (var region in geometry.Regions) {
                if (pixels.TryGetValue(region.Key, out var regionPixels)) {
                    var opaque = new int[regionPixels.Length];
                    Opaque(regionPixels, opaque);
                    frames.Add((region.Key, region.Width, region.Height, opaque));
                }
            }
            return frames;
        }
    }

    /// Whether the one-shot mirror renderer uses the legacy keypad hub.
    public bool MirrorUsesLegacyKeypadHub { get; set; }

    /// Mirror-specific appearance: a clone of the app's keypad appearance with every supplied provider icon PNG registered for its agent.
    public static KeypadAppearance MirrorAppearance(PadLook look)
    {
        // Icons are registered on the clone returned by Clone. A later entry for the same provider
        // replaces an earlier one.
        var appearance = look.Keypad.Clone();
        if (look.ProviderIconPngs is { } overrides)
            foreach (var (provider, png) in overrides)
                appearance.ProviderIconPNGs[new AgentKind(provider)] = png;
        return appearance;
    }

    /// One-shot mirror frame set: the keypad export at MirrorScale converted to opaque ARGB for each of the nine keys. The renderer persists across calls until ReleasePopoverMirror.
    public List<(int Key, int W, int H, int[] Opaque)> PopoverMirrorFrameSet(
        PadLayout layout, DateTimeOffset now, PadLook look, double? demoLoopPhase = null,
        DemoLoopClock? demoClock = null)
    {
        lock (popoverGate) {
            if (disposed) return new();
            var appearance = MirrorAppearance(look);
            // Created once with the first call's appearance. Every call then resets the hub mode,
            // appearance and demo timing, so these settings do not carry over from an earlier
            // call.
            mirrorRenderer ??= new KeypadRenderer(appearance);
            mirrorRenderer.UsesLegacyKeypadHub = MirrorUsesLegacyKeypadHub;
            mirrorRenderer.Appearance = appearance;
            mirrorRenderer.DemoLoopPhase = demoLoopPhase;
            mirrorRenderer.DemoClock = demoClock;
            var frames = new List<(int Key, int W, int H, int[] Opaque)>(9);
            foreach (var key in mirrorRenderer.RenderExport(
                         layout, RefTime.Of(now), MirrorScale, null))
                if (key.Index is >= 0 and < 9)
                {
                    var px = new int[key.Width * key.Height];
                    var rgba = key.Rgba;
                    for (int i = 0, j = 0; i < px.Length; i++, j += 4)
                        px[i] = unchecked((int)0xFF000000) | (rgba[j] << 16) | (rgba[j + 1] << 8) | rgba[j + 2];
                    frames.Add((key.Index, key.Width, key.Height, px));
                }
            return frames;
        }
    }

    /// Release the persistent mirror keypad renderer.
    public void ReleasePopoverMirror()
    {
        // The next mirror frame set builds a fresh renderer.
        lock (popoverGate) { mirrorRenderer?.Dispose(); mirrorRenderer = null; }
    }

    /// Render one popover tile at explicit dimensions, clamped to 16–2048 pixels, as PNG.
    public byte[] PopoverTile(PadLayout layout, int key, int width, int height,
        DateTimeOffset now, PadLook look, IReadOnlyDictionary<int, int[]>? orbs = null, bool? ribbonComposition = null, bool panel = true) {
        // Shares the popover renderer caches and lock with the frame sets, and encodes the result
        // as PNG.
        lock (popoverGate)
            return Paint(E1Adapter.State(layout, now, panel ? StatusWording.Keypad : StatusWording.Phone, look.Specs, look.Brightness, look.TextHidden, look.KeyGlyphs),
                layout, key, Math.Clamp(width, 16, 2048), Math.Clamp(height, 16, 2048), now,
                popoverTiles, popoverHubs, look, png: true, orbs, ribbonComposition, panel);
    }

    /// <summary>
    /// Always encodes, whatever the changed flag says.
    /// </summary>
    private static byte[] Paint(RenderState state, PadLayout layout, int key, int w, int h,
        DateTimeOffset now, Dictionary<(int, int), TileRenderer> tiles,
        Dictionary<(int, int), HubRenderer> hubs,
        PadLook? look = null, bool png = false,
        IReadOnlyDictionary<int, int[]>? orbs = null,
        bool? ribbonComposition = null, bool panel = false) =>
        Encode(PaintPixels(state, layout, key, w, h, now, tiles, hubs, look, orbs, ribbonComposition, panel).Pixels, w, h, png);

    /// Null when the renderer reports that the paint changed nothing; otherwise the JPEG of the painted pixels.
    private static byte[]? PaintIfChanged(RenderState state, PadLayout layout, int key, int w, int h,
        DateTimeOffset now, Dictionary<(int, int), TileRenderer> tiles,
        Dictionary<(int, int), HubRenderer> hubs,
        PadLook? look = null, IReadOnlyDictionary<int, int[]>? orbs = null,
        bool? ribbonComposition = null, bool panel = false) {
        var (px, changed) = PaintPixels(state, layout, key, w, h, now, tiles, hubs, look, orbs, ribbonComposition, panel);
        return changed ? Encode(px, w, h) : null;
    }

    private static (int[] Pixels, bool Changed) PaintPixels(RenderState state, PadLayout layout, int key, int w, int h,
        DateTimeOffset now, Dictionary<(int, int), TileRenderer> tiles,
        Dictionary<(int, int), HubRenderer> hubs,
        PadLook? look = null, IReadOnlyDictionary<int, int[]>? orbs = null,
        bool? ribbonComposition = null, bool panel = false,
        DateTimeOffset? labelNow = null, DemoLoopClock? demoClock = null) {
        // now drives animation time, while labelNow, when given, drives the scene clock.
        long ms = now.ToUnixTimeMilliseconds();
        long labelMs = (labelNow ?? now).ToUnixTimeMilliseconds();
        // Key 8 goes to the hub renderer only when the layout's ninth key holds hub content.
        // Otherwise it is painted as a normal tile.
        if (key == 8 &&
            layout.Keys.ElementAtOrDefault(8) is KeyContent.Hub) {
            if (!hubs.TryGetValue((w, h), out var hub))
                hubs[(w, h)] = hub = new HubRenderer(w, h);
            var hp = hub.FrameBuffer;
            // For the hub key, the change flag comes from the hub renderer.
            return (hp, hub.Paint(state, ms, hp, ribbonComposition, panel, demoClock));
        }
        // The dictionary the caller passes decides whether the phone cache or the popover cache is
        // used.
        if (!tiles.TryGetValue((w, h), out var tile))
            tiles[(w, h)] = tile = new TileRenderer(w, h);
        // A null look keeps whatever icon and theme settings the cached renderer had from an
        // earlier paint.
        if (look != null)
        {
            tile.ProviderAppIcons = look.ProviderAppIcons;
            tile.ProviderIconPngs = look.ProviderIconPngs;
            tile.KeypadTheme = look.Keypad.KeypadTheme;
            tile.AgentKeypadThemes = look.Keypad.AgentKeypadThemes;
        }
        tile.Look = panel ? TileLook.Keypad : TileLook.Phone;
        // The scene clock follows the label time when one is given.
        var px = tile.FrameBuffer;
        // Orbs are looked up by key. A missing entry, or no orbs dictionary at all, paints the
        // tile without them.
        tile.Paint(state, key, ms, px, orbs: orbs != null && orbs.TryGetValue(key, out var tileOrbs) ? tileOrbs : null,
            sceneClockMs: labelMs, demoClock: demoClock);
        return (px, true);
    }

    /// Copies the pixels with the alpha byte forced to 0xFF so no consumer sees transparency.
    private static void Opaque(int[] px, int[] opaque)
    {
        // Vector<int>.Count depends on the hardware. With 8 lanes and 10 pixels, indices 0 to 7 go
        // through one vector OR, and indices 8 and 9 through the scalar tail. opaque must be at
        // least as long as px.
        int i = 0, span = System.Numerics.Vector<int>.Count;
        var mask = new System.Numerics.Vector<int>(unchecked((int)0xFF000000));
        for (; i <= px.Length - span; i += span)
            (new System.Numerics.Vector<int>(px, i) | mask).CopyTo(opaque, i);
        for (; i < px.Length; i++) opaque[i] = px[i] | unchecked((int)0xFF000000);
    }

    /// Converts BGRA pixels (little-endian 0xAARRGGBB int) to an opaque JPEG or PNG tile.
    public static byte[] Encode(int[] px, int w, int h, bool png = false)
    {
        // Force full alpha on a copy so the caller's pixels stay untouched.
        var opaque = new int[px.Length];
        for (int i = 0; i < px.Length; i++) opaque[i] = px[i] | unchecked((int)0xFF000000);
        // px must hold w*h values for the copy to fill the bitmap.
        using var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque));
        Marshal.Copy(opaque, 0, bmp.GetPixels(), opaque.Length);
        // PNG is written with quality 100 and JPEG with quality 80.
        using var data = bmp.Encode(png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, png ? 100 : 80);
        return data.ToArray();
    }

    public void Dispose() {
        // Set first, so the popover entry points stop accepting work and the frame sets return
        // empty.
        disposed = true;
        // The worker returns at its next wake once it sees this flag.
        lock (renderGate) { workerStopping = true; }
        workerWake.Set();
        workerThread?.Join(2000); // the worker uses the renderers; wait briefly before disposing them
        // Lock order here is renderGate, then popoverGate. The renderers are released whether or
        // not the join finished within its timeout.
        lock (renderGate) {
            foreach (var t in tiles.Values) t.Dispose();
            foreach (var h in hubs.Values) h.Dispose();
            padRenderer?.Dispose();
            lock (popoverGate) mirrorRenderer?.Dispose();
        }
        // Popover renderers are released under their own lock, so a popover paint already holding
        // the lock finishes first.
        lock (popoverGate) {
            foreach (var t in popoverTiles.Values) t.Dispose();
            foreach (var h in popoverHubs.Values) h.Dispose();
        }
    }
}

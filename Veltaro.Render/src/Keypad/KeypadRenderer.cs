/*
 * Turns a PadLayout into one render job per key and drives nine KeyWorker instances, one per key,
 * to turn those jobs into JPEG or raw-pixel images. Each Render call runs in order: ResolveJobs
 * updates per-key memories, travel animations and the focus band, RenderPanel fills the shared
 * panel plane, then the workers run serially or in parallel. A second pass re-renders transcript
 * keys dimmed when any transcript key fell back, and a harvest loop records hashes and counters.
 * Frame timing from serial frames decides when to switch to parallel. RenderExport repeats the
 * pipeline at scale 2 or 3 with its own workers and panel so the live hash caches stay untouched.
 */
namespace Veltaro.Render.Keypad;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using Veltaro.Sessions;
using Veltaro.PhonePad;

/// <summary>Renders all nine keys — derivation, the substrate field, glyph, text, ticker, and the
/// typewriter.</summary>
public sealed class KeypadRenderer : IDisposable
{
    /// <summary>Key thread mode override: "parallel", "serial", or null for the adaptive default.</summary>
    public static string? ThreadMode = Environment.GetEnvironmentVariable("VELTARO_KEYPAD_THREADS");
    /// <summary>
    /// Thread cap for adaptive parallel frames; an explicit "parallel" mode instead uses default,
    /// uncapped ParallelOptions.
    /// </summary>
    private static readonly ParallelOptions FallbackOptions = new ParallelOptions { MaxDegreeOfParallelism = 2 };
    /// <summary>
    /// Used only for burst frames where most keys must repaint, capped at four threads or the core
    /// count if lower, e.g. 4 on an 8-core machine and 2 on a 2-core one.
    /// </summary>
    private static readonly ParallelOptions BurstOptions = new ParallelOptions { MaxDegreeOfParallelism = Math.Min(4, Environment.ProcessorCount) };

    /// <summary>
    /// The per-key arrays below are sized with a literal 9, so they must stay in step with this
    /// count.
    /// </summary>
    private const int KeyCount = 9;

    /// <summary>
    /// The renderer's private copy; the getter hands out a clone so changes must go through the
    /// setter, which rebuilds the caches that depend on it.
    /// </summary>
    private KeypadAppearance appearance;
    public readonly FontSet Fonts;
    private bool orbFramesWanted;
    /// <summary>
    /// Decoded once from the appearance's PNG bytes and rebuilt only when the set of icons or their
    /// bytes change.
    /// </summary>
    private Dictionary<AgentKind, KeyGlyphIcon> providerIcons;

    public KeypadAppearance Appearance
    {
        get => appearance.Clone();
        set
        {
            // An equivalent appearance returns early, so assigning the same settings does not
            // force a repaint.
            if (value.SameAs(appearance)) return;
            // Icons count as changed if the agent key sets differ or any PNG differs byte for
            // byte, e.g. the same kinds with one altered byte still triggers a re-decode.
            bool iconsChanged = !value.ProviderIconPNGs.Keys.ToHashSet().SetEquals(appearance.ProviderIconPNGs.Keys)
                || value.ProviderIconPNGs.Any(kv => !(appearance.ProviderIconPNGs.TryGetValue(kv.Key, out var old) && old.AsSpan().SequenceEqual(kv.Value)));
            // Stored as a clone so later edits to the caller's object cannot reach the renderer
            // unseen.
            appearance = value.Clone();
            if (iconsChanged) providerIcons = Icons(appearance.ProviderIconPNGs);
            // Rebuilt on every change; it is null when brightness is effectively full, which
            // workers take as no remapping.
            brightnessLUT = MakeLUT(appearance.Brightness);
            // Cached palettes are keyed by specs that come from the appearance, so they are
            // dropped and rebuilt lazily by Palette.
            palettes.Clear();
            // Clears every key's hash so the next frame repaints all keys under the new look.
            InvalidateAll();
        }
    }

    /// <summary>
    /// When set, Seed returns this instead of hashing the session id.
    /// </summary>
    public Func<SessionSnapshot, float>? SeedOverride { get; set; }
    /// <summary>
    /// HubJob reads this to decide whether to build the production hub text, so a change repaints
    /// everything.
    /// </summary>
    private bool usesLegacyKeypadHub = true;
    public bool UsesLegacyKeypadHub
    {
        get => usesLegacyKeypadHub;
        set { if (usesLegacyKeypadHub == value) return; usesLegacyKeypadHub = value; InvalidateAll(); }
    }

    /// <summary>
    /// Copied onto each worker just before it runs, so a change takes effect on the next frame.
    /// </summary>
    public bool HubReduceMotion { get; set; } = false;

    /// <summary>
    /// When false, workers are asked for raw pixels instead of JPEG bytes and results arrive as
    /// Pixels.
    /// </summary>
    public bool EncodeJpeg { get; set; } = true;
    /// <summary>
    /// Only used by the serial timing probe, which compares the average serial frame against
    /// ParallelAbove of this period.
    /// </summary>
    public double FramePeriod { get; set; } = 1.0 / 30.0;

    public IReadOnlyList<KeyWorker> Workers => workers;
    /// <summary>
    /// Pushed to every worker; turning it on also invalidates all keys so the next frame fills each
    /// worker's retained orb.
    /// </summary>
    public bool OrbFramesWanted
    {
        get => orbFramesWanted;
        set
        {
            if (orbFramesWanted == value) return;
            orbFramesWanted = value;
            foreach (var w in workers) w.OrbFramesWanted = value;
            if (value) InvalidateAll();
        }
    }
    /// <summary>
    /// Returns null when orb frames are off or the key index is outside 0 to 8.
    /// </summary>
    public int[]? OrbFrame(int key) => (orbFramesWanted && key >= 0 && key < workers.Length) ? workers[key].RetainedOrb : null;

    /// <summary>The focus-band width realised by the latest resolve.</summary>
    public float FocusBand { get; private set; }
    /// <summary>Which message the Last-prompt blur is held against, or null once there is nothing left to
    /// blur.</summary>
    public string? FocusDimKey { get; private set; }
    /// <summary>The live travellers in flight this frame, for test introspection.</summary>
    public IReadOnlyList<Travel> Travels => travels;

    /// <summary>
    /// The counters below accumulate for the renderer's lifetime and are never reset.
    /// </summary>
    public long FramesRendered { get; private set; }
    public long KeysEncoded { get; private set; }
    public long KeysRasterOnly { get; private set; }
    /// <summary>
    /// Summed across all nine live workers' encoders at each read.
    /// </summary>
    public long JpegCompressions => workers.Sum(w => w.Encoder.Encodes);
    public long KeysSkipped { get; private set; }
    public long EncodeFailures { get; private set; }

    /// <summary>
    /// Built fresh on each read from accumulated Stopwatch ticks converted to milliseconds.
    /// </summary>
    public Dictionary<string, double> StageMillis
    {
        get
        {
            // For example, with a Frequency of 10,000,000 ticks per second, 2,500,000 ticks give
            // 250 ms.
            double Ms(long ticks) => (ticks) * 1000.0 / Stopwatch.Frequency;
            var d = new Dictionary<string, double> { ["resolve"] = Ms(resolveTicks), ["panel"] = Ms(panelTicks) };
            // Worker StageTicks slots are read in this order, so the names must match the worker's
            // stage indices.
            var stages = new[] { "field", "quantise", "text", "hash", "encode" };
            for (int i = 0; i < stages.Length; i++)
                d[stages[i]] = Ms(workers.Sum(w => w.StageTicks[i]));
            return d;
        }
    }

    /// <summary>
    /// Indexed by key; a key's entry is set only when it produces a JPEG image.
    /// </summary>
    public readonly int?[] LastQuality = new int?[9];
    public readonly bool[] LastDrewTypewriter = new bool[9];
    /// <summary>
    /// Worker i always renders key i, so its caches and Last result belong to that key.
    /// </summary>
    private readonly KeyWorker[] workers;
    private byte[]? brightnessLUT;
    // One plane per renderer, shared by all nine closures — the worker only reads it, so their concurrent use is fine.
    private readonly Vector3[] panel = new Vector3[188356];
    /// <summary>
    /// Palette cache keyed by spec, filled by Palette and cleared when appearance changes.
    /// </summary>
    private readonly Dictionary<AgentSpec, PaletteSet> palettes = new();
    /// <summary>
    /// Last image hash per key, handed back as previousHash so a worker can report Unchanged;
    /// nulled by Invalidate and InvalidateAll.
    /// </summary>
    private readonly int?[] lastHash = new int?[9];
    private readonly int?[] staticSig = new int?[9];
    /// <summary>
    /// Per-key display memory that carries stream clocks, morphs and held text across frames.
    /// </summary>
    private readonly KeyMemory?[] memory = new KeyMemory?[9];
    /// <summary>
    /// The focused session's memory from the previous frame; ResolveJobs files it into
    /// focusMemories before building the new one.
    /// </summary>
    private KeyMemory? focusMemory;
    /// <summary>
    /// Holds up to 32 focus memories by uid, evicting the one with the oldest ObservedAt.
    /// </summary>
    private readonly Dictionary<string, KeyMemory> focusMemories = new();
    /// <summary>
    /// Uid of the panel session seen last frame, used to tell whether rows 3 to 5 appeared for the
    /// same session.
    /// </summary>
    private string? focusRowsUID;
    /// <summary>
    /// Time rows 3 to 5 became complete for the current panel session, or negative infinity when
    /// they were present from the start or the session changed.
    /// </summary>
    private double row3Since = double.NegativeInfinity;
    private bool? lastRow3;
    /// <summary>
    /// Set by FocusRows each frame; Render promotes it to FocusDimKey when a transcript key falls
    /// back.
    /// </summary>
    private string? focusDimCandidate;
    /// <summary>
    /// Start of the current question and the moment it ended, used to fade FocusBand in and out
    /// over half a second.
    /// </summary>
    private double? questionSince, questionLeftAt;
    private readonly List<Travel> travels = new();
    /// <summary>
    /// Key index per uid from the previous frame, compared against the current frame to plan
    /// travels.
    /// </summary>
    private Dictionary<string, int> lastKeyOf = new();
    private string? lastView;
    /// <summary>
    /// The travel check needs the previous frame time to detect gaps and backward jumps.
    /// </summary>
    private double lastFrameT = double.NegativeInfinity;
    private long resolveTicks, panelTicks;
    /// <summary>
    /// Cached streaming field base reused across frames while the panel's grid size and parameters
    /// stay the same.
    /// </summary>
    private PreparedFieldBase? streamingPanelBase;
    /// <summary>
    /// Limits encode-failure logging to the first failure for the life of the renderer.
    /// </summary>
    private bool loggedEncodeFailure;
    /// <summary>
    /// Created on first ProbeKey call and kept apart from the live workers so probing leaves their
    /// caches alone.
    /// </summary>
    private KeyWorker? probe;
    /// <summary>
    /// One scratch set per export scale, created on first use and reused.
    /// </summary>
    private readonly Dictionary<int, ExportScratch> exportScratch = new();

    /// <summary>Serial frames slower than this share of the frame period switch to the parallel path for
    /// ParallelHold frames.</summary>
    public const double ParallelAbove = 0.9;
    /// <summary>
    /// Exponential moving average of serial frame seconds with weight 0.1, seeded by the first
    /// sample.
    /// </summary>
    private double serialMean;
    private int serialSamples;
    /// <summary>
    /// Number of serial samples needed before the average can trigger a switch.
    /// </summary>
    public const int SerialProbe = 10;
    /// <summary>
    /// Frames with at least this many keys lacking a previous hash count as first adoption and use
    /// burst parallelism.
    /// </summary>
    public const int BurstParallelKeys = 6;
    /// <summary>
    /// Parallel frames granted once the serial average is too slow; each parallel frame uses one
    /// up.
    /// </summary>
    public const int ParallelHold = 30;
    private int parallelFrames;
    public long ParallelFramesRendered { get; private set; }

    public double? DemoLoopPhase { get; set; }
    public DemoLoopClock? DemoClock { get; set; }

    /// <summary>
    /// Missing appearance or fonts fall back to defaults, and the appearance is cloned like in the
    /// setter.
    /// </summary>
    public KeypadRenderer(KeypadAppearance? appearance = null, FontSet? fonts = null)
    {
        this.appearance = appearance?.Clone() ?? new KeypadAppearance();
        Fonts = fonts ?? FontSet.Default;
        providerIcons = Icons(this.appearance.ProviderIconPNGs);
        // Live workers use scale 1; export scales get their own workers.
        workers = Enumerable.Range(0, KeyCount).Select(_ => new KeyWorker(1)).ToArray();
        brightnessLUT = MakeLUT(this.appearance.Brightness);
    }

    /// <summary>
    /// PNGs that fail to decode are left out, so that agent simply has no icon.
    /// </summary>
    private static Dictionary<AgentKind, KeyGlyphIcon> Icons(Dictionary<AgentKind, byte[]> pngs)
    {
        var o = new Dictionary<AgentKind, KeyGlyphIcon>();
        foreach (var (kind, data) in pngs)
            if (KeyGlyphIcon.Decode(data) is { } icon) o[kind] = icon;
        return o;
    }

    /// <summary>
    /// An explicit ThreadMode wins; otherwise parallel only while frames remain from the last
    /// ParallelHold grant.
    /// </summary>
    private bool UseParallel => ThreadMode == "parallel" || (ThreadMode != "serial" && parallelFrames > 0);

    /// <summary>
    /// Runs body for each index 0 to count-1, in parallel or serially depending on mode and the
    /// burst flag.
    /// </summary>
    private void ForKeys(int count, Action<int> body, bool burst = false)
    {
        // The demo values are read once here so every key in this call sees the same phase and
        // clock.
        var demoPhase = DemoLoopPhase;
        var demoClock = DemoClock;
        if (demoPhase.HasValue || demoClock.HasValue)
        {
            var inner = body;
            // The KText demo values are set around each key's body and cleared in finally, so they
            // do not outlive the call even if a key throws.
            body = i =>
            {
                KText.DemoLoopPhase = demoPhase;
                KText.DemoClock = demoClock;
                try { inner(i); }
                finally { KText.DemoLoopPhase = null; KText.DemoClock = null; }
            };
        }
        // Order of choice: adaptive or forced parallel first, then burst unless serial is forced,
        // else a plain loop.
        if (UseParallel)
            Parallel.For(0, count, ThreadMode == "parallel" ? new ParallelOptions() : FallbackOptions, body);
        else if (burst && ThreadMode != "serial")
            Parallel.For(0, count, BurstOptions, body);
        else for (int i = 0; i < count; i++) body(i);
    }

    public List<KeyImage> Render(PadLayout layout, double t) => Render(layout, t, null);

    /// <summary>
    /// Keys in skipping are not rendered this frame and produce no image.
    /// </summary>
    public List<KeyImage> Render(PadLayout layout, double t, IReadOnlySet<int>? skipping)
    {
        long t0 = Stopwatch.GetTimestamp();
        // Must run before the panel and workers because it sets FocusBand, memories and travel
        // decorations that they consume.
        var jobs = ResolveJobs(layout, t);
        long t1 = Stopwatch.GetTimestamp();
        resolveTicks += t1 - t0;
        // The panel is rendered once per frame from the first focus job, before any worker reads
        // the plane.
        var panelSession = jobs.Select(j => j.FocusSession).FirstOrDefault(s => s != null);
        if (panelSession != null)
        {
            RenderPanel(panelSession, t, FocusBand);
            panelTicks += Stopwatch.GetTimestamp() - t1;
        }
        // Snapshot taken before workers run because the harvest loop below overwrites lastHash.
        var previous = (int?[])lastHash.Clone();
        bool pixels = !EncodeJpeg;
        var lut = brightnessLUT;
        // Text speed is floored at 1, so zero or negative speeds behave as 1.
        double cps = Math.Max(1, appearance.TextSpeed);
        bool hidden = appearance.TextHidden;
        var themes = jobs.Select(j => appearance.KeyStyleFor(j.Agent)).ToArray();
        // For example, after InvalidateAll all nine hashes are null, so this frame runs with burst
        // threads.
        bool firstAdoption = previous.Count(p => p == null) >= BurstParallelKeys;
        bool runParallel = UseParallel;
        // Burst frames outside serial mode are counted as parallel frames too, though they do not
        // use up the hold.
        if (runParallel) ParallelFramesRendered++;
        else if (firstAdoption && ThreadMode != "serial") ParallelFramesRendered++;
        // Each adaptive parallel frame uses up one frame of the hold; at zero the renderer returns
        // to serial probing.
        if (runParallel) parallelFrames--;
        List<int> rendered;
        if (skipping != null && skipping.Count > 0)
        {
            rendered = Enumerable.Range(0, jobs.Count).Where(i => !skipping.Contains(i)).ToList();
            // Clearing Last keeps the harvest loop from emitting a stale image for a skipped key.
            foreach (int key in skipping) if (key >= 0 && key < workers.Length) workers[key].Last = null;
            ForKeys(rendered.Count, r => { int w = rendered[r];
                workers[w].HubReduceMotion = HubReduceMotion;
                workers[w].Run(jobs[w], w, t, Fonts,
                    framesPerSecond: cps, panel, brightnessLUT: lut, previousHash: previous[w],
                    typewriterHidden: hidden, encode: true, pixels, theme: themes[w]);
            }, firstAdoption);
        }
        else
        {
            ForKeys(jobs.Count, i =>
            {
                workers[i].HubReduceMotion = HubReduceMotion;
                workers[i].Run(jobs[i], i, t, Fonts,
                    framesPerSecond: cps, panel, brightnessLUT: lut, previousHash: previous[i],
                    typewriterHidden: hidden, encode: true, pixels, theme: themes[i]);
            }, firstAdoption);
            rendered = Enumerable.Range(0, jobs.Count).ToList();
        }
        // Rendered keys showing a transcript tile that is not yet dimmed.
        var undimmed = rendered.Where(i => skipping?.Contains(i) != true && UndimmedText(jobs[i]) != null).ToList();
        // If any transcript key fell back, the others are redrawn dimmed so all transcript tiles
        // agree, and FocusDimKey records which message is dimmed.
        if (undimmed.Any(i => workers[i].FellBack))
        {
            FocusDimKey = focusDimCandidate;
            var rest = undimmed.Where(i => !workers[i].FellBack).ToList();
            ForKeys(rest.Count, r => { int x = rest[r];
                // Keys whose job changed shape since the first pass are left as they are.
                if (UndimmedText(jobs[x]) is not { } j || j.Tile is not FocusTileText.Transcript tile) return;
                // Only the tile's DimOlder flag changes; the rest of the job is reused unchanged.
                var dimmed = j with { Tile = new FocusTileText.Transcript(tile.Tile with { DimOlder = true }) };
                workers[x].Run(new KeyJob.Focus(dimmed), x, t, Fonts, framesPerSecond: cps, panel, brightnessLUT: lut,
                               previousHash: previous[x], typewriterHidden: hidden, encode: true, pixels: pixels, theme: themes[x]);
            }, burst: false);
        }
        // Walks results in key order, so images come back sorted by key index.
        var images = new List<KeyImage>();
        for (int n = 0; n < workers.Length && n < jobs.Count; n++)
        {
            switch (workers[n].Last)
            {
                case KeyWorker.Result.Image image:
                    // Hash is kept so the next frame can detect an unchanged key.
                    lastHash[n] = image.Hash;
                    staticSig[n] = jobs[n].StaticSignature;
                    LastQuality[n] = image.Quality;
                    LastDrewTypewriter[n] = jobs[n].DrawsTypewriter && !hidden;
                    images.Add(new KeyImage(n, image.Jpeg, image.Hash, null));
                    KeyJpegOutput.Observer?.Invoke(image.Jpeg);
                    KeysEncoded++;
                    break;
                case KeyWorker.Result.Pixels raw:
                    lastHash[n] = raw.Hash;
                    staticSig[n] = jobs[n].StaticSignature;
                    LastDrewTypewriter[n] = jobs[n].DrawsTypewriter && !hidden;
                    // Raw frames carry an empty JPEG array and the worker's RGBX buffer instead.
                    images.Add(new KeyImage(n, Array.Empty<byte>(), raw.Hash, raw.Rgbx));
                    KeysRasterOnly++;
                    break;
                // The existing hash stays in place, so a key can stay Unchanged across many
                // frames.
                case KeyWorker.Result.Unchanged:
                    staticSig[n] = jobs[n].StaticSignature;
                    KeysSkipped++;
                    break;
                // A failed key leaves its previous hash in place and emits no image.
                case KeyWorker.Result.Failed failed:
                    EncodeFailures++;
                    if (!loggedEncodeFailure)
                    {
                        loggedEncodeFailure = true;
                        Trace.TraceError($"keypad JPEG encode failed on key {n}: {failed.Message}");
                    }
                    break;
            }
        }
        // Only plain serial frames with no thread override feed the average, so burst and forced
        // frames never skew it.
        if (!runParallel && !firstAdoption && ThreadMode == null)
        {
            double frameSeconds = Stopwatch.GetElapsedTime(t0).TotalSeconds;
            serialMean = serialSamples == 0 ? frameSeconds : serialMean + 0.1 * (frameSeconds - serialMean);
            serialSamples++;
            // For example at 30 fps the threshold is 0.9 × 33.3 ms = 30 ms; a 35 ms average after
            // ten samples grants 30 parallel frames and restarts sampling.
            if (serialSamples >= SerialProbe && serialMean > ParallelAbove * FramePeriod) { parallelFrames = ParallelHold; serialSamples = 0; }
        }
        FramesRendered++;
        return images;
    }

    /// <summary>
    /// Returns the focus job only for a transcript tile that has not been dimmed yet, else null.
    /// </summary>
    private static FocusJob? UndimmedText(KeyJob j) =>
        j is KeyJob.Focus focus && focus.Job.Tile is FocusTileText.Transcript tile && !tile.Tile.DimOlder ? focus.Job : null;

    /// <summary>A key's exported pixels at the given scale.</summary>
    public sealed record KeyExportImage(int Index, int Scale, int Width, int Height, byte[] Rgba);

    /// <summary>
    /// Separate workers and panel per export scale, so exports never touch the live workers' hashes
    /// or pixels.
    /// </summary>
    private sealed class ExportScratch
    {
        public readonly KeyWorker[] Workers;
        public readonly Vector3[] Panel;
        public readonly FieldGrid PanelGrid;

        public ExportScratch(int scale)
        {
            Workers = Enumerable.Range(0, KeyCount).Select(_ => new KeyWorker(scale)).ToArray();
            PanelGrid = FieldGrid.PanelAt(scale);
            // The panel buffer is sized to the scaled grid, N × N field samples.
            Panel = new Vector3[PanelGrid.N * PanelGrid.N];
        }
    }

    /// <summary>
    /// Returns unencoded RGBA images, with alpha forced opaque, for the chosen keys at scale 1 to
    /// 3.
    /// </summary>
    public List<KeyExportImage> RenderExport(PadLayout layout, double t, int scale, IReadOnlySet<int>? keys = null)
    {
        // Out-of-range scales are clamped, e.g. 0 becomes 1 and 5 becomes 3.
        scale = Math.Clamp(scale, 1, 3);
        // An empty filter is an explicit no-op.
        if (keys is { Count: 0 }) return new List<KeyExportImage>();
        // Scale 1 goes through the live Render path, so it updates live hashes and counters as a
        // normal frame would.
        if (scale == 1)
        {
            HashSet<int>? unrendered = null;
            if (keys != null)
            {
                unrendered = new HashSet<int>();
                // The key filter is turned into a skip set of its complement, e.g. keys {0, 4}
                // skip the other seven.
                for (int i = 0; i < KeyCount; i++) if (!keys.Contains(i)) unrendered.Add(i);
            }
            Render(layout, t, unrendered);
            return Enumerable.Range(0, KeyCount).Where(i => keys == null || keys.Contains(i)).Select(i =>
            {
                var rgba = (byte[])workers[i].Rgbx.Clone();
                // Every fourth byte is set to 255 so the unused fourth channel reads as opaque
                // alpha.
                for (int j = 3; j < rgba.Length; j += 4) rgba[j] = 255;
                return new KeyExportImage(i, 1, 118, 118, rgba);
            }).ToList();
        }
        // Scratch for a scale is built once and reused by later exports at that scale.
        if (!exportScratch.TryGetValue(scale, out var scratch)) scratch = exportScratch[scale] = new ExportScratch(scale);
        var (exportWorkers, exportPanel, panelGrid) = (scratch.Workers, scratch.Panel, scratch.PanelGrid);
        var jobs = ResolveJobs(layout, t);
        var panelSession = jobs.Select(j => j.FocusSession).FirstOrDefault(s => s != null);
        // Uses the scratch grid and panel, so the live panel plane keeps the last frame's light.
        if (panelSession != null) RenderPanel(panelSession, t, FocusBand, panelGrid, exportPanel);
        var lut = brightnessLUT;
        double cps = Math.Max(1, appearance.TextSpeed);
        bool hidden = appearance.TextHidden;
        var themes = jobs.Select(j => appearance.KeyStyleFor(j.Agent)).ToArray();
        if (keys != null)
        {
            var rendered = Enumerable.Range(0, jobs.Count).Where(i => keys.Contains(i)).ToList();
            ForKeys(rendered.Count, r => { int i = rendered[r];
                exportWorkers[i].HubReduceMotion = HubReduceMotion;
                // A null previousHash and encode false make the worker always draw fresh pixels
                // without JPEG output.
                exportWorkers[i].Run(jobs[i], i, t, Fonts, framesPerSecond: cps, exportPanel, lut,
                              previousHash: null, typewriterHidden: hidden, encode: false, pixels: false, theme: themes[i]);
            });
        }
        else
        {
            ForKeys(jobs.Count, i =>
            {
                exportWorkers[i].HubReduceMotion = HubReduceMotion;
                exportWorkers[i].Run(jobs[i], i, t, Fonts, framesPerSecond: cps, exportPanel, lut,
                              previousHash: null, typewriterHidden: hidden, encode: false, pixels: false, theme: themes[i]);
            });
        }
        // Alpha is forced only across Side × Side pixels, the part of the buffer that holds the
        // key.
        return Enumerable.Range(0, Math.Min(jobs.Count, KeyCount)).Where(i => keys == null || keys.Contains(i)).Select(i =>
        {
            var w = exportWorkers[i];
            var count = w.Side * w.Side * 4;
            var rgba = (byte[])w.Rgbx.Clone();
            for (int j = 3; j < count; j += 4) rgba[j] = 255;
            return new KeyExportImage(i, scale, w.Side, w.Side, rgba);
        }).ToList();
    }

    public IReadOnlyList<KText.Ticker> LastTickers(int i) => workers[i].LastTickers;

    /// <summary>
    /// Re-renders key i's last job at time t on a separate probe worker and returns a copy of its
    /// pixels; throws if the key has never been rendered.
    /// </summary>
    public byte[]? ProbeKey(int i, double t, Func<string, double?>? tickerOffset, int? governorLevel = null)
    {
        var job = workers[i].LastJob ?? throw new InvalidOperationException($"key {i} has not been rendered");
        probe ??= new KeyWorker(1);
        // The ticker offset override is a static on KText, cleared in finally so it cannot leak
        // into later frames.
        KText.TickerOffsetOverride = tickerOffset;
        // Clearing the cache makes the probe always draw instead of reporting Unchanged.
        probe.InvalidateEncodingCache();
        probe.ForcedGovernorLevel = governorLevel;
        try
        {
            // Reuses the live panel plane, so panel light comes from the most recent Render.
            probe.Run(job, i, t, Fonts, framesPerSecond: Math.Max(1, appearance.TextSpeed), panel, brightnessLUT, previousHash: null,
                      typewriterHidden: appearance.TextHidden, encode: false, pixels: false, theme: appearance.KeyStyleFor(job.Agent));
        }
        finally { KText.TickerOffsetOverride = null; }
        return (byte[])probe.Rgbx.Clone();
    }

    /// <summary>The rendered byte length of the last probeKey frame's own JPEG, when one was produced at all.</summary>
    public int? LastProbeJpegLength => (probe?.Last as KeyWorker.Result.Image)?.Jpeg.Length;

    /// <summary>A copy of the last frame's pixels for key i — the artifact generator paints these into a PNG.</summary>
    public byte[] LastPixels(int i) => (byte[])workers[i].Rgbx.Clone();

    /// <summary>Invalidate the display-change caches for specific keys (called on adoption).</summary>
    public void Invalidate(IEnumerable<int> keys)
    {
        // Indices outside 0 to 8 are ignored.
        foreach (int k in keys) if (k >= 0 && k < KeyCount)
        {
            lastHash[k] = null; staticSig[k] = null;
            workers[k].InvalidateEncodingCache();
        }
    }

    /// <summary>Forget every key's own last picture so the next Render call repaints rather than skipping.</summary>
    public void InvalidateAll()
    {
        // Clears worker caches and both signature arrays, so the next Render cannot report any key
        // Unchanged.
        foreach (var w in workers) w.InvalidateEncodingCache();
        Array.Clear(lastHash); Array.Clear(staticSig);
    }

    /// <summary>
    /// Gives each session a stable float seed from its id unless SeedOverride is set.
    /// </summary>
    private float Seed(SessionSnapshot s)
    {
        if (SeedOverride != null) return SeedOverride(s);
        // 64-bit FNV-1a over the id's UTF-8 bytes.
        ulong h = 14695981039346656037uL;
        foreach (byte b in Encoding.UTF8.GetBytes(s.Id)) h = unchecked((h ^ b) * 1099511628211uL);
        // The result lies between 0.3 and 8.8; for example h % 8501 = 1200 gives 0.3 + 1.2 = 1.5.
        return 0.3f + (float)(h % 8501) / 1000 * 1;
    }

    /// <summary>
    /// Looks up or builds the palette for an agent's spec; the cache is cleared when appearance
    /// changes.
    /// </summary>
    private PaletteSet Palette(AgentKind agent)
    {
        var spec = appearance.PaletteSpec(agent);
        if (palettes.TryGetValue(spec, out var p)) return p;
        p = PaletteSet.Of(spec);
        palettes[spec] = p;
        return p;
    }

    /// <summary>
    /// Builds this frame's memory for a session: it updates the old one when the uid matches, else
    /// starts a new one. approveHint is false for focus views.
    /// </summary>
    private KeyMemory Remember(KeyMemory? old, SessionSnapshot s, double t, bool approveHint = true,
                               bool drawGlyph = true, bool showReadOnlyQualifier = true)
    {
        // Without a message id, a hash of the text stands in; string hashes are process-randomised
        // in .NET, so this key only stays stable within one process.
        string? messageKey = s.MessageID ?? (s.MessageText == null ? null : "text:" + s.MessageText.GetHashCode());
        double observedAt = RefTime.Of(s.ActivitySince);
        var pal = Palette(s.Agent);
        var glyph = drawGlyph ? KeyGlyph.Mark(s.Agent, appearance, providerIcons) : null;
        bool answers = appearance.KeypadAnswerAgents.Contains(s.Agent);
        // Same uid means the same session continues on this key.
        if (old != null && old.Uid == s.Uid)
        {
            // Works on a copy so the previous frame's record stays unchanged for other candidates.
            var prior = old with { };
            if (messageKey != prior.MessageKey)
            {
                // A new message restarts the stream clock and drops any held stop.
                prior.MessageKey = messageKey; prior.StreamT0 = t;
                prior.FocusHeldText = null; prior.FocusStoppedAt = null;
            }
            prior.Name = s.Title; prior.Seed = Seed(s); prior.Pal = pal; prior.Glyph = glyph;
            prior.Agent = s.Agent; prior.IsRemote = s.Host != "local"; prior.IsPinned = approveHint && s.IsPinned;
            var text = TextMapping.Phase(s, prior.StreamT0, t, approveHint, showReadOnlyQualifier, answers);
            // In focus views, text that stops streaming is held with its stop time and whether
            // rows 3 to 5 were present.
            if (!approveHint && prior.Cur.State == OrbState.Streaming && text.State != OrbState.Streaming)
            {
                prior.FocusHeldText = prior.Cur; prior.FocusStoppedAt = t; prior.FocusRow3AtStop = prior.FocusRow3Available;
            }
            else if (text.State == OrbState.Streaming)
            {
                // Fresh turn, or a same-key approval visit: the stop belongs to the turn that paused.
                prior.FocusHeldText = null; prior.FocusStoppedAt = null;
            }
            // Advances the morph and hold state toward the new text at the floored text speed.
            prior = prior.Advanced(text, t, Math.Max(1, appearance.TextSpeed), approveHint);
            prior.ObservedAt = t;
            return prior;
        }
        // A key view starts showing now; a focus view starts from the activity time so text
        // already streamed counts as shown, e.g. activity at 10 s and t = 12 s gives displayAt 10.
        double displayAt = approveHint ? t : Math.Min(t, observedAt);
        var memory = new KeyMemory(s.Uid, s.Title, Seed(s), TextMapping.Phase(s, displayAt, t, approveHint, showReadOnlyQualifier, answers), null, messageKey, displayAt, pal)
        {
            ObservedAt = t, Glyph = glyph, Agent = s.Agent, IsRemote = s.Host != "local",
            IsPinned = approveHint && s.IsPinned, ShownAt = Math.Min(t, observedAt),
        };
        // An empty slot's blank state becomes Prev so the new session morphs in from empty.
        if (old is { Uid: null } stale && stale.Cur.State == OrbState.Empty) memory.Prev = stale.Cur;
        return memory;
    }

    /// <summary>
    /// Every focus part other than subagent keys and the subagent summary tile belongs to the
    /// panel.
    /// </summary>
    private static bool IsPanel(FocusPart part) => part is not FocusPart.Subagent and not FocusPart.SubagentsSummaryTile;

    /// <summary>
    /// Turns a focused subagent key into an ordinary session view built from the subagent,
    /// inheriting agent and host from the parent; other content passes through.
    /// </summary>
    private static KeyContent SessionView(KeyContent c)
    {
        if (c is not KeyContent.Focus { Snapshot: var s, Part: FocusPart.Subagent { Snapshot: var a } }) return c;
        // Detail fills in the status only while the subagent is waiting.
        var detail = a.Activity.IsWaiting() ? a.Detail : null;
        return new KeyContent.Session(new SessionSnapshot
        {
            Id = a.Uid, Agent = s.Agent, Host = s.Host, Title = a.Name, Model = a.Detail ?? a.AgentType,
            Activity = a.Activity, ActivitySince = a.ActivitySince, ToolLabel = a.ToolLabel, ToolKind = a.ToolKind, MessageText = a.MessageText,
            StatusDetail = a.StatusDetail ?? detail, Slot = a.Slot, IsBackground = a.IsBackground, LastEventAt = a.LastActivityAt
        });
    }

    /// <summary>
    /// Maps each layout key to a job, updating memories, travels, focus rows and FocusBand; Render
    /// and RenderExport both depend on its side effects.
    /// </summary>
    public List<KeyJob> ResolveJobs(PadLayout layout, double t)
    {
        // Last frame's focus memory is filed by uid before this frame may replace it.
        if (focusMemory is { Uid: var key1 } key2 && key1 != null)
        {
            focusMemories[key1] = key2;
            // Above 32 entries, the one with the oldest ObservedAt is dropped.
            if (focusMemories.Count > 32)
            {
                var cutoff = focusMemories.MinBy(kv => kv.Value.ObservedAt);
                if (cutoff.Key != null) focusMemories.Remove(cutoff.Key);
            }
        }
        var jobs = new List<KeyJob>(9);
        KeyMemory? newFocusMemory = null;
        var sessionViews = layout.Keys.Select(SessionView).ToList();
        bool panelActive = sessionViews.Any(c => c is KeyContent.Focus { Part: var part } && IsPanel(part));
        // Travel animation is off while a panel is shown.
        var view = panelActive ? null : KeyTravelMotion.View(layout.Mode);
        var keyOf = new Dictionary<string, int>();
        // Only the first eight keys take part in travel, and the first key holding a uid wins.
        for (int i = 0; i < sessionViews.Count && i < 8; i++) if (sessionViews[i] is KeyContent.Session { Snapshot: var s } && !keyOf.ContainsKey(s.Uid)) keyOf[s.Uid] = i;
        // Travel continues only within the same view and when the previous frame came 0 to 0.5 s
        // ago; a 0.6 s gap or a backward jump clears all travels.
        bool keyTravelActive = view != null && view == lastView && t - lastFrameT >= 0 && t - lastFrameT <= 0.5;
        var moved = keyTravelActive ? PlanTravels(keyOf, t) : new Dictionary<int, KeyMemory>();
        if (!keyTravelActive) travels.Clear();
        lastKeyOf = view != null ? keyOf : new();
        lastView = view;
        lastFrameT = t;
        string? panelUID = null; var panelRows = new HashSet<int>();
        foreach (var c in sessionViews)
        {
            if (c is KeyContent.Focus { Snapshot: var snapshot, Part: var panelPart } && IsPanel(panelPart))
            {
                // The first panel session found sets the panel uid; its text tile indices are
                // gathered.
                panelUID ??= snapshot.Uid;
                if (panelPart is FocusPart.Text { Tile: var tileIndex }) panelRows.Add(tileIndex);
            }
        }
        // Rows are complete only when text tiles 3, 4 and 5 are all present.
        bool panelComplete = Enumerable.Range(3, 3).All(panelRows.Contains);
        // A new or missing panel session resets the stamp; otherwise it is set on the
        // false-to-true change, so rows complete from the first frame keep negative infinity.
        if (panelUID == null || panelUID != focusRowsUID) row3Since = double.NegativeInfinity;
        else if (panelComplete && lastRow3 == false) row3Since = t;
        focusRowsUID = panelUID;
        lastRow3 = panelUID == null ? null : panelComplete;
        FocusBand = 0f;
        focusDimCandidate = null;
        FocusRowsLayout? rows = null;
        var questionArmed = sessionViews.Any(c => c is KeyContent.Focus { Part: var p } && p.IsQuestionPart);
        for (int i = 0; i < sessionViews.Count; i++)
        {
            switch (sessionViews[i])
            {
                case KeyContent.Empty:
                {
                    // A slot with no memory yet gets a blank one with an ancient morph time, so no
                    // fade plays.
                    var m = memory[i] ?? new KeyMemory(null, "", 0, new PhaseText(OrbState.Empty, -1e12, "", ""), null, null, 0, PaletteSet.Reference);
                    var kept = m;
                    // During travel the departing session's memory is replaced by a fresh blank;
                    // otherwise the last state becomes Prev and fades to empty at t. A slot
                    // already blank is left as it is.
                    if (keyTravelActive && kept.Uid != null) kept = new KeyMemory(null, "", 0, new PhaseText(OrbState.Empty, t, "", ""), null, null, 0, PaletteSet.Reference);
                    else if (kept.Uid != null || kept.Cur.State != OrbState.Empty) kept = kept with { Prev = kept.Cur, Cur = new PhaseText(OrbState.Empty, t, "", ""), Uid = null, Agent = null };
                    memory[i] = kept;
                    jobs.Add(new KeyJob.Session(SessionJobOf(kept, t)));
                    break;
                }
                case KeyContent.Session { Snapshot: var s }:
                {
                    // A session that moved here brings its memory along; under travel, a memory
                    // left here by a different uid is not reused.
                    var live = moved.TryGetValue(i, out var traveller) ? traveller : (keyTravelActive && memory[i]?.Uid != s.Uid ? null : memory[i]);
                    var candidates = new[] { live, focusMemory, focusMemories.GetValueOrDefault(s.Uid) }
                        .Where(x => x != null && x.Uid == s.Uid).Cast<KeyMemory>().ToList();
                    // Prefers the most recently observed memory of this uid from the key, the
                    // focus memory or the stash.
                    var existing = candidates.Count > 0 ? candidates.MaxBy(x => x.ObservedAt) : live;
                    // Checks the original layout entry, since SessionView has already rewritten
                    // subagent keys as sessions.
                    bool subagent = layout.Keys[i] is KeyContent.Focus { Part: FocusPart.Subagent };
                    // Subagent keys are drawn without the glyph and the read-only qualifier.
                    var m = Remember(existing, s, t, true, !subagent, !subagent);
                    memory[i] = m;
                    jobs.Add(new KeyJob.Session(SessionJobOf(m, t)));
                    break;
                }
                case KeyContent.Hub { Summary: var summary }:
                    jobs.Add(HubJob(summary, layout));
                    break;
                case KeyContent.Focus { Snapshot: var parent, Part: FocusPart.SubagentsSummaryTile { Summary: var summary } }:
                    jobs.Add(SummaryJobOf(parent, summary, sessionViews));
                    break;
                case KeyContent.Focus { Snapshot: var s, Part: var part }:
                {
                    // One focus memory is recalled per frame per uid and shared by all of that
                    // session's panel keys.
                    if (newFocusMemory == null || newFocusMemory.Uid != s.Uid)
                    {
                        var candidates = memory.Where(x => x != null)
                            .Concat(new[] { focusMemory, focusMemories.GetValueOrDefault(s.Uid) }.Where(x => x != null))
                            .Where(x => x!.Uid == s.Uid).Cast<KeyMemory>().ToList();
                        var existing = candidates.Count > 0 ? candidates.MaxBy(x => x.ObservedAt) : null;
                        var recalled = Remember(existing, s, t, false, true, true);
                        recalled.FocusRow3Available = panelComplete;
                        focusMemory = recalled; newFocusMemory = recalled;
                    }
                    var m = newFocusMemory;
                    // Rows are laid out once, from the first text part, and reused for later text
                    // tiles.
                    if (part is FocusPart.Text && rows == null) rows = FocusRows(s, m, t, panelComplete);
                    jobs.Add(new KeyJob.Focus(new FocusJob(SessionJobOf(m, t),
                        FocusTile(s, part, m, t, rows), i)));
                    break;
                }
                case KeyContent.Topic { Key: var key }:
                    jobs.Add(new KeyJob.Topic(key));
                    break;
                case KeyContent.NoticeKey { Notice: var n }:
                {
                    var reference = PaletteSet.Reference;
                    // Attention and error notices take the reference palette's text colours;
                    // others use a fixed warm white.
                    uint color = n.Tone switch
                    {
                        NoticeTone.Attention => reference.PermText,
                        NoticeTone.Error => reference.ErrText,
                        _ => 0xF2E8DCu,
                    };
                    jobs.Add(new KeyJob.Notice(n.Title, n.Detail, color));
                    break;
                }
            }
        }
        // FocusBand rises over 0.5 s after a question appears, e.g. 0.25 s in gives smoothstep
        // 0.5.
        if (questionArmed)
        {
            questionSince ??= t; questionLeftAt = null;
            FocusBand = Math.Max(FocusBand, Look.Smoothstep(0, 0.5f, (float)(t - questionSince.Value)));
        }
        else if (panelUID != null && (questionSince != null || questionLeftAt != null))
        {
            if (questionSince != null) { questionLeftAt = t; questionSince = null; }
            float f = 1 - Look.Smoothstep(0, 0.5f, (float)(t - questionLeftAt!.Value));
            if (f > 0) FocusBand = Math.Max(FocusBand, f);
            else questionLeftAt = null;
        }
        else { questionSince = null; questionLeftAt = null; }
        // Travel lights and text fades are added only while a travel is in flight.
        if (travels.Count > 0) Decorate(jobs, t);
        return jobs;
    }

    /// <summary>
    /// Summary state takes the first match of waiting, error, working, done, else idle across the
    /// first eight session keys.
    /// </summary>
    private KeyJob SummaryJobOf(SessionSnapshot parent, SubagentsSummary summary, List<KeyContent> keys)
    {
        var children = keys.Take(8).OfType<KeyContent.Session>().Select(s => OrbStates.From(s.Snapshot.Activity)).ToList();
        var state = children.Any(OrbStates.IsWaiting) ? OrbState.Question
                  : children.Contains(OrbState.Error) ? OrbState.Error
                  : children.Any(OrbStates.IsWorking) ? OrbState.Thinking
                  : children.Contains(OrbState.Done) ? OrbState.Done : OrbState.Idle;
        var pal = Palette(parent.Agent);
        var text = new SummaryText(parent.Title, pal.Accent(OrbStates.From(parent.Activity)), summary.CountText, summary.PageText, parent.Host != "local");
        return new KeyJob.Summary(new SummaryJob(state, pal, text));
    }

    /// <summary>
    /// Updates travels for uid moves since the last frame and returns memories to carry to their
    /// new keys.
    /// </summary>
    private Dictionary<int, KeyMemory> PlanTravels(Dictionary<string, int> keyOf, double t)
    {
        // Travels older than 0.8 s are dropped.
        travels.RemoveAll(tr => t - tr.T0 >= 0.8);
        var moved = new Dictionary<int, KeyMemory>();
        foreach (var (uid, e) in keyOf)
        {
            // A uid not seen last frame starts an Arrive travel at its own key.
            if (!lastKeyOf.TryGetValue(uid, out int o)) { travels.RemoveAll(tr => tr.Uid == uid); travels.Add(new Travel { Uid = uid, Kind = KeyTravelMotion.Kind.Arrive, From = KeyTravelMotion.KeyOrigin(e), FromKey = e, ToKey = e, T0 = t }); continue; }
            if (o != e && memory[o] is { } mem && mem.Uid == uid)
            {
                // A retargeted move starts from the in-flight position instead of jumping back to
                // its old key.
                var from = travels.FirstOrDefault(tr => tr.Uid == uid && tr.Kind == KeyTravelMotion.Kind.Move)?.Position(t) ?? KeyTravelMotion.KeyOrigin(o);
                travels.RemoveAll(tr => tr.Uid == uid); travels.Add(new Travel { Uid = uid, Kind = KeyTravelMotion.Kind.Move, From = from, FromKey = o, ToKey = e, T0 = t, Snapshot = mem });
                moved[e] = mem;
            }
        }
        // Uids missing this frame start a Depart travel from their old key, carrying the last
        // memory.
        foreach (var (uid, o) in lastKeyOf)
        {
            if (!keyOf.ContainsKey(uid) && memory[o] is { } mem && mem.Uid == uid)
            {
                var from = travels.FirstOrDefault(tr => tr.Uid == uid && tr.Kind == KeyTravelMotion.Kind.Move)?.Position(t) ?? KeyTravelMotion.KeyOrigin(o);
                travels.RemoveAll(tr => tr.Uid == uid); travels.Add(new Travel { Uid = uid, Kind = KeyTravelMotion.Kind.Depart, From = from, FromKey = o, ToKey = o, T0 = t, Snapshot = mem });
            }
        }
        return moved;
    }

    /// <summary>
    /// Adds travel lights to jobs and, for session keys, incoming and outgoing text fades.
    /// </summary>
    private void Decorate(List<KeyJob> jobs, double t)
    {
        var live = new List<(Travel Travel, FieldSample[] Samples, float Seed)>();
        foreach (var tr in travels)
        {
            // Departing travels use their stored snapshot; others use the destination key's memory
            // while it still holds that uid.
            var mem = tr.Kind != KeyTravelMotion.Kind.Depart ? memory[tr.ToKey] is { } cur && cur.Uid == tr.Uid ? cur : null : tr.Snapshot;
            if (mem == null) continue;
            if (mem.Cur.State == OrbState.Empty && mem.Prev == null) continue;
            live.Add((tr, SessionJobOf(mem, t).Samples(t), mem.Seed));
        }
        double arrival = 0.25;
        // A traveller's light is checked against every key, including the hub, so light can cross
        // any key.
        for (int i = 0; i < jobs.Count && i < 9; i++)
        {
            var lights = new List<KeyLight>();
            foreach (var (tr, samples, seed) in live) if (tr.Light(i, samples, seed, t) is { } light) lights.Add(light);
            switch (jobs[i])
            {
                case KeyJob.Session { Job: var sj }:
                    {
                        var job = sj with { Travellers = lights, Outgoing = sj.Outgoing.ToList() };
                        // The destination key shows its session as non-resident, with text alpha
                        // rising from the travel start.
                        foreach (var tr in travels) if (tr.Kind != KeyTravelMotion.Kind.Depart && tr.ToKey == i && memory[i]?.Uid == tr.Uid) { job.Resident = false; job.TextAlpha = KeyTravelMotion.IncomingTextAlpha(t - tr.T0); break; }
                        // For the first 0.25 s the source key shows the leaving text fading out,
                        // skipped once alpha is at or below 0.001.
                        foreach (var tr in travels) if (tr.Kind != KeyTravelMotion.Kind.Arrive && tr.FromKey == i && t - tr.T0 < arrival && tr.Snapshot is { } m) { if (KeyTravelMotion.OutgoingTextAlpha(t - tr.T0) > 0.001f) job.Outgoing.Add(new OutgoingText(m.Name, m.HeldText ?? m.Cur, KeyTravelMotion.OutgoingTextAlpha(t - tr.T0), m.Pal, m.Glyph, m.IsRemote, m.IsPinned)); }
                        jobs[i] = new KeyJob.Session(job);
                    }
                    break;
                case KeyJob.Hub h:
                    if (lights.Count > 0) jobs[i] = h with { Travellers = lights };
                    break;
                case KeyJob.Summary { Job: var sj } when lights.Count > 0:
                    jobs[i] = new KeyJob.Summary(sj with { Travellers = lights });
                    break;
            }
        }
    }

    /// <summary>
    /// Copies memory into a job, dropping Prev once the morph window has passed, e.g. MorphT0 = 5
    /// and t = 5.7 gives no Prev.
    /// </summary>
    private SessionJob SessionJobOf(KeyMemory m, double t)
    {
        var prev = m.Prev;
        if (prev != null && t - m.Cur.MorphT0 >= 0.6333333571751912) prev = null;
        var job = new SessionJob { Name = m.Name, Seed = m.Seed, Cur = m.Cur, Prev = prev, Pal = m.Pal, Glyph = m.Glyph,
            IsRemote = m.IsRemote, Uid = m.Uid, IsPinned = m.IsPinned, Agent = m.Agent };
        // Held text is passed on only until HoldUntil.
        if (m.HeldText is { } held && t < m.HoldUntil) { job.TextHold = held; job.HoldUntil = m.HoldUntil; }
        return job;
    }

    /// <summary>
    /// Builds the hub from the first eight keys' sessions, or from the summary's page lists when
    /// none are live.
    /// </summary>
    private KeyJob HubJob(HubSummary summary, PadLayout layout)
    {
        // Built-in agents rank by their list position; other kinds sort after them and then by raw
        // value.
        int Rank(AgentKind a) { int i = Array.IndexOf(AgentKind.BuiltIns, a); return i < 0 ? AgentKind.BuiltIns.Length : i; }
        int Count(SessionActivity a) => summary.Counts.GetValueOrDefault(a);
        var pips = new List<Pip>();
        var titles = new List<(OrbState State, string Title)>();
        bool anyLive = false;
        for (int i = 0; i < 8; i++)
        {
            if (layout.Keys[i] is KeyContent.Session { Snapshot: var snapshot })
            {
                anyLive = true;
                var activity = OrbStates.From(snapshot.Activity);
                pips.Add(new Pip(activity, Seed(snapshot), Palette(snapshot.Agent)));
                titles.Add((activity, snapshot.Title));
            }
            else pips.Add(new Pip(OrbState.Empty, 0f, PaletteSet.Reference));
        }
        // With no live keys, pips come from the summary page, seeded 0.3 + 1.2 × index, with empty
        // pips past the list's end.
        if (!anyLive) pips = Enumerable.Range(0, 8).Select(i => i >= summary.PageActivities.Count
            ? new Pip(OrbState.Empty, 0f, PaletteSet.Reference)
            : new Pip(OrbStates.From(summary.PageActivities[i]), 0.3f + i * 1.2f, i < summary.PageAgents.Count ? Palette(summary.PageAgents[i]) : PaletteSet.Reference)).ToList();
        var pal = summary.LeadAgent is { } lead ? Palette(lead) : PaletteSet.Reference;
        int working = Count(SessionActivity.Starting) + Count(SessionActivity.Thinking) + Count(SessionActivity.Tool) + Count(SessionActivity.Streaming) + Count(SessionActivity.Compacting);
        int needsAttention = Count(SessionActivity.Error);
        int calm = Count(SessionActivity.Done);
        // State precedence is waiting, then error, then working, then done, else idle.
        var state = summary.WaitingCount > 0 ? OrbState.Question : needsAttention > 0 ? OrbState.Error : working > 0 ? OrbState.Thinking : calm > 0 ? OrbState.Done : OrbState.Idle;
        var agentCounts = summary.AgentCounts.Keys.OrderBy(Rank).ThenBy(a => a.RawValue, StringComparer.Ordinal)
            .Where(a => summary.AgentCounts[a] > 0)
            .Select(a => new HubAgentTotal(a, summary.AgentCounts[a], Palette(a).Accent(OrbState.Thinking))).ToList();
        // Title of the first waiting key, or null when none is waiting.
        var waitingTitle = titles.FirstOrDefault(n => OrbStates.IsWaiting(n.State)).Title;
        var text = new HubText(summary.WaitingCount, working, needsAttention, calm, waitingTitle, agentCounts,
            UsesLegacyKeypadHub ? null : HubDesignStudy.ProductionOf(summary));
        return new KeyJob.Hub(pips, state, text, pal);
    }

    /// <summary>
    /// Lays out the focus rows and decides whether older transcript lines stay dimmed.
    /// </summary>
    private FocusRowsLayout FocusRows(SessionSnapshot s, KeyMemory m, double t, bool row3)
    {
        var rows = FocusRowsLayout.Make(s, m, t, Math.Max(1, appearance.TextSpeed), row3, row3Since, Fonts.FocusStreamAdvance);
        string key = $"{m.Uid}|{m.MessageKey}";
        // The dim holds only for the same uid and message and only while rows have not settled.
        if (FocusDimKey != key || rows.Settled) FocusDimKey = null;
        focusDimCandidate = key;
        if (FocusDimKey != null) for (int i = 0; i < rows.Tiles.Count; i++) rows.Tiles[i] = rows.Tiles[i] with { DimOlder = true };
        // FocusBand is set from the rows; the question fade in ResolveJobs can only raise it.
        FocusBand = rows.Band;
        return rows;
    }

    /// <summary>
    /// Maps a focus part to its tile text; text tiles out of range or empty become None.
    /// </summary>
    private FocusTileText FocusTile(SessionSnapshot s, FocusPart part, KeyMemory? m, double t, FocusRowsLayout? rows) =>
        part switch
        {
            FocusPart.Orb => new FocusTileText.None(),
            FocusPart.Title => new FocusTileText.Title(s.Title, TextMapping.ModelShort(s.Model) ?? "", s.Host != "local"),
            FocusPart.Status => new FocusTileText.Status(m!.Cur),
            FocusPart.Agents => s.SubagentCount > 0 ? new FocusTileText.Agents(s.SubagentCount) : new FocusTileText.None(),
            FocusPart.ApproveDeny { State: var state } => new FocusTileText.ApproveDeny(state.Feedback),
            FocusPart.ApproveAllow { State: var state } => new FocusTileText.ApproveAllow(state.HoldProgress, state.Feedback, s.PendingApproval?.ToolName ?? ""),
            FocusPart.QuestionOption { Tile: var tile } => new FocusTileText.QuestionOption(tile),
            FocusPart.QuestionText { Tile: var tile, Strip: var strip } => new FocusTileText.QuestionStripTile(tile, strip),
            FocusPart.QuestionOther { ReadOnly: var readOnly, Dimmed: var dimmed } => new FocusTileText.QuestionOther(readOnly, dimmed),
            FocusPart.QuestionSend { State: var state } => new FocusTileText.QuestionSend(state),
            FocusPart.Text { Tile: var tile } =>
                (rows ?? FocusRowsLayout.Make(s, m, t, Math.Max(1, appearance.TextSpeed), false, double.NegativeInfinity, Fonts.FocusStreamAdvance)).Tiles is var tiles && tile >= 0 && tile < tiles.Count && !tiles[tile].IsEmpty
                    ? new FocusTileText.Transcript(tiles[tile]) : new FocusTileText.None(),
            _ => new FocusTileText.None(),
        };

    /// <summary>
    /// Fills the panel plane for all nine keys from the focus session's field samples, on the live
    /// or an export grid.
    /// </summary>
    private void RenderPanel(SessionJob job, double t, float band, FieldGrid? grid = null, Vector3[]? panel = null)
    {
        grid ??= FieldGrid.Panel;
        panel ??= this.panel;
        var layoutGrid = band > 0 ? grid.WithRow3Band(band) : grid;
        var samples = job.Samples(t);
        var prepared = KeyField.PreparePanel(samples, job.Seed, layoutGrid);
        var first = samples[0];
        // A uniform streaming panel with no morphs reuses a cached field base while grid size and
        // parameters match.
        if (first.Cur == OrbState.Streaming && samples.All(s => s.Prev == null && s.P == first.P))
        {
            var params_ = Look.PanelParams(first.P, false);
            PreparedFieldBase base_;
            bool adopt;
            if (streamingPanelBase is { } existing && existing.N == layoutGrid.N && existing.Parameters == params_)
            {
                base_ = existing;
                adopt = false;
            }
            else
            {
                base_ = new PreparedFieldBase(params_, layoutGrid.N);
                streamingPanelBase = base_;
                adopt = true;
            }
            // Only the first prepared tile adopts a newly built base; the rest just reference it.
            for (int i = 0; i < prepared.Length; i++) prepared[i].CacheBase(base_, adopt && i == 0);
        }
        // Each key computes its own part of the panel plane.
        ForKeys(KeyCount, key => KeyField.PanelKeyLight(prepared, key, panel, 1));
    }

    /// <summary>Brightness is measured in perceptually linear light.</summary>
    public static byte[]? MakeLUT(double brightness)
    {
        // Brightness is clamped to 0 to 1, and values of 0.9995 or more return null so no remap is
        // done.
        float b = (float)Math.Min(Math.Max(brightness, 0), 1);
        if (!(b < 0.9995f)) return null;
        var t = new byte[256];
        for (int c = 0; c < 256; c++)
            t[c] = (byte)Math.Max(0, Math.Min(255, KColor.LinearToSrgb(KColor.SrgbToLinear(c / 255f) * b) * 255 + 0.5f));
        return t;
    }

    public void Dispose()
    {
        // Releases the live workers and the probe.
        foreach (var w in workers) w.Dispose();
        probe?.Dispose();
    }
}

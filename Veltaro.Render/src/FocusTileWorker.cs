/*
 * Turns a session's focus plan into one 0x00RRGGBB pixel array per pad region, returned keyed by
 * region key. FocusTiles builds FocusContent from the plan's session and derives a theme and type
 * sizes. For each region it picks a split or flat painter by role and forms an identity string
 * from the inputs that painter reads. That identity, with the size and text-hidden flag appended,
 * is compared with the entry last stored for the same target and key. On a match the stored array
 * is returned and Composites is not incremented. Renderers are cached by region size across calls
 * and released in Dispose.
 */
using Veltaro.PhonePad;
using Veltaro.Sessions;
using SkiaSharp;

namespace Veltaro.Render;

/// <summary>Paints every focus face in one process —
/// <see cref="FocusContent"/> (the binder the Runner was using to build
/// the same <see cref="FocusTileRenderer"/> calls) plus one
/// <see cref="TileRenderer"/> per face size, cached for the
/// target&apos;s life. A face whose identity (kind, content text,
/// agent/theme/brightness, key label, size) hasn&apos;t changed
/// between ticks costs no composite and no HID send.</summary>
public sealed class FocusTileWorker : IDisposable
{
    /// <summary>
    /// Copies of the latest FocusTiles arguments. Tile pushes them onto a cached TileRenderer on
    /// every lookup, so a renderer built on an earlier call still uses the current icons and
    /// themes.
    /// </summary>
    private IReadOnlyDictionary<string, byte[]>? providerIconPngs;
    private KeypadTheme keypadTheme;
    private IReadOnlyDictionary<AgentKind, KeypadTheme>? agentKeypadThemes;
    /// <summary>This window&apos;s transcript cache (see
    /// <see cref="FocusTranscripts"/>).</summary>
    public readonly FocusTranscripts Transcripts = new();

    private readonly FocusTileRenderer focusRenderer = new();
    private readonly SplitFocusRenderer splitRenderer = new();
    private readonly SplitHeaderOrb splitOrb = new();
    /// <summary>
    /// Keyed by (width, height): each region shape gets its own renderer, created on first use and
    /// kept until Dispose.
    /// </summary>
    private readonly Dictionary<(int, int), TileRenderer> tiles = new();
    /// <summary>
    /// Same shape-keyed cache for exit-strip hubs; unlike tiles, nothing is pushed onto a hub after
    /// it is created.
    /// </summary>
    private readonly Dictionary<(int, int), HubRenderer> hubs = new();
    /// <summary>Per target (serial), per key: the identity string and
    /// pixels last sent — the AnnotatedTile rule, with the piece
    /// keyed by key index instead of label&amp;status.</summary>
    private readonly Dictionary<string, Dictionary<int, (string Identity, int[] Pixels)>> last = new();
    /// <summary>
    /// Overwritten at the start of every FocusTiles call before Tile reads it.
    /// </summary>
    private bool providerAppIcons = true;

    /// <summary>How many dirty faces actually got composited this run.</summary>
    public long Composites { get; private set; }
    /// <summary>The most recent request face&apos;s true scroll limit, in
    /// the prompt canvas.</summary>
    public double LastRequestScrollMax { get; private set; }

    /// <summary>Paints every region of <paramref name="geometry"/> for
    /// <paramref name="target"/>, reusing the pixels last sent for a face
    /// whose identity hasn&apos;t changed.</summary>
    /// <param name="requestScroll">The request face&apos;s
    /// scroll offset this round.</param>
    public Dictionary<int, int[]> FocusTiles(
        PadPlan plan,
        PadFocus focus,
        PadFocusGeometry geometry,
        DateTimeOffset now,
        HubSummary? hub,
        string target,
        (int w, int h)? tile = null,
        // Every face dirty when omitted — the probe and callers
        // that don&apos;t track damage keep the old behavior.
        IReadOnlySet<int>? keep = null,
        IReadOnlyDictionary<string, AdapterPaletteSpec>? specs = null,
        double brightness = 1.0,
        bool textHidden = false,
        bool keyGlyphs = true,
        // Probes and callers that don&apos;t care keep the normal
        // phone-key presentation.
        StatusWording wording = StatusWording.Phone,
        bool providerAppIcons = true,
        // Built-in provider SVGs, pre-resolved once alongside
        // each worker&apos;s stream load
        // (<see cref="ProviderIcons.Load"/>). Resolving them
        // on every render tick (not just when the picker
        // changes) is wasted CPU; a null map falls back to
        // resolving on demand inside the renderers — the
        // probe&apos;s path.
        IReadOnlyDictionary<string, byte[]>? providerIconPngs = null,
        KeypadTheme keypadTheme = default,
        IReadOnlyDictionary<AgentKind, KeypadTheme>? agentKeypadThemes = null,
        DateTimeOffset? labelNow = null,
        double requestScroll = 0.0,
        // Deterministic demo-loop elapsed (`demoClock`) for the
        // focused face&apos;s background loop and bounce clock, so a
        // recorded focus tile exports the same frame as the splash.
        // Null is ordinary wall-clock behavior.
        DemoLoopClock? demoClock = null)
    {
        // labelNow only moves the header footnote and timer label; the wash phase, orb and
        // animation clocks still run from now.
        var footnoteNow = labelNow ?? now;
        this.providerAppIcons = providerAppIcons;
        this.providerIconPngs = providerIconPngs;
        this.keypadTheme = keypadTheme;
        this.agentKeypadThemes = agentKeypadThemes;
        // The plan is noted before the transcript cache is indexed by this session's Uid in the
        // content build below.
        Transcripts.Note(plan);
        var session = PadFocusFactory.SessionOf(plan);
        var content = session is null
            ? null
            : FocusContent.Of(
                plan,
                focus,
                now,
                Transcripts[session.Uid],
                hub,
                wording,
                footnoteNow);
        // With no session or no content the result is empty: nothing is cached, and neither
        // Composites nor LastRequestScrollMax changes.
        if (content is null) return new();
        var theme = E1Adapter.State(plan.Layout, now, wording, specs, brightness, textHidden, keyGlyphs).Theme;
        // The null-forgiving operator holds here, because content is non-null only when session is
        // non-null.
        focusRenderer.SetAgent(session!.Agent.RawValue, theme);
        // Falls back to the whole geometry width when there is no Text region.
        var flatWidth = geometry.Region(PadFocusRole.Text)?.Width ?? geometry.Width;
        // An explicit tile size takes its type sizes from the tile text model; otherwise they
        // scale from the flat text width.
        var (bodySize, titleSize) = tile is var (tileWidth, tileHeight)
            ? TileTypeSizes(tileWidth, tileHeight)
            : FocusTileRenderer.TypeSizes(flatWidth);
        FocusTileRenderer.AnyWorking(hub, session);

        var texts = new Dictionary<int, int[]>();
        foreach (var region in geometry.Regions)
        {
            // Regions outside keep are skipped outright. They are absent from the returned map,
            // and their cache entries stay as they were.
            if (keep is not null && !keep.Contains(region.Key)) continue;
            var w = region.Width;
            var h = region.Height;
            string identity;
            int[] pixels;
            if (geometry.IsSplit)
            {
                splitRenderer.SetAgent(session.Agent.RawValue, theme);
                var scale = geometry.SplitScale;
                var nowMs = now.ToUnixTimeMilliseconds();
                // A per-agent theme for this session's agent wins; otherwise the shared
                // keypadTheme is used.
                var style = agentKeypadThemes is not null
                    && agentKeypadThemes.TryGetValue(session.Agent, out var agentStyle)
                    ? agentStyle
                    : keypadTheme;
                switch (region.Role)
                {
                    case PadFocusRole.Exit:
                        identity = $"focus-split-back\u0001{textHidden}";
                        pixels = splitRenderer.Back(session.Agent.RawValue, w, h, scale);
                        break;
                    case PadFocusRole.Header:
                    {
                        var working = FocusTileRenderer.WorkingActivities.Contains(E1Adapter.Raw(session.Activity));
                        var phase = FocusTileRenderer.HeaderWashPhase(Keypad.RefTime.Of(now), !working);
                        var (washImage, washKey) = focusRenderer.HeaderWash(
                            session.Agent.RawValue, E1Adapter.Raw(session.Activity), phase, w, h);
                        var orb = splitOrb.Paint(
                            session, AgentPalettes.Of(theme, session.Agent.RawValue), style, scale, h, nowMs);
                        // Besides the content and wash, the key carries a frame counter of
                        // floor(refSeconds × 30). For example, 10.05 s gives 301 and 10.07 s gives
                        // 302, so the split header's identity advances about 30 times a second.
                        identity = $"focus-split-header\u0001{content.SplitHeader}\u0001{phase}\u0001{washKey}"
                            + $"\u0001{(long)Math.Floor(MacClock.RefSeconds(nowMs) * 30)}"
                            + $"\u0001{KeypadThemes.Raw(style)}\u0001{orb is not null}\u0001{textHidden}";
                        pixels = splitRenderer.Header(
                            content.SplitHeader, w, h, scale, washImage, style,
                            MacClock.RefSeconds(nowMs), orb, demoClock);
                        break;
                    }
                    case PadFocusRole.Text:
                        // The offset is formatted to three decimals. 12.3456 becomes "12.346", so
                        // scroll changes below a thousandth do not alter the identity.
                        identity = $"focus-split-request\u0001{content.SplitRequest}\u0001{requestScroll:0.###}\u0001{textHidden}";
                        pixels = splitRenderer.Request(content.SplitRequest, w, h, scale, requestScroll);
                        // Updated on every pass through a split Text region, including when the
                        // cached pixels are reused below.
                        LastRequestScrollMax = splitRenderer.RequestScrollMax(content.SplitRequest, w, h, scale);
                        break;
                    default:
                    {
                        // A key with no face gets a blank face of the region's role, so the target
                        // is still painted.
                        var split = SplitTarget(content.Faces.GetValueOrDefault(region.Key)
                            ?? new FocusContent.Face(region.Role));
                        identity = $"focus-split-target\u0001{region.Key}\u0001{split}\u0001{textHidden}";
                        pixels = splitRenderer.Target(split, session.Agent.RawValue, w, h, scale);
                        break;
                    }
                }
            }
            else
            {
                switch (region.Role)
                {
                    case PadFocusRole.Exit:
                    {
                        // The prefix check is ordinal. The with-expression copies the exit, so
                        // content.Exit itself keeps its own line.
                        var exit = target.StartsWith("layout:", StringComparison.Ordinal)
                            ? content.Exit with { ExitLine = "Back to sessions" }
                            : content.Exit;
                        // The identity holds only the exit's text fields. The drift field painted
                        // from now is therefore reused until one of these, the size or textHidden
                        // changes.
                        identity = $"focus-exit\u0001{exit.Title}\u0001{exit.State}\u0001{exit.PageLabel}\u0001{exit.ExitLine}";
                        var exitHub = Hub(w, h);
                        // A bare render state with no grid keys or sessions, carrying only the
                        // theme and paging; the exit itself serves as the hub state.
                        var exitState = new RenderState(
                            0,
                            theme,
                            new GridState("focus", exit.Page, exit.PageCount, Array.Empty<GridKey>()),
                            new Dictionary<string, SessionTile>(),
                            exit);
                        // A fresh array, because the exit strip is painted straight into the
                        // buffer it is given.
                        pixels = new int[w * h];
                        exitHub.PaintExitStrip(exitState, exit, E1Adapter.Raw(session.Activity), now.ToUnixTimeMilliseconds(), pixels);
                        break;
                    }
                    case PadFocusRole.Header:
                    {
                        var working = FocusTileRenderer.WorkingActivities.Contains(E1Adapter.Raw(session.Activity));
                        var phase = FocusTileRenderer.HeaderWashPhase(Keypad.RefTime.Of(now), !working);
                        var (washImage, washKey) = focusRenderer.HeaderWash(
                            session.Agent.RawValue, E1Adapter.Raw(session.Activity), phase, w, h);
                        var nowMs = now.ToUnixTimeMilliseconds();
                        var footnoteMs = footnoteNow.ToUnixTimeMilliseconds();
                        // The header text key includes the timer label at the footnote time, so a
                        // ticking timer or a changed ring name dirties the face.
                        identity = $"focus-wash\u0001{phase}\u0001{washKey}\u0001{HeaderTextKey(content.Header, footnoteMs)}";
                        var tileRenderer = Tile(w, h);
                        pixels = new int[w * h];
                        var palette = AgentPalettes.Of(theme, session.Agent.RawValue);
                        // Three grounds are possible. A wash image gets a keyed wash with the
                        // character over it. Without a wash, the character ground is tried, and if
                        // that reports false a plain palette ground is painted. The text layer
                        // always goes on last.
                        if (washImage is not null)
                        {
                            FocusGround.KeyWash(washImage, palette, w, h, pixels);
                            tileRenderer.PaintCharacterOver(pixels, content.Header, theme, w, h, nowMs, demoClock);
                        }
                        else if (!tileRenderer.PaintCharacterGround(pixels, content.Header, theme, w, h, nowMs, demoClock))
                        {
                            tileRenderer.PaintGround(null, palette, nowMs, pixels, null, null);
                        }
                        tileRenderer.PaintTextLayer(pixels, content.Header, theme, nowMs, footnoteMs);
                        break;
                    }
                    case PadFocusRole.Text:
                    {
                        identity = content.TextIdentity;
                        // An empty transcript becomes one line built from the body, flagged when
                        // an approval is pending.
                        var lines = content.Transcript.Count == 0
                            ? new List<FocusTileRenderer.Line> { new(content.Body, false, false, session.PendingApproval is not null) }
                            : content.Transcript.ToList();
                        // Bare means no heading and nothing pending, neither an approval nor a
                        // question.
                        var bare = content.Heading.Length == 0
                            && session.PendingApproval is null
                            && session.PendingQuestion is null;
                        // Phone targets get an overflow bottom; every other target passes null.
                        int? overflowBottom = target.StartsWith("phone:") ? 41 : null;
                        pixels = Pixels(
                            focusRenderer.Text(
                                content.Heading,
                                lines,
                                bare,
                                session.Agent.RawValue,
                                E1Adapter.Raw(session.Activity),
                                w, h,
                                bodySize, titleSize,
                                overflowBottom,
                                session.PendingQuestion is not null,
                                22),
                            w, h);
                        break;
                    }
                    default:
                    {
                        var face = content.Faces.GetValueOrDefault(region.Key)
                            ?? new FocusContent.Face(region.Role);
                        // Lists each face field the button painter is given. Progress and
                        // HoldProgress are rounded to three decimals, like the scroll offset.
                        identity = $"focus-button\u0001{region.Key}\u0001{face.Number}"
                            + $"\u0001{face.Label}"
                            + $"\u0001{face.Detail}"
                            + $"\u0001{face.Progress:0.###}"
                            + $"\u0001{face.Picked}"
                            + $"\u0001{face.Enabled}"
                            + $"\u0001{face.Tone}"
                            + $"\u0001{face.Multi}"
                            + $"\u0001{face.ReadOnly}"
                            + $"\u0001{face.Dimmed}"
                            + $"\u0001{face.Chosen}"
                            + $"\u0001{face.Send?.Mode}"
                            + $"\u0001{face.Send?.HoldProgress:0.###}"
                            + $"\u0001{face.Send?.BottomLine}";
                        pixels = Pixels(focusRenderer.Button(face, session.Agent.RawValue, w, h), w, h);
                        break;
                    }
                }
            }
            // Appending the size means the same content at another shape never matches; a region
            // resized with the same key repaints.
            identity = $"{identity}\u0001{w}x{h}\u0001{textHidden}";
            // Reuse also requires the stored array to have exactly w × h entries.
            if (last.TryGetValue(target, out var cache)
                && cache.TryGetValue(region.Key, out var prev)
                && prev.Identity == identity
                && prev.Pixels.Length == w * h)
            {
                // Hands back the same array instance stored on the earlier call, not the one just
                // painted.
                texts[region.Key] = prev.Pixels;
                continue;
            }
            Composites += 1;
            // Creates the per-target map the first time a target is seen. Entries are overwritten
            // but never removed.
            last.TryAdd(target, new());
            last[target][region.Key] = (identity, pixels);
            texts[region.Key] = pixels;
        }
        return texts;
    }

    /// <summary>
    /// Maps a focus face onto split-target content. Deny, Allow and Send keep their kinds, and
    /// every other role is an Option. For Deny and Allow the detail is built from the gesture word
    /// and the key label; an Allow face with key label "3" gives "hold · key 3". For Send the
    /// gesture word depends on the send mode. An Option face with no key label gets "". Text faces
    /// keep their own detail and drop the key label. Chosen or dimmed faces get an empty detail,
    /// and a disabled Send shows its own detail.
    /// </summary>
    public static SplitTargetContent SplitTarget(FocusContent.Face face)
    {
        var action = face.Role is PadFocusRole.Deny ? SplitTargetContent.TargetKind.Deny
            : face.Role is PadFocusRole.Allow ? SplitTargetContent.TargetKind.Allow
            : face.Role is PadFocusRole.Send ? SplitTargetContent.TargetKind.Send
            : SplitTargetContent.TargetKind.Option;
        // A Send face whose mode is neither Send nor Next, and any other role, gets no gesture
        // word.
        var title = face.Role switch
        {
            PadFocusRole.Deny => "tap",
            PadFocusRole.Allow => "hold",
            PadFocusRole.Send when face.Send?.Mode == QuestionSendMode.Send => "hold",
            PadFocusRole.Send when face.Send?.Mode is QuestionSendMode.Next => "tap",
            _ => "",
        };
        var hidden = face.Chosen || face.Dimmed;
        var body = face.Role == PadFocusRole.Text
            ? face.Detail
            : hidden
                ? ""
                : face.Role == PadFocusRole.Send && !face.Enabled
                    ? face.Detail
                    : string.Join(" · ", new[]
                    {
                        title,
                        face.KeyLabel.Length == 0 ? "" : $"key {face.KeyLabel}",
                    }.Where(x => x.Length > 0));
        return new SplitTargetContent
        {
            Kind = action,
            Number = face.Number,
            Label = face.Label,
            Detail = body,
            KeyLabel = face.Role == PadFocusRole.Text ? "" : face.KeyLabel,
            Picked = face.Picked,
            Multi = face.Multi,
            ReadOnly = face.ReadOnly,
            Dimmed = face.Dimmed,
            Enabled = face.Enabled,
            Progress = face.Progress,
            CountLine = face.CountLine,
            Grid = face.Grid,
            Chosen = face.Chosen,
        };
    }

    /// <summary>
    /// The sizes come from the tile's text model for both roles, rather than from the region width.
    /// </summary>
    private static (double Body, double Title) TileTypeSizes(int tileWidth, int tileHeight)
    {
        var model = TileGeometry.TextModel(tileWidth, tileHeight);
        // Body/label role, title/header role.
        return (
            TileTextLayout.Size(model, TileTextLayout.Role.Body),
            TileTextLayout.Size(model, TileTextLayout.Role.Title));
    }

    // Header text keyed alongside the wash, so a ring&apos;s name or timer
    // change invalidates it (the keypad&apos;s AnnotatedTile keys its composite
    // on Identity the same way, but its header is a separate HID send).
    private static string HeaderTextKey(SessionTile tile, long hostMs) =>
        string.Join("\u0001",
            tile.Uid, tile.Title, tile.Agent, tile.Provider, tile.Status, tile.State,
            tile.Tool, tile.ToolKind, string.Join("\u0002", tile.Lines),
            tile.Subagents, tile.Host, tile.Model, tile.Seed, tile.TimerLabel(hostMs));

    // One region&apos;s pixels (w × h, 0x00RRGGBB), every ring clipped
    // to its own box.
    private static int[] Pixels(SKImage? image, int w, int h)
    {
        // A null image, or one whose size differs from w × h, yields an all-zero (black) array
        // rather than a scaled copy.
        var pixels = new int[w * h];
        if (image is null) return pixels;
        using var bitmap = SKBitmap.FromImage(image);
        if (bitmap.Info.Width != w || bitmap.Info.Height != h) return pixels;
        // 0xAARRGGBB straight from Skia → 0x00RRGGBB.
        System.Runtime.InteropServices.Marshal.Copy(bitmap.GetPixels(), pixels, 0, pixels.Length);
        // Clears the alpha byte, for example 0xFF336699 → 0x00336699, matching the format of the
        // other painters.
        for (var i = 0; i < pixels.Length; i++) pixels[i] &= 0x00FFFFFF;
        return pixels;
    }


    /// <summary>
    /// On a cache hit the icon and theme settings are reassigned, because they may differ from
    /// those of the call that created the renderer.
    /// </summary>
    private TileRenderer Tile(int w, int h)
    {
        if (tiles.TryGetValue((w, h), out var tile))
        {
            tile.ProviderAppIcons = providerAppIcons;
            tile.ProviderIconPngs = providerIconPngs;
            tile.KeypadTheme = keypadTheme;
            tile.AgentKeypadThemes = agentKeypadThemes;
            return tile;
        }
        tiles[(w, h)] = tile = new TileRenderer(w, h)
        {
            ProviderAppIcons = providerAppIcons,
            ProviderIconPngs = providerIconPngs,
            KeypadTheme = keypadTheme,
            AgentKeypadThemes = agentKeypadThemes,
        };
        return tile;
    }

    /// <summary>The hub face — cached per shape for the target&apos;s
    /// life.</summary>
    private HubRenderer Hub(int w, int h)
    {
        if (hubs.TryGetValue((w, h), out var hub)) return hub;
        hubs[(w, h)] = hub = new HubRenderer(w, h);
        return hub;
    }

    /// <summary>
    /// Releases the focus renderer, each cached tile and hub renderer, and the orb.
    /// </summary>
    public void Dispose()
    {
        focusRenderer.Dispose();
        foreach (var tile in tiles.Values) tile.Dispose();
        foreach (var hub in hubs.Values) hub.Dispose();
        splitOrb.Dispose();
    }
}

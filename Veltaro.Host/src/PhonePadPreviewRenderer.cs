using Veltaro.Render;
using Veltaro.Sessions;

using KeypadRenderer = Veltaro.Render.Keypad.KeypadRenderer;
using KeypadAppearance = Veltaro.Render.Keypad.KeypadAppearance;
using RefTime = Veltaro.Render.Keypad.RefTime;

namespace Veltaro.Host;

/// <summary>
/// A rendered phone preview frame: 402×874 ARGB (0xAARRGGBB), top-left origin, row-major.
/// </summary>
public sealed record PhonePreviewFrame(int Width, int Height, int[] Pixels);

/// <summary>
/// Renders the Pad — 8 keypad tiles + the hub — to the phone's 402×874 screen, *the same
/// way the keys paint*: the keypad renderer's real orb frames, the composer's real tiles
/// and the hub's real face.
///
/// The renderers carry assets — one instance per look and <see cref="Dispose"/> to release them.
/// </summary>
public sealed class PhonePadPreviewRenderer : IDisposable
{
    public const int ScreenWidth = 402, ScreenHeight = 874;
    public const int Gap = 6, HubHeight = 75, TopInset = 54;

    private readonly NativeTileComposer composer = new();
    private KeypadRenderer? keypad;
    private KeypadAppearance? keypadAppearance;
    private HubRenderer? hub;

    public static (int Width, int Height) TileSize => (192, 177);
    public static (int Width, int Height) HubSize => (ScreenWidth - 2 * Gap, HubHeight);

    /// <summary>The phone's frames in the Pad's own key space (8 = the hub) — tile x = Gap + key%2·(192+Gap),
    /// tile y = TopInset + Gap + (key/2)·(177+Gap); hub y = TopInset + Gap + 4·(177+Gap), hub x = Gap,
    /// hub 390×75.</summary>
    public static (int X, int Y, int Width, int Height) Frame(int key)
    {
        var (tw, th) = TileSize;
        const int top = TopInset + Gap;
        if (key == 8)
            return (Gap, top + 4 * (th + Gap), HubSize.Width, HubHeight);
        // For key 3, x = 6 + 1·198 = 204 and y = 60 + 1·183 = 243. Keys run left to right, two per
        // row.
        return (Gap + key % 2 * (tw + Gap), top + key / 2 * (th + Gap), tw, th);
    }

    /// <summary>The grid look a preview plan is built from — the planner's Grid mode on page 0.</summary>
    public static PadPlan GridPlan(IReadOnlyList<SessionSnapshot> sessions) =>
        PadLayoutPlanner.Plan(sessions, 0, new PadMode.Grid(), "HID");

    /// <summary>The plan a preview look *draws* — the live plan only while the keypad is live and not
    /// in a focus mode; otherwise the Grid. Pure.</summary>
    public static PadPlan PreviewPlan(PadPlan? keypad, bool keypadLive, IReadOnlyList<SessionSnapshot> sessions) =>
        !keypadLive || keypad is null || PadFocusFactory.Of(keypad) is not null ? GridPlan(sessions) : keypad;

    /// <summary>One candidate frame for <paramref name="plan"/>, drawn the keys' way.</summary>
    public PhonePreviewFrame RenderFrame(PadPlan plan, PadLook look, DateTimeOffset now)
    {
        // The keypad renderer's assets load once; a fresh instance per frame would
        // redo them for every candidate. Rebuilt only when the keypad appearance actually changes.
        if (keypad is null || keypadAppearance is null || !keypadAppearance.SameAs(look.Keypad))
        {
            // Only the old renderer is disposed here, because its assets are replaced by the new
            // instance below.
            keypad?.Dispose();
            // The stored copy is the baseline for SameAs, and the renderer gets a separate clone,
            // so the two never share one object.
            keypadAppearance = look.Keypad.Clone();
            keypad = new KeypadRenderer(keypadAppearance.Clone()) { OrbFramesWanted = true, EncodeJpeg = false };
        }
        var layout = plan.Layout;
        // This render runs first so that OrbFrame(i) below returns frames for this layout and
        // time.
        keypad.Render(layout, RefTime.Of(now));
        var state = E1Adapter.State(layout, now, StatusWording.Phone, look.Specs, look.Brightness,
            look.TextHidden, look.KeyGlyphs);

        var nowMs = now.ToUnixTimeMilliseconds();
        composer.ProviderAppIcons = look.ProviderAppIcons;
        composer.ProviderIconPngs = look.ProviderIconPngs;
        composer.KeypadTheme      = look.Keypad.KeypadTheme;
        composer.AgentKeypadThemes = look.Keypad.AgentKeypadThemes;
        var screen = new int[ScreenWidth * ScreenHeight];
        // Blit covers only the tiles and the hub, so the gaps and the top inset stay opaque black.
        Array.Fill(screen, unchecked((int)0xFF000000)); // unpainted margins read as black
        var (w, h) = TileSize;
        var tile = new int[w * h];
        for (var i = 0; i < 8; i++)
        {
            // A missing grid, or keys past the grid's count, give a null key, which draws an empty
            // tile.
            var rk = state.Grid is { } g && i < g.Keys.Count ? g.Keys[i] : null;
            // Only "session" keys whose Uid is found in state.Sessions get a session; every other
            // key renders as empty.
            var sess = rk?.Kind == "session" && state.Sessions.TryGetValue(rk.Uid, out var s) ? s : null;
            // One tile buffer is reused for all eight keys, which is safe because each Blit copies
            // it out before the next render.
            composer.Render(sess, state.Theme, sess is null ? null : keypad.OrbFrame(i), w, h, nowMs, tile);
            Blit(screen, tile, Frame(i));
        }
        if (state.Hub is not null)
        {
            var (hw, hh) = HubSize;
            // The hub renderer is built once at the fixed hub size and reused across frames.
            hub ??= new HubRenderer(hw, hh);
            var faceBuf = hub.FrameBuffer;
            hub.Paint(state, nowMs, faceBuf);
            Blit(screen, faceBuf, Frame(8));
        }
        return new PhonePreviewFrame(ScreenWidth, ScreenHeight, screen);
    }

    private static void Blit(int[] screen, int[] rgb, (int X, int Y, int Width, int Height) f)
    {
        for (var row = 0; row < f.Height; row++)
            for (var col = 0; col < f.Width; col++)
                screen[(f.Y + row) * ScreenWidth + f.X + col] = unchecked((int)0xFF000000) | rgb[row * f.Width + col];
    }

    public void Dispose()
    {
        keypad?.Dispose();
        composer.Dispose();
        hub?.Dispose();
    }
}

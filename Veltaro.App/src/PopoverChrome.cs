namespace Veltaro.App;

/// <summary>An 8-bit ARGB color, compositor-agnostic.</summary>
public readonly record struct ChromeColor(byte A, byte R, byte G, byte B);

/// <summary>
/// The popover's window chrome: a 20pt rounded panel inside a shadow margin on every side,
/// with DWM's own corner rounding, border and non-client rendering switched off.
/// </summary>
public static class PopoverChrome
{
    // DWM window attributes.
    public const int DwmwaWindowCornerPreference = 33;  // DWMWA_WINDOW_CORNER_PREFERENCE
    /// <summary>
    /// With DwmwaColorNone this attribute suppresses the border line DWM would otherwise draw
    /// around the window.
    /// </summary>
    public const int DwmwaBorderColor = 34;             // DWMWA_BORDER_COLOR
    public const int DwmwaNcRenderingPolicy = 2;        // DWMWA_NCRENDERING_POLICY

    /// <summary>DWMWCP_DONOTROUND: DWM leaves the window corners square; the rounding is drawn
    /// by the chrome border and the content wrapper.</summary>
    public const int DwmwcpDoNotRound = 1;              // DWMWCP_DONOTROUND
    /// <summary>
    /// With rendering disabled, DWM does not paint the non-client frame, so only the client content
    /// shows.
    /// </summary>
    public const int DwmncrpDisabled = 1;               // DWMNCRP_DISABLED

    /// <summary>The value meaning "no color" for DWMWA_BORDER_COLOR.</summary>
    public const uint DwmwaColorNone = 0xFFFFFFFE;

    /// <summary>WS_BORDER: the thin window border.</summary>
    public const long WsBorder = 0x0080_0000;
    /// <summary>WS_DLGFRAME: the dialog frame style.</summary>
    public const long WsDlgFrame = 0x0040_0000;
    /// <summary>WS_THICKFRAME: the resize frame.</summary>
    public const long WsThickFrame = 0x0004_0000;
    /// <summary>WS_CAPTION = WS_BORDER | WS_DLGFRAME.</summary>
    public const long WsCaption = 0x00C0_0000;
    /// <summary>WS_EX_DLGMODALFRAME: the dialog-frame ext bit.</summary>
    public const long WsExDlgModalFrame = 0x0000_0001;
    /// <summary>WS_EX_WINDOWEDGE: the outer raised window edge.</summary>
    public const long WsExWindowEdge = 0x0000_0100;
    /// <summary>WS_EX_CLIENTEDGE: the sunken client edge (a second border layer).</summary>
    public const long WsExClientEdge = 0x0000_0200;
    /// <summary>WS_EX_STATICEDGE.</summary>
    public const long WsExStaticEdge = 0x0002_0000;

    /// <summary>Corner radius of the popover panel.</summary>
    public const double WindowCornerRadius = 20;
    /// <summary>How far the content's corner radius sits inside the window's.</summary>
    public const double ContentCornerInset = 1;
    /// <summary>Shadow band around the panel.</summary>
    public const double ShadowPad = 24;
    /// <summary>Border color handed to DWM: none, so DWM draws no border line.</summary>
    public const int BorderColor = unchecked((int)DwmwaColorNone);
    /// <summary>
    /// Pixel radius scales with DPI; at scale 1.5 the 20pt panel corner is 30 px.
    /// </summary>
    public static double WindowCornerRadiusPixels(double scale) => WindowCornerRadius * scale;
    /// <summary>
    /// The content sits 1pt inside the window corner so its edge does not poke past the border; at
    /// scale 1.5, (20 - 1) * 1.5 = 28.5 rounds away from zero to 29.
    /// </summary>
    public static int ContentCornerPixels(double scale) => (int)Math.Round(
        (WindowCornerRadius - ContentCornerInset) * scale, MidpointRounding.AwayFromZero);
    /// <summary>The popover window is the panel plus the shadow margin on every side.</summary>
    public static (double Width, double Height) ShadowBounds(double panelWidth, double panelHeight) =>
        (panelWidth + 2 * ShadowPad, panelHeight + 2 * ShadowPad);

    /// <summary>
    /// WsCaption already contains WsBorder; listing both keeps the mask explicit and changes
    /// nothing. Every other style bit survives.
    /// </summary>
    public static long StripFrame(long style) => style & ~(WsCaption | WsBorder | WsThickFrame);
    /// <summary>
    /// Removes all four edge bits, since any one of them would add a border layer inside the
    /// rounded panel.
    /// </summary>
    public static long StripEdges(long exStyle) => exStyle & ~(WsExClientEdge | WsExStaticEdge | WsExWindowEdge | WsExDlgModalFrame);

    /// <summary>WM_NCCALCSIZE with wParam TRUE. Zeroing its rect insets leaves the proposed window
    /// rect as the client area, so the non-client frame has nothing to draw.</summary>
    public const uint WmNcCalcSize = 0x0083;

    /// <summary>
    /// Only wParam TRUE carries the rect-inset form; with wParam zero the message gets the ordinary
    /// border insets.
    /// </summary>
    public static bool CollapsesNonClient(uint message, long wParam) => message == WmNcCalcSize && wParam != 0;
    /// <summary>(left, top, right, bottom) non-client insets for a WndProc message: none while
    /// WM_NCCALCSIZE collapses the frame, otherwise the border on every side.</summary>
    public static (int Left, int Top, int Right, int Bottom) NonClientInsets(uint message, long wParam, int border) =>
        CollapsesNonClient(message, wParam) ? (0, 0, 0, 0) : (border, border, border, border);

    /// <summary>The panel's near-black matte, #242424.</summary>
    public static readonly ChromeColor MaterialColor = new(0xFF, 0x24, 0x24, 0x24);

    /// <summary>Every window-level attribute the rounded frame needs. setAttribute is (attribute, value).</summary>
    public static void ApplyFrame(Action<int, int> setAttribute)
    {
        // Square DWM corners keep the system's rounding from clipping against the drawn 20pt panel
        // corners.
        setAttribute(DwmwaWindowCornerPreference, DwmwcpDoNotRound);
        // DWMWA_COLOR_NONE: DWM draws no border line around the window.
        setAttribute(DwmwaBorderColor, BorderColor);
        setAttribute(DwmwaNcRenderingPolicy, DwmncrpDisabled);
    }
}

/// <summary>
/// When to apply frame attributes to the live HWND: on attaching the backdrop, on show and on
/// activation. Applying the frame is idempotent, so repeating it per event is safe.
/// </summary>
public sealed class PopoverChromeLifecycle
{
    /// <summary>
    /// Called as (attribute, value) for each DWM attribute, once per lifecycle event.
    /// </summary>
    private readonly Action<int, int> setAttribute;

    public PopoverChromeLifecycle(Action<int, int> setAttribute) => this.setAttribute = setAttribute;

    /// <summary>
    /// Each event reapplies the whole frame, so the attributes are set again if the window's frame
    /// state was reset in between.
    /// </summary>
    public void OnBackdropAttached() => PopoverChrome.ApplyFrame(setAttribute);
    public void OnShown() => PopoverChrome.ApplyFrame(setAttribute);
    public void OnActivated() => PopoverChrome.ApplyFrame(setAttribute);
}

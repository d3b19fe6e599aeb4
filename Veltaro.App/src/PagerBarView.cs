using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Veltaro.Render;
using Veltaro.Sessions;
using SkiaSharp;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.UI.ViewManagement;

namespace Veltaro.App;

/// <summary>
/// The pager strip drawn as one image, with a transparent overlay of buttons
/// for the things that take a press: Previous, Next, Menu, the three status
/// glyphs and, while the map is interactive, the page targets. The image is
/// rendered at the window's rasterization scale and shown at the strip's size
/// in dips. Animation stays: a focus or idle phase is different pixels in the
/// image, for a frame or two.
/// </summary>
internal sealed class PagerBarView
{
    /// <summary>
    /// The strip's height and the width at which its states fit. The
    /// controller clamps the grid to at least this, so the overlay's
    /// positions hold.
    /// </summary>
    public PagerBarMetrics Metrics => driver.Metrics;
    private double width => driver.Width;

    private readonly Image image;
    private readonly Canvas overlay;
    private readonly List<FrameworkElement> pageElements = [];
    private readonly List<int> pagesWired = [];
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly UISettings uiSettings = new();
    private readonly string previousLabel;
    private readonly string nextLabel;
    private WriteableBitmap? bitmap;
    private readonly PagerBarChromeCache chrome = new();
    private readonly PagerBarDriver driver = new(PagerBarMetrics.Standard);
    private bool ticking;
    private bool watchingScale;
    (int first, int count, bool interactive, double width) wiredShape = (-1, -1, false, 0);
    private bool keypadHover;
    private bool phoneHover;
    private bool checkSetupHover;

    /// <summary>
    /// The rasterization scale to draw at when the control is off-screen and
    /// so has no XamlRoot, which is all an automated check can do.
    /// </summary>
    public double? ScaleOverride { get; set; }

    private double Now => clock.Elapsed.TotalSeconds;
    /// <summary>
    /// When system animations are off, the driver gets this flag and can move straight to final
    /// states.
    /// </summary>
    private bool ReduceMotion => !uiSettings.AnimationsEnabled;

    /// <summary>The strip's root, placed in the owner's grid.</summary>
    public Grid Root { get; }
    /// <summary>
    /// The controls that take a press, placed on the overlay over the image.
    /// </summary>
    public Button Previous { get; }
    public Button Next { get; }
    public Button Menu { get; }
    public Button KeypadStatus { get; }
    public Button PhoneStatus { get; }
    public Button CheckSetupStatus { get; }
    public event Action<int>? Page;
    public event Action? OpenKeypadSettings;
    public event Action? OpenPhoneSettings;
    public event Action? OpenCheckSetup;

    private void TurnPage(object _, RoutedEventArgs __) => Page?.Invoke(-1);
    private void TurnNext(object _, RoutedEventArgs __) => Page?.Invoke(1);
    private void OpenKeypad(object _, RoutedEventArgs __) => OpenKeypadSettings?.Invoke();
    private void OpenPhone(object _, RoutedEventArgs __) => OpenPhoneSettings?.Invoke();
    private void OpenCheck(object _, RoutedEventArgs __) => OpenCheckSetup?.Invoke();

    public PagerBarView(string previousLabel, string nextLabel, string menuLabel)
    {
        this.previousLabel = previousLabel;
        this.nextLabel = nextLabel;
        image = new Image { Stretch = Stretch.Fill };
        // The image ignores input so that presses always reach the overlay's buttons.
        image.IsHitTestVisible = false;
        overlay = new Canvas();
        Root = new Grid { Height = Metrics.Height, HorizontalAlignment = HorizontalAlignment.Left };
        Root.Children.Add(image);
        Root.Children.Add(overlay);

        // Each button is cleared through its own resources, which the button
        // template reads its background and border from.
        Previous = Clear(previousLabel);
        Previous.Click += TurnPage;
        Next = Clear(nextLabel);
        Next.Click += TurnNext;
        Menu = Clear(menuLabel);
        KeypadStatus = Clear("Keypad not connected, open keypad settings");
        KeypadStatus.Click += OpenKeypad;
        WireStatusPointer(KeypadStatus, PagerStatusSegment.Keypad);
        PhoneStatus = Clear("Phone not connected, open phone settings");
        PhoneStatus.Click += OpenPhone;
        WireStatusPointer(PhoneStatus, PagerStatusSegment.Phone);
        CheckSetupStatus = Clear("Setup OK, open Check setup");
        CheckSetupStatus.Click += OpenCheck;
        WireStatusPointer(CheckSetupStatus, PagerStatusSegment.CheckSetup);
        overlay.Children.Add(Previous);
        overlay.Children.Add(Next);
        overlay.Children.Add(KeypadStatus);
        overlay.Children.Add(PhoneStatus);
        overlay.Children.Add(CheckSetupStatus);
        overlay.Children.Add(Menu);
        // Both arrows stay disabled until the first frame is wired.
        Previous.IsEnabled = Next.IsEnabled = false;

        Root.Loaded += (_, _) =>
        {
            // The scale belongs to the window this strip is drawn on, so the
            // first draw waits for XamlRoot rather than guessing a monitor.
            if (Root.XamlRoot != null && !watchingScale)
            {
                watchingScale = true;
                // A change of scale, such as moving to another monitor, needs a redraw at the new
                // pixel density.
                Root.XamlRoot.Changed += (_, _) => Redraw();
            }
            Redraw();
        };
    }

    // The button template reads Background and BorderBrush from its own
    // resources in both themes, so writing only the explicit properties
    // still paints the theme's button behind the image.
    private static Button Clear(string label)
    {
        var button = new Button
        {
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Transparent(),
            UseSystemFocusVisuals = true,
        };
        foreach (var name in new[]
        {
            "ButtonBackground", "ButtonBackgroundPointerOver", "ButtonBackgroundPressed",
            "ButtonBackgroundDisabled", "ButtonBorderBrush", "ButtonBorderBrushPointerOver",
            "ButtonBorderBrushPressed", "ButtonBorderBrushDisabled",
        })
        {
            // These keys cover each visual state, so no theme color shows on hover, press or
            // disable.
            button.Resources[name] = Transparent();
        }
        ToolTipService.SetToolTip(button, label);
        AutomationProperties.SetName(button, label);
        return button;
    }

    private static SolidColorBrush Transparent() =>
        new(Colors.Transparent);

    /// <summary>
    /// The strip is the grid's width; the overlay's buttons are placed for it.
    /// </summary>
    public void SetWidth(double gridWidth)
    {
        // An unchanged width skips re-placing the overlay and asking the driver for a step.
        if (gridWidth == width) return;
        Root.Width = gridWidth;
        Place(Previous, PagerBarLayout.Previous(Metrics, gridWidth));
        Place(Next, PagerBarLayout.Next(Metrics, gridWidth));
        Place(Menu, PagerBarLayout.More(Metrics, gridWidth));
        Place(KeypadStatus, PagerBarLayout.KeypadStatus(Metrics, gridWidth));
        Place(PhoneStatus, PagerBarLayout.PhoneStatus(Metrics, gridWidth));
        Place(CheckSetupStatus, PagerBarLayout.CheckSetupStatus(Metrics, gridWidth));
        // The buttons are placed before the driver step, so any redraw or rewire it triggers sees
        // the new positions.
        Apply(driver.SetWidth(gridWidth, Now, ReduceMotion));
    }

    private void WireStatusPointer(Button button, PagerStatusSegment segment)
    {
        // The composed image draws hover and press while the button's own
        // template stays transparent.
        button.PointerEntered += (_, _) => StatusPointer(segment, true, false);
        button.PointerExited += (_, _) => StatusPointer(segment, false, false);
        // Passing true receives these events even after the Button has marked them handled, which
        // it does for presses. Without it, the composed image would never show the pressed state.
        button.AddHandler(UIElement.PointerPressedEvent,
            new PointerEventHandler((_, _) => StatusPointer(segment, true, true)), true);
        button.AddHandler(UIElement.PointerReleasedEvent,
            new PointerEventHandler((_, _) => StatusPointer(segment, true, false)), true);
        // After capture loss the pointer may still be over the glyph, so the last known hover is
        // kept and only the press is released.
        button.AddHandler(UIElement.PointerCaptureLostEvent,
            new PointerEventHandler((_, _) => StatusPointer(segment, Hovering(segment), false)), true);
        // A cancel ends both hover and press.
        button.AddHandler(UIElement.PointerCanceledEvent,
            new PointerEventHandler((_, _) => StatusPointer(segment, false, false)), true);
    }

    /// <summary>
    /// Used after capture loss to restore the hover last recorded for this glyph.
    /// </summary>
    private bool Hovering(PagerStatusSegment segment) => segment switch
    {
        PagerStatusSegment.Keypad => keypadHover,
        PagerStatusSegment.Phone => phoneHover,
        PagerStatusSegment.CheckSetup => checkSetupHover,
        _ => false,
    };

    private void StatusPointer(PagerStatusSegment segment, bool hovering, bool pressed)
    {
        switch (segment)
        {
            case PagerStatusSegment.Keypad:
                keypadHover = hovering;
                break;
            case PagerStatusSegment.Phone:
                phoneHover = hovering;
                break;
            case PagerStatusSegment.CheckSetup:
                checkSetupHover = hovering;
                break;
        }
        // Pointer changes only affect the image, so the overlay is never rewired from here.
        Apply((driver.SetStatusPointer(segment, hovering, pressed, Now, ReduceMotion), false));
    }

    /// <summary>
    /// Surface switching moves the shared strip between window-owned controls.
    /// Releasing every hover and press state keeps a stale composed glyph from
    /// surviving the handoff.
    /// </summary>
    public void ResetPointer()
    {
        keypadHover = false;
        phoneHover = false;
        checkSetupHover = false;
        // The driver drops its own hover and press state too, so the next draw shows the glyphs at
        // rest.
        Apply((driver.ResetStatusPointer(Now), false));
    }

    /// <summary>
    /// Updates the status glyphs, and the tooltips and accessible names of
    /// the buttons over them.
    /// </summary>
    public void SetDeviceConnectivity(
        bool keypadConnected,
        bool phoneEnabled,
        bool phoneConnected,
        bool keypadReleased = false,
        PagerCheckSetupTone checkSetupStatus = PagerCheckSetupTone.Ok)
    {
        var keypad = PagerBarMetrics.KeypadLabel(keypadConnected, keypadReleased);
        var phone = PagerBarMetrics.PhoneLabel(phoneEnabled, phoneConnected);
        var check = PagerBarMetrics.CheckSetupLabel(checkSetupStatus);
        ToolTipService.SetToolTip(KeypadStatus, keypad);
        AutomationProperties.SetName(KeypadStatus, keypad);
        ToolTipService.SetToolTip(PhoneStatus, phone);
        AutomationProperties.SetName(PhoneStatus, phone);
        ToolTipService.SetToolTip(CheckSetupStatus, check);
        AutomationProperties.SetName(CheckSetupStatus, check);
        // The tooltips and names are always updated, but the image is redrawn only when the driver
        // reports that the connectivity state changed.
        if (driver.SetConnectivity(keypadConnected, phoneEnabled, phoneConnected, keypadReleased, checkSetupStatus))
            Apply((true, false));
    }

    private void SetEnabled(Button arrow, bool enabled, bool otherEnabled)
    {
        // Disabling a control that holds focus would drop keyboard focus, so focus moves first,
        // keeping the same FocusState: to the other arrow when that one stays enabled, otherwise
        // to Menu.
        if (!enabled && arrow.FocusState != FocusState.Unfocused)
        {
            var other = arrow == Previous ? Next : Previous;
            if (otherEnabled) other.IsEnabled = true;
            (otherEnabled ? other : Menu).Focus(arrow.FocusState);
        }
        arrow.IsEnabled = enabled;
    }

    private static void Place(FrameworkElement element, PagerRect r)
    {
        element.Width = r.Width;
        element.Height = r.Height;
        Canvas.SetLeft(element, r.X);
        Canvas.SetTop(element, r.Y);
    }

    /// <summary>
    /// Where keyboard entry to the strip goes: Previous when it is enabled,
    /// otherwise Next, otherwise Menu.
    /// </summary>
    public Control FocusAnchor =>
        Previous.IsEnabled ? Previous : Next.IsEnabled ? Next : Menu;

    private Control ControlOf(PagerOpenFocus.Target t) => t switch
    {
        PagerOpenFocus.Target.Previous => Previous,
        PagerOpenFocus.Target.Next => Next,
        _ => Menu,
    };

    private PagerOpenFocus.Target? Focused() =>
        Previous.FocusState != FocusState.Unfocused ? PagerOpenFocus.Target.Previous
        : Next.FocusState != FocusState.Unfocused ? PagerOpenFocus.Target.Next
        : Menu.FocusState != FocusState.Unfocused ? PagerOpenFocus.Target.Menu
        : null;

    /// <summary>The control the window opens on: the one the last visit left,
    /// or where a first visit lands, which keeps the old rule as its fallback.</summary>
    public Control OpenAnchor() =>
        ControlOf(openFocus.Open(Previous.IsEnabled, Next.IsEnabled, driver.Frame != null));

    private readonly PagerOpenFocus openFocus = new();

    /// <summary>
    /// Stores the new model and moves toward it; the driver decides whether
    /// to draw now and whether the overlay has to be rewired.
    /// </summary>
    public void Update(PagerBarFrame next, DateTimeOffset? at) =>
        Apply(driver.OnFrame(next, at, Now, ReduceMotion, false));

    private void Apply((bool drawNow, bool wire) step)
    {
        // Wiring runs before drawing so the enabled arrows, labels and page targets match the
        // frame the new image shows.
        if (step.wire && driver.Frame is { } first) Wire(first);
        if (step.drawNow)
            Redraw();
        // The ticking flag keeps Tick subscribed to Rendering at most once, however many steps
        // start an animation.
        if (driver.Animating(Now) && !ticking)
        {
            ticking = true;
            // Redraws on every rendered frame until the driver stops animating.
            CompositionTarget.Rendering += Tick;
        }
    }

    private void Tick(object? sender, object e)
    {
        Redraw();
        // Rendering keeps firing while the driver still animates; once it stops, the handler
        // unsubscribes and draws once more so the settled state is the last image.
        if (driver.Animating(Now)) return;
        CompositionTarget.Rendering -= Tick;
        ticking = false;
        Redraw();
    }

    /// <summary>
    /// What the overlay has to follow that the image does not carry: whether
    /// Previous and Next can take a press, their labels, and the page targets
    /// with the text a screen reader speaks for them.
    /// </summary>
    private void Wire(PagerBarFrame next)
    {
        var model = next.Model;
        SetEnabled(Previous, model.ShowsPrevious, model.ShowsNext);
        SetEnabled(Next, model.ShowsNext, model.ShowsPrevious);

        // Which control the keyboard had is kept when the enabled arrows change.
        var focused = Focused();
        // A new anchor is returned only when the enabled arrows changed; focus is moved only if
        // one of the three controls held it.
        var newAnchor = openFocus.Rewired(
            Previous.IsEnabled, Next.IsEnabled, focused);
        if (newAnchor is { } moved && focused is { } was)
            ControlOf(moved).Focus(ControlOf(was).FocusState);

        var previous = (model.TopicPicker ? TopicCopy.Text("topics.previous") : previousLabel);
        var next2 = (model.TopicPicker ? TopicCopy.Text("topics.next") : nextLabel);
        foreach (var (b, label) in new[] { (Previous, previous), (Next, next2) })
        {
            ToolTipService.SetToolTip(b, label);
            AutomationProperties.SetName(b, label);
        }

        var targets = PagerBarLayout.Thumbnails(model, Metrics, width);
        // The overlay is rebuilt only when the first target index, the target count, interactivity
        // or the width changes. Otherwise the existing elements keep their places and only their
        // text is refreshed below.
        var shape = (targets.Count > 0 ? targets[0].Page : -1,
            targets.Count, model.MapInteractive, width);
        if (shape != wiredShape)
        {
            wiredShape = shape;
            // The targets are buttons only while the map is interactive;
            // otherwise they are invisible text for screen readers. A target
            // that had focus is remembered so focus can follow its page.
            var toRemove = pageElements.FindIndex(e =>
                e is Control c && c.FocusState != FocusState.Unfocused);
            var keepFocus = toRemove >= 0
                ? ((Control)pageElements[toRemove]).FocusState
                : FocusState.Unfocused;
            // This records the page index, not the element's position, so focus can find the same
            // page after the targets shift. For example, targets for pages 3 to 7 with focus on
            // the second one give 4.
            var focusedIndex = toRemove >= 0 ? pagesWired[toRemove] : -1;
            foreach (var e in pageElements) overlay.Children.Remove(e);
            pageElements.Clear();
            pagesWired.Clear();
            // Inserted right after Next, ahead of the status buttons and Menu.
            int insertAt = overlay.Children.IndexOf(Next) + 1;
            foreach (var (index, r) in targets)
            {
                FrameworkElement element;
                if (model.MapInteractive)
                {
                    var target = Clear("");
                    int t = index;
                    target.Click += (_, _) =>
                    {
                        // Page takes a relative step, so a click on page 5 while on page 2 raises
                        // +3. A click on the current page raises nothing.
                        if (driver.Frame is { } f && t != f.Model.Current)
                            Page?.Invoke(t - f.Model.Current);
                    };
                    element = target;
                }
                else
                {
                    // Invisible text that carries the page's description.
                    element = new TextBlock
                    {
                        Foreground = Transparent(),
                    };
                    element.IsHitTestVisible = false;
                    ((TextBlock)element).FontSize = 1;
                }
                Place(element, r);
                overlay.Children.Insert(insertAt++, element);
                pageElements.Add(element);
                pagesWired.Add(index);
            }
            // Focus that was on a target goes to the same page, else to the
            // current page, else to Menu.
            if (focusedIndex >= 0)
            {
                // When the focused page is no longer among the targets, the current page takes
                // focus. If neither is present, or the targets are text blocks, Menu does.
                int at = pagesWired.IndexOf(focusedIndex);
                if (at < 0) at = pagesWired.IndexOf(model.Current);
                if (at >= 0 && pageElements[at] is Control c)
                    c.Focus(keepFocus);
                else
                    Menu.Focus(keepFocus);
            }
        }

        for (int i = 0; i < targets.Count; i++)
        {
            int index = targets[i].Page;
            var page = model.Pages[index];
            // Page numbers shown to people are one-based: index 0 of 5 pages reads "Page 1 of 5".
            var name = $"Page {index + 1} of {model.Pages.Count}";
            // The waiting count is spoken only when it is above zero.
            var count = page.WaitingCount > 0
                ? $"{page.SessionCount} sessions, {page.WaitingCount} waiting"
                : $"{page.SessionCount} sessions";
            if (pageElements[i] is Button b)
            {
                ToolTipService.SetToolTip(b, name);
                AutomationProperties.SetName(b, name);
                AutomationProperties.SetHelpText(b, count);
                AutomationProperties.SetItemStatus(b, index == model.Current ? "Current page" : "");
            }
            else if (pageElements[i] is TextBlock t)
                t.Text = name + ", " + count + (index == model.Current ? ", current page" : "");
        }
    }

    private void Redraw()
    {
        // Nothing is drawn until the driver has a frame and a scene.
        if (driver.Frame is not { } f || driver.Scene(Now) is not { } scene) return;
        // Without an override or a XamlRoot, drawing falls back to a scale of 1.
        double scale = ScaleOverride
            ?? (Root.XamlRoot is { } root ? root.RasterizationScale : 1);
        using var buffer = PagerBarRenderer.Render(scene,
            Metrics, width, scale, f.Palette, driver.Breath, chrome);
        // A new bitmap is created only when the pixel size changes, as it does with width or
        // scale; otherwise the existing one is overwritten in place.
        if (bitmap == null
            || bitmap.PixelWidth != buffer.Width
            || bitmap.PixelHeight != buffer.Height)
        {
            bitmap = new WriteableBitmap(buffer.Width, buffer.Height);
            image.Source = bitmap;
        }
        // The bitmap holds physical pixels; the image is laid out in dips.
        image.Width = width;
        image.Height = Metrics.Height;
        using (var stream = bitmap.PixelBuffer.AsStream())
        {
            // The native Skia pixels are copied into a managed array and then written to the
            // bitmap's buffer stream.
            var pixels = new byte[buffer.ByteCount];
            System.Runtime.InteropServices.Marshal.Copy(buffer.GetPixels(), pixels, 0, pixels.Length);
            stream.Write(pixels, 0, pixels.Length);
        }
        // A WriteableBitmap only shows new pixels once Invalidate says so.
        bitmap.Invalidate();
    }
}

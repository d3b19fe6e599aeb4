/*
 * Draws a circular hue picker on a 150px canvas and turns pointer drags and arrow keys into hue
 * values. BuildRing lays out the ring, markers, centre and knob from the current theme and hue.
 * PlaceKnob moves the knob to the current hue and asks RequestOrb for a new centre image, which a
 * worker task renders while the newest wanted hue waits under a lock. Pointer and key handlers
 * route hues through HueRingModel, then raise HueChanged as the value moves and HueCommitted once
 * it settles.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Veltaro.Render;
using Veltaro.Sessions;
using Windows.Foundation;
using Windows.System;

namespace Veltaro.App;

/// <summary>The agent's colour wheel: a 150px ring of 120 hue segments and a
/// knob that drags along the ring. Its centre is the thinking orb rendered
/// still at the knob's hue, repainted off-thread as the hue changes.
/// </summary>
internal sealed class HueRingControl : Canvas
{
    /// <summary>
    /// HueOf measures angles around Size/2, so this must stay in step with the hard-coded centre 75
    /// used for drawing.
    /// </summary>
    public const double Size = 150;

    private readonly AgentSpec template;
    /// <summary>
    /// One colour per 3° wedge, computed once in the constructor and reused by every theme rebuild.
    /// </summary>
    private readonly uint[] ringColors;
    private Ellipse knob;
    private Ellipse shadow;
    /// <summary>
    /// The same instance is re-added on each rebuild, so the last rendered orb survives a theme
    /// change. It is not hit-testable, so presses over the middle still reach the canvas.
    /// </summary>
    private readonly Border centre = new() { Width = 60, Height = 60, CornerRadius = new CornerRadius(60 * 0.18), IsHitTestVisible = false };
    /// <summary>
    /// Guards orbWanted and orbBusy, which the UI thread and the render task both touch.
    /// </summary>
    private readonly object orbGate = new();
    /// <summary>
    /// The newest hue not yet rendered, or null once the worker has taken it.
    /// </summary>
    private double? orbWanted;
    private bool orbBusy;

    /// <summary>
    /// Raised for each new value during a drag or key press; HueCommitted is raised only on release
    /// or key press.
    /// </summary>
    public event Action<double>? HueChanged;
    public event Action<double>? HueCommitted;

    private double hue;
    public double Hue
    {
        get => hue;
        // Moves the knob and requests an orb render but raises neither event.
        set { hue = value; PlaceKnob(); }
    }
    public double DefaultHue { get; }

    private bool dragging;

    public HueRingControl(AgentSpec template, double currentHue, double defaultHue)
    {
        this.template = template;
        // Assigned before BuildRing so the first knob is already filled with this hue's colour.
        hue = currentHue;
        DefaultHue = defaultHue;
        ringColors = HueRingColors(template);
        Width = Height = Size;
        // A transparent fill, unlike no background, makes the whole square hit-testable for
        // presses.
        Background = new SolidColorBrush(Colors.Transparent);
        BuildRing();
        PlaceKnob();

        Action repaint = () => DispatcherQueue.TryEnqueue(() =>
        {
            // The Settings window stays open across theme toggles; the wheel
            // would otherwise sit on the old theme until the agent changes.
            Children.Clear();
            BuildRing();
            PlaceKnob();
        });
        // Subscribing only while loaded keeps the static event from holding a control that has
        // left the tree.
        Loaded += (_, _) => SettingsChrome.ThemeChanged += repaint;
        Unloaded += (_, _) => SettingsChrome.ThemeChanged -= repaint;
        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        // A cancelled pointer ends the drag without raising HueCommitted.
        PointerCanceled += (_, _) => dragging = false;
        KeyDown += OnKeyDown;
        // Lets the control take keyboard focus so OnKeyDown receives arrow keys.
        IsTabStop = true;
    }

    private static uint[] HueRingColors(AgentSpec template)
    {
        var probe = template with { BaseHue = 0 };
        var set = new uint[120];
        for (var i = 0; i < 120; i++)
        {
            // Each wedge carries the same shade the app gives that hue, so the
            // picker shows what is about to be chosen.
            set[i] = Veltaro.Render.AgentPalettes.Make(probe with { BaseHue = i * 3 + HueRingModel.SegmentStep / 2 }).Ramp("thinking")[2];
        }
        return set;
    }

    private void BuildRing()
    {
        // The band runs from radius 51 to 68 around the canvas centre.
        const double cx = 75, outer = 68, inner = outer - HueRingModel.BandWidth;
        var dark = SettingsChrome.Theme == ElementTheme.Dark;
        var reserved = Brush(dark ? 0x2A2420u : 0xE0D7CBu);
        for (var i = 0; i < ringColors.Length; i++)
        {
            var a = i * HueRingModel.SegmentStep;
            var b = a + HueRingModel.SegmentStep;
            // Tested at the wedge centre: wedge 115 (centre 346.5°) is reserved, wedge 114
            // (343.5°) is not, so wedges 115 to 119 and 0 to 24 are drawn in the reserved colour.
            var isReserved = HueRingModel.IsReserved(a + HueRingModel.SegmentStep / 2);
            // Each wedge spreads 0.25° past both edges so neighbours overlap and no background
            // shows between them.
            Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = Segment(cx, inner, outer, a - 0.25, b + 0.25),
                Fill = isReserved ? reserved : Brush(ringColors[i]) });
        }

        // Hatch marks every 6° across the reserved band.
        var ticks = new PathGeometry();
        // Draws 15 slanted ticks, from 346° to 430°, each ending 5° further round at the outer
        // edge.
        for (var deg = 346.0; deg < 436; deg += 6)
        {
            var tick = new PathFigure { StartPoint = Point(cx, cx, inner + 2, deg), IsClosed = false };
            tick.Segments.Add(new LineSegment { Point = Point(cx, cx, outer - 2, deg + 5) });
            ticks.Figures.Add(tick);
        }
        Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = ticks,
            Stroke = new SolidColorBrush(dark ? Windows.UI.Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF) : Windows.UI.Color.FromArgb(0x14, 0, 0, 0)), StrokeThickness = 1 });
        // A stroke-only outline of the full band drawn over the wedges.
        Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = Segment(cx, inner, outer, 0, 360),
            Stroke = new SolidColorBrush(dark ? Windows.UI.Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF) : Windows.UI.Color.FromArgb(0x14, 0, 0, 0)), StrokeThickness = 0.75,
            Fill = new SolidColorBrush(Colors.Transparent) });

        // A short tick just outside the ring at the seam hue.
        const double seam = 210.9;
        var seamTick = new PathGeometry();
        var seamFigure = new PathFigure { StartPoint = Point(cx, cx, outer + 1.5, seam), IsClosed = false };
        seamFigure.Segments.Add(new LineSegment { Point = Point(cx, cx, outer + 6.5, seam) });
        seamTick.Figures.Add(seamFigure);
        Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = seamTick,
            Stroke = new SolidColorBrush(dark ? Colour.Argb(255, 156, 143, 128) : Colour.Argb(255, 106, 95, 83)),
            StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        var spur = new PathGeometry();
        // Traces a 10° arc in 1° straight steps, 2.5px outside the ring.
        var spurFigure = new PathFigure { StartPoint = Point(cx, cx, outer + 2.5, 256 - 51), IsClosed = false };
        for (var i = 1; i <= 10; i++)
        {
            spurFigure.Segments.Add(new LineSegment { Point = Point(cx, cx, outer + 2.5, 256 - 51 + i) });
        }
        spur.Figures.Add(spurFigure);
        Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = spur,
            Stroke = new SolidColorBrush(dark ? Windows.UI.Color.FromArgb(0x47, 0xFF, 0xFF, 0xFF) : Windows.UI.Color.FromArgb(0x40, 0, 0, 0)), StrokeThickness = 1 });

        // The template's own hue, marked so the reset target is visible.
        var defaultAt = Point(cx, cx, inner - 5, DefaultHue);
        Children.Add(new Ellipse { Width = 4, Height = 4, Fill = new SolidColorBrush(dark ? Colour.Argb(255, 107, 96, 85) : Colour.Argb(255, 154, 142, 129)) });
        Canvas.SetLeft(Children[^1], defaultAt.X - 2); Canvas.SetTop(Children[^1], defaultAt.Y - 2);

        // The thinking orb in the middle, rendered at the ring's hue. The new
        // hue's frame renders off-thread before it appears.
        Canvas.SetLeft(centre, (Size - centre.Width) / 2);
        Canvas.SetTop(centre, (Size - centre.Height) / 2);
        Children.Add(centre);

        // 17 + 6 = 23, so the knob is 25px and its shadow 27px.
        var knobSize = (outer - inner) + 6;
        shadow = new Ellipse { Width = knobSize + 4, Height = knobSize + 4, Fill = new SolidColorBrush(dark ? Windows.UI.Color.FromArgb(0x73, 0, 0, 0) : Windows.UI.Color.FromArgb(0x2E, 0, 0, 0)) };
        knob = new Ellipse { Width = knobSize + 2, Height = knobSize + 2, Fill = Brush(KnobColour(hue)), Stroke = new SolidColorBrush(Colors.White), StrokeThickness = 2 };
        Children.Add(shadow);
        Children.Add(knob);
    }

    /// <summary>Latest hue wins; one render at a time so a fast drag never
    /// queues a backlog of frames the knob has already passed.</summary>
    private void RequestOrb()
    {
        lock (orbGate)
        {
            // Only the newest hue is kept; a render already running picks it up on its next pass.
            orbWanted = hue;
            if (orbBusy)
            {
                return;
            }
            orbBusy = true;
        }
        var ui = DispatcherQueue;
        var spec = template;
        _ = Task.Run(() =>
        {
            // Each pass takes the newest hue and clears it, so hues passed over during a render
            // are skipped: dragging through 10, 20 and 30 while 10 renders leaves only 30 to draw.
            while (true)
            {
                double h;
                lock (orbGate)
                {
                    if (!orbWanted.HasValue)
                    {
                        // Clearing busy in the same lock that finds nothing wanted means a
                        // concurrent request either lands before this check or starts a fresh
                        // loop.
                        orbBusy = false;
                        break;
                    }
                    h = orbWanted.Value;
                    orbWanted = null;
                }
                byte[]? pixels = null;
                try { pixels = OnboardingOrbs.RenderStill(AgentKind.ClaudeCode, spec with { BaseHue = h }, SessionActivity.Thinking); }
                catch (Exception) { }
                if (pixels is not null)
                {
                    // The image is swapped on the UI thread through the queue captured before the
                    // task started.
                    ui.TryEnqueue(() => centre.Child = new Image { Source = OnboardingOrbs.ToBitmap(pixels), Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill });
                }
            }
        });
    }

    private void PlaceKnob()
    {
        // Does nothing until BuildRing has created the knob and shadow.
        if (knob is null || shadow is null)
        {
            return;
        }
        const double cx = 75, outer = 68, inner = outer - HueRingModel.BandWidth;
        var at = Point(cx, cx, (inner + outer) / 2, hue);
        // 8.5 + 3 = 11.5; offsets of 12.5 and 13.5 centre the 25px knob and 27px shadow on the
        // band's mid-radius.
        var r = (outer - inner) / 2 + 3;
        Canvas.SetLeft(knob, at.X - r - 1); Canvas.SetTop(knob, at.Y - r - 1);
        Canvas.SetLeft(shadow, at.X - r - 2); Canvas.SetTop(shadow, at.Y - r - 2);
        knob.Fill = Brush(KnobColour(hue));
        RequestOrb();
    }

    private uint KnobColour(double h) =>
        Veltaro.Render.AgentPalettes.Make(template with { BaseHue = h }).Ramp("thinking")[2];

    /// <summary>
    /// Unpacks 0xRRGGBB into bytes with full alpha; bits above the low 24 are ignored.
    /// </summary>
    private static SolidColorBrush Brush(uint rgb) => new(Colour.Argb(0xFF, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

    private static Point Point(double cx, double cy, double r, double h)
    {
        // Angle 0 is straight up and angles grow clockwise: h = 90 gives rad 0, the point (cx + r,
        // cy).
        var rad = (h - 90) * Math.PI / 180;
        return new Point(cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
    }

    private static Microsoft.UI.Xaml.Media.Geometry Segment(double c, double inner, double outer, double h0, double h1)
    {
        var geo = new PathFigure { IsClosed = true, IsFilled = true };
        // About one point per 1.5°, at least two: a 3.5° wedge gets 2 steps, the full ring 240.
        var steps = Math.Max(2, (int)((h1 - h0) / 1.5));
        for (var i = 0; i <= steps; i++)
        {
            var hue = h0 + (h1 - h0) * i / steps;
            var p = Point(c, c, outer, hue);
            if (i == 0)
            {
                geo.StartPoint = p;
            }
            else
            {
                geo.Segments.Add(new LineSegment { Point = p });
            }
        }
        // Walks the inner arc backwards so the outer and inner edges form one closed outline.
        for (var i = steps; i >= 0; i--)
        {
            geo.Segments.Add(new LineSegment { Point = Point(c, c, inner, h0 + (h1 - h0) * i / steps) });
        }
        var path = new PathGeometry();
        path.Figures.Add(geo);
        return path;
    }

    /// <summary>
    /// A press at (75, 0) gives angle 0, which is reserved and snaps to 345.
    /// </summary>
    private double HueOf(Point p) => HueRingModel.HueAt(p.X, p.Y, Size);

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        dragging = true;
        // Capture keeps moves and the release arriving even when the pointer leaves the control.
        CapturePointer(e.Pointer);
        var h = HueOf(e.GetCurrentPoint(this).Position);
        hue = h;
        PlaceKnob();
        HueChanged?.Invoke(h);
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!dragging)
        {
            return;
        }
        var h = HueOf(e.GetCurrentPoint(this).Position);
        // Hues are whole degrees, so small moves within one degree raise nothing and request no
        // render.
        if (h == hue)
        {
            return;
        }
        hue = h;
        PlaceKnob();
        HueChanged?.Invoke(h);
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!dragging)
        {
            return;
        }
        dragging = false;
        ReleasePointerCapture(e.Pointer);
        // The release point, not the last move, is the committed hue.
        var h = HueOf(e.GetCurrentPoint(this).Position);
        hue = h;
        PlaceKnob();
        HueCommitted?.Invoke(h);
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        var step = e.Key switch
        {
            VirtualKey.Right or VirtualKey.Up => 5d,
            VirtualKey.Left or VirtualKey.Down => -5d,
            _ => 0d
        };
        if (step == 0)
        {
            return;
        }
        e.Handled = true;
        // Step jumps over the reserved band: from 345 a +5 press lands on 76, and from 76 a -5
        // press lands on 345.
        var h = HueRingModel.Step(hue, step);
        hue = h;
        PlaceKnob();
        HueChanged?.Invoke(h);
        // A key press is a finished choice, so it commits at once.
        HueCommitted?.Invoke(h);
    }
}

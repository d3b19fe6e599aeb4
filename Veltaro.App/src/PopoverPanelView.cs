using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Veltaro.Host;
using Veltaro.PhonePad;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using WinRT;

namespace Veltaro.App;

/// <summary>The popover's tile surface: a scrollable grid of tile bitmaps with a page row
/// below it holding the page arrows, the page label and the menu button.</summary>
internal sealed class PopoverPanelView
{
    private readonly Canvas grid = new();
    /// <summary>
    /// The grid scrolls vertically when it is taller than the height set by SetViewportHeight.
    /// </summary>
    private readonly ScrollViewer gridScroll = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    private readonly Dictionary<int, Image> images = new();
    private readonly Dictionary<int, WriteableBitmap> bitmaps = new();
    private readonly Border tint = new() { IsHitTestVisible = false };
    private readonly Canvas menuGlyph = new() { Width = 32, Height = 32, IsHitTestVisible = false };
    private readonly TextBlock page = new()
    {
        FontSize = 11,
        Foreground = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Width = 42,
        TextAlignment = TextAlignment.Center
    };
    private readonly StackPanel root = new() { Spacing = 6, Padding = new Thickness(7) };
    private readonly StackPanel statusLine = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Visibility = Visibility.Collapsed,
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly TextBlock statusText = new()
    {
        FontSize = 11,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Foreground = new SolidColorBrush(Color.FromArgb(255, 236, 132, 85))
    };
    private FrameworkElement? card;
    private readonly StackPanel pageRow;
    private readonly PagerBarView pager;
    private bool built;

    public Grid Frame { get; } = new() { RequestedTheme = ElementTheme.Dark };
    public StackPanel Root => root;
    public Button Previous { get; }
    public Button Next { get; }
    public Button MenuButton { get; }
    public PagerBarView Pager => pager;
    public Control FocusAnchor => CardShown || Style != PopoverTileStyle.Detail
        ? Previous
        : pager.FocusAnchor;

    /// <summary>The control that takes focus when the panel opens.</summary>
    public Control OpenFocus()
    {
        return CardShown || Style != PopoverTileStyle.Detail
            ? Previous : pager.OpenAnchor();
    }
    public PopoverLayout? Layout { get; private set; }
    public PopoverTileStyle Style { get; private set; }

    /// <summary>Called with a scroll offset when the wheel turns over a tile.</summary>
    public Action<double>? RequestScroll { get; set; }

    public PopoverPanelView(string previousLabel, string nextLabel, string menuLabel)
    {
        Previous = Arrow(left: true, previousLabel);
        Next = Arrow(left: false, nextLabel);

        // The menu button: a ring with three dots, 32 x 32, named for accessibility
        // the same way as the arrows.
        MenuButton = new Button
        {
            Content = menuGlyph,
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0)
        };
        ToolTipService.SetToolTip(MenuButton, menuLabel);
        AutomationProperties.SetName(MenuButton, menuLabel);

        pageRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The status line shown with the card: a dot and the status text.
        statusLine.Children.Add(new Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = new SolidColorBrush(Color.FromArgb(255, 224, 112, 63)),
            VerticalAlignment = VerticalAlignment.Center
        });
        statusLine.Children.Add(statusText);
        pageRow.Children.Add(Previous);
        pageRow.Children.Add(page);
        pageRow.Children.Add(Next);
        pageRow.Children.Add(MenuButton);
        pager = new PagerBarView(previousLabel, nextLabel, menuLabel);
        gridScroll.Content = grid;
        root.Children.Add(gridScroll);
        root.Children.Add(pageRow);
        Frame.Children.Add(tint);
        Frame.Children.Add(root);
    }

    /// <summary>How tall the grid may be before it scrolls; null removes the bound.</summary>
    public void SetViewportHeight(double? maxGridHeight)
    {
        // Clamps a bound to at least 60 DIPs, so a small or negative height still leaves a visible
        // grid. For example, 40 becomes 60 and 300 stays 300. Null sets an infinite MaxHeight,
        // which turns scrolling off.
        gridScroll.MaxHeight = maxGridHeight is { } h ? Math.Max(60, h) : double.PositiveInfinity;
    }

    public bool Build(PopoverLayout layout, PopoverTileStyle style)
    {
        // Build is a no-op that returns false when the same layout and style are already built.
        // ShowCard clears built, and focus regions replace the tiles, so either forces the next
        // Build to recreate the tiles even with equal arguments.
        if (built && !FocusShown && layout == Layout && style == Style)
            return false;
        built = true;
        Layout = layout;
        Style = style;
        grid.Children.Clear();
        images.Clear();
        bitmaps.Clear();
        focusRegions.Clear();
        focusRegionDetails.Clear();
        FocusShown = false;
        var (gw, gh) = PopoverGeometry.GridSize(layout, style);
        grid.Width = gw;
        grid.Height = gh;
        // The scroll viewport takes the grid's width.
        gridScroll.Width = gw;
        var innerRadius = PopoverGeometry.InnerCornerRadius(style);
        var ground = Solid(PopoverGeometry.KeyGround(style));
        for (int k = 0; k < PopoverGeometry.KeyCount; k++)
        {
            var rect = PopoverGeometry.Frame(layout, style, k);
            var (width, height) = PopoverGeometry.Pixels(layout, style, k);
            var bitmap = new WriteableBitmap(width, height);
            var image = new Image { Stretch = Stretch.Uniform, Source = bitmap };
            bitmaps[k] = bitmap;
            // Each tile is a rounded ground holding its image, placed explicitly on the canvas.
            var cell = new Border
            {
                Width = rect.Width,
                Height = rect.Height,
                Child = image,
                Background = ground,
                CornerRadius = new CornerRadius(
                    PopoverGeometry.TopLeftRadius(k, innerRadius),
                    PopoverGeometry.TopRightRadius(k, innerRadius, layout.Columns, style),
                    innerRadius, innerRadius),
            };
            Canvas.SetLeft(cell, rect.X);
            Canvas.SetTop(cell, rect.Y);
            images[k] = image;
            // A wheel over a tile asks the host to scroll.
            cell.PointerWheelChanged += (_, e) =>
            {
                int delta = e.GetCurrentPoint(cell).Properties.MouseWheelDelta;
                if (delta != 0)
                    RequestScroll?.Invoke(delta / 120.0 * 48);
                // Handled is set even for a zero delta, so the wheel event never reaches the
                // ScrollViewer. The host performs the scroll through RequestScroll.
                e.Handled = true;
            };
            grid.Children.Add(cell);
        }
        foreach (var button in new[] { Previous, Next })
        {
            button.Width = PopoverGeometry.ArrowWidth(gw);
            button.Background = Solid(PopoverGeometry.ArrowFill(style));
            ((Polyline)button.Content).Stroke = new SolidColorBrush(
                Color.FromArgb(Alpha(PopoverGeometry.ArrowGlyphOpacity(style)), 255, 255, 255));
        }
        DrawMenuGlyph(PopoverGeometry.Menu(style));
        ShowRow();
        pager.SetWidth(gw);
        // A vertical gradient behind the panel, where the style has one.
        if (PopoverGeometry.BackdropTint(style) is var (top, bottom, tintOpacity))
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0.5, 0),
                EndPoint = new Windows.Foundation.Point(0.5, 1),
            };
            brush.GradientStops.Add(new GradientStop { Color = ToColor(top), Offset = 0 });
            brush.GradientStops.Add(new GradientStop { Color = ToColor(bottom), Offset = 1 });
            tint.Background = brush;
            tint.Opacity = tintOpacity;
            tint.Visibility = Visibility.Visible;
        }
        else
        {
            tint.Background = null;
            tint.Visibility = Visibility.Collapsed;
        }
        return true;
    }

    private readonly List<(int Key, Box Rect)> focusRegions = new();
    public IReadOnlyList<(int Key, Box Rect)> FocusRegions => focusRegions;

    // The focus regions as they were passed in, in physical pixels.
    private readonly List<Veltaro.PhonePad.PadFocusRegion> focusRegionDetails = new();
    public IReadOnlyList<Veltaro.PhonePad.PadFocusRegion> FocusRegionDetails => focusRegionDetails;

    /// <summary>True while the grid shows focus regions instead of the tiles.</summary>
    public bool FocusShown { get; private set; }

    /// <summary>The text block inside the focus region that carries text, if any.</summary>
    private TextBlock? focusText;

    public void BuildFocus(PopoverLayout layout, PopoverTileStyle style,
        IReadOnlyList<PadFocusRegion> regions, int? textKey = null, string? text = null)
    {
        // Build runs first for its side effects on the arrows, the menu glyph, the pager width and
        // the tint. The grid it fills is then thrown away and replaced by the focus regions.
        Build(layout, style);
        built = true;
        Layout = layout;
        Style = style;
        grid.Children.Clear();
        images.Clear();
        bitmaps.Clear();
        focusRegions.Clear();
        focusRegionDetails.Clear();
        focusText = null;
        // The focus canvas takes its size from the layout alone, unlike Build, which also uses the
        // style.
        var (gw, gh) = PopoverFocusCanvas.Points(layout);
        grid.Width = gw;
        grid.Height = gh;
        gridScroll.Width = gw;
        var scale = layout.BackingScale;
        var ground = Solid(PopoverGeometry.KeyGround(style));
        // Regions are in physical pixels. Bitmaps keep that pixel size, while cell sizes and
        // positions are divided by BackingScale into DIPs. For example, a 300 px wide region at
        // scale 1.5 gives a 200 DIP wide cell over a 300 px bitmap.
        foreach (var (key, r) in regions.Select(r => (r.Key, new Box(r.X, r.Y, r.Width, r.Height))))
        {
            // A rounded ground per region, holding either the text block or an image.
            var cell = new Border { Width = r.Width / scale, Height = r.Height / scale,
                Background = ground, CornerRadius = new CornerRadius(13) };
            // The region whose key matches textKey gets a text block and no bitmap. HasCell is
            // false for that key, and Apply skips it.
            if (textKey == key)
            {
                focusText = new TextBlock { Text = text ?? "", FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromArgb(224, 255, 255, 255)),
                    VerticalAlignment = VerticalAlignment.Top, Padding = new Thickness(12) };
                cell.Child = focusText;
            }
            else
            {
                // Bitmap sizes are rounded to whole pixels. Apply writes only when the frame's
                // width and height match these rounded values exactly.
                int w = (int)Math.Round(r.Width), h = (int)Math.Round(r.Height);
                var bitmap = new WriteableBitmap(w, h);
                bitmaps[key] = bitmap;
                cell.Child = new Image { Stretch = Stretch.Uniform, Source = bitmap };
                images[key] = (Image)cell.Child;
            }
            Canvas.SetLeft(cell, r.X / scale);
            Canvas.SetTop(cell, r.Y / scale);
            grid.Children.Add(cell);
        }
        // The regions arrive in physical pixels and the canvas is sized in DIPs, so every
        // rect is converted here.
        focusRegions.AddRange(regions.Select(r => (
            r.Key, new Box(r.X / scale, r.Y / scale, r.Width / scale, r.Height / scale))));
        focusRegionDetails.AddRange(regions);
        FocusShown = true;
        pager.SetWidth(gw);
        ShowRow();
    }

    public bool HasCell(int key) => images.ContainsKey(key);

    /// <summary>Replaces the text of the focus region that carries text, if there is one.</summary>
    public void SetFocusText(string text)
    {
        if (focusText is not null && focusText.Text != text)
            focusText.Text = text;
    }

    /// <summary>Shows a card in place of the grid and a status line in place of the page
    /// arrows and label.</summary>
    public void ShowCard(FrameworkElement view, string status, double rowWidth)
    {
        if (card is not null)
            root.Children.Remove(card);
        card = view;
        // The card goes directly before the scroll viewer, so it takes the grid's place above the
        // row. Any earlier card is removed first, so at most one card is ever in root.
        root.Children.Insert(root.Children.IndexOf(gridScroll), view);
        gridScroll.Visibility = Visibility.Collapsed;
        // Tile images and bitmaps are dropped while the card is shown, so Apply draws nothing and
        // Cell or Bitmap throw for every key until the grid is built again.
        grid.Children.Clear();
        images.Clear();
        bitmaps.Clear();
        built = false;   // the grid geometry is stale and must rebuild after the detail closes
        // Previous, the page label and Next leave the row, leaving only the menu button. HideCard
        // reinserts them at index 0 in reverse order to restore Previous, page, Next.
        foreach (var button in new UIElement[] { Previous, page, Next })
            pageRow.Children.Remove(button);
        DrawMenuGlyph(PopoverGeometry.Menu(PopoverTileStyle.Detail));
        statusText.Text = status;
        // The status line fills the row width minus the menu button and the row's 6 DIP spacing.
        // For example, a row width of 200 gives 200 - 32 - 6 = 162. It never goes below zero.
        statusLine.Width = Math.Max(0, rowWidth - MenuButton.Width - 6);
        statusLine.Visibility = Visibility.Visible;
        if (!pageRow.Children.Contains(statusLine))
            pageRow.Children.Insert(0, statusLine);
        tint.Visibility = Visibility.Collapsed;
        ShowRow();
    }

    /// <summary>Removes the card: the grid shows again, the status line leaves the row and the
    /// page arrows and label return.</summary>
    public void HideCard()
    {
        // Without a card there is nothing to restore. Returning here keeps the arrows from being
        // inserted a second time.
        if (card is null)
            return;
        root.Children.Remove(card);
        card = null;
        gridScroll.Visibility = Visibility.Visible;
        pageRow.Children.Remove(statusLine);
        // The row is restored but the grid is not. Callers check TilesBuilt and call Build again,
        // because the grid was cleared when the card was shown.
        pageRow.Children.Insert(0, Next);
        pageRow.Children.Insert(0, page);
        pageRow.Children.Insert(0, Previous);
        statusLine.Visibility = Visibility.Collapsed;
        ShowRow();
    }

    public bool CardShown => card is not null;

    /// <summary>False after a card was shown, until the grid is built again.</summary>
    public bool TilesBuilt => built;

    /// <summary>Puts the page row in place, or the pager bar for the Detail style while no card
    /// is shown.</summary>
    private void ShowRow()
    {
        // The Detail style without a card uses the pager bar. Every other case uses the page row.
        // Only one of the two is ever a child of root, and the chosen element is swapped into the
        // other's index.
        var row = CardShown || Style != PopoverTileStyle.Detail ? (UIElement)pageRow : pager.Root;
        var other = ReferenceEquals(row, pageRow) ? (UIElement)pager.Root : pageRow;
        int index = root.Children.IndexOf(other);
        // A negative index means the wanted row is already in place, so there is nothing to swap.
        if (index < 0)
            return;
        root.Children.RemoveAt(index);
        root.Children.Insert(index, row);
    }

    /// <summary>Every tile's bitmap size in pixels, in key order.</summary>
    public List<(int, int)> Sizes()
    {
        // Sizes needs a Layout, which only Build or BuildFocus sets. Sizes follow the tile
        // geometry even while focus regions are shown.
        var layout = Layout ?? throw new InvalidOperationException("Build first");
        return Enumerable.Range(0, PopoverGeometry.KeyCount)
            .Select(k => PopoverGeometry.Pixels(layout, Style, k))
            .ToList();
    }

    /// <summary>The tile's outer Border, which holds its image.</summary>
    public Border Cell(int key)
    {
        // The image's parent is the cell Border created in Build or BuildFocus. A key with no
        // image throws KeyNotFoundException.
        return (Border)images[key].Parent;
    }

    public WriteableBitmap Bitmap(int key) => bitmaps[key];

    /// <summary>The page label between the arrows.</summary>
    public void SetPage(int page, int pageCount)
    {
        this.page.Text = PopoverText.Page(page, pageCount);
        AutomationProperties.SetName(this.page, PopoverText.PageAccessibility(page, pageCount));
    }

    /// <summary>Writes each pushed tile's pixels into its WriteableBitmap's buffer and reports
    /// which tiles were redrawn, in frame order.</summary>
    public IReadOnlyList<int> Apply(PopoverFrame frame)
    {
        var drawn = new List<int>(frame.Keys.Count);
        foreach (var (key, width, height, pixels) in frame.Keys)
        {
            if (!bitmaps.TryGetValue(key, out var bitmap))
                continue;
            // Frames whose size differs from the bitmap are skipped silently, as are keys without
            // a bitmap. Either case can occur after a rebuild that raced a frame, and neither key
            // is counted in the returned list.
            if (bitmap.PixelWidth != width || bitmap.PixelHeight != height
                || bitmap.PixelBuffer.AsStream() is not { } stream)
                continue;
            using (stream)
                stream.Write(MemoryMarshal.AsBytes(pixels.AsSpan()));
            // Invalidate is required after the buffer is written. Without it the image keeps
            // showing the old pixels.
            bitmap.Invalidate();
            drawn.Add(key);
        }
        return drawn;
    }

    private void DrawMenuGlyph(MenuGlyph g)
    {
        menuGlyph.Children.Clear();
        var left = new Ellipse { Width = g.Diameter, Height = g.Diameter, StrokeThickness = g.Stroke,
            Stroke = new SolidColorBrush(Color.FromArgb(Alpha(g.StrokeAlpha), 255, 255, 255)),
            Fill = new SolidColorBrush(Color.FromArgb(Alpha(g.FillAlpha), 255, 255, 255)) };
        Canvas.SetLeft(left, g.CenterX - g.Diameter / 2);
        Canvas.SetTop(left, g.CenterY - g.Diameter / 2);
        menuGlyph.Children.Add(left);
        // Draws three dots at offsets of -DotStep, 0 and +DotStep from the center, all on the
        // center line.
        for (int side = -1; side <= 1; side++)
        {
            var dot = new Ellipse { Width = 2 * g.DotRadius, Height = 2 * g.DotRadius,
                Fill = new SolidColorBrush(Color.FromArgb(Alpha(g.DotAlpha), 255, 255, 255)) };
            Canvas.SetLeft(dot, g.CenterX + side * g.DotStep - g.DotRadius);
            Canvas.SetTop(dot, g.CenterY - g.DotRadius);
            menuGlyph.Children.Add(dot);
        }
    }

    private static Button Arrow(bool left, string label)
    {
        // The chevron points left or right. Its tip sits at mid-height, and the whole shape is
        // offset by half the stroke width on each side.
        var (chev, chevH, glyphStroke) = PopoverGeometry.Chevron;
        double inset = glyphStroke / 2;                    // keeps the round caps inside the bounds
        var polyline = new Polyline
        {
            Points = new PointCollection
            {
                new(left ? inset + chev : inset, inset),
                new(left ? inset : inset + chev, inset + chevH / 2),
                new(left ? inset + chev : inset, inset + chevH),
            },
            StrokeThickness = glyphStroke,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = chev + glyphStroke,
            Height = chevH + glyphStroke,
        };
        var button = new Button
        {
            Content = polyline,
            Height = 32,
            Width = 32,
            BorderBrush = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
            BorderThickness = new Thickness(0.5),
            BackgroundSizing = BackgroundSizing.OuterBorderEdge,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(0),
        };
        ToolTipService.SetToolTip(button, label);
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// Converts an opacity to a byte alpha, clamped to the range 0 to 1. For example, 0.8 gives
    /// 204, and 1.5 gives 255.
    /// </summary>
    private static byte Alpha(double opacity) => (byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255);

    private static Color ToColor(ChromeColor c) => Color.FromArgb(c.A, c.R, c.G, c.B);

    private static SolidColorBrush Solid(ChromeColor c, double opacity = 1)
    {
        var brush = new SolidColorBrush(ToColor(c));
        brush.Opacity = opacity;
        return brush;
    }
}

/*
 * Builds the WinUI element trees for two offer surfaces, a horizontal banner and a card sized to a
 * given box, from view records supplied by the caller. Each public method takes a view, an
 * optional status line, a busy flag and an Actions record, and returns a finished Border. Both
 * draw on shared helpers that make text blocks and two button styles from a fixed palette. The
 * banner's layout switches on a compact flag and the card's on a box width under 500. Nothing is
 * kept between calls: every call builds new elements and brushes, and the callbacks run only from
 * button clicks.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Veltaro.App;

// XAML construction for the offer prompt: the banner and the focus card.
// Presentation only; strings, geometry and callbacks come from the caller.
internal static class OfferPanels
{
    // Palette shared by the banner and the card.
    private static readonly Color Gold = C(217, 164, 65);
    /// <summary>
    /// GoldHi is both the hover fill of the gold button and the top stop of filled day-bar
    /// segments; Gold is that button's resting fill.
    /// </summary>
    private static readonly Color GoldHi = C(240, 196, 106);
    private static readonly Color GoldText = C(226, 177, 83);
    private static readonly Color Terra = C(224, 112, 63);
    private static readonly Color TerraText = C(236, 132, 85);
    private static readonly Color Ink = C(242, 232, 220);
    private static readonly Color Dim = C(185, 170, 148);
    private static readonly Color SideName = C(143, 130, 115);
    private static readonly Color Tile = C(12, 10, 9);
    private static readonly Color OnGold = C(28, 18, 8);
    private static readonly Color Hairline = C(31, 26, 22);

    /// <summary>
    /// Takes red, green and blue first and alpha last, defaulting to opaque, and reorders them for
    /// Color.FromArgb, which wants alpha first; C(217, 164, 65, 128) is Gold at 128/255 opacity.
    /// </summary>
    private static Color C(byte r, byte g, byte b, byte a = 255) => Color.FromArgb(a, r, g, b);
    /// <summary>
    /// Makes a new brush on every call, so no brush instance is shared between elements.
    /// </summary>
    private static SolidColorBrush B(Color c) => new(c);

    /// <summary>
    /// Uses the Code family unless code is false. Without wrap the text stays on one line and is
    /// cut with an ellipsis; with wrap it wraps and is never trimmed.
    /// </summary>
    private static TextBlock Text(string text, double size, Color colour, bool code = true,
        bool bold = false, bool wrap = false) => new()
    {
        Text = text, FontSize = size, Foreground = B(colour),
        FontFamily = code ? SettingsChrome.Code : SettingsChrome.Flex,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
    };

    private static Button GoldButton(string label, bool enabled, Action click)
    {
        Button Apply(Button b)
        {
            b.Content = new TextBlock { Text = label, FontFamily = SettingsChrome.Flex,
                FontWeight = FontWeights.SemiBold, FontSize = 12, Foreground = B(OnGold) };
            b.Background = B(Gold);
            b.BorderThickness = new Thickness(0);
            b.CornerRadius = new CornerRadius(7);
            b.Padding = new Thickness(12, 8, 12, 8);
            b.VerticalAlignment = VerticalAlignment.Center;
            b.IsEnabled = enabled;
            // Overriding these theme keys in the button's own Resources replaces the theme's
            // hover, pressed and disabled fills. Disabled gets half-alpha Gold, pressed a darker
            // gold, and pointer-over GoldHi.
            foreach (var key in new[] { "ButtonBackgroundPointerOver", "ButtonBackgroundPressed",
                                        "ButtonBackgroundDisabled" })
                b.Resources[key] = key == "ButtonBackgroundDisabled" ? B(C(217, 164, 65, 128))
                    : key == "ButtonBackgroundPressed" ? B(C(201, 144, 47))
                    : B(GoldHi);
            // The handler drops sender and event args, so callers pass a parameterless action.
            b.Click += (_, _) => click();
            // The visible label doubles as the automation name, so screen readers announce the
            // same text.
            AutomationProperties.SetName(b, label);
            return b;
        }
        return Apply(new Button());
    }

    private static Button QuietButton(string label, Action click)
    {
        // Translucent white fill and border (alpha 15 and 36 of 255) with no resource overrides or
        // enabled flag. Vertical padding 7 plus the 1-pixel border equals the gold button's
        // padding of 8, so both buttons are the same height.
        var b = new Button
        {
            Content = new TextBlock { Text = label, FontFamily = SettingsChrome.Flex,
                FontWeight = FontWeights.SemiBold, FontSize = 12, Foreground = B(Ink) },
            Background = B(C(255, 255, 255, 15)),
            BorderBrush = B(C(255, 255, 255, 36)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(12, 7, 12, 7),
            VerticalAlignment = VerticalAlignment.Center,
        };
        b.Click += (_, _) => click();
        AutomationProperties.SetName(b, label);
        return b;
    }

    /// <summary>
    /// Null gives null, so callers add the status line only when there is one. An empty string
    /// still yields a text block.
    /// </summary>
    private static TextBlock? Line(string? line) => line is not null
        ? Text(line, 11, TerraText, code: false, wrap: true) : null;

    // The compact banner: the figure as the signature glyph, the OFF caption,
    // then the request copy and line, the Request button and the dismiss mark.
    public static Border Banner(OfferBannerView view, string? line, bool busy, bool compact,
        Actions actions)
    {
        var glyph = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, Spacing = 4,
            Children = {
                new TextBlock { Text = view.Figure, FontFamily = SettingsChrome.Code, FontSize = 24,
                    FontWeight = FontWeights.SemiBold, Foreground = B(GoldHi),
                    HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = view.Off, FontFamily = SettingsChrome.Code, FontSize = 9.5,
                    FontWeight = FontWeights.SemiBold, CharacterSpacing = 180, Foreground = B(GoldText),
                    HorizontalAlignment = HorizontalAlignment.Center }}};
        // A minimum width of 64, 12 of right padding and a 1-pixel right border form a divider
        // between the glyph and the copy.
        var glyphCell = new Border { Child = glyph, MinWidth = 64,
            Padding = new Thickness(0, 0, 12, 0), BorderBrush = B(C(217, 164, 65, 89)),
            BorderThickness = new Thickness(0, 0, 1, 0) };

        var copy = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center,
            Children = { Text(view.Line1, 12.5, Ink, bold: true, wrap: true),
                Text(view.Line2, 11, Dim, wrap: true) } };
        // The status line sits under the two copy lines.
        if (Line(line) is { } lineText) copy.Children.Add(lineText);

        // The dismiss mark: top-aligned in the compact banner, centred otherwise.
        var dismiss = new Button { Content = new FontIcon { Glyph = "\uE711", FontSize = 10 },
            Width = 24, Height = 24, Padding = new Thickness(0), Background = B(Colors.Transparent),
            BorderThickness = new Thickness(0), VerticalAlignment = compact ? VerticalAlignment.Top
                : VerticalAlignment.Center };
        // The dismiss button shows only an icon, so HideName supplies both its automation name and
        // its tooltip.
        AutomationProperties.SetName(dismiss, view.HideName);
        ToolTipService.SetToolTip(dismiss, view.HideName);
        dismiss.Click += (_, _) => actions.HideBanner();

        // Wide: button LEFT of the dismiss mark. Compact: dismiss alone on the
        // first row, with Request spanning its own full-width row underneath.
        var button = GoldButton(view.Button, enabled: !busy, actions.RequestOffer);
        // Columns are glyph (auto), copy (star, takes the spare width), button (auto) and dismiss
        // (auto). In compact mode the button moves to its own row, leaving column 2 empty on the
        // first row.
        var row = new Grid { ColumnSpacing = 12, RowSpacing = 8,
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto } },
            Children = { glyphCell } };
        // Neither glyphCell nor copy sets a row, so both stay in row 0 in either layout.
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);
        if (compact)
        {
            // Rows are added only in compact mode; the wide grid has none, so all its children
            // share one implicit row.
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(dismiss, 3);
            row.Children.Add(dismiss);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetRow(button, 1);
            // Spanning all four columns with stretch alignment makes Request as wide as the whole
            // banner on row 1, under the glyph as well as the copy.
            Grid.SetColumnSpan(button, 4);
            row.Children.Add(button);
        }
        else
        {
            Grid.SetColumn(button, 2);
            row.Children.Add(button);
            Grid.SetColumn(dismiss, 3);
            row.Children.Add(dismiss);
        }

        // Tag keeps the view record on the element, so code holding the banner can read what it
        // was built from. The fill fades horizontally from alpha 43 at the left edge to 13 at 70%
        // and holds that value to the right edge.
        var border = new Border { Child = row, Tag = view, MinHeight = 58,
            Padding = new Thickness(12, 8, 8, 8), CornerRadius = new CornerRadius(9),
            BorderBrush = B(C(217, 164, 65, 107)), BorderThickness = new Thickness(1),
            Background = new LinearGradientBrush {
                StartPoint = new Windows.Foundation.Point(0, 0.5),
                EndPoint = new Windows.Foundation.Point(1, 0.5),
                GradientStops = {
                    new GradientStop { Color = C(217, 164, 65, 43), Offset = 0 },
                    new GradientStop { Color = C(217, 164, 65, 13), Offset = 0.7 } } } };
        AutomationProperties.SetName(border, view.RegionName);
        // The Custom landmark together with the RegionName name lets assistive tools jump to the
        // banner as a named region.
        AutomationProperties.SetLandmarkType(border, AutomationLandmarkType.Custom);
        return border;
    }

    // The focus card: the main content beside (or above) the side panel of
    // labelled values and the day bar, sized to the caller's box.
    public static FrameworkElement Card(OfferCardView view, (double W, double H) box,
        Actions actions, string? line, bool busy)
    {
        // A width of 499 stacks the side panel under the content; 500 keeps the two columns.
        var narrow = box.W < 500;
        var content = new StackPanel { Spacing = 10, Padding = new Thickness(20, 18, 20, 18) };

        if (view.Kicker is { } kicker)
        {
            var kickerText = Text(kicker, 10.5, TerraText, bold: true);
            kickerText.CharacterSpacing = 140;
            content.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { new Ellipse { Width = 7, Height = 7, Fill = B(Terra),
                        VerticalAlignment = VerticalAlignment.Center },
                    kickerText } });
        }

        // The card's figure carries a literal OFF suffix, unlike the banner, which takes its
        // caption from view.Off; the 8-pixel bottom margin lifts that caption off the bottom edge.
        if (view.Figure is { } figure)
            content.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                Children = { new TextBlock { Text = figure, FontFamily = SettingsChrome.Code,
                        FontSize = 56, FontWeight = FontWeights.SemiBold, Foreground = B(GoldHi),
                        LineHeight = 56 },
                    new TextBlock { Text = "OFF", FontFamily = SettingsChrome.Code, FontSize = 16,
                        FontWeight = FontWeights.SemiBold, CharacterSpacing = 100, Foreground = B(GoldText),
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new Thickness(0, 0, 0, 8) } }});

        // The title grows to 20 only when there is a kicker but no figure; every other combination
        // gives 15.
        content.Children.Add(Text(view.Title, view.Figure is null && view.Kicker is not null ? 20 : 15,
            Ink, bold: true, wrap: true));
        // Body and caption are skipped when null or empty, whereas the status line below is
        // skipped only when null.
        if (view.Body is { Length: > 0 } body) content.Children.Add(Text(body, 11.5, Dim, wrap: true));
        if (view.Caption is { Length: > 0 } caption) content.Children.Add(Text(caption, 11.5, Dim, wrap: true));

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The primary button is enabled only when not busy and PrimaryEnabled is true; the
        // secondary button has no enabled state.
        if (view.PrimaryButton is { } primaryButton)
            buttons.Children.Add(GoldButton(primaryButton, !busy && view.PrimaryEnabled,
                () => actions.CardPrimary(view.PrimaryAction)));
        // The secondary button also goes through CardPrimary, passing SecondaryAction, so one
        // callback serves both buttons and the action value tells them apart.
        if (view.SecondaryButton is { } secondaryButton)
            buttons.Children.Add(QuietButton(secondaryButton,
                () => actions.CardPrimary(view.SecondaryAction)));
        content.Children.Add(buttons);
        if (Line(line) is { } lineText) content.Children.Add(lineText);

        // The side panel: the labelled values and the day bar.
        var side = new StackPanel { Spacing = 9, Padding = new Thickness(14, 16, 14, 16) };
        foreach (var row in view.Side)
        {
            var entry = new StackPanel { Spacing = 2 };
            entry.Children.Add(Text(row.Name, 10.5, SideName));
            // Rows marked Off show their value in the terra colour instead of ink.
            entry.Children.Add(Text(row.Value, 10.5, row.Off ? TerraText : Ink, bold: true));
            side.Children.Add(entry);
        }
        if (view.DayBarOn is { } dayBarOn)
        {
            // 15 equal columns; the first dayBarOn are filled.
            var bar = new Grid { ColumnSpacing = 3, Margin = new Thickness(0, 2, 0, 0) };
            for (var day = 0; day < 15; day++)
            {
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // With dayBarOn 4, columns 0 to 3 get the gold gradient and the other 11 get a
                // faint white fill. A value of 0 or less fills none, and 15 or more fills all.
                Brush fill = day < dayBarOn
                    ? new LinearGradientBrush {
                        StartPoint = new Windows.Foundation.Point(0.5, 0),
                        EndPoint = new Windows.Foundation.Point(0.5, 1),
                        GradientStops = { new GradientStop { Color = GoldHi, Offset = 0 },
                                          new GradientStop { Color = C(201, 144, 47), Offset = 1 } } }
                    : B(C(255, 255, 255, 20));
                var seg = new Border { Height = 6, CornerRadius = new CornerRadius(2), Background = fill };
                Grid.SetColumn(seg, day);
                bar.Children.Add(seg);
            }
            side.Children.Add(bar);
        }
        // The hairline sits on the edge that faces the content: the top when narrow and the left
        // when wide.
        var panel = new Border { Child = side, Background = rail(),
            BorderBrush = B(Hairline),
            BorderThickness = narrow ? new Thickness(0, 1, 0, 0) : new Thickness(1, 0, 0, 0) };

        // Wide: two columns. Narrow: the side panel drops BELOW instead.
        var card = new Grid();
        if (narrow)
        {
            // Narrow: the panel's auto row takes its natural height, and the content's star row
            // gets whatever height remains in the box.
            card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(panel, 1);
        }
        else
        {
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Wide: the side panel is fixed at 190 pixels and the content takes the rest of the
            // width.
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            Grid.SetColumn(panel, 1);
        }
        // Content sets no row or column, so it lands in cell 0,0 in both layouts.
        card.Children.Add(content);
        card.Children.Add(panel);

        // The border is given exactly the caller's box, so the grid's star sizes are shared out
        // within it. Corners are 13 at the top and 9 at the bottom.
        var border = new Border { Width = box.W, Height = box.H, Background = B(Tile),
            CornerRadius = new CornerRadius(13, 13, 9, 9),
            Child = card };
        // The automation name falls back to the title when there is no kicker.
        AutomationProperties.SetName(border, view.Kicker ?? view.Title);
        return border;

        // A static local function that returns a new dark vertical gradient on each call, used as
        // the side panel's fill.
        static Brush rail() => new LinearGradientBrush {
            StartPoint = new Windows.Foundation.Point(0.5, 0),
            EndPoint = new Windows.Foundation.Point(0.5, 1),
            GradientStops = { new GradientStop { Color = C(15, 12, 10), Offset = 0 },
                              new GradientStop { Color = C(11, 9, 8), Offset = 1 } } };
    }

    // The action callbacks the banner and the card invoke.
    public sealed record Actions(Action RequestOffer, Action HideBanner,
        Action EnterKey, Action<OfferCardAction> CardPrimary);
}

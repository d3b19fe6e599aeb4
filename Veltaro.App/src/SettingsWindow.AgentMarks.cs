/*
 * Builds the small visual marks that the settings window shows for agents and reads and writes the
 * per-agent preferences behind them. The agent marks are an orb with a corner badge that holds an
 * adapter's PNG icon, a built-in glyph or a monogram; there are also status pills and colour
 * helpers that depend on the theme. Icons are decoded in the background into an Image that is
 * returned empty and filled in later. The preference helpers look up a user hue and keep a
 * "disabledAgents" JSON array keyed by MacAgentId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Windowing;
using Microsoft.Win32;
using Veltaro.Host;
using Veltaro.Render;
using Veltaro.Sessions;
using Windows.Storage.Streams;

namespace Veltaro.App;

sealed partial class SettingsWindow
{
    /// <summary>
    /// Returns null when the detail model declines the icon; otherwise it returns the Image at once
    /// and starts decoding without awaiting, so the bitmap appears once decoding finishes.
    /// </summary>
    static Image? AdapterIcon(byte[]? png, double size)
    {
        if (!AgentDetailModel.ShowBannerOrHeaderIcon(png)) return null;
        var image = new Image { Width = size, Height = size, Stretch = Stretch.Uniform };
        _ = LoadAdapterIcon(image, png!);
        return image;
    }

    static async Task LoadAdapterIcon(Image image, byte[] png)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(png.AsBuffer()).AsTask();
            // Writing leaves the stream position at the end and SetSourceAsync reads from the
            // current position, so without this rewind the decoder would get no data.
            stream.Seek(0);
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);
            // The source is assigned only on success; a failed decode is logged and the Image
            // stays blank.
            image.Source = bitmap;
        }
        catch (Exception error) { Breadcrumb.Hooks("settings icon", $"declined: {error.Message}"); }
    }

    /// <summary>
    /// Forwards to the full overload, using the descriptor's own palette spec.
    /// </summary>
    FrameworkElement AgentOrbMark(
        ExternalAdapterInfo info, double size, byte[]? icon, SessionActivity activity)
        => AgentOrbMark(info.Descriptor, info.Descriptor.Palette, activity, size, icon);

    FrameworkElement AgentOrbMark(AgentDescriptor descriptor, AdapterPaletteSpec spec,
        SessionActivity activity, double size, byte[]? icon)
    {
        var palette = OrbPalette.Make(spec);
        var root = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        root.Children.Add(Orbs.Orb(descriptor.Id.RawValue, spec, activity, size));

        // Adapter identity badge: the cached mark when available, a known agent's built-in
        // symbol, else the descriptor's monogram — drawn on this orb's face, its ring
        // picking up the same hue.
        var badgeSize = size * 0.46;
        // For size 40 the badge is 18.4 wide, and the negative margin of 4 on the right and bottom
        // makes it overhang the orb's corner.
        var badge = new Grid
        {
            Width = badgeSize,
            Height = badgeSize,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -size * 0.1, -size * 0.1),
        };
        // The background disc uses a fixed colour in the dark theme and the chrome surface
        // otherwise; its ring is the identity fill at alpha 0x99.
        badge.Children.Add(new Ellipse
        {
            Fill = SettingsChrome.Theme == ElementTheme.Dark
                ? new SolidColorBrush(Colour.Argb(0xFF, 0x17, 0x13, 0x0F))
                : SettingsChrome.Surface,
            Stroke = new SolidColorBrush(Rgb(IdentityFill(palette), 0x99)),
            StrokeThickness = 0.75,
        });
        var tint = new SolidColorBrush(Rgb(IdentityText(palette)));
        // The icon is inset inside the disc: for size 40 it is 18.4 − 4.8 = 13.6. Badge precedence
        // is cached icon, then built-in symbol, then monogram.
        if (AdapterIcon(icon, badgeSize - size * 0.12) is { } mark)
            badge.Children.Add(mark);
        else if (BuiltInSymbol(descriptor.Id.RawValue) is { } symbol)
            badge.Children.Add(new FontIcon
            {
                Glyph = symbol,
                FontSize = size * 0.20,
                FontWeight = FontWeights.Bold,
                Foreground = tint,
            });
        else
            badge.Children.Add(new TextBlock
            {
                Text = descriptor.Glyph?.Monogram
                    ?? Veltaro.Render.ProviderMark.Monogram(descriptor.Id.RawValue),
                FontFamily = SettingsChrome.Code,
                FontSize = size * 0.22,
                FontWeight = FontWeights.Bold,
                Foreground = tint,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
        root.Children.Add(badge);
        // Raw view keeps this decorative mark out of the control and content automation views.
        AutomationProperties.SetAccessibilityView(root, AccessibilityView.Raw);
        return root;
    }

    /// <summary>
    /// Ids not listed yield null, which sends the badge to the monogram branch.
    /// </summary>
    static string? BuiltInSymbol(string agent) => agent switch
    {
        "claude-code" => "\uE756",
        "codex" => "\uE943",
        "antigravity" => "\uE945",
        _ => null,
    };

    // Palette text helpers, shared across the surface.
    static uint IdentityText(OrbPalette p) => TagColour(p, SessionActivity.WaitingPermission);
    static uint AttentionText(OrbPalette p) => TagColour(p, SessionActivity.WaitingPermission);
    /// <summary>
    /// Lookup order is the theme's chip-tag map for the activity, then Accent for the same
    /// activity, then 0xD9A441 when both miss.
    /// </summary>
    static uint TagColour(OrbPalette p, SessionActivity activity) =>
        (SettingsChrome.Theme == ElementTheme.Dark ? p.ChipTagDark : p.ChipTagLight)
            .GetValueOrDefault(activity, p.Accent.GetValueOrDefault(activity, 0xD9A441u));
    /// <summary>
    /// Unlike the text colours, the fill reads Accent directly and ignores the chip-tag maps.
    /// </summary>
    static uint IdentityFill(OrbPalette p) => p.Accent.GetValueOrDefault(SessionActivity.WaitingPermission, 0xD9A441u);

    /// <summary>
    /// Unpacks 0xRRGGBB. For example, 0xD9A441 gives R 0xD9, G 0xA4, B 0x41. The byte casts keep
    /// only the low 8 bits of each shift, so bits above 24 are ignored.
    /// </summary>
    static Windows.UI.Color Rgb(uint rgb, byte alpha = 0xFF) =>
        Colour.Argb(alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>A state pill: the word in <see cref="SettingsChrome.Code"/>, semi-bold,
    /// tinted with the given colour on a 16px capsule.</summary>
    static FrameworkElement StatusPill(string word, uint colour, bool strong)
    {
        // Strong pills get a faint fill (0x24 dark, 0x1F light) and a 0x66 border; other pills
        // have a transparent fill and a 0x4D border.
        var dark = SettingsChrome.Theme == ElementTheme.Dark;
        return new Border
        {
            Height = 16,
            Padding = new Thickness(6, 0, 6, 0),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Rgb(colour, strong
                ? (byte)(dark ? 0x24 : 0x1F)
                : (byte)0x00)),
            BorderBrush = new SolidColorBrush(Rgb(colour, (byte)(strong ? 0x66 : 0x4D))),
            BorderThickness = new Thickness(0.5),
            Child = new TextBlock
            {
                Text = word,
                FontFamily = SettingsChrome.Code,
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Rgb(colour)),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
            },
        };
    }

    // The surface's own faint / dim faces.
    static uint Faint => SettingsChrome.Theme == ElementTheme.Dark ? 0x6B6055u : 0x9A8E81u;
    static uint Dim => SettingsChrome.Theme == ElementTheme.Dark ? 0x9C8F80u : 0x6A5F53u;

    static IntegrationStatus HookStatus(string id) => InstalledHooks.Status(id);

    static bool HooksInstalled(string id) => InstalledHooks.IsInstalled(id);

    /// <summary>
    /// Re-reads the resolved prefs through policy on every call and returns null when no hue is
    /// stored for the id.
    /// </summary>
    double? AgentUserHue(string macId) =>
        AdapterApiSettings.Read(EnterprisePolicy.DisplayValue, deps.Prefs.Resolved()).Hues.TryGetValue(macId, out var h)
            ? h
            : null;

    /// <summary>
    /// A missing or non-array "disabledAgents" means every agent is enabled. Only string entries
    /// are compared, against the MacAgentId form of the id.
    /// </summary>
    bool AgentEnabled(string id) =>
        deps.Prefs.Get("disabledAgents") is not JsonArray disabled
        || !disabled.OfType<JsonValue>().Any(n => n.TryGetValue<string>(out var s) && s == MacAgentId(id));

    void SetAgentEnabled(string id, bool enabled)
    {
        // Non-string entries are dropped here, so writing the list back also removes them.
        var disabled = deps.Prefs.Get("disabledAgents") is JsonArray a
            ? a.OfType<JsonValue>().Where(n => n.TryGetValue<string>(out _)).Select(n => (string)n!)
            : [];
        // The set removes duplicates, so disabling twice stores the id once, and enabling an id
        // that is not there does nothing.
        var set = new HashSet<string>(disabled, StringComparer.Ordinal);
        if (enabled) set.Remove(MacAgentId(id)); else set.Add(MacAgentId(id));
        // The upgrade coordinator is reset with the raw id, not the MacAgentId stored in the list.
        if (!enabled) hookUpgradeCoordinator.ResetTried(id);
        var json = new JsonArray();
        // Ordinal sorting makes the stored array the same whatever order agents were toggled in.
        foreach (var s in set.Order(StringComparer.Ordinal)) json.Add(s);
        deps.Prefs.Set("disabledAgents", json);
    }
}

/*
 * Supplies the settings window's shared theme brushes, fonts and styled-control factories, plus
 * pure helpers that read effective setting values, phrase the trial day and pre-fill an adapter
 * issue report. The brushes in SettingsChrome are shared mutable state: the factories hand the
 * same brush instances to every control they build, and Apply recolours those instances, so Apply
 * should run before the first window is shown. Setting reads go from Reader to Takeover or Value,
 * then through StoreKey to the stored key and Convert to a display form. TrialCardModel and
 * AdapterIssueReport are independent string builders.
 */
using Veltaro.Host;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using WinPoint = Windows.Foundation.Point;
using WinRect = Windows.Foundation.Rect;
using WinSize = Windows.Foundation.Size;
using System.Numerics;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace Veltaro.App;

/// Settings chrome: the shared brushes, faces and controls of the settings
/// window. PaintTitleBar restyles the native titlebar to match — caption
/// buttons and all, never heights.
internal static class SettingsChrome
{
    /// Colours are updated in place on the SolidColorBrush instances — every
    /// element holds a reference to its brush, so the whole window repaints
    /// without rebuilding the tree (which would reset the deeply nested
    /// scroll position on every theme change).
    public static readonly SolidColorBrush Bg = new(), Surface = new(), Well = new(),
        Sidebar = new(), Hairline = new(), HairlineStrong = new(), Text = new(), Text2 = new(),
        Accent = new(), AccentText = new(), SelectedFill = new(), Terra = new(),
        Green = new(), ControlFill = new(), Oxblood = new(), PrimaryInk = new(), Clear = new();
    /// <summary>
    /// Only ever Light or Dark, because Apply folds every other requested theme into Dark.
    /// </summary>
    public static ElementTheme Theme { get; private set; } = ElementTheme.Dark;
    /// <summary>
    /// Raised only when the resolved theme actually changes, not on every Apply call.
    /// </summary>
    public static event Action? ThemeChanged;

    public static void Apply(ElementTheme theme)
    {
        // The old theme is captured first so the change check at the end compares against the
        // value from before this call.
        var previous = Theme;
        // Any value other than Light, ElementTheme.Default included, resolves to Dark.
        Theme = theme == ElementTheme.Light ? ElementTheme.Light : ElementTheme.Dark;
        bool dark = Theme == ElementTheme.Dark;
        // Every brush is rewritten on each call, even when the theme is unchanged, so a repeated
        // Apply also restores any brush colour altered elsewhere.
        Bg.Color = dark ? C(0x10, 0x0D, 0x0B) : C(0xF5, 0xF1, 0xEB);
        Surface.Color = dark ? C(0x17, 0x13, 0x0F) : C(0xFF, 0xFD, 0xF9);
        Well.Color = dark ? C(0x0B, 0x09, 0x08) : C(0xEC, 0xE5, 0xDB);
        Sidebar.Color = dark ? C(0x0B, 0x09, 0x08) : C(0xEE, 0xE8, 0xDF);
        Hairline.Color = dark ? C(0x2A, 0x24, 0x20) : C(0xE0, 0xD7, 0xCB);
        HairlineStrong.Color = dark ? C(0x3A, 0x32, 0x2B) : C(0xCF, 0xC3, 0xB4);
        Text.Color = dark ? C(0xF2, 0xE8, 0xDC) : C(0x1F, 0x19, 0x13);
        Text2.Color = dark ? C(0xB9, 0xAA, 0x94) : C(0x4F, 0x44, 0x39);
        // Accent and PrimaryInk keep one colour in both themes, so primary buttons look the same
        // in light and dark.
        Accent.Color = C(0xD9, 0xA4, 0x41);
        AccentText.Color = dark ? C(0xD9, 0xA4, 0x41) : C(0x9A, 0x6B, 0x17);
        SelectedFill.Color = dark ? C(0x24, 0x1F, 0x1A) : C(0xE6, 0xDD, 0xD0);
        Terra.Color = dark ? C(0xE0, 0x70, 0x3F) : C(0xB8, 0x4F, 0x22);
        Green.Color = dark ? C(0x8F, 0xC9, 0x7A) : C(0x3F, 0x7D, 0x2C);
        ControlFill.Color = dark ? C(0x1D, 0x18, 0x13) : C(0xFF, 0xFD, 0xF9);
        Oxblood.Color = dark ? C(0xD0, 0x46, 0x3A) : C(0xB3, 0x34, 0x2A);
        PrimaryInk.Color = C(0x1A, 0x12, 0x08);
        // Fully transparent black, used wherever a state must draw no fill or border.
        Clear.Color = Windows.UI.Color.FromArgb(0, 0, 0, 0);
        if (previous != Theme) ThemeChanged?.Invoke();
    }

    /// The shipped variable fonts are the face, named by family. The family
    /// fallback is the Windows system face already installed locally.
    public static readonly FontFamily Flex = Face("GoogleSansFlex-Variable.ttf", "Google Sans Flex", "Segoe UI Variable Text");
    public static readonly FontFamily Code = Face("GoogleSansCode-Variable.ttf", "Google Sans Code", "Consolas");
    static Windows.UI.Color C(byte r, byte g, byte b) => Windows.UI.Color.FromArgb(255, r, g, b);
    /// <summary>
    /// Uses the bundled font only when the file exists under Fonts beside the executable, addressed
    /// as an ms-appx URI with the family after '#'; otherwise it falls back to the named system
    /// family.
    /// </summary>
    static FontFamily Face(string file, string family, string fallback) =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, "Fonts", file))
            ? new FontFamily("ms-appx:///Fonts/" + file + "#" + family)
            : new FontFamily(fallback);

    /// Repaint the native titlebar's drawn state. Draw only — heights and
    /// caption-button geometry stay the platform's.
    public static void PaintTitleBar(AppWindowTitleBar bar)
    {
        // Copies the brushes' current Color values rather than the brushes themselves, so the
        // titlebar follows a later Apply only if this is called again.
        bar.BackgroundColor = bar.InactiveBackgroundColor =
            bar.ButtonBackgroundColor = bar.ButtonInactiveBackgroundColor = Sidebar.Color;
        bar.ForegroundColor = bar.ButtonForegroundColor = Text.Color;
        bar.InactiveForegroundColor = bar.ButtonInactiveForegroundColor = Text2.Color;
        bar.ButtonHoverBackgroundColor = SelectedFill.Color;
        bar.ButtonHoverForegroundColor = Text.Color;
    }

    public static TextBlock Heading(string title) => new()
    {
        Text = title, FontFamily = Flex, FontSize = 13, FontWeight = FontWeights.SemiBold,
        Foreground = Text2, Margin = new(2, 14, 0, 2)
    };

    public static TextBlock Title(string text, double size = 15) => new()
    {
        Text = text, FontFamily = Flex, FontSize = size, FontWeight = FontWeights.Medium,
        Foreground = SettingsChrome.Text, TextWrapping = TextWrapping.Wrap
    };

    public static TextBlock Caption(string text) => new()
    {
        Text = text, FontFamily = Flex, FontSize = 13, Foreground = Text2,
        TextWrapping = TextWrapping.Wrap
    };

    public enum ButtonSize { Large, Small }

    /// <summary>
    /// A convenience wrapper that builds the button and then delegates all styling to StyleButton.
    /// </summary>
    public static Button Button(string text, ButtonSize size = ButtonSize.Large,
        bool primary = false, bool destructive = false)
    {
        var button = new Button { Content = text };
        StyleButton(button, size, primary, destructive);
        return button;
    }

    /// Tokenized button: fixed height with design-token brushes across all
    /// four states, dimmed while disabled.
    public static void StyleButton(Button button, ButtonSize size = ButtonSize.Large,
        bool primary = false, bool destructive = false)
    {
        // Large buttons are 40 high with radius 10 and font 14; small ones are 30 high with radius
        // 8 and font 13.
        bool large = size == ButtonSize.Large;
        button.Height = large ? 40 : 30;
        button.MinHeight = 0;
        button.CornerRadius = new(large ? 10 : 8);
        // Horizontal padding is 20 for a large primary button, 16 for a large secondary one and 12
        // for any small one, with no vertical padding because the height is fixed.
        button.Padding = new(large ? (primary ? 20 : 16) : 12, 0, large ? (primary ? 20 : 16) : 12, 0);
        button.VerticalContentAlignment = VerticalAlignment.Center;
        button.FontFamily = Flex;
        button.FontSize = large ? 14 : 13;
        button.FontWeight = primary ? FontWeights.Bold : FontWeights.Medium;
        button.BorderThickness = new(primary ? 0 : 1);
        var fill = primary ? SettingsChrome.Accent : ControlFill;
        // Primary takes precedence over destructive, so a button that is both uses PrimaryInk
        // rather than Oxblood.
        var ink = primary ? PrimaryInk : destructive ? Oxblood : SettingsChrome.Text;
        void A(string name, Microsoft.UI.Xaml.Media.Brush b) => button.Resources[name] = b;
        // The empty suffix yields the base resource keys, so one loop overrides the normal, hover,
        // pressed and disabled brushes.
        foreach (var state in new[] { "", "PointerOver", "Pressed", "Disabled" })
        {
            // Only non-primary buttons change fill on hover; pressed and disabled keep the base
            // fill, so disabled looks are carried by opacity alone.
            A("ButtonBackground" + state, state == "PointerOver" && !primary ? SelectedFill : fill);
            A("ButtonForeground" + state, ink);
            A("ButtonBorderBrush" + state, primary ? Clear : HairlineStrong);
        }
        button.Background = fill;
        button.Foreground = ink;
        button.BorderBrush = primary ? Clear : HairlineStrong;
        // Opacity follows IsEnabled at creation, on load and on every later change, giving 0.45
        // while disabled.
        button.IsEnabledChanged += (_, _) =>
            button.Opacity = button.IsEnabled ? 1 : 0.45;
        button.Loaded += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.45;
        button.Opacity = button.IsEnabled ? 1 : 0.45;
    }

    public static StackPanel Disclosure(string title, UIElement content, bool expanded = false)
    {
        // The chevron starts pointing right and is rotated to point down when open.
        var chevron = new FontIcon { Glyph = "\uE76C", FontSize = 10, Foreground = Text, VerticalAlignment = VerticalAlignment.Center };
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.Children.Add(chevron);
        heading.Children.Add(new TextBlock
        {
            Text = title, FontFamily = Flex, FontSize = 14,
            Foreground = Text, VerticalAlignment = VerticalAlignment.Center
        });
        // A borderless, transparent button makes the whole heading row clickable while drawing
        // only the chevron and title.
        var toggle = new Button
        {
            Content = heading, Padding = new(0, 4, 0, 4), MinHeight = 0,
            BorderThickness = new(0), Background = Clear,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        foreach (var state in new[] { "", "PointerOver", "Pressed" })
        {
            toggle.Resources["ButtonBackground" + state] = Clear;
            toggle.Resources["ButtonBorderBrush" + state] = Clear;
        }
        var panel = new StackPanel { Spacing = 0 };
        panel.Children.Add(toggle);
        panel.Children.Add(content);
        // Open state lives in this closure, so each Disclosure call has its own independent toggle
        // state.
        bool isOpen = expanded;
        void Render(bool open)
        {
            content.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            chevron.Rotation = open ? 90 : 0;
            // A pivot of (5, 5), half the icon's font size of 10, turns the chevron about its
            // centre instead of its top-left corner.
            chevron.CenterPoint = new Vector3(5, 5, 0);
            AutomationProperties.SetName(toggle, title + (open ? ", expanded" : ", collapsed"));
        }
        // Each click flips the captured state and re-renders content visibility, chevron angle and
        // accessible name together.
        toggle.Click += (_, _) => { isOpen = !isOpen; Render(isOpen); };
        Render(isOpen);
        return panel;
    }

    /// Inline segmented control: one rounded well, the selected option in a
    /// raised pill, 13 semibold.
    public sealed class Segmented
    {
        public Border View { get; }
        /// <summary>
        /// Stays -1 until Select is called; the constructor leaves every option unchecked.
        /// </summary>
        public int SelectedIndex { get; private set; } = -1;
        public event Action<int>? Selected;
        readonly List<ToggleButton> buttons = new();

        public Segmented(IReadOnlyList<string> titles)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            for (int i = 0; i < titles.Count; i++)
            {
                // A per-iteration copy, so each click handler keeps its own option's index instead
                // of the loop variable's final value.
                int index = i;
                var option = new ToggleButton
                {
                    Content = titles[i], FontFamily = Flex, FontSize = 13,
                    Padding = new(12, 5, 12, 6), MinHeight = 0,
                    BorderThickness = new(0), CornerRadius = new(5),
                    Foreground = Text2, Background = new SolidColorBrush(Colors.Transparent)
                };
                foreach (var state in new[] { "ToggleButtonBackgroundChecked",
                    "ToggleButtonBackgroundCheckedPointerOver", "ToggleButtonBackgroundCheckedPressed" })
                    option.Resources[state] = SelectedFill;
                foreach (var state in new[] { "ToggleButtonForegroundChecked",
                    "ToggleButtonForegroundCheckedPointerOver", "ToggleButtonForegroundCheckedPressed" })
                    option.Resources[state] = Text;
                option.Resources["ToggleButtonBackgroundPointerOver"] = new SolidColorBrush(Colors.Transparent);
                // Select runs before Selected fires, so handlers already see the new
                // SelectedIndex. Clicking the current option fires Selected again and keeps it
                // checked, undoing the ToggleButton's own untoggle.
                option.Click += (_, _) => { Select(index); Selected?.Invoke(index); };
                buttons.Add(option);
                row.Children.Add(option);
            }
            View = new Border
            {
                Child = row, Background = SettingsChrome.Well,
                BorderBrush = Hairline, BorderThickness = new(1), CornerRadius = new(7),
                Padding = new(3), VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
        }

        /// <summary>
        /// Checks only the option at index and bolds it; an out-of-range index unchecks every
        /// option yet is still stored. Calling this directly does not raise Selected.
        /// </summary>
        public void Select(int index)
        {
            SelectedIndex = index;
            for (int i = 0; i < buttons.Count; i++)
            {
                buttons[i].IsChecked = i == index;
                buttons[i].FontWeight = i == index ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }
    }
}

/// Settings reader over the shared settings document. Locked policy values
/// ride on top, the onboarding rule derives the takeover default, and the
/// persisted keys translate to the platform's forms: booleans become 1/0,
/// brightness/orbBrightness fractions become 0–100 percentages, other
/// numbers round to integers.
public static class SettingsDisplay
{
    /// The effective knob: locked policy value first, else the store value,
    /// else null (the caller's fallback).
    public static object? Value(Func<string, object?> policy,
        IReadOnlyDictionary<string, System.Text.Json.Nodes.JsonNode?> settings, string name)
        => policy(name) ?? (settings.TryGetValue(StoreKey(name), out var node) ? Convert(name, node!) : null);

    /// The shell's one reader handle: locked policy wins, the onboarding rule
    /// derives the takeover default (autoTakeOverOnLaunch overrides).
    public static Func<string, object?> Reader(Func<string, object?> policy,
        Func<IReadOnlyDictionary<string, System.Text.Json.Nodes.JsonNode?>> settings,
        Func<bool?>? takeover = null)
        => name => name == "autoTakeOverOnLaunch"
            ? Takeover(policy, settings(), takeover?.Invoke())
            : Value(policy, settings(), name);

    /// Takeover state as 1/0: an explicit wish wins, otherwise the onboarding
    /// rule decides from the stored or locked values.
    public static int Takeover(Func<string, object?> policy,
        IReadOnlyDictionary<string, System.Text.Json.Nodes.JsonNode?> settings,
        bool? explicitWish)
    {
        // A supplied wish is final, and neither stored nor locked values are consulted.
        if (explicitWish is { } wish) return wish ? 1 : 0;
        // Through Value this is the locked value if any, else the stored one, so a stored 0 counts
        // here as well.
        var locked = Value(policy, settings, "autoTakeOverOnLaunch");
        // Auto-takeover is assumed on unless the value converts to exactly 0; missing, string or
        // non-integer values all leave it on.
        bool auto = !(locked is int lockedAuto && lockedAuto == 0);
        // Onboarding counts as done only for a converted 1, which a stored JSON true yields.
        bool onboarded = Value(policy, settings, "onboardingDone") is int done && done == 1;
        return OnboardingGate.InitialTakeover(auto, onboarded) ? 1 : 0;
    }

    /// <summary>
    /// Maps shell-facing names to keys in the settings document; most pass through unchanged, some
    /// gain a prefix or are renamed, and unmapped names give the empty key.
    /// </summary>
    public static string StoreKey(string name) => name switch
    {
        "autoTakeOverOnLaunch" => "autoTakeOverOnLaunch",
        "onboardingDone" => "veltaro.app.onboardingDone",
        "popoverLayout" => "veltaro.app.popoverLayout",
        "popoverTileStyle" => "veltaro.app.popoverTileStyle",
        "showBackgroundSessions" => "showBackgroundSessions",
        "codexApprovalEndpoint" => "codexApprovalEndpoint",
        "disabledAgents" => "disabledAgents",
        "recencyMinutes" => "recencyMinutes",
        "lockedMode" => "lockedMode",
        "idleDimMinutes" => "idleDimMinutes",
        "targetFPS" => "targetFPS",
        "brightness" => "brightness",
        "oneAlarmColour" => "oneAlarmColour",
        "keyGlyphs" => "keyGlyphs",
        "providerAppIcons" => "providerAppIcons",
        "emptyKeyURL" => "emptyKeyURL",
        "trayWaitingDot" => "veltaro.app.menuBarWaitingDot",
        "trayWaitingCount" => "veltaro.app.menuBarWaitingCount",
        "toggleHotKey" => "veltaro.app.toggleHotKey",
        "menuHotKey" => "veltaro.app.menuHotKey",
        "pressAction" => "veltaro.app.pressAction",
        "handoverOnSleep" => "veltaro.app.handoverOnSleep",
        "topicPreferences" => "veltaro.app.topicPreferences",
        "holdAction" => "veltaro.app.holdAction",
        "keyActionsEnabled" => "keyActionsEnabled",
        "textSpeed" => "textSpeed",
        "orbBrightness" => "veltaro.app.orbBrightness",
        "keypadTheme" => "keypadTheme",
        "agentKeypadThemes" => "agentKeypadThemes",
        _ => "",
    };

    /// <summary>
    /// A JSON null reaches here as a null node, matches none of the branches and yields null.
    /// </summary>
    static object? Convert(string name, System.Text.Json.Nodes.JsonNode value)
    {
        // Every path in this loop body returns, so it runs at most once and acts as a type test
        // for scalar values.
        while (value is System.Text.Json.Nodes.JsonValue v)
        {
            // Booleans are tried first and become 1 or 0, matching the integer checks in Takeover.
            if (v.TryGetValue<bool>(out var flag)) return flag ? 1 : 0;
            // A string is returned as is, even for brightness, so the percentage conversion
            // applies only to numbers.
            if (v.TryGetValue<string>(out var text)) return text;
            // Fractions are scaled to whole percentages and clamped: 0.734 gives 73, and 1.2 gives
            // 120, clamped to 100.
            if (name is "brightness" or "orbBrightness" && SettingsFile.Json.Number(v) is { } fraction)
                return (int)Math.Clamp(Math.Round(fraction * 100), 0, 100);
            // Other numbers round with Math.Round's default banker's rounding, so 2.5 gives 2 and
            // 3.5 gives 4, and are clamped to the int range before the cast.
            if (SettingsFile.Json.Number(v) is { } number)
                return (int)Math.Clamp(Math.Round(number), int.MinValue, int.MaxValue);
            return null;
        }
        // Arrays keep only their string elements, in order, so ["a", 3, "b"] becomes ["a", "b"];
        // an array with no strings gives an empty array.
        if (value is System.Text.Json.Nodes.JsonArray a)
            return a.Where(n => n is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out _)).Select(n => (string)n!).ToArray();
        // Objects convert only for agentKeypadThemes, keeping string-valued entries with ordinal,
        // case-sensitive keys; any other object gives null.
        if (value is System.Text.Json.Nodes.JsonObject o && name == "agentKeypadThemes")
            return o.Where(pair => pair.Value is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out _))
                .ToDictionary(pair => pair.Key, pair => (string)pair.Value!, StringComparer.Ordinal);
        return null;
    }
}

/// Day-of-trial copy from the entitlement's days-left countdown, clamped so
/// the card never shows a day outside the trial.
public static class TrialCardModel
{
    /// The day (1-based, clamped) the card describes.
    public static int Day(int daysLeft, int trialDays)
        => Math.Clamp(trialDays - daysLeft + 1, 1, trialDays);

    /// <summary>
    /// With trialDays 14, a days-left count of 14 gives day 1 and 0 gives 15, clamped to day 14.
    /// trialDays must be at least 1, because Math.Clamp throws when its minimum exceeds its
    /// maximum.
    /// </summary>
    public static string DayLine(int daysLeft, int trialDays)
        => $"day {Day(daysLeft, trialDays)} of {trialDays}";
}

/// The diagnostics pre-fill: an adapter status that reports a failure
/// carries exactly what it says happened, so the reporter starts from it
/// rather than from blank.
public static class AdapterIssueReport
{
    public static string Message(string name, string version, string status, string lastHookError)
    {
        var lines = new List<string>
        {
            $"Adapter: {name}",
            $"Adapter version: {version}",
            $"Integration: {status}",
        };
        // An empty or whitespace-only hook error is left out entirely rather than printed as a
        // blank field.
        if (!string.IsNullOrWhiteSpace(lastHookError)) lines.Add($"Last hook error: {lastHookError}");
        // Lines are joined with bare newlines, and the text ends with a blank line and an open
        // prompt so the reporter types straight after it.
        return string.Join("\n", lines) + "\n\nWhat happened:\n";
    }
}

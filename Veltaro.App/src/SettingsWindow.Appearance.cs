/*
 * Builds the Appearance and Agents tabs of the settings window and keeps their controls in step
 * with the stored preferences. AppearanceTab creates the controls and keeps them in fields. Their
 * change handlers write preferences, either directly or through models such as ColourKeys. Several
 * handlers then call RefreshAppearance, which reads every preference back into the controls. While
 * it assigns values, RefreshAppearance raises the switching flags that the key-style, colour-mode,
 * state-colour and alarm handlers check, so those assignments are not written back. It null-checks
 * each control field, so it can run before the tab exists.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Veltaro.Sessions;
using SkiaSharp;
using Color = Windows.UI.Color;

namespace Veltaro.App;

internal sealed partial class SettingsWindow
{
    private FrameworkElement AppearanceTab()
    {
        // The options array is captured once here, so the segment indices and the index check in
        // the Selected handler both refer to the same order.
        var styleOptions = KeypadThemeSettings.Options;
        keyStyleSegments = new SettingsChrome.Segmented(
            [.. styleOptions.Select(KeypadThemes.Title)]);
        AutomationProperties.SetName(keyStyleSegments.View, "Key style");
        // FindIndex returns -1 when the resolved stored theme is not among the options. Math.Max
        // turns that into 0, so the first style is selected rather than nothing.
        keyStyleSegments.Select(Math.Max(0, Array.FindIndex(
            styleOptions, t => t == KeypadThemeSettings.Resolve(deps.Prefs.GetString("keypadTheme")))));
        keyStyleSegments.Selected += index =>
        {
            // This skips selections raised while RefreshAppearance re-selects the stored style. It
            // also skips any index outside the options, so styleOptions[index] cannot throw.
            if (switchingKeyStyle || index < 0 || index >= styleOptions.Length) return;
            deps.Prefs.Set("keypadTheme", JsonValue.Create(KeypadThemeSettings.Store(styleOptions[index])));
        };

        var themeGroup = new StackPanel { Spacing = 10 };
        themeGroup.Children.Add(Section("Theme"));
        themeGroup.Children.Add(Card(Row("Key style",
            "Frosted shows a glowing orb on each key. The others show a small character that changes with each session's state.",
            keyStyleSegments.View)));

        var page = new StackPanel { Spacing = 14 };
        page.Children.Add(themeGroup);

        // ---- States legend: every state, with its motion -------------------
        var legend = new Grid { ColumnSpacing = 16, RowSpacing = 14 };
        // The legend is a fixed 3-column by 4-row grid, giving room for the 12 cells the loop
        // below allows.
        for (var c = 0; c < 3; c++)
            legend.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var r = 0; r < 4; r++)
            legend.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // States beyond the twelfth are not shown. The cell position comes from the index: state 7
        // goes to row 7 / 3 = 2 and column 7 % 3 = 1.
        for (var i = 0; i < AppearanceCopy.LegendStates.Length && i < 12; i++)
        {
            var state = AppearanceCopy.LegendStates[i];
            var cell = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            var halo = new Border { Width = 46, Height = 46, VerticalAlignment = VerticalAlignment.Center };
            // Each halo starts empty and is kept by state. RefreshAppearance later fills it with
            // an orb drawn for the current legend colours.
            legendOrbs[state] = halo;
            cell.Children.Add(halo);
            var text = new StackPanel { Spacing = 2 };
            text.Children.Add(new TextBlock { Text = AppearanceCopy.Label(state), FontSize = 12, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock
            {
                Text = AppearanceCopy.Motion(state), FontSize = 11,
                Foreground = gray, FontFamily = new FontFamily("Consolas"),
            });
            cell.Children.Add(text);
            Grid.SetRow(cell, i / 3);
            Grid.SetColumn(cell, i % 3);
            legend.Children.Add(cell);
        }
        var statesGroup = new StackPanel { Spacing = 10 };
        statesGroup.Children.Add(Section("States", "as the keys light up"));
        statesGroup.Children.Add(Card(legend));
        page.Children.Add(statesGroup);

        // ---- Brightness and motion -----------------------------------------
        brightnessSlider = new Slider { Minimum = 0.3, Maximum = 1, StepFrequency = 0.05, Width = 150, HorizontalAlignment = HorizontalAlignment.Right };
        var trackFill = new SolidColorBrush(Colour.Argb(255, 226, 223, 218));
        // The suffixes "", "PointerOver" and "Pressed" form the resource keys for the normal,
        // hover and pressed states, for example SliderTrackFillPointerOver. The override therefore
        // holds in every pointer state.
        foreach (var state in new[] { "", "PointerOver", "Pressed" })
        {
            // The track and its value portion get the same hairline brush, so the part left of the
            // thumb is not highlighted.
            brightnessSlider.Resources["SliderTrackFill" + state] = SettingsChrome.HairlineStrong;
            brightnessSlider.Resources["SliderTrackValueFill" + state] = SettingsChrome.HairlineStrong;
            brightnessSlider.Resources["SliderThumbBackground" + state] = trackFill;
        }
        brightnessSlider.Resources["SliderThumbBorderBrush"] = SettingsChrome.HairlineStrong;
        brightnessPercent = Note("");
        brightnessPercent.FontFamily = SettingsChrome.Code;
        brightnessPercent.FontSize = 12;
        brightnessPercent.Width = 76;
        brightnessPercent.TextAlignment = TextAlignment.Right;
        brightnessPercent.VerticalAlignment = VerticalAlignment.Center;
        // The model owns reading and writing the brightness preference. The slider only forwards
        // its value to it.
        brightness = new BrightnessSliderModel(deps.Prefs);
        brightnessSlider.ValueChanged += (_, _) =>
        {
            brightness.SliderChanged(brightnessSlider.Value);
            // F0 rounds the percentage to a whole number: a value of 0.65 gives 65%.
            brightnessPercent.Text = $"{brightnessSlider.Value * 100:F0}%";
        };
        FrameworkElement brightnessControl = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { brightnessSlider, brightnessPercent },
        };

        var otherGroup = new StackPanel { Spacing = 10 };
        otherGroup.Children.Add(Section("Brightness and motion"));
        var motionWording = HintRow("\uE805",
            "Veltaro's windows follow Animation effects in Settings › Accessibility › Visual effects. " +
            "Streamed text types out at 18 characters per second.");
        otherGroup.Children.Add(Card(
            Row("Keypad brightness", "Sets the keypad's LCD backlight while Veltaro drives it. The orbs stay at full intensity. When Veltaro releases the keypad, its previous brightness returns.", brightnessControl),
            motionWording
        ));
        page.Children.Add(otherGroup);

        // ---- Agents on the keys: colour mode, the per-state colours, and how
        // agents are shown on the keys. -----------------------------------------
        colourModeSegments = new SettingsChrome.Segmented(["Agent", "State"]);
        AutomationProperties.SetName(colourModeSegments.View, "Colour keys by");
        colourModeSegments.Selected += index =>
        {
            // This ignores the selection RefreshAppearance makes when it re-selects the stored
            // mode.
            if (switchingColourMode) return;
            // Segment 0 is Agent and segment 1 is State, matching the labels passed to the
            // Segmented control.
            ColourKeys.SetMode(index == 1 ? ColourKeysBy.State : ColourKeysBy.Agent);
            // The refresh is needed because the mode decides whether the state colour rows are
            // visible, and it can change the alarm and glyph-hint controls.
            RefreshAppearance();
        };

        oneAlarm = PlainSwitch("One alarm colour for all agents");
        oneAlarm.Toggled += (_, _) =>
        {
            // The switch is only written to preferences for user toggles, not while
            // RefreshAppearance sets IsOn.
            if (!switchingAlarm) deps.Prefs.Set("oneAlarmColour", JsonValue.Create(oneAlarm.IsOn));
        };
        oneAlarmCaption = Note("");
        oneAlarmRow = CaptionRow("One alarm colour for all agents", oneAlarmCaption, oneAlarm);

        // Each picker entry pairs a visible label with the value stored in preferences.
        glyphPicker = Picker(200, [("None", "none"), ("Initials", "initials"), ("App icons", "app-icons")]);
        glyphs = PrefsPickerModel.KeyGlyphs(deps.Prefs);
        glyphPicker.SelectionChanged += (_, _) =>
        {
            glyphs.Selected(glyphPicker.SelectedIndex);
            RefreshAppearance();
        };
        noneGlyphHint = Note("With Agent glyph on keys set to None, keys don't show which agent they belong to. Choose Initials or App icons.");
        noneGlyphHint.Margin = new Thickness(14, 0, 14, 14);

        var agentsGroup = new StackPanel { Spacing = 10 };
        agentsGroup.Children.Add(Section("Agents on the keys"));
        agentsGroup.Children.Add(Card(
            Row("Colour keys by", "Agent gives each agent its own colour. State gives every agent the same colour for each state; the agent glyph on each key shows which agent it is.", colourModeSegments.View),
            StateColourRows(),
            oneAlarmRow,
            Row("Agent glyph on keys", "Shows app icons, or an adapter's own icon, instead of two-letter badges on the keys, in the Veltaro menu and on phones.", glyphPicker),
            noneGlyphHint));
        page.Children.Add(agentsGroup);

        // ---- Veltaro menu ---------------------------------------------------
        layoutPicker = Picker(200, PopoverLayoutPreference.Choices.Select(c => (c.Label, c.Tag)).ToArray());
        AutomationProperties.SetName(layoutPicker, "Veltaro menu layout");
        // The tags are read back from the picker's Tag as a string array. The model can then map
        // each selected index to its tag and back.
        layoutPref = PrefsPickerModel.Choice(deps.Prefs, "veltaro.app.popoverLayout", (string[])layoutPicker.Tag);
        // Unlike the glyph picker, a layout change does not trigger a full appearance refresh.
        layoutPicker.SelectionChanged += (_, _) => layoutPref.Selected(layoutPicker.SelectedIndex);
        var veltaroMenuGroup = new StackPanel { Spacing = 10 };
        veltaroMenuGroup.Children.Add(Section("Veltaro menu"));
        veltaroMenuGroup.Children.Add(Card(
            Row("Veltaro menu layout", "Automatic uses a connected keypad, otherwise your paired phone’s orientation.", layoutPicker)));
        page.Children.Add(veltaroMenuGroup);

        return page;
    }

    /// <summary>Colour keys by state: one colour picker per state, opened from a swatch.
    /// Shown only in State mode.</summary>
    private FrameworkElement StateColourRows()
    {
        // The panel is kept in a field so RefreshAppearance can show it in State mode and collapse
        // it otherwise.
        var rows = new StackPanel { Spacing = 8, Margin = new Thickness(14, 0, 14, 14) };
        stateColourRows = rows;
        foreach (var row in ColourKeySettings.Rows)
        {
            // Alpha is disabled because only the red, green and blue channels are stored.
            var picker = new ColorPicker { Width = 300, IsAlphaEnabled = false };
            var swatch = new Button
            {
                Width = 32, Height = 20, MinHeight = 0, Padding = new Thickness(0),
                CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center,
                Flyout = new Flyout { Content = picker },
            };
            AutomationProperties.SetName(swatch, row.Accessibility);
            picker.ColorChanged += (_, args) =>
            {
                // This ignores the colour RefreshAppearance assigns to the picker.
                if (switchingStateColours) return;
                var c = args.NewColor;
                // The colour is packed as 0xRRGGBB. R=0x12, G=0x34, B=0x56 gives 0x123456.
                ColourKeys.SetColour(row.Key, ((uint)c.R << 16) | ((uint)c.G << 8) | c.B);
                RefreshAppearance();
            };
            // The pickers, swatches and hex labels are stored under the row key so
            // RefreshAppearance can update each row's controls from the stored colours.
            statePickers[row.Key] = picker;
            stateSwatches[row.Key] = swatch;

            var words = new StackPanel { Width = 290, Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(Body(row.Name));
            // The detail line is added only when the row has one.
            if (row.Detail is { } detail) words.Children.Add(Note(detail));
            var hex = Note("");
            hex.FontFamily = SettingsChrome.Code;
            hex.VerticalAlignment = VerticalAlignment.Center;
            stateHex[row.Key] = hex;
            rows.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 10,
                Children = { swatch, words, hex },
            });
        }
        rows.Children.Add(Note("Error always stays red."));
        resetStateColours = SettingsChrome.Button("Reset to default", SettingsChrome.ButtonSize.Small);
        resetStateColours.HorizontalAlignment = HorizontalAlignment.Left;
        resetStateColours.Click += (_, _) =>
        {
            // After the reset, the refresh repaints every swatch, picker and hex label with the
            // restored colours and updates whether this button stays enabled.
            ColourKeys.Reset();
            RefreshAppearance();
        };
        rows.Children.Add(resetStateColours);
        return rows;
    }

    private static Color OrbSampleColour(SessionActivity state, AdapterPaletteSpec spec)
    {
        var rgb = AppearanceCopy.LegendColour(state, spec);
        // This unpacks 0xRRGGBB. The byte casts keep only the low eight bits, so 0x123456 >> 8 =
        // 0x1234 becomes 0x34 for green.
        return Colour.Argb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>
    /// The model is created on first use and reused after that, so every caller shares the same
    /// instance.
    /// </summary>
    private ColourKeySettings ColourKeys => colourKeysModel ??= new ColourKeySettings(deps.Prefs);

    /// <summary>
    /// The orb renderer is created on first use with the window's dispatcher queue.
    /// </summary>
    private SettingsOrbs Orbs => orbStills ??= new SettingsOrbs(window.DispatcherQueue);

    /// <summary>Brings every appearance control back in line with the stored preferences.</summary>
    private void RefreshAppearance()
    {
        // The try/finally clears the flag even if selecting throws, so later user selections are
        // not ignored.
        switchingKeyStyle = true;
        try
        {
            keyStyleSegments?.Select(Math.Max(0, Array.FindIndex(
                KeypadThemeSettings.Options, t => t == KeypadThemeSettings.Resolve(deps.Prefs.GetString("keypadTheme")))));
        }
        finally
        {
            switchingKeyStyle = false;
        }

        if (brightnessSlider is { } slider && brightness is { } model)
        {
            // The model pushes the stored value into the slider through the callback and returns
            // it. The label is then set from that value, so it matches the model.
            var shown = model.Refresh(value => slider.Value = value);
            brightnessPercent.Text = $"{shown * 100:F0}%";
        }

        switchingColourMode = true;
        switchingStateColours = true;
        try
        {
            var colours = ColourKeys.Colours;
            // Index 1 is State and index 0 is Agent, the same mapping the Selected handler uses.
            colourModeSegments?.Select(ColourKeys.StateMode ? 1 : 0);
            if (stateColourRows is { } rows)
                rows.Visibility = ColourKeys.StateMode ? Visibility.Visible : Visibility.Collapsed;

            foreach (var row in ColourKeySettings.Rows)
            {
                // Each row takes its colour from the same snapshot, read once above, for the
                // picker, the swatch and the hex text.
                var rgb = colours[row.Key].Value;
                var colour = Colour.Argb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
                if (statePickers.TryGetValue(row.Key, out var picker)) picker.Color = colour;
                if (stateSwatches.TryGetValue(row.Key, out var swatch)) swatch.Background = new SolidColorBrush(colour);
                if (stateHex.TryGetValue(row.Key, out var hex)) hex.Text = StateColours.Format(rgb);
            }

            if (resetStateColours is { } reset) reset.IsEnabled = ColourKeys.ResetEnabled;
            if (oneAlarm is { } alarm)
            {
                alarm.IsEnabled = ColourKeys.OneAlarmEnabled;
                // Setting IsOn raises Toggled, so the flag stops the handler from writing the
                // value it just read back into preferences.
                switchingAlarm = true;
                try
                {
                    alarm.IsOn = deps.Prefs.GetBoolean("oneAlarmColour");
                }
                finally
                {
                    switchingAlarm = false;
                }
            }
            if (oneAlarmCaption is { } caption) caption.Text = ColourKeys.OneAlarmCaption;
            if (noneGlyphHint is { } hint)
                hint.Visibility = ColourKeys.GlyphHint == null ? Visibility.Collapsed : Visibility.Visible;

            if (glyphPicker is { } glyphBox)
                glyphs?.Refresh(index => glyphBox.SelectedIndex = index);
            if (layoutPicker is { } layoutBox)
                layoutPref?.Refresh(index => layoutBox.SelectedIndex = index);

            var spec = ColourKeys.LegendSpec;
            // The orbs are rebuilt only when the legend spec differs from the one last drawn, so
            // refreshes that change nothing reuse the existing orbs.
            if (legendShown is null || !legendShown.Equals(spec))
            {
                legendShown = spec;
                foreach (var (state, orb) in legendOrbs)
                    orb.Child = Orbs.Orb(AgentKind.ClaudeCode.RawValue, spec, state, 46);
            }
        }
        finally
        {
            // Both flags are cleared together in finally, so the mode and colour handlers work
            // again even after a failure above.
            switchingColourMode = false;
            switchingStateColours = false;
        }
    }

    /// <summary>Agents tab: the agent list on the left, and the selected agent's own
    /// settings on the right.</summary>
    private FrameworkElement AgentsTab()
    {
        var page = new Grid { ColumnSpacing = 16 };
        // The agent list has a fixed width of 268, and the detail pane takes all the remaining
        // width.
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(268) });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The list scrolls on its own rather than stretching the window.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = agentList };
        Grid.SetColumn(scroll, 0);
        // The list and the detail panes are existing fields and are only placed here, so building
        // the tab again would move the same elements.
        Grid.SetColumn(agentDetail, 1);
        page.Children.Add(scroll);
        page.Children.Add(agentDetail);
        return page;
    }

    /// <summary>A hint card: a title, a paragraph, and an optional footer line or
    /// action.</summary>
    private FrameworkElement Callout(string title, string text, string footer,
        (string Title, Action Handler)? button)
    {
        var stack = new StackPanel { Spacing = 6 };
        var heading = Body(title);
        heading.FontWeight = FontWeights.SemiBold;
        stack.Children.Add(heading);
        stack.Children.Add(Note(text));
        // An empty footer is skipped rather than adding a blank note.
        if (footer.Length > 0) stack.Children.Add(Note(footer));
        // The pattern matches only when a button tuple is given and takes its label and handler.
        if (button is (var label, var handler))
        {
            var b = SettingsChrome.Button(label, SettingsChrome.ButtonSize.Small);
            b.Click += (_, _) => handler();
            stack.Children.Add(b);
        }
        return Card(stack);
    }

    /// <summary>The id the macOS panel uses where Windows' agent has a different one.</summary>
    private static string MacAgentId(string id) => id == "claude" ? "claude-code" : id;
}

/*
 * Builds the Settings detail page for an agent registered through the Adapter API. The page has a
 * header, then either an access banner or a show-sessions switch, then live-session facts, colour
 * and key-style cards, registration notes and a privacy line. Each build clears agentDetail and
 * fills it again. Per-agent hue and keypad-theme choices are stored in preference objects keyed by
 * the agent's raw id. Every write calls RefreshAgents so the new value shows up.
 */
#nullable enable

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Veltaro.Host;
using Veltaro.Render;
using Veltaro.Sessions;

namespace Veltaro.App;

/// <summary>
/// Native Settings window: detail pages for the agents shown on the keypad.
/// </summary>
internal sealed partial class SettingsWindow
{
    private void BuildExternalAdapterDetail(ExternalAdapterInfo info, AgentSession[] sessions) {
        // Clearing first keeps repeated builds from stacking a second page under the first.
        agentDetail.Children.Clear();
        var title = Body(info.Descriptor.DisplayName);
        title.FontSize = 20;
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var icon = AdapterIcon(info.Icon?.Png56, 24);
        if (icon != null) header.Children.Add(icon);
        header.Children.Add(title);
        agentDetail.Children.Add(header);
        // Version "1.2" on an unregistered adapter gives "Adapter API · 1.2 · disconnected"; an
        // empty version adds no separator.
        agentDetail.Children.Add(Note("Adapter API" + (info.Descriptor.Version.Length > 0 ? " · " + info.Descriptor.Version : "") + (info.IsRegistered ? "" : " · disconnected")));

        // Only AwaitingUser gets the banner; its two buttons pass false or true to
        // AnswerAdapterApi.
        if (info.Access == ExternalAdapterAccess.AwaitingUser) {
            var allow = SettingsChrome.Button("Allow", SettingsChrome.ButtonSize.Large, false, false);
            var deny = SettingsChrome.Button("Deny", SettingsChrome.ButtonSize.Large, false, false);
            allow.Click += (_, _) => AnswerAdapterApi(info, true);
            deny.Click += (_, _) => AnswerAdapterApi(info, false);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Deny is added before Allow, so Allow sits at the right end of the row.
            buttons.Children.Add(deny);
            buttons.Children.Add(allow);
            var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(Body(info.Descriptor.DisplayName + " wants to show sessions"));
            text.Children.Add(Note("Registered through the Adapter API. Hidden until you allow it."));
            var hint = AgentDetailModel.AccessBannerHint(info.Icon != null, info.Descriptor.Palette);
            if (hint != null) text.Children.Add(Note(hint));
            var banner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            banner.Children.Add(AgentOrbMark(info, 28, info.Icon?.Png56, SessionActivity.WaitingPermission));
            banner.Children.Add(text);
            banner.Children.Add(buttons);
            agentDetail.Children.Add(Card(banner));
        } else {
            var toggle = PlainSwitch(info.Descriptor.DisplayName);
            var switching = true;
            // The switch is On only for Allowed; any other access state that reaches this branch
            // shows Off.
            toggle.IsOn = info.Access == ExternalAdapterAccess.Allowed;
            switching = false;
            // Flipping the switch passes its new position straight to AnswerAdapterApi.
            toggle.Toggled += (_, _) =>
            {
                if (switching) return;
                AnswerAdapterApi(info, toggle.IsOn);
            };
            agentDetail.Children.Add(Card(Row("Show its sessions", "Off: its sessions stay off the keypad and out of the menu.", toggle)));
        }

        // Counts only the sessions that IsAdapterSession ties to this adapter; exactly one takes
        // the singular wording.
        var live = sessions.Count(session => IsAdapterSession(session, info));
        var facts = new StackPanel { Spacing = 6 };
        facts.Children.Add(Body(live == 1 ? "1 live session" : $"{live} live sessions"));
        if (info.UrlSchemes.Count > 0) facts.Children.Add(Note("Opens links: " + string.Join(", ", info.UrlSchemes)));
        var homepage = info.Descriptor.Homepage;
        if (homepage != null) facts.Children.Add(Mono(homepage));
        agentDetail.Children.Add(Card(facts));

        agentDetail.Children.Add(BuildColourCard(info.Id.RawValue, info.Descriptor));
        agentDetail.Children.Add(BuildKeyStyleCard(info.Id.RawValue));

        // The override is null when the preferences hold no hue for this id, so the notes can tell
        // a stored hue from the descriptor default.
        double? overrideHue = AdapterApiSettings.Read(EnterprisePolicy.DisplayValue, deps.Prefs.Resolved())
            .Hues.TryGetValue(info.Id.RawValue, out var storedHue) ? storedHue : null;
        var notes = AgentDetailModel.ExternalRegistrationNotes(info.Warnings, info.Descriptor, overrideHue);
        if (notes.Count > 0) {
            var list = new StackPanel { Spacing = 7 };
            foreach (var note in notes) list.Children.Add(Note(note));
            agentDetail.Children.Add(Card(list));
        }
        agentDetail.Children.Add(Note(AgentDetailModel.PrivacyLine(info.Id.RawValue, info.Descriptor.DisplayName)));
        // agentsMessage is a shared element; because the panel was cleared, it is appended again
        // at the bottom.
        agentDetail.Children.Add(agentsMessage);
    }

    /// <summary>
    /// Dragging the ring raises HueChanged, which only updates the labels and swatches.
    /// HueCommitted wraps the hue, stores it under preferenceId and rebuilds through RefreshAgents.
    /// </summary>
    private FrameworkElement BuildColourCard(string preferenceId, AgentDescriptor descriptor) {
        var box = new StackPanel { Spacing = 9 };
        var defaults = descriptor.Palette;
        var defaultHue = defaults.BaseHue;
        double? overrideHue = AdapterApiSettings.Read(EnterprisePolicy.DisplayValue, deps.Prefs.Resolved())
            .Hues.TryGetValue(preferenceId, out var storedHue) ? storedHue : null;
        var model = AgentDetailModel.ColourCard(descriptor, overrideHue);
        // The palette spec reflects the stored override when there is one, so the ring opens at
        // the saved hue rather than the default.
        var resolved = descriptor.PaletteSpec(overrideHue);
        var currentBaseHue = HueRingModel.ResolvedBaseHue(resolved.BaseHue);
        var hueBox = new TextBox { MinWidth = 72, Text = AgentDetailModel.HueDegrees(currentBaseHue), IsReadOnly = true };
        var hueDefaultLabel = Note(AgentDetailModel.HueDefaultLabel(overrideHue == null, HueRingModel.ResolvedBaseHue(defaultHue)));
        var reset = SettingsChrome.Button(model.ResetTitle, SettingsChrome.ButtonSize.Small, false, false);
        // Reset is live only when an override exists; clicking it writes null for this id and
        // refreshes the agents.
        reset.IsEnabled = overrideHue != null;
        reset.Click += (_, _) => { deps.Prefs.Set("agentHues", AdapterApiSettings.With((deps.Prefs.Get("agentHues") as JsonObject), preferenceId, null)); RefreshAgents(); };
        var section = (Grid)Section("Colour", model.SectionTrailing);
        // This expects Section to return a Grid whose second child is a TextBlock; the cast throws
        // if that layout changes.
        var trailing = (TextBlock)section.Children[1];
        var caption = Note(model.Caption ?? "");
        var swatches = new List<(Rectangle Swatch, TextBlock Hex, TextBlock Word, TextBlock Where, SessionActivity Activity, StackPanel Panel)>();
        // The palette's per-state colours are keyed by activity name for the ring; the result is
        // null when the palette defines none.
        var stateHexes = defaults.States?.ToDictionary(kv => ExternalAdapterSource.ActivityName(kv.Key), kv => kv.Value);
        var ring = new HueRingControl(new AgentSpec(
            defaults.BaseHue, defaults.Chroma, defaults.Lightness,
            defaults.AnchorAttention, defaults.AttentionHue,
            stateHexes),
            currentBaseHue, HueRingModel.ResolvedBaseHue(defaultHue));
        // Changes made while dragging update the display only; nothing is saved until the hue is
        // committed.
        ring.HueChanged += value => { trailing.Text = AgentDetailModel.HueDegrees(value); hueBox.Text = AgentDetailModel.HueDegrees(value); refreshSwatches(); };
        // The value is normalised by HueRingModel.Wrap before it is stored, so the preference
        // holds the wrapped hue.
        ring.HueCommitted += value => { var clean = HueRingModel.Wrap(value); deps.Prefs.Set("agentHues", AdapterApiSettings.With((deps.Prefs.Get("agentHues") as JsonObject), preferenceId, clean)); RefreshAgents(); };
        var right = new StackPanel { Spacing = 9 };
        var hueRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        hueRow.Children.Add(hueBox);
        hueRow.Children.Add(hueDefaultLabel);
        right.Children.Add(hueRow);
        // Zip pairs the ColourSwatches entries with these five activities in order and stops at
        // the shorter sequence. If ColourSwatches has fewer entries, the later activities get no
        // swatch.
        foreach (var (entry, activity) in AgentDetailModel.ColourSwatches.Zip(new[] { SessionActivity.Thinking, SessionActivity.WaitingPermission, SessionActivity.Error, SessionActivity.Done, SessionActivity.Offline })) {
            var (word, where) = entry;
            var swatch = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var color = new Rectangle { Width = 22, Height = 12, RadiusX = 3, RadiusY = 3 };
            var title = Body(word);
            var hex = Mono("");
            var detail = Note(where ?? "");
            swatches.Add((color, hex, title, detail, activity, swatch));
            swatch.Children.Add(color); swatch.Children.Add(title); swatch.Children.Add(hex); swatch.Children.Add(detail);
            right.Children.Add(swatch);
        }
        right.Children.Add(reset);
        // Builds a spec from the ring's live hue plus the resolved chroma, lightness and attention
        // settings. It then recolours each swatch for its activity.
        void refreshSwatches() {
            var current = new AgentSpec(ring.Hue, resolved.Chroma, resolved.Lightness, resolved.AnchorAttention, resolved.AttentionHue);
            foreach (var (swatch, hex, word, where, activity, panel) in swatches) {
                var rgb = current.StateBaseRgb(activity);
                // An activity with no base RGB gets a transparent fill; HexColour receives the
                // same nullable value.
                swatch.Fill = rgb is { } colour ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, colour.R, colour.G, colour.B)) : new SolidColorBrush(Colors.Transparent);
                hex.Text = AgentDetailModel.HexColour(rgb);
                ToolTipService.SetToolTip(panel, where.Text);
            }
        }
        // The initial call fills the swatches before any hue change arrives.
        refreshSwatches();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        row.Children.Add(ring);
        row.Children.Add(right);
        box.Children.Add(row); box.Children.Add(caption); box.Children.Add(Note("346° to 76° is kept for errors; the ring skips it.")); box.Children.Add(Note("Near the tick at 210° the waiting colour changes side."));
        var card = new StackPanel { Spacing = 10 };
        card.Children.Add(section);
        card.Children.Add(Card(box));
        return card;
    }

    /// <summary>
    /// The picker's Tag holds the raw option values in item order. The handler indexes that array
    /// by the selected position.
    /// </summary>
    private FrameworkElement BuildKeyStyleCard(string preferenceId) {
        var style = Picker(200,
            AgentKeyStyleSettings.PickerOptions.Select(o => (o.Title, o.Raw)).ToArray());
        var stored = AgentKeyStyleSettings.Stored(deps.Prefs.Resolved(), preferenceId);
        // With no stored theme, "same-as-appearance" is selected.
        var current = stored is { } chosen ? KeypadThemes.Raw(chosen) : "same-as-appearance";
        style.SelectedIndex = PickIndex(style, current);
        style.SelectionChanged += (_, _) =>
        {
            // A negative index means nothing is selected, so no preference is written.
            if (style.SelectedIndex < 0) return;
            var raw = ((string[])style.Tag!)[style.SelectedIndex];
            // The "same-as-appearance" sentinel is stored as a null theme. Any other raw value is
            // parsed, and the result can also be null.
            var theme = raw == "same-as-appearance" ? null : KeypadThemes.TryParse(raw);
            deps.Prefs.Set("agentKeypadThemes",
                AgentKeyStyleSettings.With(deps.Prefs.Get("agentKeypadThemes") as JsonObject, preferenceId, theme));
            RefreshAgents();
        };

        var box = new StackPanel { Spacing = 10 };
        box.Children.Add(Section("Key style"));
        box.Children.Add(Card(Row("Style", "This agent's keys and tiles use this style. Same as Appearance follows Settings, Appearance.", style)));
        return box;
    }
}

/*
 * Builds the Sessions, Rendering and Keys sections of the settings window and keeps their controls
 * in step with stored preferences. Each picker's Tag is read as a string array of option values,
 * parallel to its items, so a selected index maps to a stored value. Topic choices are written
 * together as one encoded string under a single preference key and then re-read by RefreshTopics.
 * The recency, idle, press and locked controls go through PrefsPickerModel instead. The section
 * builders must run before the Refresh methods, which return early while their controls or models
 * are still null.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Veltaro.Sessions;

namespace Veltaro.App;

sealed partial class SettingsWindow
{
    // ---- Sessions & topics --------------------------------------------------

    private FrameworkElement KeypadSessionsSection()
    {
        groupByPicker = Picker(200, ("None", "none"), ("Agent", "agent"), ("Project", "project"), ("Host", "host"));
        // Reads the current topic preferences, replaces only GroupBy, and writes the whole record
        // back. RefreshTopics then re-selects from what was stored, so the picker shows the saved
        // state.
        groupByPicker.SelectionChanged += delegate { deps.Prefs.Set("veltaro.app.topicPreferences", System.Text.Json.Nodes.JsonValue.Create(TopicPreferencesCodec.Write(TopicPreferencesRead() with { GroupBy = GroupByOf(((string[])groupByPicker.Tag)[groupByPicker.SelectedIndex]) }), null)); RefreshTopics(); };
        startPicker = Picker(200, (TopicCopy.Text("topics.all"), "all"));
        // The index is bounds-checked because it can be -1 while nothing is selected, for example
        // while RefreshTopicsCore clears and refills the items. In that case nothing is written,
        // but the refresh still runs.
        startPicker.SelectionChanged += delegate { var values = (string[])startPicker.Tag; if (startPicker.SelectedIndex >= 0 && startPicker.SelectedIndex < values.Length) deps.Prefs.Set("veltaro.app.topicPreferences", System.Text.Json.Nodes.JsonValue.Create(TopicPreferencesCodec.Write(TopicPreferencesRead() with { StartingTopicID = values[startPicker.SelectedIndex] }), null)); RefreshTopics(); };
        orderPicker = Picker(200, (TopicCopy.Text("topics.order.fixed"), "fixed"), (TopicCopy.Text("topics.order.waitingFirst"), "waitingFirst"));
        // Only index 1 means WaitingFirst. Index 0, and -1 when there is no selection, both store
        // Fixed.
        orderPicker.SelectionChanged += delegate { deps.Prefs.Set("veltaro.app.topicPreferences", System.Text.Json.Nodes.JsonValue.Create(TopicPreferencesCodec.Write(TopicPreferencesRead() with { Order = orderPicker.SelectedIndex == 1 ? TopicOrderPolicy.WaitingFirst : TopicOrderPolicy.Fixed }), null)); RefreshTopics(); };
        topicRows = new StackPanel { Spacing = 4.0, Padding = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 2) };

        // Each option value is the minute count as text, for example 120 with the title "2 hours".
        recencyPicker = Picker(200, RecencyOptions().Select(m => (RecencyTitle(m), m.ToString())).ToArray());
        // The model reads and writes the "recencyMinutes" preference, using the picker's value
        // array to turn indexes into values.
        recency = PrefsPickerModel.Minutes(deps.Prefs, "recencyMinutes", (string[])recencyPicker.Tag!);
        recencyPicker.SelectionChanged += delegate { recency.Selected(recencyPicker.SelectedIndex); };

        var grouping = new StackPanel { Spacing = 10 };
        grouping.Children.Add(Row(TopicCopy.Text("topics.groupBy"), TopicCopy.Text("topics.groupCaption"), groupByPicker));
        topicExtras = new StackPanel { Spacing = 10 };
        topicExtras.Children.Add(Row(TopicCopy.Text("topics.start"), null, startPicker));
        topicExtras.Children.Add(topicRows);
        topicExtras.Children.Add(Row(TopicCopy.Text("topics.order"), TopicCopy.Text("topics.orderCaption"), orderPicker));
        // topicExtras sits inside the grouping card so RefreshTopicsCore can hide the start
        // picker, topic list and order picker together when grouping is None.
        grouping.Children.Add(topicExtras);
        var list = new StackPanel { Spacing = 10 };
        list.Children.Add(Section("Sessions"));
        list.Children.Add(Card(grouping));
        list.Children.Add(Card(Row("Show sessions active in the last", "Working and waiting sessions always keep a key. Keys sort by state: waiting, working, just finished, then idle. A new wait moves up at once.", recencyPicker)));
        return list;
    }

    /// <summary>
    /// Any value that is not agent, project or host, including an empty string, falls back to None.
    /// </summary>
    static TopicGrouping GroupByOf(string value) => value switch { "agent" => TopicGrouping.Agent, "project" => TopicGrouping.Project, "host" => TopicGrouping.Host, _ => TopicGrouping.None };

    /// <summary>
    /// When the key is absent, the null-conditional passes null to the codec.
    /// </summary>
    TopicPreferences TopicPreferencesRead() => TopicPreferencesCodec.Read(deps.Prefs.Get("veltaro.app.topicPreferences")?.GetValue<string>());

    void TopicPreferencesWrite(TopicPreferences value)
    {
        var text = TopicPreferencesCodec.Write(value);
        // Stores only when the codec returns text. The picker state is refreshed either way.
        if (text is not null) deps.Prefs.Set("veltaro.app.topicPreferences", System.Text.Json.Nodes.JsonValue.Create(text, null));
        RefreshTopics();
    }

    void RefreshTopics()
    {
        // Setting SelectedIndex below can raise SelectionChanged, whose handlers write preferences
        // and call back here. The flag makes those nested calls return at once instead of
        // rebuilding again.
        if (refreshingTopics) return;
        refreshingTopics = true; try { RefreshTopicsCore(); } finally { refreshingTopics = false; }
    }

    void RefreshTopicsCore()
    {
        // Each early return lets the refresh do as much as the controls built so far allow.
        if (groupByPicker is null) return;
        var preferences = TopicPreferencesRead();
        // Maps the stored enum back to the picker value that GroupByOf turns into it, keeping the
        // two mappings inverse.
        groupByPicker.SelectedIndex = PickIndex(groupByPicker, preferences.GroupBy == TopicGrouping.Agent ? "agent" : preferences.GroupBy == TopicGrouping.Project ? "project" : preferences.GroupBy == TopicGrouping.Host ? "host" : "none");
        if (topicExtras is null) return;
        // With grouping None, the topic controls are hidden but the start and order values stay
        // stored.
        topicExtras.Visibility = preferences.GroupBy == TopicGrouping.None ? Visibility.Collapsed : Visibility.Visible;
        if (startPicker is null || orderPicker is null || topicRows is null) return;
        var rows = deps.Host.TopicRows();
        var retained = deps.Host.TopicRetainedIDs;
        // values is kept parallel to startPicker.Items: "all" first, then each topic id, so the
        // start handler can index it directly.
        var values = new List<string> { "all" };
        startPicker.Items.Clear();
        startPicker.Items.Add(TopicCopy.Text("topics.all"));
        // The host's own "all" row is skipped because the fixed entry above already stands for it.
        foreach (var row in rows.Where(t => t.Id != "all")) { if (!values.Contains(row.Id)) values.Add(row.Id); startPicker.Items.Add(row.Name); }
        // A saved starting topic that the host no longer reports is appended with its id as the
        // label, so the stored choice stays selectable. For example, a saved "proj-x" becomes the
        // last entry.
        if (preferences.StartingTopicID != "all" && !values.Contains(preferences.StartingTopicID)) { values.Add(preferences.StartingTopicID); startPicker.Items.Add(preferences.StartingTopicID); }
        startPicker.Tag = values.ToArray();
        startPicker.SelectedIndex = PickIndex(startPicker, preferences.StartingTopicID);
        orderPicker.SelectedIndex = PickIndex(orderPicker, preferences.Order == TopicOrderPolicy.WaitingFirst ? "waitingFirst" : "fixed");
        topicRows.Children.Clear();
        // Lists only topics that have sessions or whose id the host retains.
        foreach (var row in rows.Where(t => t.Count > 0 || retained.Contains(t.Id)))
        {
            var line = new Grid { ColumnSpacing = 10 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Alpha 255 makes the row colour fully opaque.
            left.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center, Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, row.R, row.G, row.B)) });
            left.Children.Add(Body(row.Name));
            var count = Note(row.Count.ToString()); count.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(left, 0); Grid.SetColumn(count, 1); line.Children.Add(left); line.Children.Add(count);
            topicRows.Children.Add(line);
        }
    }

    void RefreshRecency()
    {
        if (recencyPicker is not { } picker || recency is null) return;
        // The stored number is truncated to whole minutes.
        var value = (int)deps.Prefs.GetNumber("recencyMinutes");
        // A stored value outside the presets, such as 90, is appended as "90 min" to the items,
        // the Tag and the model's options together. Otherwise the model would find no index for
        // it.
        if (!RecencyOptions().Contains(value))
        {
            var values = ((string[])picker.Tag!).ToList(); values.Add(value.ToString()); picker.Items.Add(RecencyTitle(value)); picker.Tag = values.ToArray(); recency.Options = values.ToArray();
        }
        // The model supplies the index to select, and the callback applies it to the picker.
        recency.Refresh(index => picker.SelectedIndex = index);
    }

    private static int[] RecencyOptions() => [30, 60, 120, 240, 480, 1440];
    /// <summary>
    /// 60 gives "1 hour", 120 gives "2 hours", 1440 gives "24 hours", and 90 or 30 give "90 min" or
    /// "30 min" because they are not whole hours above 60.
    /// </summary>
    private static string RecencyTitle(int minutes) => minutes >= 60 && minutes % 60 == 0 ? minutes == 60 ? "1 hour" : $"{minutes / 60} hours" : $"{minutes} min";

    // ---- Rendering ----------------------------------------------------------

    private FrameworkElement KeypadRenderingSection()
    {
        // The value "0" stands for the Never option.
        idlePicker = Picker(200, ("After 5 min", "5"), ("After 10 min", "10"), ("After 30 min", "30"), ("Never", "0"));
        idle = PrefsPickerModel.Minutes(deps.Prefs, "idleDimMinutes", (string[])idlePicker.Tag!);
        idlePicker.SelectionChanged += delegate { idle.Selected(idlePicker.SelectedIndex); };
        var list = new StackPanel { Spacing = 10 };
        list.Children.Add(Section("Rendering"));
        list.Children.Add(Card(Row("Calm down when nothing happens", "After this long with every session idle, the keypad dims and redraws at 10 fps. The next change brings it back.", idlePicker)));
        return list;
    }

    void RefreshIdle()
    {
        if (idlePicker is not { } picker || idle is null) return;
        idle.Refresh(index => picker.SelectedIndex = index);
    }

    // ---- Keys ---------------------------------------------------------------

    private FrameworkElement KeypadKeysSection()
    {
        pressPicker = Picker(200, ("Open session", "openSession"), ("Mark as read", "markRead"), ("Do nothing", "nothing"));
        press = PrefsPickerModel.Choice(deps.Prefs, "veltaro.app.pressAction", (string[])pressPicker.Tag!);
        pressPicker.SelectionChanged += delegate { press.Selected(pressPicker.SelectedIndex); };
        // The model starts from the stored URL as its draft and saves through the callback, which
        // writes "emptyKeyURL".
        var emptyKey = new EmptyKeySettingsModel(deps.Prefs.GetString("emptyKeyURL"), url => deps.Prefs.Set("emptyKeyURL", System.Text.Json.Nodes.JsonValue.Create(url, null)));
        var emptyKeyBox = new TextBox { Width = 250, Text = emptyKey.Draft, PlaceholderText = "https://… or yourapp://…", FontFamily = SettingsChrome.Code, FontSize = 12 };
        var emptyKeyClear = SettingsChrome.Button("Clear", SettingsChrome.ButtonSize.Small, false, false);
        emptyKeyClear.IsEnabled = emptyKey.CanClear;
        var emptyKeyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        emptyKeyRow.Children.Add(emptyKeyBox);
        emptyKeyRow.Children.Add(emptyKeyClear);
        var emptyKeyError = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = red, FontSize = 12, Visibility = Visibility.Collapsed };
        // Every keystroke goes through the model first, so CanClear and ErrorMessage are current
        // when SyncEmptyKey reads them.
        emptyKeyBox.TextChanged += delegate { emptyKey.Edit(emptyKeyBox.Text); SyncEmptyKey(); };
        // After Clear, the box text is reset to the model's draft so the box and the model agree.
        emptyKeyClear.Click += delegate { emptyKey.Clear(); emptyKeyBox.Text = emptyKey.Draft; SyncEmptyKey(); };
        // The initial sync sets the clear button and error line for the stored URL before any
        // edit.
        SyncEmptyKey();

        lockedSegments = new SettingsChrome.Segmented(["Show everything", "Orbs only", "Keys off"]);
        // The value order matches the segment labels, so segment index 0 stores "all", 1 "orbs"
        // and 2 "off".
        locked = PrefsPickerModel.Choice(deps.Prefs, "lockedMode", ["all", "orbs", "off"]);
        lockedSegments.Selected += index => locked.Selected(index);

        var list = new StackPanel { Spacing = 10 };
        list.Children.Add(Section("Keys"));
        list.Children.Add(Card(
            Row("Press a session key", null, pressPicker),
            Row("Press an empty key", "Optional. Pressing a key with no session, on the keypad, phone or Veltaro menu, opens this link on this computer. Leave blank to do nothing.", emptyKeyRow),
            emptyKeyError,
            Row("While the computer is locked", "Also while the displays sleep.", lockedSegments.View),
            HintRow("\uE916", "Hold a session key for 0.6 s to open its focus view on all nine keys. The page buttons move to the next session; the hub key goes back."),
            HintRow("\uE72B", "When the computer sleeps, Veltaro lets go of the keypad (with Logi Options+ installed, Options+ takes it back) and takes it again on wake. To release it from the keypad itself, hold both page buttons for 1.5 s.")));
        // Selects the segment for the stored locked mode as soon as the section is built.
        RefreshLocked();
        return list;

        // Local function capturing the box's clear button, error text and model, so both event
        // handlers and the initial call share one update path.
        void SyncEmptyKey()
        {
            // The error line collapses when the message is null or empty, so it takes no space in
            // the card.
            emptyKeyClear.IsEnabled = emptyKey.CanClear;
            emptyKeyError.Text = emptyKey.ErrorMessage ?? "";
            emptyKeyError.Visibility = string.IsNullOrEmpty(emptyKey.ErrorMessage) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private static Grid HintRow(string glyph, string text)
    {
        // The glyph sits in an auto-width column, and the note fills the remaining width and
        // wraps.
        var row = new Grid { ColumnSpacing = 12, Tag = "row" };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = new FontIcon { Glyph = glyph, FontSize = 14, Foreground = SettingsChrome.Text2, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
        var note = Note(text);
        Grid.SetColumn(note, 1);
        row.Children.Add(icon); row.Children.Add(note);
        return row;
    }

    void RefreshPress()
    {
        if (pressPicker is not { } picker || press is null) return;
        press.Refresh(index => picker.SelectedIndex = index);
    }

    void RefreshLocked()
    {
        if (lockedSegments is not { } segments || locked is null) return;
        // segments.Select is passed as the callback, so the model chooses the index and the
        // control only displays it.
        locked.Refresh(segments.Select);
    }
}

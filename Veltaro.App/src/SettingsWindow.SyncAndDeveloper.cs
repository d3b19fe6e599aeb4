/*
 * Builds the sync and developer parts of the settings window in code, as WinUI element trees. The
 * sync card wires its switches and buttons to deps.Sync. Programmatic refreshes read that object's
 * state back into the same controls, with the syncSwitching flag stopping those updates from
 * echoing back as user changes. The developer tab always shows the developer-mode section. Keypad
 * diagnostics and the features pane are added only when DeveloperTabModel allows it. They render
 * rows from HeroReadouts and FeaturesPane models, and feature switches write straight to
 * deps.Prefs.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Veltaro.Host;
using Veltaro.PhonePad;
using Windows.UI;
using Microsoft.UI.Text;
using System.Linq;

namespace Veltaro.App;

/// <summary>Settings window.</summary>
internal sealed partial class SettingsWindow
{
    /// <summary>
    /// Creates every sync control and stores it in fields, because RefreshSync later updates these
    /// same instances. Each handler first checks syncSwitching or deps.Sync, so a refresh that sets
    /// IsOn does not call SetEnabled or SetCategory.
    /// </summary>
    StackPanel SyncCard()
    {
        syncTitle = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Use the same settings on your other computers" };
        syncCaption = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Your settings follow your Veltaro account to every computer you sign in on. They're encrypted on this computer and stored encrypted by Veltaro, which holds the key, so sync isn't end-to-end. Hooks, remote hosts, approvals and adapter permissions stay on this computer." };
        syncSwitch = PlainSwitch("Sync settings");
        syncStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        choiceCaption = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Use the synced settings with a backup of this computer, or send this computer's settings to every computer on your account." };
        useSynced = SettingsChrome.Button("Use the synced settings", SettingsChrome.ButtonSize.Large, false, false);
        useLocal = SettingsChrome.Button("Use this computer's settings on all computers", SettingsChrome.ButtonSize.Large, false, false);
        choiceCard = new StackPanel { Spacing = 10 };
        // The caption and both choice buttons share one panel, so RefreshSync can show or hide
        // them together through choiceCard.
        foreach (UIElement child in new UIElement[] { choiceCaption, useSynced, useLocal })
        {
            choiceCard.Children.Add(child);
        }
        restoreSync = SettingsChrome.Button("Restore", SettingsChrome.ButtonSize.Large, false, false);
        removeSync = SettingsChrome.Button("Remove…", SettingsChrome.ButtonSize.Large, false, true);

        syncSwitch.Toggled += (_, _) => { if (!syncSwitching && deps.Sync != null) deps.Sync.SetEnabled(syncSwitch.IsOn); };
        // Rejoin(false) and Rejoin(true) are the only difference between the two choice buttons:
        // false for the synced copy, true for this computer's copy.
        useSynced.Click += (_, _) => deps.Sync?.Rejoin(false);
        useLocal.Click += (_, _) => deps.Sync?.Rejoin(true);
        // Remove runs only after confirmation. The dialog defaults to Cancel, so pressing Enter
        // closes it without removing anything.
        removeSync.Click += async (_, _) =>
        {
            var dialog = new ContentDialog
            {
                Title = "Remove synced settings?",
                Content = "Your settings stay on this computer, but they stop following your account and your other computers keep the copies they already have.",
                PrimaryButtonText = "Remove",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = window.Content.XamlRoot,
                RequestedTheme = SettingsChrome.Theme,
            };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                await deps.Sync!.Remove();
            }
        };
        restoreSync.Click += (_, _) => deps.Sync?.Restore();

        syncSignIn = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Sign in to use this." };

        var card = new StackPanel { Spacing = 10 };
        card.Children.Add(Section("Sync settings"));
        syncTitle.Visibility = Visibility.Collapsed;
        // The row reuses syncCaption's text as a Note. The original syncTitle and syncCaption
        // blocks stay collapsed, so the text appears once.
        var mainRow = CaptionRow("Use the same settings on your other computers", Note(syncCaption.Text), syncSwitch);
        syncCaption.Visibility = Visibility.Collapsed;
        card.Children.Add(Card(mainRow, syncSignIn, syncStatus, choiceCard));
        // The per-category toggles sit in their own grouped card under the section they narrow, not inside the disclosure below.
        var categories = new StackPanel { Spacing = 10 };
        // One switch is made per SettingsFileCategory value, so adding an enum member adds a row
        // without other changes here.
        foreach (SettingsFileCategory category in Enum.GetValues<SettingsFileCategory>())
        {
            var title = SettingsFile.CategoryTitle(category);
            var toggle = PlainSwitch(title);
            var name = SettingsFile.WireName(category);
            // Each foreach iteration captures its own name and toggle, so each closure reports the
            // category it was built for. The same syncSwitching guard applies here.
            toggle.Toggled += (_, _) => { if (!syncSwitching && deps.Sync != null) deps.Sync.SetCategory(name, toggle.IsOn); };
            // Keyed by wire name, the same string that RefreshSync looks up in sync.Categories.
            categorySwitches[name] = toggle;
            categories.Children.Add(Row(title, null, toggle));
        }
        card.Children.Add(Section("Settings this computer shares"));
        card.Children.Add(Card(categories));
        var synced = Note("Look: theme, colours, brightness and motion. Keys and sessions: key actions, order, recent sessions and built-in agent switches. Tray and hand-over: indicators, shortcuts and keypad hand-over. Hooks, remote hosts, keypad approvals, adapter permissions and your licence stay on each computer.");
        synced.Margin = new Thickness(18, 6, 0, 0);
        card.Children.Add(SettingsChrome.Disclosure("What syncs", synced, expanded: false));
        restoreCaption = Note("");
        card.Children.Add(Section("Restore or remove"));
        card.Children.Add(Card(
            CaptionRow("Restore settings from before sync", restoreCaption, restoreSync),
            Row("Remove synced settings from every computer", "Each computer keeps its current settings and stops syncing.", removeSync)));
        // TryEnqueue runs RefreshAccount on the window's dispatcher queue, so the refresh reaches
        // the UI thread whichever thread raises Changed.
        deps.Sync.Changed += () => window.DispatcherQueue.TryEnqueue(RefreshAccount);
        return card;
    }

    /// <summary>
    /// Copies the current sync state into the controls built by SyncCard. It must run after
    /// SyncCard has assigned the fields.
    /// </summary>
    void RefreshSync()
    {
        var account = deps.Account;
        var sync = deps.Sync;
        var signedIn = account.Profile != null;
        // The switch is usable only when the account has a Profile. It can still show On while
        // disabled, because IsOn is set from sync.Enabled regardless.
        syncSwitch.IsEnabled = signedIn;
        // Setting IsOn in code raises Toggled. The flag is raised first so the handlers skip those
        // calls, and it is lowered again once all switches are set.
        syncSwitching = true;
        syncSwitch.IsOn = sync.Enabled;
        foreach (var (name, toggle) in categorySwitches) toggle.IsOn = sync.Categories.Contains(name);
        syncSwitching = false;
        // The sign-in hint appears only when accounts are available but nobody is signed in. When
        // accounts are unavailable it stays hidden.
        syncSignIn.Visibility = account.Available && !account.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;
        restoreCaption.Text = sync.Enabled
            ? "Kept for 30 days. Restoring while sync is on sends these settings to your other computers."
            : "Kept for 30 days, including while sync is off.";
        syncStatus.Text = sync.Status;
        // The choice buttons appear only while sync reports NeedsChoice.
        choiceCard.Visibility = sync.NeedsChoice ? Visibility.Visible : Visibility.Collapsed;
        // Restore needs a backup, and Remove needs a live connection; otherwise each button is
        // greyed out.
        restoreSync.IsEnabled = sync.HasBackup;
        removeSync.IsEnabled = sync.Connected;
    }

    // MARK: - Developer mode

    FrameworkElement DeveloperTab()
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(DeveloperModeSection());
        // The diagnostics and features sections are only built when this returns true for
        // OwnerDeveloperMode.
        if (DeveloperTabModel.ShowsDeveloperSections(OwnerDeveloperMode))
        {
            stack.Children.Add(KeypadDiagnosticsSection());
            stack.Children.Add(FeaturesSection());
        }
        RefreshAdvanced();
        return stack;
    }

    FrameworkElement KeypadDiagnosticsSection()
    {
        // Stored in a field so RefreshDeveloperDiagnostics can rebuild its rows later without
        // rebuilding the section.
        developerReadouts = new StackPanel { Spacing = 6 };
        var section = new StackPanel { Spacing = 10 };
        section.Children.Add(Section("Keypad diagnostics"));
        section.Children.Add(Card(developerReadouts));
        RefreshDeveloperDiagnostics();
        return section;
    }

    /// <summary>
    /// Rebuilds the keypad readout rows from fresh stats on each call. It does nothing when
    /// developerReadouts is null, which is the case until KeypadDiagnosticsSection has run.
    /// </summary>
    void RefreshDeveloperDiagnostics()
    {
        var stack = developerReadouts;
        if (stack == null) return;
        // Old rows are cleared first, so repeated refreshes replace rows instead of appending
        // duplicates.
        stack.Children.Clear();
        var keypad = deps.Host.Keypad;
        var writer = keypad.WriterStats();
        var rows = DeveloperTabModel.KeypadReadouts(HeroReadouts.FromWriterStats(
            writer,
            keypad.CommittedFps,
            keypad.PreviewFps,
            keypad.FrameLoop.RenderP50,
            keypad.AckLatencyP50 ?? keypad.LastAckLatency));
        foreach (var readout in rows)
        {
            var grid = new Grid { ColumnSpacing = 10 };
            // A fixed 140-pixel label column keeps the values lined up; the value column takes the
            // rest of the width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var label = Note(readout.Label);
            var value = new TextBlock { FontFamily = SettingsChrome.Code, FontSize = 13, IsTextSelectionEnabled = true };
            value.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = readout.Value, Foreground = SettingsChrome.Text });
            // The unit is drawn in the secondary colour after a space, so the number stands out.
            value.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " " + readout.Unit, Foreground = SettingsChrome.Text2 });
            Grid.SetColumn(value, 1);
            grid.Children.Add(label);
            grid.Children.Add(value);
            // Screen readers get one combined name. For example, label "Render", value "4.2" and
            // unit "ms" become "Render 4.2 ms".
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(grid, readout.Label + " " + readout.Value + " " + readout.Unit);
            stack.Children.Add(grid);
        }
    }

    // MARK: Features pane

    FrameworkElement FeaturesSection()
    {
        double now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // FromUnixTimeSeconds throws above 253402300799, the last second DateTimeOffset can hold,
        // so larger timestamps are clamped to it before formatting.
        Func<double, string> format = ts => SettingsDates.Abbreviated(DateTimeOffset.FromUnixTimeSeconds((long)Math.Min(ts, 253402300799)).ToLocalTime(), CultureInfo.CurrentCulture);
        // The pane model is made once, when the section is built. Nothing in this section rebuilds
        // it afterwards.
        var pane = FeaturesPane.Make(null, "notRunning", now, format);
        var layout = new StackPanel { Spacing = 10 };
        var connect = SettingsChrome.Button("Connect Claude Code / Codex", SettingsChrome.ButtonSize.Large, true, false);
        connect.HorizontalAlignment = HorizontalAlignment.Left;
        layout.Children.Add(connect);
        layout.Children.Add(Note("Lets your agents use Shared Memory, Crosstalk and Spawn."));
        // The notice card is added only when the model supplies a notice.
        if (pane.Notice is { } notice)
        {
            var title = new TextBlock { Text = notice.Title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            var body = Note(notice.Body);
            layout.Children.Add(Card(title, body));
        }
        layout.Children.Add(Section("Features"));
        var rows = new StackPanel { Spacing = 0 };
        foreach (var row in pane.Rows) rows.Children.Add(FeatureRow(row));
        layout.Children.Add(Card(rows));
        if (pane.EndDateText is { } endDate) layout.Children.Add(Note(endDate));
        // When the model gives no connection text, the not-running message from
        // ServicesConnectionText is shown instead.
        layout.Children.Add(Note(pane.ConnectionText ?? ServicesConnectionText.For(ServicesConnectionError.NotRunning)));
        layout.Children.Add(Section("Diagnostics"));
        var diagnostics = new StackPanel { Spacing = 4 };
        // Each feature gets its own collapsed disclosure titled with the feature name and holding
        // that feature's diagnostic lines.
        foreach (var row in pane.Rows)
        {
            var stack = new StackPanel { Spacing = 2 };
            foreach (var line in row.Diagnostics) stack.Children.Add(DiagnosticLine(line));
            stack.Margin = new Thickness(18, 4, 0, 4);
            diagnostics.Children.Add(SettingsChrome.Disclosure(row.Title, stack, expanded: false));
        }
        layout.Children.Add(Card(diagnostics));
        var advanced = new StackPanel { Spacing = 2 };
        foreach (var line in pane.Advanced) advanced.Children.Add(DiagnosticLine(line));
        advanced.Margin = new Thickness(18, 4, 0, 4);
        layout.Children.Add(SettingsChrome.Disclosure("Advanced", advanced, expanded: false));
        return layout;
    }

    /// <summary>
    /// Builds one feature row. Its switch reads and writes a boolean preference directly, and
    /// nothing goes through deps.Sync.
    /// </summary>
    FrameworkElement FeatureRow(FeatureRowModel row)
    {
        var toggle = PlainSwitch(row.Title);
        // Only "shared_memory" is renamed. For example, it becomes
        // "veltaro.app.features.sharedMemory", while any other feature id such as "spawn" is
        // appended unchanged.
        var key = "veltaro.app.features." + (row.Feature == "shared_memory" ? "sharedMemory" : row.Feature);
        // Local guard flag for this row only. Loading the stored value does not write it back to
        // prefs.
        var switching = true;
        toggle.IsOn = deps.Prefs.GetBoolean(key);
        switching = false;
        // User toggles store the new state as a JSON boolean under the derived key.
        toggle.Toggled += (_, _) => { if (!switching) deps.Prefs.Set(key, JsonValue.Create(toggle.IsOn)); };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        titleRow.Children.Add(SettingsChrome.Title(row.Title, 15));
        var statusGroup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // The 8-pixel dot takes its colour from the row's tone through StatusColor.
        statusGroup.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(StatusColor(row.Tone)), VerticalAlignment = VerticalAlignment.Center });
        statusGroup.Children.Add(new TextBlock { Text = row.StatusText, FontSize = 12, Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray), VerticalAlignment = VerticalAlignment.Center });
        var toggleGroup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        toggleGroup.Children.Add(statusGroup);
        toggleGroup.Children.Add(toggle);
        var caption = Note(row.Caption);
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The star column holds the title and caption and the Auto column fits the status and
        // switch, so long captions wrap instead of pushing the switch off the row.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Spacing = 2 };
        left.Children.Add(titleRow);
        left.Children.Add(caption);
        Grid.SetColumn(left, 0);
        Grid.SetColumn(toggleGroup, 1);
        grid.Children.Add(left);
        grid.Children.Add(toggleGroup);
        var container = new StackPanel { Spacing = 4 };
        container.Margin = new Thickness(0, 4, 0, 4);
        container.Children.Add(grid);
        return container;
    }

    /// <summary>
    /// Any tone not listed falls back to gray, the same as Off.
    /// </summary>
    static Windows.UI.Color StatusColor(FeatureStatusTone tone) => tone switch
    {
        FeatureStatusTone.On => Microsoft.UI.Colors.Gold,
        FeatureStatusTone.Off => Microsoft.UI.Colors.Gray,
        FeatureStatusTone.Attention => Microsoft.UI.Colors.Orange,
        FeatureStatusTone.Problem => Microsoft.UI.Colors.Firebrick,
        _ => Microsoft.UI.Colors.Gray
    };

    /// <summary>
    /// Lays out one label/value diagnostic pair. The label column is a fixed 120 pixels, and the
    /// value is selectable monospaced text that wraps within the remaining width.
    /// </summary>
    static FrameworkElement DiagnosticLine(FeatureDiagnosticLine line)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var label = new TextBlock { Text = line.Label, FontSize = 12, Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray) };
        var value = new TextBlock { Text = line.Value, IsTextSelectionEnabled = true, FontFamily = new FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(label, 0);
        Grid.SetColumn(value, 1);
        grid.Children.Add(label);
        grid.Children.Add(value);
        return grid;
    }
}

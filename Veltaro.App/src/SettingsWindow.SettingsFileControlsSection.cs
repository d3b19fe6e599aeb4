/*
 * Builds the "Advanced" settings section that exports preferences to a JSON file, imports one
 * through a dialog where categories are picked, and can undo the last import. Build creates the
 * controls and stores the status text and undo button in fields that the click handlers later
 * write to, so Build must run before any handler fires. An import runs from the file picker to
 * reading the text, then SettingsFile.Parse, then ShowImportSheet. The dialog's Import button
 * snapshots the current exportable preferences into previousSettings before applying the file, and
 * Undo restores that snapshot. The class also holds small helpers for measuring text width,
 * visibility, agent rows, keypad link wording and shortening home paths.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Veltaro.Host;
using Veltaro.PhonePad;
using Veltaro.Sessions;
using Windows.Graphics;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using TextAlignment = Microsoft.UI.Xaml.TextAlignment;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using Visibility = Microsoft.UI.Xaml.Visibility;

namespace Veltaro.App;

internal sealed partial class SettingsWindow
{
    /// <summary>
    /// Holds the owning window so it can reach deps.Prefs and the window handle the pickers need.
    /// Its state lives as long as this section instance.
    /// </summary>
    private sealed class SettingsFileControlsSection(SettingsWindow owner)
    {
        /// <summary>
        /// Shared status line for export, import and undo results. It is assigned in Build, so the
        /// handlers depend on Build having run.
        /// </summary>
        private TextBlock fileStatus;
        /// <summary>
        /// Snapshot taken just before the most recent import, and null until the first import. Each
        /// new import replaces it, so Undo only reaches back one import.
        /// </summary>
        private IReadOnlyDictionary<string, JsonNode>? previousSettings;
        private Button undo;

        public StackPanel Build()
        {
            var export = SettingsChrome.Button("Export settings…");
            var import = SettingsChrome.Button("Import settings…");
            undo = SettingsChrome.Button("Undo import");
            // If Build runs again after an import, the new Undo button starts out enabled.
            undo.IsEnabled = previousSettings != null;
            fileStatus = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            // Hides the status line while its text is empty and shows it once text is set, so the
            // handlers only ever assign Text.
            fileStatus.RegisterPropertyChangedCallback(
                TextBlock.TextProperty,
                static (sender, _) => ((TextBlock)sender).Visibility =
                    ((TextBlock)sender).Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed);
            // The tasks are discarded rather than awaited. Failures after a file is chosen are
            // caught inside the methods and shown in fileStatus.
            export.Click += (_, _) => _ = ExportSettings();
            import.Click += (_, _) => _ = ImportSettings();
            undo.Click += (_, _) =>
            {
                // Undo does not clear the snapshot, so clicking it again restores the same
                // pre-import values again.
                if (previousSettings is not { } snapshot)
                    return;
                owner.deps.Prefs.Restore(snapshot);
                fileStatus.Text = "Import undone.";
            };
            var buttons = new StackPanel
                { Orientation = Orientation.Horizontal, Spacing = 8 };
            buttons.Children.Add(export);
            buttons.Children.Add(import);
            var section = new StackPanel { Spacing = 10 };
            section.Children.Add(Section("Advanced"));
            section.Children.Add(Card(Row("Use your settings on another computer",
                "Export a file, then choose which settings to import on the other computer.", buttons),
                Row("Undo the last import",
                    "Before each import, Veltaro keeps this computer’s previous settings until you quit.", undo),
                fileStatus));
            return section;
        }

        private async Task ExportSettings()
        {
            var picker = new Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedFileName = "Veltaro Settings",
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
            };
            picker.FileTypeChoices.Add("JSON", [".json"]);
            // In a desktop WinUI app the picker must be tied to the owner window's handle before
            // it is shown.
            WinRT.Interop.InitializeWithWindow.Initialize(
                picker, WinRT.Interop.WindowNative.GetWindowHandle(owner.window));
            // A cancelled picker yields null, and the method returns without changing the status
            // line.
            if (await picker.PickSaveFileAsync() is not { } file)
                return;
            try
            {
                // Only the exportable subset of the raw preferences is written, together with a
                // version string and a UTC time stamp.
                var document = SettingsFile.Document(
                    SettingsTransfer.Exportable(owner.deps.Prefs.Raw()), "1.4.2", DateTimeOffset.UtcNow);
                await Windows.Storage.FileIO.WriteTextAsync(file, SettingsFile.Encode(document));
                fileStatus.Text = "Settings exported.";
            }
            catch (Exception error)
            {
                fileStatus.Text = "Could not export settings: " + error.Message;
            }
        }

        private async Task ImportSettings()
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
                FileTypeFilter = { ".json" }
            };
            WinRT.Interop.InitializeWithWindow.Initialize(
                picker, WinRT.Interop.WindowNative.GetWindowHandle(owner.window));
            if (await picker.PickSingleFileAsync() is not { } file)
                return;
            try
            {
                var input = await file.OpenReadAsync();
                using var reader = new StreamReader(input.AsStreamForRead());
                var text = new char[16385];
                // A single ReadAsync call fills at most 16385 characters. Only the count actually
                // read is encoded back to UTF-8 bytes for SettingsFile.Parse.
                var count = await reader.ReadAsync(text, 0, text.Length);
                var bytes = Encoding.UTF8.GetBytes(text, 0, count);
                var document = SettingsFile.Parse(bytes);
                await ShowImportSheet(document);
            }
            catch (SettingsFileException error)
            {
                fileStatus.Text = "Could not import settings: " + error.Message;
            }
            catch (Exception error)
            {
                fileStatus.Text = "Could not import settings: " + error.Message;
            }
        }

        private async Task ShowImportSheet(JsonObject document)
        {
            // One checkbox per category enum value, all checked at first, so a plain Import
            // applies every category.
            var checks = new Dictionary<SettingsFileCategory, CheckBox>();
            var panel = new StackPanel { Spacing = 10, Width = 420 };
            panel.Children.Add(Body("Choose which settings to use on this computer."));
            foreach (var category in Enum.GetValues<SettingsFileCategory>())
            {
                var checkBox = new CheckBox { Content = SettingsFile.CategoryTitle(category), IsChecked = true };
                checks[category] = checkBox;
                panel.Children.Add(checkBox);
            }
            var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // Recomputes the preview from the current checkbox state against the current
            // preferences. For example, 1 value and 2 rejected keys give "1 setting will change; 2
            // invalid values will be ignored."
            void Refresh()
            {
                var selected = SelectedCategories(checks);
                var preview = SettingsTransfer.Preview(document, selected, owner.deps.Prefs.Raw());
                var changed = preview.Values.Count == 1 ? "1 setting will change" :
                    $"{preview.Values.Count} settings will change";
                summary.Text = preview.RejectedKeys.Length == 0
                    ? changed + "."
                    : changed + $"; {preview.RejectedKeys.Length} invalid {(preview.RejectedKeys.Length == 1 ? "value" : "values")} will be ignored.";
            }
            foreach (var checkBox in checks.Values)
                checkBox.Click += (_, _) => Refresh();
            // Runs once before the dialog opens so the summary is filled in before any checkbox is
            // clicked.
            Refresh();
            var note = Note(
                "Hooks, remote hosts, keypad approvals, adapter permissions and your licence stay on this computer.");
            panel.Children.Add(summary);
            panel.Children.Add(note);
            var dialog = new ContentDialog
            {
                Title = "Import settings",
                Content = panel,
                PrimaryButtonText = "Import",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = owner.window.Content.XamlRoot
            };
            // Sets AccentButtonBackground, AccentButtonBackgroundPointerOver and
            // AccentButtonBackgroundPressed, plus the matching foreground keys, on this dialog's
            // resources only, so the Import button takes the settings accent colours.
            foreach (var state in new[] { "", "PointerOver", "Pressed" })
            {
                dialog.Resources["AccentButtonBackground" + state] = SettingsChrome.Accent;
                dialog.Resources["AccentButtonForeground" + state] = SettingsChrome.PrimaryInk;
            }
            // The snapshot is taken before Apply so that Undo returns to the values from before
            // the import. It is taken and Undo is enabled even when Apply ends up changing
            // nothing.
            dialog.PrimaryButtonClick += (_, _) =>
            {
                var selected = SelectedCategories(checks);
                previousSettings = SettingsTransfer.Exportable(owner.deps.Prefs.Raw());
                if (undo != null)
                    undo.IsEnabled = true;
                // Raw() is read again here so Apply compares against the preferences as they are
                // when Import is pressed.
                var result = SettingsTransfer.Apply(document, selected,
                    (key, value) => owner.deps.Prefs.Set(key, value), owner.deps.Prefs.Raw(), "1.4.2");
                // For example, 3 changed keys and one rejected key "a" give "Imported 3 settings.
                // Ignored invalid values: a."
                var result_text = result.ChangedKeys.Length > 0
                    ? $"Imported {result.ChangedKeys.Length} settings."
                    : "No settings changed.";
                if (result.RejectedKeys.Length > 0)
                    result_text += " Ignored invalid values: " + string.Join(", ", result.RejectedKeys) + ".";
                fileStatus.Text = result_text;
            };
            await dialog.ShowAsync();
        }

        /// <summary>
        /// IsChecked is nullable, so both null and false count as unselected. Categories come back
        /// in the dictionary's enumeration order.
        /// </summary>
        private static List<SettingsFileCategory> SelectedCategories(
            Dictionary<SettingsFileCategory, CheckBox> checks) =>
            [.. checks.Where(pair => pair.Value.IsChecked == true).Select(pair => pair.Key)];
    }

    /// <summary>
    /// Sets the probe's text and measures it with unbounded space, so DesiredSize gives the text's
    /// natural single-line width. Returns true when that width is at most the limit, and leaves the
    /// probe holding the candidate text.
    /// </summary>
    private static bool FitsWidth(string candidate, ref (TextBlock probe, double width) fit)
    {
        fit.probe.Text = candidate;
        fit.probe.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return fit.probe.DesiredSize.Width <= fit.width;
    }

    internal static Visibility VisibleWhen(bool v) => v ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Combines the detection's own fields with the hook and enabled lookups for the same agent Id.
    /// </summary>
    private (string Id, string Name, string State, bool HooksInstalled, bool Enabled) DescribeAgent(AgentDetection d) =>
        (d.Id, d.Name, d.State, HooksInstalled(d.Id), AgentEnabled(d.Id));

    /// <summary>
    /// Maps the keypad link state to a lowercase word. Any state not listed yields "error".
    /// </summary>
    private string KeypadLinkStatus() => new HostKeypadOwnership(deps.Host).Link switch
    {
        KeypadLinkState.InControl => "seized",
        KeypadLinkState.Seizing => "seizing",
        KeypadLinkState.Released => "released",
        KeypadLinkState.NotConnected => "disconnected",
        _ => "error"
    };

    internal static string ShortenHomePath(string full)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return full.StartsWith(home, StringComparison.OrdinalIgnoreCase) ? "~" + full[home.Length..] : full;
    }
}

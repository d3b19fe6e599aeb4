/*
 * Builds the Agents and Remote parts of the settings window. Per-agent hook install or removal
 * goes through ClaudeHooks for "claude" and AgentHooks for other ids, writes the outcome into
 * agentsMessage, and then refreshes the agent list. Removing all owned hooks runs through
 * StoreHookCleanup, which also switches off the adapter API and can hand a follow-up step, such as
 * quitting, to the cleanup. Status rows show a path trimmed in the middle, and a binary search
 * re-fits it to the column width whenever the column resizes. RemoteTab builds the host card once
 * and stores its controls in fields, which RefreshRemote then refills from the host's remote rows,
 * so RemoteTab has to run before RefreshRemote can show anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Veltaro.App.L10n;
using Veltaro.Host;
using Veltaro.Sessions;
using Windows.System;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;

namespace Veltaro.App;

/// <summary>
/// The native settings window.
/// </summary>
sealed partial class SettingsWindow
{
    // MARK: - Agents

    void EditHooks(string id, bool install)
    {
        // Any exception from the edit or from the refresh is shown as text instead of propagating
        // out of the click handler.
        try
        {
            // Only a Claude install appends the restart reminder; other agents are edited at the
            // config path for their id.
            agentsMessage.Text = id == "claude"
                ? ClaudeHooks.Edit(ClaudeHooks.ConfigDirectory, ClaudeHooks.HelperPath, install) + (install ? "\nRestart Claude sessions." : "")
                : AgentHooks.Edit(id, AgentHooks.ConfigPath(id), ClaudeHooks.HelperPath, install);
            // Reached only when the edit returned, so a failed edit leaves the agent list as it
            // was.
            RefreshAgents();
        }
        catch (Exception e)
        {
            // The exception message replaces whatever result text was showing.
            agentsMessage.Text = e.Message;
        }
    }

    /// <summary>
    /// Failures come back as joined "agent: message" lines; with no failures string.Join yields an
    /// empty string.
    /// </summary>
    public string? RemoveAllHooks() => FailureText(RunHookCleanup());

    /// <summary>
    /// The quit callback is handed to the cleanup as its follow-up step, and because it is non-null
    /// the agent list is not refreshed afterwards.
    /// </summary>
    void QuitAndRemoveHooks() => RunHookCleanup(() => quit?.Invoke());

    private StoreHookCleanupResult RunHookCleanup(System.Action? afterSuccess = null)
    {
        // The second callback writes the preference as false first, then re-reads the policy from
        // the enterprise value and the resolved prefs, and applies it with Enabled forced off, so
        // the host is disabled whatever the policy read returns.
        var result = StoreHookCleanup.Run(InstalledHooks.RemoveOwned, () =>
        {
            deps.Prefs.Set("adapterAPIEnabled", false);
            var policy = AdapterApiSettings.Read(EnterprisePolicy.DisplayValue, deps.Prefs.Resolved());
            AdapterApiSettings.Apply(deps.Host, policy with { Enabled = false });
        }, afterSuccess);
        if (result.Success)
        {
            agentsMessage.Text = "";
            // A refresh is pointless when a follow-up such as quitting is about to run.
            if (afterSuccess == null) RefreshAgents();
        }
        else
        {
            agentsMessage.Text = FailureText(result);
            // Switches to the agents pane so the failure text just written is visible.
            Open("agents");
        }
        return result;
    }

    /// <summary>
    /// One line per failure, in the order the cleanup result lists them.
    /// </summary>
    private static string FailureText(StoreHookCleanupResult result) =>
        string.Join("\n", result.Failures.Select((f) => $"{f.Agent}: {f.Message}"));

    /// <summary>
    /// Spreads the model's sequence into an array, passing every location the model may need,
    /// including the Antigravity and Kimi Code config paths.
    /// </summary>
    static string[] AgentFiles(string id) =>
        [.. AgentFilesModel.Files(id, ClaudeHooks.ConfigDirectory, HookProtocol.StateDirectory,
            AgentHooks.CodexHome, AgentDetailModel.MacVariantId(false),
            AgentHooks.ConfigPath("antigravity"), AgentHooks.ConfigPath("kimi-code"))];

    int ClaudeRestartCount()
    {
        // Snapshot of the tracked sessions; the same list feeds both the pid filter and the split
        // below.
        var live = deps.Host.TrackerSessions;
        var ledger = InstalledHooks.ClaudeLedger(ClaudeHooks.ConfigDirectory, ClaudeHooks.HelperPath,
            HookVariants.Current);
        // Without a ledger there is no change time, and the null is passed on to PredatingPids.
        DateTimeOffset? changed = ledger is null
            ? null
            : new DateTimeOffset(File.GetLastWriteTimeUtc(ledger), TimeSpan.Zero);
        // Sessions without a pid never reach the predating set, although Split still receives them
        // as live.
        var predating = ClaudeHookHealth.PredatingPids(live
            .Where((s) => s.Pid.HasValue).Select((s) => s.Pid!.Value), changed);
        return ClaudeHookHealth.Split(live, predating).NeedRestart.Count;
    }

    /// A settings-card row: title · truncated path · value column.
    FrameworkElement StatusRow(string title, string path, string value, bool ok)
    {
        // Four columns: the status dot, the title (at least 118 wide), the path taking all
        // remaining width, and the value.
        var grid = new Grid { Height = 40, ColumnSpacing = 8, Padding = new Thickness(14, 0, 14, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 118 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var dot = new Ellipse { Width = 6, Height = 6, Fill = ok ? SettingsChrome.Accent : SettingsChrome.Terra, VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock { Text = title, FontFamily = SettingsChrome.Flex, FontSize = 14, Foreground = SettingsChrome.Text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        // Passing 0 returns the path unchanged; real trimming happens once the SizeChanged handler
        // below sees a width.
        var shown = new TextBlock { Text = MiddleTrimmed(path, 0), FontFamily = SettingsChrome.Code, FontSize = 13, Foreground = SettingsChrome.Text2, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap };
        // The tooltip always carries the full path, however much of it is trimmed.
        ToolTipService.SetToolTip(shown, path);
        var kind = new TextBlock { Text = value, FontFamily = SettingsChrome.Code, FontSize = 13, Foreground = ok ? SettingsChrome.Text : SettingsChrome.Terra, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(8, 0, 0, 0) };
        // The border sits in the star column, so its size is the width actually available to the
        // path.
        var isolate = new Border { Child = shown, VerticalAlignment = VerticalAlignment.Stretch };
        // Re-fits on every resize, measuring with the shown block's font.
        isolate.SizeChanged += (_, e) => shown.Text = FitMiddle(path, e.NewSize.Width, shown);
        Grid.SetColumn(dot, 0); Grid.SetColumn(name, 1); Grid.SetColumn(isolate, 2); Grid.SetColumn(kind, 3);
        grid.Children.Add(dot); grid.Children.Add(name); grid.Children.Add(isolate); grid.Children.Add(kind);
        // Screen readers get the full untrimmed path.
        AutomationProperties.SetName(grid, $"{title}, {path}, {value}");
        return grid;
    }

    /// Fits `text` into `width` by turning its middle into an ellipsis, so a long path shows
    /// both its start and its filename.
    static string FitMiddle(string text, double width, TextBlock style)
    {
        // Before layout the width is zero, so the text is left whole.
        if (width <= 0) return text;
        // A separate probe is measured so that the visible block's text does not change while
        // candidates are tried.
        var probe = new TextBlock { FontFamily = style.FontFamily, FontSize = style.FontSize, TextWrapping = TextWrapping.NoWrap };
        bool Fits(string candidate)
        {
            probe.Text = candidate;
            // Measuring against unbounded space gives the text's natural single-line width.
            probe.Measure(new Windows.Foundation.Size(double.MaxValue, double.MaxValue));
            return probe.DesiredSize.Width <= width;
        }
        if (Fits(text)) return text;
        // 1 ≤ chars ≤ length - 1; the widest middle-trimmed string that fits wins.
        int low = 1, high = text.Length - 1;
        // If nothing fits, low stays 1 and the result is "…" alone.
        while (low < high)
        {
            // Rounding mid up makes progress when low = mid; with a 10-character text the first
            // probe is (1 + 9 + 1) / 2 = 5.
            var mid = (low + high + 1) / 2;
            if (Fits(MiddleTrimmed(text, mid))) low = mid; else high = mid - 1;
        }
        return MiddleTrimmed(text, low);
    }

    /// `text` trimmed in the middle to at most `chars` characters (the rest becomes "…").
    internal static string MiddleTrimmed(string text, int chars)
    {
        if (chars <= 0 || text.Length <= chars) return text;
        // One or two characters leave no room for a head, the ellipsis and a tail.
        if (chars < 3) return "…";   // the "…" alone is the most middle trimming can show
        var kept = chars - 1;
        // Worked example: "abcdefghij" with chars 6 gives kept 5, head 3 and tail 2, so "abc…ij";
        // an odd kept count gives the extra character to the head.
        var head = (kept + 1) / 2;
        var tail = kept - head;
        return text[..head] + "…" + text[^tail..];
    }

    /// Per-device rows — (title, where it lives, value, ok): probe values on the left, the
    /// agent's activity on the right.
    static (string, string, string, bool)[] AgentSources(string id, AgentDetection detection,
        int live, bool installed, DateTimeOffset? last)
    {
        // Shows the local time of the last event, or a placeholder when none has arrived.
        var lastHeard = last.HasValue ? last.Value.ToLocalTime().ToString("HH:mm:ss") : "no events yet";
        // Any id that is not claude, codex, zcode or kimi-code gets the Antigravity rows; each
        // count switches to singular only when it is exactly 1.
        return id switch
        {
            "claude" =>
            [
                ("Claude Code", detection.Installed ? "claude" : "not found", detection.Installed ? "found" : "missing", detection.Installed),
                ("Event listener", "private pipe", lastHeard, true),
                ("Session registry", ClaudeHooks.ConfigDirectory + "\\sessions",
                    live == 1 ? "1 live session" : $"{live} live sessions", true),
            ],
            "codex" =>
            [
                ("Codex app", detection.Installed ? "codex" : "not found", detection.Installed ? "found" : "missing", detection.Installed),
                ("Threads", AgentHooks.CodexHome, live == 1 ? "1 live thread" : $"{live} live threads", true),
                ("Optional hooks", "private pipe", installed ? lastHeard : "not installed", installed),
            ],
            "zcode" =>
            [
                ("ZCode app", detection.Installed ? "ZCode" : "not found", detection.Installed ? "found" : "missing", detection.Installed),
                ("Task files", AgentHooks.Home + "\\.zcode", live == 1 ? "1 live task" : $"{live} live tasks", true),
            ],
            "kimi-code" =>
            [
                ("Kimi Code app", detection.Installed ? "Kimi Code" : "not found", detection.Installed ? "found" : "missing", detection.Installed),
                ("Session index", System.IO.Path.Combine(KimiCodeStore.LiveRoot, "session_index.jsonl"),
                    live == 1 ? "1 live session" : $"{live} live sessions", true),
                ("Optional hooks", "private pipe", installed ? lastHeard : "not installed", installed),
            ],
            _ =>
            [
                ("Antigravity app", detection.Installed ? "Antigravity" : "not found", detection.Installed ? "found" : "missing", detection.Installed),
                ("Conversation index", AgentHooks.Home + "\\.gemini",
                    live == 1 ? "1 local conversation" : $"{live} local conversations", true),
                ("Optional hooks", "private pipe", installed ? lastHeard : "not installed", installed),
            ],
        };
    }

    // MARK: - Remote

    FrameworkElement RemoteTab()
    {
        // These assignments fill the fields that RefreshRemote reads, so this method must run
        // first.
        remoteIntro = Note(Strings.Resolve("Follow Claude Code, Codex and ZCode CLI sessions on other machines over SSH. Install each agent's tracking hooks from the host's menu, then start a new session. Remote keys show activity and the final assistant text when a Stop hook supplies it; permissions and questions stay on the host."));
        remoteList = new StackPanel { Spacing = 0 };
        // The "Add host" input row.
        var box = remoteHostBox = new TextBox { PlaceholderText = Strings.Resolve("ssh alias, e.g. devbox"), Width = 220, VerticalAlignment = VerticalAlignment.Center };
        var addIcon = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        addIcon.Children.Add(new FontIcon { Glyph = "\uE710", FontSize = 12 });
        addIcon.Children.Add(new TextBlock { Text = Strings.Resolve("Add host") });
        Button addHost = SettingsChrome.Button("", SettingsChrome.ButtonSize.Large);
        addHost.Content = addIcon;
        AutomationProperties.SetName(addHost, Strings.Resolve("Add host"));
        // Starts disabled and is enabled only while CanAdd accepts the text against the aliases
        // already listed.
        addHost.IsEnabled = false;
        box.TextChanged += (_, _) => addHost.IsEnabled = RemoteHostRowModel.CanAdd(box.Text, deps.Host.RemoteRows().Select(r => r.Alias));
        remoteMessage = new TextBlock { TextWrapping = TextWrapping.Wrap };
        addHost.Click += (_, _) => AddRemoteHost();
        // Enter repeats the same CanAdd check, because the disabled button does not guard the
        // keyboard path.
        box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter && RemoteHostRowModel.CanAdd(box.Text, deps.Host.RemoteRows().Select(r => r.Alias))) AddRemoteHost(); };
        var addRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new Thickness(10) };
        addRow.Children.Add(box); addRow.Children.Add(addHost);
        // The host rows and the add row share one card.
        var card = CardPanel();
        card.Padding = new Thickness(0);
        card.Spacing = 0;
        card.Children.Add(remoteList);
        card.Children.Add(addRow);
        // The cast and the index rely on Section returning a Grid whose second child is the count
        // text, which starts at "0".
        var hostsHeader = (Grid)Section("Hosts", "0");
        remoteHostsCount = (TextBlock)hostsHeader.Children[1];
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(remoteIntro);
        body.Children.Add(hostsHeader);
        body.Children.Add(card);
        body.Children.Add(remoteMessage);
        body.Children.Add(Note(Strings.Resolve("Uses your ~/.ssh/config and keys (BatchMode, no prompts). Veltaro stores no passwords.")));
        var setup = new StackPanel { Spacing = 8 };
        // Each heading and detail pair is resolved through Strings and wrapped in a disclosure
        // with the detail indented beneath it.
        foreach ((string heading, string detail) in new[] {
            ("What the Codex install changes", "Codex install needs Python 3 on the host. It merges ~/.codex/hooks.json, keeps the first original in ~/.codex/hooks.json.veltaro-bak and the current install baseline in ~/.codex/hooks.json.veltaro-restore, writes ~/.local/share/veltaro/remote-agents/veltaro-codex-hook and uses ~/.local/state/veltaro/events.ndjson and ~/.local/state/veltaro/spool-enabled. Other hooks are kept. On the host, open interactive Codex, enter /hooks and review/trust the 12 Veltaro hooks, then start a new session. Remove Codex Hooks restores the current install baseline when untouched, otherwise preserves later user edits while removing its handlers. It removes the helper and restoration record; the first backup and shared spool remain."),
            ("What the ZCode CLI install changes", "ZCode CLI install needs Python 3 and merges ~/.zcode/cli/config.json. It keeps config.json.veltaro-bak and the current config.json.veltaro-restore beside that file, writes ~/.local/share/veltaro/remote-agents/veltaro-zcode-hook and shares the same private spool and enabled marker. Invalid config, symlinks, read-only config, detected concurrent edits and dormant user hooks are refused. Avoid editing config during install/removal. Seven lifecycle hooks show activity; title, model and final text appear only when supplied. Remote workspace stores are not read. Start a new CLI session after install. Removal restores untouched config bytes or absence; later edits and local approval hooks are kept. The helper and restoration record are removed; the first backup and shared spool remain."),
        })
        {
            var noteText = Note(Strings.Resolve(detail));
            noteText.Margin = new Thickness(18, 6, 0, 0);
            setup.Children.Add(SettingsChrome.Disclosure(Strings.Resolve(heading), noteText, false));
        }
        body.Children.Add(setup);
        return body;
    }

    void RefreshRemote()
    {
        var list = remoteList;
        // Returns early until RemoteTab has created the list.
        if (list == null) return;
        var rows = deps.Host.RemoteRows();
        // Rows are rebuilt from scratch on each call, so no state carries over between refreshes.
        list.Children.Clear();
        // The header count is only set if the count text exists.
        if (remoteHostsCount is { } hostCount) hostCount.Text = $"{rows.Count}";
        foreach (var row in rows)
        {
            var alias = row.Alias;
            // A message reported by the host takes precedence over the default subtitle.
            var statusText = deps.Host.RemoteMessage(alias) ?? RemoteHostsCopy.DefaultSubtitle(alias);
            var state = RemoteHostRowModel.StatusWord(row.State);
            var detail = RemoteHostRowModel.Detail(row.State, row.RetryIn, row.Detail, deps.Host.RemoteSessionCount(alias));
            // Only the exact state "connected" gets the gold dot and label; every other state is
            // gray.
            var connected = row.State == "connected";
            var dot = new Ellipse { Width = 7, Height = 7, Fill = connected ? gold : gray, VerticalAlignment = VerticalAlignment.Center };
            var nameStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            nameStack.Children.Add(dot);
            nameStack.Children.Add(Body(alias));
            var left = new StackPanel { Spacing = 2 };
            left.Children.Add(nameStack);
            left.Children.Add(new TextBlock { Text = statusText, FontSize = 12, Foreground = gray, TextWrapping = TextWrapping.Wrap });
            var right = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
            right.Children.Add(new TextBlock { Text = state, FontSize = 12, Foreground = connected ? gold : gray });
            right.Children.Add(new TextBlock { Text = detail, FontSize = 12, Foreground = gray, TextWrapping = TextWrapping.Wrap });
            var menuButton = SettingsChrome.Button("⋯", SettingsChrome.ButtonSize.Small);
            AutomationProperties.SetName(menuButton, RemoteHostsCopy.ActionsLabel(alias));
            var flyout = new MenuFlyout();
            foreach (var item in RemoteHostMenu.Items)
            {
                var menuItem = new MenuFlyoutItem { Text = item.Label };
                // Each menu item captures this row's alias and its own action, so a click acts on
                // the right host.
                var action = item.Action;
                menuItem.Click += (_, _) => RunRemoteHostAction(alias, action);
                flyout.Items.Add(menuItem);
            }
            menuButton.Flyout = flyout;
            var grid = new Grid { Padding = new Thickness(8, 10, 8, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(left, 0); Grid.SetColumn(right, 1); Grid.SetColumn(menuButton, 2);
            right.Margin = new Thickness(8, 0, 8, 0);
            grid.Children.Add(left); grid.Children.Add(right); grid.Children.Add(menuButton);
            // This later padding replaces the one set when the grid was created, leaving 14
            // horizontal and 10 vertical.
            grid.Padding = new Thickness(14, 10, 14, 10);
            list.Children.Add(grid);
            // A hairline follows every row, including the last one before the add row.
            list.Children.Add(new Border { Height = 1, Background = SettingsChrome.Hairline });
        }
    }
}

/*
 * Builds the agents page of the settings window: a left list with one row per built-in adapter in
 * AgentOrder, one row per external adapter, a connection-check button with its results, and two
 * action tiles, then fills the right-hand detail pane for whichever entry is selected. The
 * selectedAgent field is the shared state: each tap sets it and calls RefreshAgents, which clears
 * and rebuilds the whole list and then the matching detail page. The connection check runs on a
 * background task and hands its results back through the window's dispatcher before rebuilding.
 * The Adapter API page is a special selection that replaces the agent detail.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Veltaro.Host;
using Veltaro.Sessions;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Rect = Windows.Foundation.Rect;

namespace Veltaro.App;

internal sealed partial class SettingsWindow
{
    private void RefreshAgents()
    {
        // ToDictionary throws if detection reports the same Id twice; every id in AgentOrder must
        // also be present, since detection[id] below throws on a missing key.
        var detection = AgentHooks.Detect().ToDictionary(d => d.Id);
        var sessions = deps.Host.Agents;

        // The list is rebuilt from scratch on each call, so every tap or toggle that calls back in
        // redraws all rows with current state.
        agentList.Children.Clear();
        agentList.Children.Add(Section("Adapters",
            $"{AgentOrder.Count(AgentEnabled)} on"));

        foreach (var id in AgentOrder)
        {
            var d = detection[id];
            var list = sessions.Where(s => s.Agent == id).ToArray();
            // For sessions with statuses Permission, Running and Offline, attention is 1 and live
            // is 2; Offline is the only status not counted as live.
            int attention = list.Count(s => s.Status is "Permission" or "Question");
            int live = list.Count(s => s.Status != "Offline");
            bool enabled = AgentEnabled(id);
            var hook = HookStatus(id);
            bool hookInstalled = hook.IsInstalled;
            bool hookOutdated = hook.IsOutdated;
            bool hooked = hookInstalled || hookOutdated;
            // Watch-only stays off without a hook: jsonl/sqlite tailing cannot catch gapless
            // between-turn tool runs, so we say connect hooks rather than imply coverage.
            bool watchOnly = id is "codex" or "antigravity" or "kimi-code";
            // zcode is filesystem-read, like cursor, so no watch-only tag.
            bool fsRead = id == "zcode";
            // AgentDetailModel keeps this page, the hero and the adapter.json catalog in
            // accord about which capability tag an adapter carries.
            string pill = AgentDetailModel.ListPill(enabled, attention, live, fsRead, watchOnly, hookInstalled, hookOutdated);
            // First throws unless a built-in descriptor matches the id after MacAgentId maps it,
            // so each entry in AgentOrder needs a matching built-in.
            var agent = AgentDescriptor.BuiltIns.First(a => a.Id.RawValue == MacAgentId(id));
            // The seeded scheme, not the driver default: derive from the seed hue.
            var listSpec = agent.PaletteSpec(AgentUserHue(MacAgentId(id)));
            var listPalette = OrbPalette.Make(listSpec);
            // settings.jsx: on/no sessions = static dim dot; watch-only with sessions = breathing mark.
            var listActivity = AgentDetailModel.ListOrbActivity(enabled, live, fsRead, watchOnly,
                hookInstalled, hookOutdated, d.Installed);
            var mark = AgentOrbMark(agent, listSpec, listActivity, 32, null);
            mark.Opacity = enabled ? 1 : 0.6; // settings.jsx: .settings-agent-icon { opacity: .6 } when off

            // The first matching branch wins: off rows are faint, then pending attention, then
            // filesystem-read, then unhooked watch-only, then an outdated hook, then no hook, and
            // finally an installed hook. For example, enabled codex with no hook and two live
            // sessions gets the identity colour in bold.
            uint tagColor;
            bool tagBold;
            if (!enabled) { tagColor = Faint; tagBold = false; }
            else if (attention > 0) { tagColor = AttentionText(listPalette); tagBold = true; }
            else if (fsRead) { tagColor = live > 0 ? IdentityText(listPalette) : Dim; tagBold = live > 0; }
            else if (watchOnly && !hooked) { tagColor = live > 0 ? IdentityText(listPalette) : Faint; tagBold = live > 0; }
            else if (hookOutdated) { tagColor = AttentionText(listPalette); tagBold = true; }
            else if (!hookInstalled) { tagColor = live > 0 ? IdentityText(listPalette) : Dim; tagBold = live > 0; }
            else { tagColor = IdentityText(listPalette); tagBold = true; }

            var toggle = PlainSwitch(d.Name);
            // The handler acts only when the switch differs from the enabled state this row was
            // built with, so setting IsOn here and then toggling back to the original state never
            // calls SetAgentEnabled.
            bool switching = true;
            toggle.IsOn = enabled;
            switching = false;
            toggle.Toggled += (_, _) => { if (!switching && toggle.IsOn != enabled) SetAgentEnabled(id, toggle.IsOn); };

            var name = Body(d.Name);
            name.TextWrapping = TextWrapping.NoWrap;
            name.Foreground = enabled ? SettingsChrome.Text : SettingsChrome.Text2;
            if (id == selectedAgent) name.FontWeight = FontWeights.SemiBold;

            var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(name);
            text.Children.Add(StatusPill(pill, tagColor, tagBold));

            var grid = new Grid { Padding = new Thickness(10), CornerRadius = new CornerRadius(9), ColumnSpacing = 11 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toggle.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(mark, 0); Grid.SetColumn(text, 1); Grid.SetColumn(toggle, 2);
            grid.Children.Add(mark); grid.Children.Add(text); grid.Children.Add(toggle);
            // Selection is shown both by the semibold name and by this fill, each keyed on
            // selectedAgent.
            if (id == selectedAgent) grid.Background = SettingsChrome.SelectedFill;

            var captured = id;
            // Tapping selects this adapter and rebuilds the list, which moves the highlight and
            // swaps the detail pane.
            grid.Tapped += (_, _) => { selectedAgent = captured; RefreshAgents(); };
            agentList.Children.Add(grid);
        }

        foreach (var adapter in deps.Host.ExternalAdapters)
        {
            var externalId = adapter.Id.RawValue;
            // Every session whose Agent equals this adapter's id is counted here, with no status
            // filter, unlike the live count for built-ins.
            int liveSessions = sessions.Count(s => s.Agent == externalId);
            // Access is checked before registration, so a waiting or denied adapter never shows
            // as Connected or Live. Three live sessions read "Live · 3 sessions"; one reads "Live
            // · 1 session".
            string pill = adapter.Access == ExternalAdapterAccess.AwaitingUser ? "Waiting for you"
                : adapter.Access == ExternalAdapterAccess.Denied ? "Off"
                : !adapter.IsRegistered ? "Disconnected"
                : liveSessions > 0 ? "Live · " + (liveSessions == 1 ? "1 session" : $"{liveSessions} sessions")
                : "Connected";
            // The icon bytes are passed only when ShowRowIcon approves them together with the
            // providerAppIcons preference; otherwise the mark is drawn without an icon.
            var iconData = AgentDetailModel.ShowRowIcon(adapter.Icon?.Png56,
                deps.Prefs.GetBoolean("providerAppIcons")) ? adapter.Icon?.Png56 : null;
            var row = new StackPanel { Padding = new Thickness(8), Spacing = 11, Orientation = Orientation.Horizontal };
            // Same precedence as the tag: waiting blocks, denied or unregistered idles, and any live
            // session turns the mark to attention.
            var extActivity = adapter.Access == ExternalAdapterAccess.AwaitingUser ? SessionActivity.Error
                : adapter.Access == ExternalAdapterAccess.Denied || !adapter.IsRegistered ? SessionActivity.Idle
                : liveSessions > 0 ? SessionActivity.WaitingPermission : SessionActivity.Idle;
            row.Children.Add(AgentOrbMark(adapter, 32, iconData, extActivity));
            var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(Body(adapter.Descriptor.DisplayName));
            // Tags for external adapters take their colours from the adapter's own palette.
            var extPalette = OrbPalette.Make(adapter.Descriptor.Palette);
            uint tag; bool tagBold;
            // Awaiting access takes the attention colour; denied or unregistered adapters are
            // faint; a registered adapter uses its identity colour in bold only while it has
            // sessions, otherwise dim.
            if (adapter.Access == ExternalAdapterAccess.AwaitingUser) { tag = AttentionText(extPalette); tagBold = true; }
            else if (adapter.Access == ExternalAdapterAccess.Denied || !adapter.IsRegistered) { tag = Faint; tagBold = false; }
            else { tag = liveSessions > 0 ? IdentityText(extPalette) : Dim; tagBold = liveSessions > 0; }
            text.Spacing = 4;
            text.Children.Add(StatusPill(pill, tag, tagBold));
            row.Children.Add(text);
            if (externalId == selectedAgent) row.Background = SettingsChrome.SelectedFill;
            // As with built-in rows, the raw external id becomes the selection, which is how the
            // detail lookup further down finds this adapter again.
            row.Tapped += (_, _) => { selectedAgent = externalId; RefreshAgents(); };
            agentList.Children.Add(row);
        }

        AddHookDiagnostics();

        // A "Build your own" tile under the list that switches to the Adapter API detail.
        var addTile = new Button { Content = "Build your own", HorizontalAlignment = HorizontalAlignment.Stretch, FontFamily = SettingsChrome.Flex, Margin = new Thickness(0, 10, 0, 0) };
        SettingsChrome.StyleButton(addTile, SettingsChrome.ButtonSize.Large);
        // The fill is set on both the property and the ButtonBackground resource, so the button's
        // style does not paint over the selected colour.
        if (selectedAgent == AdapterApiPageId) { addTile.Background = SettingsChrome.SelectedFill; addTile.Resources["ButtonBackground"] = SettingsChrome.SelectedFill; }
        addTile.Click += (_, _) => { selectedAgent = AdapterApiPageId; RefreshAgents(); };
        agentList.Children.Add(addTile);

        var request = new Button { Content = "Request yours", HorizontalAlignment = HorizontalAlignment.Stretch, FontFamily = SettingsChrome.Flex, Margin = new Thickness(0, 6, 0, 0) };
        SettingsChrome.StyleButton(request, SettingsChrome.ButtonSize.Large);
        ToolTipService.SetToolTip(request, "Ask Veltaro to integrate another mainstream AI IDE.");
        // The launch result is discarded, so a failed launch is not reported in the window.
        request.Click += (_, _) => _ = Windows.System.Launcher.LaunchUriAsync(new Uri("https://veltaro.example/adapters"));
        agentList.Children.Add(request);

        // The Adapter API page owns the detail pane, so returning here keeps the agent detail from
        // being built over it.
        if (selectedAgent == AdapterApiPageId) { BuildAdapterApiPage(); return; }

        // An id that matches an external adapter gets that adapter's detail; any other id,
        // including every built-in, goes to BuildAgentDetail with the detection map.
        var external = deps.Host.ExternalAdapters.FirstOrDefault(a => a.Id.RawValue == selectedAgent);
        if (external is not null) BuildExternalAdapterDetail(external, sessions);
        else BuildAgentDetail(detection, sessions);
    }

    // A button that runs the connection check, then, once results are in, a card
    // with one row per check and its context.
    private void AddHookDiagnostics()
    {
        // While a check is running, the button reads "Checking…" and is disabled, so it cannot
        // start a second run.
        var run = new Button { Content = diagnosingHooks ? "Checking…" : "Check connections", IsEnabled = !diagnosingHooks, HorizontalAlignment = HorizontalAlignment.Stretch, FontFamily = SettingsChrome.Flex, Margin = new Thickness(0, 10, 0, 0) };
        SettingsChrome.StyleButton(run, SettingsChrome.ButtonSize.Large);
        run.Click += (_, _) => RunHookDiagnostics();
        agentList.Children.Add(run);
        // With no results yet, or while a run has cleared them, only the button is shown.
        if (hookDiagnostics is null) return;
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(Body("Connection check"));
        foreach (var check in hookDiagnostics.Rows)
            panel.Children.Add(new TextBlock { Text = check.Label + (check.Context is null ? "" : " " + check.Context), FontSize = 11, TextWrapping = TextWrapping.Wrap });
        agentList.Children.Add(Card(panel));
    }

    private void RunHookDiagnostics()
    {
        // The flag is set before the refresh so the rebuilt button already shows the disabled
        // checking state, and older results are cleared so their card disappears.
        if (diagnosingHooks) return;
        diagnosingHooks = true;
        hookDiagnostics = null;
        RefreshAgents();
        var source = new LocalHookDiagnosticsSource(deps.Host, HookProtocol.StateDirectory, ClaudeHooks.HelperPath);
        // The continuation runs off the UI thread, so clearing the flag, storing the results and
        // rebuilding are all queued onto the window's dispatcher.
        System.Threading.Tasks.Task.Run(() => HookDiagnostics.RunAsync(source)).ContinueWith(task =>
            window.DispatcherQueue.TryEnqueue(() => { diagnosingHooks = false; hookDiagnostics = task.Result; RefreshAgents(); }));
    }

    private void BuildAdapterApiPage()
    {
        // Clearing first also detaches agentsMessage from any earlier build before it is added
        // again at the end.
        agentDetail.Children.Clear();
        var title = Body("Adapter API");
        title.FontSize = 20;
        agentDetail.Children.Add(title);
        agentDetail.Children.Add(Note("Protocol v1  ·  preview"));

        // The settings come from the enterprise policy lookup together with the resolved user
        // preferences.
        var policy = AdapterApiSettings.Read(Veltaro.Host.EnterprisePolicy.DisplayValue, deps.Prefs.Resolved());
        var toggle = PlainSwitch("Adapter API");
        bool switching = true;
        toggle.IsOn = policy.Enabled;
        // When the policy supplies any adapterAPIEnabled value, the switch is locked and only
        // shows the resulting state.
        toggle.IsEnabled = Veltaro.Host.EnterprisePolicy.DisplayValue("adapterAPIEnabled") is null;
        switching = false;
        // The switch only writes the preference; the page is not rebuilt here, so the status words
        // change on a later refresh.
        toggle.Toggled += (_, _) => { if (!switching) deps.Prefs.Set("adapterAPIEnabled", JsonValue.Create(toggle.IsOn)); };

        string discoveryPath = AdapterApiDiscovery.StandardPath(HookProtocol.ProcessEnvironment());
        // The discovery status word follows the host's adapter API state; when the API
        // is neither serving nor waiting for a listener, it follows the policy.
        string discoveryStatus = deps.Host.AdapterApiStatus switch
        {
            AdapterApiStatus.Serving => AgentDetailModel.DiscoveryStatusWord(true, true, false),
            AdapterApiStatus.WaitingForListener => AgentDetailModel.DiscoveryStatusWord(true, false, true),
            _ => AgentDetailModel.DiscoveryStatusWord(policy.Enabled, false, false),
        };
        var regenerate = SettingsChrome.Button("Regenerate token", SettingsChrome.ButtonSize.Large);
        // A new token can be issued only while the API is serving; afterwards the page is rebuilt
        // so status and button state follow the host.
        regenerate.IsEnabled = deps.Host.AdapterApiStatus is AdapterApiStatus.Serving;
        regenerate.Click += (_, _) => { deps.Host.RegenerateAdapterApiToken(); RefreshAgents(); };

        var access = new StackPanel { Spacing = 10 };
        access.Children.Add(Section("Access"));
        access.Children.Add(Card(
            Row("Let your own tools show sessions", "Scripts and agents on this computer can put sessions on the keypad. Each new one asks you first.", toggle),
            Row("Discovery file", discoveryPath + "  ·  " + discoveryStatus, new TextBlock()),
            Row("Token", "Adapters read it from the discovery file. A new token ends every registration: each adapter must read the file again and register again.", regenerate)));
        agentDetail.Children.Add(access);

        // The same example text is shown in the card and copied to the clipboard as plain text by
        // the button below.
        string example = AdapterApiSettings.TryItExample(discoveryPath);
        var copy = SettingsChrome.Button("Copy PowerShell example", SettingsChrome.ButtonSize.Large);
        copy.Click += (_, _) => { var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage(); pkg.SetText(example); Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg); };
        var tryIt = new StackPanel { Spacing = 10 };
        tryIt.Children.Add(Section("Try it"));
        tryIt.Children.Add(Card(Mono(example), Note("The token stays inside PowerShell, never on the command line."), copy));
        agentDetail.Children.Add(tryIt);

        agentDetail.Children.Add(Note("Build an adapter: the protocol is in docs/adapter-protocol, with reference adapters in shell, Python and Node in adapters/examples."));
        agentDetail.Children.Add(new HyperlinkButton { Content = "Protocol docs and examples", NavigateUri = new Uri("https://veltaro.example/adapters"), FontFamily = SettingsChrome.Flex });
        // The shared message element goes last, below the docs link.
        agentDetail.Children.Add(agentsMessage);
    }
}

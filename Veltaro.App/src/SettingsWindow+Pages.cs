/*
 * Rebuilds the settings pane for one agent from scratch: it picks the selected agent, clears
 * agentDetail, then stacks a header with name and orb previews, status notes, colour and key-style
 * cards, an integration card, a sources card, extra sections for antigravity, kimi-code, codex and
 * claude, a privacy note and finally agentsMessage. The hook state from HookStatus and the
 * detection result decide labels, icon colours and which buttons show. Event handlers wired here
 * save preferences, edit hooks, copy text or open the agent. The detections dictionary must hold
 * an entry for the chosen id, since it is indexed directly.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Veltaro.Host;
using Veltaro.Sessions;
using Windows.ApplicationModel.DataTransfer;

namespace Veltaro.App;

internal sealed partial class SettingsWindow
{
    void BuildAgentDetail(Dictionary<string, AgentDetection> detections, AgentSession[] sessions)
    {
        // A selection outside AgentOrder falls back to claude, so the pane always shows some
        // agent.
        var id = AgentOrder.Contains(selectedAgent) ? selectedAgent : "claude";
        // The indexer throws KeyNotFoundException when detections lacks this id.
        var detection = detections[id];
        var mine = sessions.Where(s => s.Agent == id).ToArray();
        // Counts only sessions blocked on the user. For example, statuses Permission, Question and
        // Thinking give 2.
        var attention = mine.Count(s => s.Status is "Permission" or "Question");
        // Anything not Offline counts as running. AgentSources uses this count for its rows.
        var running = mine.Count(s => s.Status != "Offline");
        var hook = HookStatus(id);
        var installed = hook.IsInstalled;
        var outdated = hook.IsOutdated;
        // A hook Veltaro wrote counts as managed even when it is outdated. That is why the button
        // reads Reinstall and Remove stays visible.
        var managed = installed || outdated;
        var enabled = AgentEnabled(id);
        // These three agents work without an install step. The flag changes the status word, the
        // icon colours and the files heading.
        var zeroInstall = id is "codex" or "antigravity" or "kimi-code";
        var isZCode = id == "zcode";
        // Clearing first keeps repeated rebuilds from stacking duplicate cards.
        agentDetail.Children.Clear();

        // Identity header, with its orb.
        var descriptor = AgentDescriptor.BuiltIns.First(d => d.Id.RawValue == MacAgentId(id));
        var title = Body(detection.Name);
        title.FontSize = 22;
        title.FontWeight = FontWeights.SemiBold;
        title.TextWrapping = TextWrapping.NoWrap;
        var origin = new TextBlock
        {
            Text = AgentDetailModel.HeaderOriginLine(true, "1.4.2"),
            FontFamily = SettingsChrome.Code,
            FontSize = 12,
            Foreground = SettingsChrome.Text2,
            TextWrapping = TextWrapping.NoWrap,
        };
        var names = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(title);
        names.Children.Add(origin);
        var report = SettingsChrome.Button("Report adapter issue", SettingsChrome.ButtonSize.Small);
        report.HorizontalAlignment = HorizontalAlignment.Left;
        report.Margin = new Thickness(0, 4, 0, 0);
        // The checks run in order, so Off wins over everything. For example, a disabled but
        // installed agent reports "Off", and an enabled codex without a hook reports
        // "Zero-install".
        var integrationWord = !enabled ? "Off"
            : isZCode ? "Reads ZCode tasks"
            : installed ? "Installed"
            : zeroInstall ? "Zero-install" : "Not installed";
        // The delivery log is read when the button is clicked, not when the pane is built, so the
        // report carries the latest error line. It passes null when the log has no entry.
        report.Click += (_, _) => ReportAdapterIssue(
            detection.Name, "1.4.2", integrationWord,
            HookDeliveryLog.LastEntry(HookDeliveryLog.PathIn()) is { } hookError ? HookDeliveryLog.LastErrorLine(hookError) : null);
        names.Children.Add(report);

        // One palette, derived from the user's hue for this agent, feeds the orb previews and the
        // integration dot below.
        var palette = descriptor.PaletteSpec(AgentUserHue(MacAgentId(id)));
        var preview = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        (SessionActivity activity, string label)[] orbStates =
        [
            (SessionActivity.Thinking, "Thinking"),
            (SessionActivity.WaitingPermission, "Waiting"),
            (SessionActivity.Done, "Done"),
        ];
        // Shows three sample orbs of 34 px, each labelled with the state it previews.
        foreach (var (activity, label) in orbStates)
        {
            var cell = new StackPanel { Spacing = 4 };
            cell.Children.Add(Orbs.Orb(descriptor.Id.RawValue, palette, activity, 34));
            cell.Children.Add(new TextBlock
            {
                Text = label,
                FontFamily = SettingsChrome.Code,
                FontSize = 9,
                Foreground = SettingsChrome.Text2,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            preview.Children.Add(cell);
        }
        // Gives screen readers one name for the whole preview group.
        AutomationProperties.SetName(preview, $"Working, waiting and done orbs in {detection.Name}'s colours");
        // The names column takes all remaining width and the previews keep their natural size on
        // the right. Names stays in column 0 by default.
        var header = new Grid { ColumnSpacing = 14 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(preview, 1);
        header.Children.Add(names);
        header.Children.Add(preview);
        var headerCard = CardPanel();
        headerCard.Padding = new Thickness(18, 14, 18, 14);
        headerCard.CornerRadius = new CornerRadius(14);
        headerCard.Children.Add(header);
        agentDetail.Children.Add(headerCard);

        if (!enabled)
        {
            agentDetail.Children.Add(Note("Off: its sessions stay off the keypad and out of the menu. What it installed stays installed."));
        }
        if (attention > 0)
        {
            // Picks singular or plural wording. For example, 1 gives "1 session needs you" and 3
            // gives "3 sessions need you".
            agentDetail.Children.Add(Note(attention == 1 ? "1 session needs you" : $"{attention} sessions need you"));
        }

        // Colours and key style.
        agentDetail.Children.Add(BuildColourCard(MacAgentId(id), descriptor));
        agentDetail.Children.Add(BuildKeyStyleCard(MacAgentId(id)));

        // Integration: one card. Identity on the left, action on the right.
        var expectedEvents = id == "claude"
            ? ClaudeHooks.Events.Length
            : AgentHooks.Events(id).Length;
        // Only Claude with a Veltaro hook and at least one session counted by ClaudeRestartCount
        // asks for a reconnect.
        var needsReconnect = id == "claude" && managed && ClaudeRestartCount() > 0;
        // ZCode gets a fixed title and sentence. Every other agent's text comes from
        // AgentDetailModel, built from the hook and detection flags.
        var calloutTitle = isZCode
            ? AgentDetailModel.ZCodeCalloutTitle("~/.zcode")
            : AgentDetailModel.IntegrationTitle(detection.Name, id == "claude",
                zeroInstall, installed, needsReconnect, detection.Installed, outdated);
        var detail = isZCode
            ? "Veltaro follows ZCode tasks from their files. Nothing to set up: start a task in ZCode and it gets a key."
            : AgentDetailModel.IntegrationLine(id, detection.Name, installed,
                needsReconnect, detection.Installed, expectedEvents, "1.4.2",
                outdated, hook.Message);

        var installButton = SettingsChrome.Button(managed ? "Reinstall" : "Install", SettingsChrome.ButtonSize.Small);
        // Install stays enabled when the agent is detected or a managed hook exists. So an
        // existing hook can be reinstalled even if the agent is no longer found.
        installButton.IsEnabled = detection.Installed || managed;
        var removeButton = SettingsChrome.Button("Remove", SettingsChrome.ButtonSize.Small, destructive: true);
        // Remove only makes sense for something Veltaro wrote; ZCode writes nothing.
        removeButton.Visibility = managed && !isZCode ? Visibility.Visible : Visibility.Collapsed;
        // Both handlers capture this rebuild's id, so each click acts on the agent that was shown
        // when the pane was built.
        installButton.Click += (_, _) => EditHooks(id, install: true);
        removeButton.Click += (_, _) => EditHooks(id, install: false);

        var orbPalette = OrbPalette.Make(palette);
        // The dot uses the waiting accent when an agent that needs a hook has none, or when the
        // hook is outdated. A fixed colour stands in if the palette has no waiting accent.
        // Otherwise the identity fill is used.
        var identityFill = (!zeroInstall && !managed && !isZCode) || outdated
            ? orbPalette.Accent.GetValueOrDefault(SessionActivity.WaitingPermission, 0xE0703Fu)
            : IdentityFill(orbPalette);
        var dot = new Grid { Width = 34, Height = 34, VerticalAlignment = VerticalAlignment.Center };
        dot.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Fill = new SolidColorBrush(Rgb(identityFill, (byte)(SettingsChrome.Theme == ElementTheme.Dark ? 41 : 46)))
        });
        dot.Children.Add(new FontIcon
        {
            Glyph = outdated ? "\uE72C" : managed || isZCode ? "\uE73E" : "\uEA86",
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Rgb(zeroInstall && !outdated || installed || isZCode ? IdentityText(orbPalette) : AttentionText(orbPalette), 255))
        });
        var copy = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        var statusTitle = Body(calloutTitle);
        statusTitle.FontWeight = FontWeights.SemiBold;
        copy.Children.Add(statusTitle);
        copy.Children.Add(new TextBlock
        {
            Text = detail,
            FontFamily = SettingsChrome.Code,
            FontSize = 12,
            Foreground = SettingsChrome.Text2,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = isZCode ? 0 : 2,
        });

        // Three columns: dot, copy and actions. The dot stays in column 0 by default.
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(14, 12, 14, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // ZCode gets no actions. Its buttons are built but never added.
        if (!isZCode)
        {
            actions.Children.Add(installButton);
            actions.Children.Add(removeButton);
        }
        Grid.SetColumn(copy, 1);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(dot);
        grid.Children.Add(copy);
        grid.Children.Add(actions);
        var integrationCard = CardPanel();
        // The card itself has no padding and no spacing, so the grid padding and hairline margins
        // set all the insets.
        integrationCard.Padding = new Thickness(0);
        integrationCard.Spacing = 0;
        integrationCard.Children.Add(grid);

        // Files the integration writes on disk; zero-install agents
        // list them too, headed as written only if installed.
        var files = isZCode ? Array.Empty<string>() : AgentFiles(id);
        if (files.Length > 0)
        {
            // The hairline starts 14 px in, lining up with the grid's left padding.
            integrationCard.Children.Add(new Border
            {
                Height = 1,
                Background = SettingsChrome.Hairline,
                Margin = new Thickness(14, 0, 0, 0)
            });
            var box = new StackPanel { Spacing = 4, Padding = new Thickness(14, 10, 14, 10) };
            var heading = new TextBlock
            {
                Text = zeroInstall ? "WRITES ONLY IF YOU INSTALL" : "WRITES",
                FontFamily = SettingsChrome.Code,
                FontSize = 10,
                CharacterSpacing = 120,
                Foreground = SettingsChrome.Text2,
                Margin = new Thickness(0, 0, 0, 1),
            };
            box.Children.Add(heading);
            foreach (var file in files)
            {
                var line = new TextBlock
                {
                    Text = file,
                    FontFamily = SettingsChrome.Code,
                    FontSize = 10,
                    Foreground = SettingsChrome.Text2,
                    TextWrapping = TextWrapping.NoWrap
                };
                ToolTipService.SetToolTip(line, file);
                // The full path stays in the tooltip. Re-fit on resize
                // because layout width arrives after construction.
                var cell = new Border { Child = line };
                // FitMiddle refits the path to each new width. Until the first layout pass the
                // full path is shown.
                cell.SizeChanged += (_, e) => line.Text = FitMiddle(file, e.NewSize.Width, line);
                box.Children.Add(cell);
            }
            integrationCard.Children.Add(box);
        }

        var integration = new StackPanel { Spacing = 10 };
        integration.Children.Add(Section("Integration"));
        integration.Children.Add(integrationCard);

        var sourceGroup = new StackPanel { Spacing = 0 };
        // The last hook event for this agent is read once here and handed to AgentSources.
        var lastHookEvent = deps.Host.LastEvent(id);
        // The flag puts separators only between rows, so n rows get n-1 hairlines.
        var first = true;
        foreach (var source in AgentSources(id, detection, running, managed, lastHookEvent))
        {
            if (!first)
            {
                sourceGroup.Children.Add(new Border
                {
                    Height = 1,
                    Background = SettingsChrome.Hairline,
                    Margin = new Thickness(14, 0, 0, 0)
                });
            }
            first = false;
            // The four tuple items from AgentSources are passed to StatusRow in order.
            sourceGroup.Children.Add(StatusRow(source.Item1, source.Item2, source.Item3, source.Item4));
        }
        var sourcesCard = CardPanel();
        sourcesCard.Padding = new Thickness(0);
        sourcesCard.Spacing = 0;
        sourcesCard.Children.Add(sourceGroup);
        var sources = new StackPanel { Spacing = 10 };
        sources.Children.Add(Section("Sources"));
        sources.Children.Add(sourcesCard);

        // Integration and sources are added only now, so on screen they appear below the colour
        // and key-style cards.
        agentDetail.Children.Add(integration);
        agentDetail.Children.Add(sources);

        if (id == "antigravity")
        {
            agentDetail.Children.Add(Note(
                "Conversations come from the local Antigravity desktop app, with live text. " +
                "A tap opens Antigravity. Supported questions can be answered from the keypad. " +
                "If an Antigravity update changes how it talks to Veltaro, live text and keypad answers stop until Veltaro catches up. " +
                "Other requests stay in Antigravity."));
        }
        if (id == "kimi-code")
        {
            agentDetail.Children.Add(Note(
                "Sessions come from Kimi Code's files on this computer, with live text. " +
                "A tap brings the session's terminal or Kimi window to the front. " +
                "Keypad answers work only for sessions in Kimi's own server (kimi web, kimi rc, or a terminal session handed over with /rc); " +
                "every other Kimi session shows its state, and you answer it on the computer. " +
                "Kimi's server API is experimental: if a Kimi update changes it, keypad answers stop until Veltaro catches up, and sessions still show."));
            // Kimi's server status is read from its live root once per rebuild. Each callout
            // returned becomes its own card with no steps and no action.
            foreach (var (callout, callDetail) in AgentDetailModel.KimiCodeCallouts(
                AgentDetailModel.KimiServerStatusFor(Veltaro.Sessions.KimiCodeStore.LiveRoot)))
            {
                agentDetail.Children.Add(Callout(callout, callDetail, "", null));
            }
        }

        if (id == "codex")
        {
            // Waiting comes from Codex's own engine events; the endpoint
            // field sets the terminal engine address.
            var sourceNote = new StackPanel { Spacing = 6 };
            sourceNote.Children.Add(Note("Waiting comes from Codex itself: a key shows waiting only while Codex really asks you."));
            sourceNote.Children.Add(Note("Supported desktop Codex questions can be answered from the keypad. Other answers stay on screen."));
            sourceNote.Children.Add(Body("Terminal engine address"));
            sourceNote.Children.Add(Note("Blank covers the default shared daemon. Desktop chats are read from the running Codex app automatically. Unreachable or incompatible engines show activity only."));
            var endpoint = new TextBox { PlaceholderText = "unix:///C:/path/to/socket or ws://localhost:port", MinWidth = 320 };
            // Filling the box before subscribing to TextChanged keeps the initial load from
            // writing the value straight back.
            endpoint.Text = deps.Prefs.GetString("codexApprovalEndpoint");
            // The preference is saved on every keystroke. The note that follows tells the user a
            // restart is needed.
            endpoint.TextChanged += (_, _) => deps.Prefs.Set("codexApprovalEndpoint", JsonValue.Create(endpoint.Text));
            sourceNote.Children.Add(endpoint);
            sourceNote.Children.Add(Note("Restart Veltaro after changing this address. Veltaro never starts or resumes Codex work."));

            var source = new StackPanel { Spacing = 10 };
            source.Children.Add(Section("Native waiting"));
            source.Children.Add(Card(sourceNote));
            agentDetail.Children.Add(source);

            // Codex's events are one trust away; the hint offers that one.
            var cxreport = AgentDetailModel.TrustCallout(
                AgentDetailModel.TrustNote(managed, false,
                    deps.Host.LastEvent(id).HasValue),
                AgentHooks.Events("codex").Length);
            // Steps are numbered from 1. For example, steps "a" and "b" become "1. a" and "2. b"
            // on separate lines.
            var cxsteps = string.Join("\n",
                cxreport.Steps.Select((s, i) => $"{i + 1}. {s}"));
            agentDetail.Children.Add(Callout(cxreport.Title,
                cxreport.Body, cxsteps,
                cxreport.Action is null ? null
                    : (cxreport.Action, () =>
                    {
                        // Launches codex through the shell. Any exception from the launch, such as
                        // codex not being found, is swallowed so the click cannot crash the
                        // window.
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("codex") { UseShellExecute = true }); }
                        catch { }
                    })));
        }

        if (id == "claude")
        {
            // Sessions that predate the hook install get a restart
            // callout; sessions without hook events get a check.
            var allSessions = deps.Host.TrackerSessions;
            // The time the ledger file was last written stands as the install time. With no
            // ledger, installAt is null.
            var ledger = InstalledHooks.ClaudeLedger(ClaudeHooks.ConfigDirectory, ClaudeHooks.HelperPath, HookVariants.Current);
            var installAt = ledger is null ? (DateTimeOffset?)null
                : new DateTimeOffset(File.GetLastWriteTimeUtc(ledger), TimeSpan.Zero);
            // Only sessions that have a pid are checked against the install time.
            var predating = ClaudeHookHealth.PredatingPids(
                from s in allSessions where s.Pid is int _ select s.Pid!.Value, installAt, null);
            // Split divides the sessions into those that need a restart for live text and those
            // that have produced no hook events.
            var (live, listen) = ClaudeHookHealth.Split(allSessions, predating);
            if (managed && live.Count > 0)
            {
                agentDetail.Children.Add(Callout(
                    live.Count == 1 ? "Restart 1 session for live text"
                        : $"Restart {live.Count} sessions for live text",
                    "These sessions started before the plugin was installed. " +
                    "Their state is tracked, but live text appears only after you restart them in Claude Code.",
                    string.Join("  ·  ", live.Take(4).Select(s => s.Title)), null));
            }
            if (managed && listen.Count > 0)
            {
                agentDetail.Children.Add(Callout(
                    "No hook events received",
                    ClaudeHookHealth.CalloutText(
                        HookDeliveryLog.LastEntry(HookDeliveryLog.PathIn()),
                        null),
                    string.Join("  ·  ", listen.Take(4).Select(s => s.Title)),
                    ("Copy test command", () =>
                    {
                        var cdata = new DataPackage();
                        cdata.SetText(ClaudeHookHealth.TestCommand());
                        // The test command is placed on the clipboard, replacing whatever was
                        // there.
                        Clipboard.SetContent(cdata);
                    })));
            }

            var background = PlainSwitch("Background sessions");
            // Setting IsOn raises Toggled. The flag stops that initial load from writing the
            // preference back.
            var switching = true;
            background.IsOn = deps.Prefs.GetBoolean("showBackgroundSessions");
            switching = false;
            background.Toggled += (_, _) =>
            {
                if (!switching)
                {
                    deps.Prefs.Set("showBackgroundSessions", JsonValue.Create(background.IsOn));
                }
            };
            var session = new StackPanel { Spacing = 10 };
            session.Children.Add(Section("Sessions"));
            session.Children.Add(Card(
                Row("Show background sessions", "Agent runs without a window (scheduled or headless) get keys too.", background)));
            agentDetail.Children.Add(session);
        }

        // The privacy promise for what this agent ships.
        var privacy = AgentDetailModel.PrivacyLine(id, null);
        if (privacy.Length > 0)
        {
            agentDetail.Children.Add(Note(privacy));
        }

        // agentsMessage is one shared element. The Clear at the top detaches it, so it can be
        // appended again as the last child on every rebuild.
        agentDetail.Children.Add(agentsMessage);
    }
}

using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace Veltaro.App;

/// <summary>
/// The three-step welcome, built in code: the keypad (or the screen panel), the agents and their
/// hooks, then taking over the keypad or opening the panel. OnboardingFlow holds the steps,
/// OnboardingRules the actions and OnboardingCopy every string.
/// </summary>
internal sealed class OnboardingWindow
{
    private readonly OnboardingDeps deps;
    private readonly OnboardingFlow flow;
    private readonly Window window = new();
    private readonly StackPanel page = new() { Spacing = 12, Padding = new Thickness(36, 28, 36, 28) };
    private string? status;
    private bool closed;

    /// <summary>Raised once when the window has closed.</summary>
    public event Action? Closed;

    /// <summary>The welcome's own window, for the screenshot mode.</summary>
    public Window HostWindow => window;

    /// <summary>The step and window size the screenshot mode writes beside its capture.</summary>
    public Func<string> LayoutInfo => () =>
        $"step={flow.Step} size={window.AppWindow.Size.Width}x{window.AppWindow.Size.Height}";

    public OnboardingWindow(OnboardingDeps deps)
    {
        this.deps = deps;
        flow = new OnboardingFlow(deps.Finish);
        window.Title = OnboardingCopy.WindowTitle;
        window.Content = new ScrollViewer
        {
            Content = page,
            Background = SettingsChrome.Bg,
            RequestedTheme = SettingsChrome.Theme,
        };
        window.Closed += (_, _) =>
        {
            closed = true;
            // Closing without an answer finishes only where the rules say so; otherwise the
            // welcome comes back at the next launch.
            if (OnboardingRules.EscapeFinishes(flow.Step, deps.KeypadConnected())) flow.Closed();
            Closed?.Invoke();
        };
        // Host changes arrive many times a second and reading the agents scans the disk, so the
        // page is compared at most once a second and rebuilt only when what it shows (the keypad
        // and the agent rows) changed.
        long comparedAt = 0;
        deps.SubscribeChanges(() => window.DispatcherQueue.TryEnqueue(() =>
        {
            if (closed || Environment.TickCount64 - comparedAt < 1000) return;
            comparedAt = Environment.TickCount64;
            if (Shown() != shown) Render();
        }));
        Render();
    }

    public void Show()
    {
        window.Activate();
        window.AppWindow.MoveInZOrderAtTop();
    }

    /// <summary>Moves straight to a step (1 to 3), for the screenshot mode.</summary>
    public void ShowStep(int step)
    {
        while (flow.Step < Math.Clamp(step, 1, OnboardingFlow.StepCount)) flow.Next();
        Render();
    }

    /// <summary>The agent rows changed outside the window (an install or a switch elsewhere).</summary>
    public void RefreshAgents()
    {
        if (!closed && flow.Step == 2) Render();
    }

    // The keypad's presence and the agent rows, as last rendered.
    private (bool Keypad, string Agents) shown;

    private (bool, string) Shown() => (deps.KeypadConnected(), string.Join("\n", deps.Agents()));

    private void Render()
    {
        shown = Shown();
        var keypad = deps.KeypadConnected();
        var step = flow.Step;
        page.Children.Clear();
        var kicker = SettingsChrome.Caption(OnboardingRules.Kicker(step));
        kicker.Foreground = SettingsChrome.AccentText;
        page.Children.Add(kicker);
        var (title, body) = step switch
        {
            1 => (OnboardingCopy.Step1Title(keypad), OnboardingCopy.Step1Body(keypad)),
            2 => (OnboardingCopy.Step2Title, OnboardingCopy.Step2Body),
            _ => OnboardingRules.Step3TakeOver(keypad)
                ? (OnboardingCopy.Step3Title, OnboardingCopy.Step3Body)
                : (OnboardingCopy.Step3PanelTitle, OnboardingCopy.Step3PanelBody),
        };
        page.Children.Add(SettingsChrome.Title(title, 24));
        page.Children.Add(SettingsChrome.Caption(body));
        foreach (var check in OnboardingRules.StepChecks(step, keypad))
            page.Children.Add(SettingsChrome.Caption("✓  " + check));
        if (step == 2)
        {
            foreach (var row in deps.Agents()) page.Children.Add(AgentRow(row));
            page.Children.Add(SettingsChrome.Caption(OnboardingCopy.Step2Footer));
        }
        if (status is { Length: > 0 })
        {
            var line = SettingsChrome.Caption(status);
            line.Foreground = SettingsChrome.Terra;
            page.Children.Add(line);
        }

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0),
        };
        actions.Children.Add(ActionButton(OnboardingRules.SecondaryAction(step, keypad), false));
        var primary = ActionButton(OnboardingRules.PrimaryAction(step, keypad), true);
        primary.IsEnabled = OnboardingFlow.PrimaryEnabled(step, keypad);
        actions.Children.Add(primary);
        page.Children.Add(actions);

        var (width, height) = OnboardingFlow.Size(step);
        var scale = window.Content?.XamlRoot?.RasterizationScale ?? 1;
        var work = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        var fit = OnboardingFlow.FitHeight(step, height, work.Height / scale);
        window.AppWindow.Resize(new SizeInt32((int)(width * scale), (int)(fit * scale)));
    }

    private FrameworkElement AgentRow(OnboardingAgentRow row)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(12, 8, 12, 8),
            Background = SettingsChrome.Surface, CornerRadius = new CornerRadius(10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var rows = deps.Agents();
        var enabled = new ToggleSwitch
        {
            IsOn = row.Enabled, OnContent = "", OffContent = "", MinWidth = 0,
            IsEnabled = OnboardingRules.CanToggle(rows, row.Id),
        };
        enabled.Toggled += (_, _) =>
        {
            if (enabled.IsOn == row.Enabled) return;
            deps.SetEnabled(row.Id, enabled.IsOn);
            Render();
        };
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(SettingsChrome.Title(row.Name));
        text.Children.Add(SettingsChrome.Caption(row.SetupDetail));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var setup = SettingsChrome.Button(row.SetupLabel, SettingsChrome.ButtonSize.Small);
        setup.IsEnabled = row.CanInstall;
        setup.Click += (_, _) => Edit(() => deps.Install(row.Id));
        buttons.Children.Add(setup);
        if (row.ShowsRemove)
        {
            var remove = SettingsChrome.Button("Remove", SettingsChrome.ButtonSize.Small, destructive: true);
            remove.IsEnabled = row.CanRemove;
            remove.Click += (_, _) => Edit(() => deps.Remove(row.Id));
            buttons.Children.Add(remove);
        }
        Grid.SetColumn(text, 1);
        Grid.SetColumn(buttons, 2);
        grid.Children.Add(enabled);
        grid.Children.Add(text);
        grid.Children.Add(buttons);
        return grid;
    }

    // A failed hook edit is shown under the rows rather than ending the app.
    private void Edit(Func<string> edit)
    {
        try
        {
            edit();
            status = null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            status = e.Message;
        }
        Render();
    }

    private Button ActionButton(OnboardingAction action, bool primary)
    {
        var label = action switch
        {
            OnboardingAction.Continue => OnboardingCopy.Continue,
            OnboardingAction.TakeOver => OnboardingCopy.TakeOver,
            OnboardingAction.OpenPanel => OnboardingCopy.OpenPanel,
            OnboardingAction.PairPhone => OnboardingCopy.PairPhone,
            _ => OnboardingCopy.NotNow,
        };
        var button = SettingsChrome.Button(label, primary: primary);
        button.Click += (_, _) => Act(action);
        return button;
    }

    private void Act(OnboardingAction action)
    {
        if (action == OnboardingAction.Continue)
        {
            flow.Next();
            Render();
            return;
        }
        // Every other action answers the welcome and closes it.
        flow.Finish(takeOver: action == OnboardingAction.TakeOver);
        window.Close();
        if (action == OnboardingAction.OpenPanel) deps.OpenPanel();
        else if (action == OnboardingAction.PairPhone) deps.OpenPhonePairing();
    }
}

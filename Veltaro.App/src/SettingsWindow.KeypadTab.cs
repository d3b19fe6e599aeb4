/*
 * Builds the settings window's keypad tab and handles its feedback form. The feedback methods
 * build a payload from the form controls, show its body as a preview, and lock the form while a
 * submitted or pending payload is on show. They also rebuild the pending-items menu from the
 * feedback queue on every refresh. The keypad tab lays the hero card, and an optional phone pad
 * card, over further sections. The hero paints nine writable key bitmaps that OnHeroFrame fills
 * from host preview frames on the UI dispatcher, while RefreshDevice re-reads ownership and agents
 * to update labels, buttons and readouts. The hero's host and theme subscriptions are removed when
 * the window closes.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Veltaro.Host;
using Veltaro.Render;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using SkiaSharp;

namespace Veltaro.App;

/// <summary>The settings window: the control-surface header plus five native, edge-to-edge tabs.</summary>
internal sealed partial class SettingsWindow
{
    /// <summary>
    /// The snapshot reports whether a keypad is present, plus the ids of agent hooks whose state is
    /// anything other than "Not installed".
    /// </summary>
    private FeedbackDiagnostics FeedbackDiagnosticsSnapshot() =>
        FeedbackDiagnostics.Capture(
            "1.4.2",
            "0",
            deps.Host.Keypad.KeypadPresent,
            AgentHooks.Detect().Where(d => d.State != "Not installed").Select(d => d.Id));

    private FeedbackPayload BuildFeedbackPayload()
    {
        // A FeedbackException while reading the form or building the payload yields null, which
        // RefreshFeedback treats as nothing to send. Other exceptions still propagate.
        try
        {
            var kind = kindBox.SelectedIndex;
            var message = messageBox.Text;
            var contact = emailBox.Text;
            var version = "1.4.2";
            var machineId = MachineID.Resolve();
            // Diagnostics are captured only when the toggle is exactly checked, so an
            // indeterminate (null) state counts as off.
            var diagnostics = diagnosticsToggle.IsChecked == true ? FeedbackDiagnosticsSnapshot() : null;
            // The kind comes from casting the selected index, so the combo box order must match
            // FeedbackKind's values. The draft id is sent as a lowercase string.
            return new FeedbackPayload((FeedbackKind)kind, message, contact, version, machineId, diagnostics, draftId.ToString().ToLowerInvariant());
        }
        catch (FeedbackException) { return null; }
    }

    private void RefreshFeedback()
    {
        // Returns without effect if the form controls have not been built yet or no feedback queue
        // exists.
        if (messageBox is null || deps.FeedbackQueue is null) { return; }
        // A held submitted payload takes priority over the form, which is then locked read-only so
        // the preview cannot drift from what was sent.
        var submit = submittedFeedback is not null;
        var payload = submittedFeedback ?? BuildFeedbackPayload();
        // If rendering the body throws, the preview shows the exception message instead of letting
        // the error escape.
        try { previewText.Text = payload?.Body() ?? ""; }
        catch (Exception error) { previewText.Text = error.Message; }
        foreach (var control in new Control[] { kindBox, messageBox, emailBox, diagnosticsToggle }) { control.IsEnabled = !submit; }
        sendFeedback.Visibility = submit ? Visibility.Collapsed : Visibility.Visible;
        // Send is hidden while viewing a submitted payload and needs a payload to be enabled.
        // Email stays usable for both fresh and submitted payloads.
        sendFeedback.IsEnabled = !submit && payload is not null;
        emailFeedback.IsEnabled = payload is not null;
        newMessage.Visibility = submit ? Visibility.Visible : Visibility.Collapsed;
        // The model and a new flyout are rebuilt from the queue on every refresh, replacing the
        // previous flyout, so the menu tracks the queue's current contents.
        pendingMenuModel = new FeedbackMenuModel(deps.FeedbackQueue.Payloads.Select(p => (p.Id, p.Kind.Wire(), p.Message)));
        pendingMenu.Visibility = pendingMenuModel.Visible ? Visibility.Visible : Visibility.Collapsed;
        pendingMenu.Content = pendingMenuModel.MenuTitle;
        var flyout = new MenuFlyout();
        foreach (var item in pendingMenuModel.Items)
        {
            // Each click handler captures its own copy of the item's id.
            var id = item.Id;
            var menuItem = new MenuFlyoutItem { Text = item.Title };
            menuItem.Click += (_, _) => SelectPending(id);
            flyout.Items.Add(menuItem);
        }
        pendingMenu.Flyout = flyout;
    }

    /// <summary>
    /// The model chooses the item and the payload is then looked up by id in the queue. If either
    /// step finds nothing, the view is left unchanged. Otherwise the payload becomes the submitted
    /// one, the model's status is shown, and the refresh locks the form.
    /// </summary>
    private void SelectPending(string id)
    {
        var chosen = pendingMenuModel?.SelectPending(id);
        var payload = chosen is null ? null : deps.FeedbackQueue?.Payloads.FirstOrDefault(p => p.Id == chosen.Id);
        if (payload is null) { return; }
        submittedFeedback = payload;
        feedbackStatus.Text = pendingMenuModel.Status;
        RefreshFeedback();
    }

    private FrameworkElement KeypadTab()
    {
        var column = new StackPanel { Spacing = 8 };

        var top = new Grid { ColumnSpacing = 16, Margin = new Thickness(0, 12, 0, 0) };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var hero = KeypadHero();
        hero.VerticalAlignment = VerticalAlignment.Top;
        top.Children.Add(hero);
        // With the phone pad shown, the top grid holds two equal star columns. Without it, the
        // hero spans both columns.
        if (PhonePadVisible)
        {
            padCard = PhonePadSection();
            // Restyling runs only when the card's first child is a TextBlock title.
            if (this.padCard is not null && this.padCard.Children.FirstOrDefault() is TextBlock title)
            {
                title.FontSize = 18;
                title.Foreground = SettingsChrome.Text;
                title.Margin = new Thickness(0);
                // With a chip present, the title is moved into a header grid with the chip in an
                // auto-width column. That header is inserted at index 0 so it takes the title's
                // old place.
                if (this.padChip is not null)
                {
                    this.padCard.Children.Remove(title);
                    var header = new Grid();
                    header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    title.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(this.padChip, 1);
                    header.Children.Add(title);
                    header.Children.Add(this.padChip);
                    this.padCard.Children.Insert(0, header);
                }
            }
            Grid.SetColumn(padCard, 1);
            padCard.VerticalAlignment = VerticalAlignment.Top;
            top.Children.Add(padCard);
        }
        else
        {
            Grid.SetColumnSpan(hero, 2);
        }
        column.Children.Add(top);
        // The away section is added only alongside the phone pad card.
        if (PhonePadVisible)
        {
            column.Children.Add(AwaySection());
        }
        column.Children.Add(KeypadSessionsSection());
        column.Children.Add(KeypadRenderingSection());
        column.Children.Add(KeypadKeysSection());
        column.Children.Add(keypadMessage);
        return column;
    }

    /// <summary>The hero: the MX Creative Keypad drawn to scale, its keys showing the host's published preview frames.</summary>
    private FrameworkElement KeypadHero()
    {
        // Every art coordinate from KeypadDeviceArt is multiplied by this unit to get canvas
        // pixels. For example, an edge of 100 art units becomes about 29.95 pixels.
        var unit = 0.2994921f;
        var body = new StackPanel { Spacing = 8 };

        var canvas = new Canvas { Width = 299.49210555371536, Height = Math.Round(351.90322402561554) };
        // The well is added first, so the key images and art added later draw over it.
        var (bx, by, eb) = KeypadDeviceArt.Well;
        var button = new Border { Width = eb * unit, Height = eb * unit, Background = new SolidColorBrush(Colour.Argb(255, 13, 12, 11)) };
        Canvas.SetLeft(button, bx * unit);
        Canvas.SetTop(button, by * unit);
        canvas.Children.Add(button);

        // Each of the nine key windows gets a 118×118 bitmap. OnHeroFrame writes only frames of
        // exactly that size, and the image stretches the bitmap to fill the scaled window.
        for (var k = 0; k < 9; k++)
        {
            var (x, y, e) = KeypadDeviceArt.KeyWindow(k);
            heroBitmaps[k] = new WriteableBitmap(118, 118);
            heroImages[k] = new Image { Source = heroBitmaps[k], Width = e * unit, Height = e * unit, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill };
            Canvas.SetLeft(heroImages[k], x * unit);
            Canvas.SetTop(heroImages[k], y * unit);
            canvas.Children.Add(heroImages[k]);
        }
        // The unit is stored in a field before RenderKeypadArt first runs.
        keypadArtUnit = unit;
        keypadArtImage = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill };
        // The art image is added after the keys, so it sits on top of them. Turning hit testing
        // off lets clicks pass through it.
        keypadArtImage.IsHitTestVisible = false;
        RenderKeypadArt();
        // The art is redrawn on each theme change. This handler is removed on window close,
        // further down.
        SettingsChrome.ThemeChanged += RenderKeypadArt;
        Canvas.SetLeft(keypadArtImage, -80f * unit);
        canvas.Children.Add(keypadArtImage);
        AutomationProperties.SetName(canvas, "MX Creative Keypad, live keys");

        heroPreviewRow = new StackPanel { Spacing = 0 };
        heroPreviewRow.Children.Add(canvas);
        heroPreviewRow.Margin = new Thickness(0, 4, 0, 6);
        body.Children.Add(heroPreviewRow);

        heroPreviewCaption = new TextBlock { FontSize = 12, Foreground = SettingsChrome.Text2, FontFamily = SettingsChrome.Code, TextWrapping = TextWrapping.Wrap };
        heroPreviewCaption.HorizontalAlignment = HorizontalAlignment.Center;
        var title = Body("MX Creative Keypad");
        title.FontSize = 18;
        title.FontWeight = FontWeights.SemiBold;
        device.FontFamily = SettingsChrome.Flex;
        device.FontSize = 12;
        device.Foreground = SettingsChrome.Text2;
        var stateChip = new Border
        {
            Child = device,
            Background = SettingsChrome.Well,
            BorderBrush = SettingsChrome.Hairline,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 4),
        };
        stateChip.HorizontalAlignment = HorizontalAlignment.Right;
        stateChip.VerticalAlignment = VerticalAlignment.Center;
        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(stateChip, 1);
        headerGrid.Children.Add(title);
        headerGrid.Children.Add(stateChip);
        // The header is inserted at index 0, above the preview row that was added earlier.
        body.Children.Insert(0, headerGrid);
        heroPreviewRow.HorizontalAlignment = HorizontalAlignment.Center;
        body.Children.Add(heroPreviewCaption);
        heroSummary = new TextBlock { FontFamily = SettingsChrome.Code, FontSize = 12, Foreground = SettingsChrome.Text2 };
        heroSeized = SettingsChrome.Caption("Veltaro has the keypad. Each key is one session in its agent's colour; the hub key counts what is waiting.");
        body.Children.Add(heroSummary);
        body.Children.Add(heroSeized);
        heroTakeover = SettingsChrome.Button("", SettingsChrome.ButtonSize.Large);
        // One button serves two roles, as set by RefreshDevice. When not in release mode it
        // attempts the takeover, reports the result, and refreshes. In release mode it closes the
        // window.
        heroTakeover.Click += (_, _) =>
        {
            if (!heroTakeoverIsRelease)
            {
                device.Text = TakeOverKeypad() ? "MX Creative Keypad paired. The device takes over a few seconds after Logi+ releases it." : "Could not take the MX Creative Keypad.";
                RefreshDevice();
            }
            else { window.Close(); }
        };
        heroIdentify = SettingsChrome.Button("Identify", SettingsChrome.ButtonSize.Large);
        heroIdentify.Click += OnIdentifyClick;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(heroTakeover);
        actions.Children.Add(heroIdentify);
        body.Children.Add(actions);
        // Both subscriptions made here are undone in the Closed handler on the next line.
        deps.Host.PreviewFrameReady += OnHeroFrame;
        window.Closed += (_, _) => { deps.Host.PreviewFrameReady -= OnHeroFrame; SettingsChrome.ThemeChanged -= RenderKeypadArt; };
        RefreshDevice();
        var card = CardPanel();
        card.Children.Add(body);
        return card;
    }

    /// <summary>Copy a published frame's key pixels into the hero's bitmaps whose size matches.</summary>
    private void OnHeroFrame(PopoverFrame frame)
    {
        // Pixel work is queued onto the window's dispatcher queue so the bitmaps are touched on
        // the UI thread. TryEnqueue's result is ignored, so a frame that cannot be queued is
        // dropped.
        window.DispatcherQueue.TryEnqueue(() =>
        {
            foreach (var (k, width, height, pixels) in frame.Keys)
            {
                // Key indexes outside 0–8 are skipped.
                if (k < 0 || k >= 9) { continue; }
                var bitmap = heroBitmaps[k];
                // Bitmaps are never resized, so a key whose frame size differs from its bitmap
                // keeps its previous picture.
                if (bitmap is null || bitmap.PixelWidth != width || bitmap.PixelHeight != height) { continue; }
                using (var stream = bitmap.PixelBuffer.AsStream())
                {
                    // The pixel array is reinterpreted as bytes and written from the start of the
                    // bitmap's buffer. Invalidate then makes the image redraw.
                    stream.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(pixels.AsSpan()));
                }
                bitmap.Invalidate();
            }
            // The caption switches whenever the frame lists any key, even if every key was skipped
            // above.
            if (frame.Keys.Count > 0 && heroPreviewCaption is not null) { heroPreviewCaption.Text = HeroPreviewSource.Caption(true); }
        });
    }

    /// <summary>Re-read ownership and the agents, then draw the hero, its summary, and the readouts.</summary>
    private void RefreshDevice()
    {
        // Ownership is rebuilt from the host on every call, so the link state is always current.
        var keypad = new HostKeypadOwnership(deps.Host);
        var link = keypad.Link;
        device.Text = HeroModel.StateLine(link, deps.Host.Keypad.KeypadPresent);
        if (heroPreviewCaption is not null) { heroPreviewCaption.Text = HeroPreviewSource.Caption(deps.Host.PreviewKeysPublished); }
        if (heroSummary is not null)
        {
            var sessions = deps.Host.Agents;
            var waiting = sessions.Select(a => a.Status);
            heroSummary.Text = KeypadCardCopy.Summary(sessions.Length, KeypadCardCopy.Waiting(waiting));
        }
        // The seized caption shows only while the link is InControl.
        if (heroSeized is not null) { heroSeized.Visibility = link == KeypadLinkState.InControl ? Visibility.Visible : Visibility.Collapsed; }
        if (heroTakeover is not null)
        {
            // The model decides the button's label, whether it is enabled, and whether it
            // releases. The release flag is stored for the click handler.
            var (label, enabled, isRelease) = HeroModel.PrimaryButton(link);
            heroTakeoverIsRelease = isRelease;
            heroTakeover.Content = label;
            heroTakeover.IsEnabled = enabled;
        }
        if (heroIdentify is not null) { heroIdentify.IsEnabled = HeroModel.IdentifyEnabled(link); }
        // Readouts are cleared and rebuilt on each refresh. Latency prefers the median
        // acknowledgement time and falls back to the last one measured.
        if (heroReadouts is not null)
        {
            heroReadouts.Children.Clear();
            var host = deps.Host;
            var stats = host.Keypad.WriterStats();
            var committed = host.Keypad.CommittedFps;
            double? preview = host.Keypad.PreviewFps;
            var render = host.Keypad.FrameLoop.RenderP50;
            var latency = host.Keypad.AckLatencyP50 ?? host.Keypad.LastAckLatency;
            foreach (var (label, value, detail) in HeroReadouts.FromWriterStats(stats, committed, preview, render, latency).Lines())
            {
                heroReadouts.Children.Add(Readout(label, value, detail));
            }
        }
        RefreshDeveloperDiagnostics();
    }

    /// <summary>A readout line: the label dimmer, the value and its detail at full weight.</summary>
    private TextBlock Readout(string label, string value, string detail)
    {
        // Label and detail are drawn in gray, while the value keeps the default foreground.
        var block = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 12, TextWrapping = TextWrapping.Wrap };
        block.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = label, Foreground = gray });
        block.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = value });
        block.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = detail, Foreground = gray });
        return block;
    }
}

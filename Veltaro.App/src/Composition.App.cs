/*
 * Builds and sends user feedback from the settings window, shows the single waiting-sessions
 * prompt, and renders cached orb previews for agent palettes. Feedback goes into a queue, a retry
 * is attempted at once, and the status text is chosen from the queue's state afterwards. Orb
 * requests made on the UI thread are batched into one background render per agent and spec. The
 * resulting pixels return to the UI thread, where they become bitmaps shared by every Image that
 * asked for the same agent, spec and activity.
 */
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Veltaro.Host;
using Veltaro.PhonePad;
using Veltaro.Sessions;
using Veltaro.Render;
using Veltaro.Render.Keypad;

namespace Veltaro.App;

internal sealed partial class SettingsWindow
{
    /// <summary>
    /// Submits at most once per window. It returns early when feedback was already queued or the
    /// form yields no payload, and otherwise refreshes the feedback view on both success and
    /// failure.
    /// </summary>
    private async Task AppendFeedbackAsync()
    {
        if (submittedFeedback != null) { return; }
        FeedbackPayload? payload = BuildFeedbackPayload();
        if (payload == null) { return; }
        try
        {
            // submittedFeedback is set only after Enqueue returns, so a throwing Enqueue leaves it
            // null and the user can submit again; a failure inside RetryAsync still counts as
            // submitted.
            deps.FeedbackQueue.Enqueue(payload); submittedFeedback = payload;
            feedbackStatus.Text = "Sending…"; await deps.FeedbackQueue.RetryAsync();

            // A non-null LastError is shown as is. With no error, a payload still in the queue
            // means it was kept locally, and a payload gone from the queue means it was sent.
            string? send = deps.FeedbackQueue.LastError;
            feedbackStatus.Text = send is null
                ? (deps.FeedbackQueue.Contains(payload.Id)
                    ? "Feedback saved on this computer. It will retry hourly; you can also send it by email."
                    : "Feedback sent. Thank you.")
                : send;
        }
        catch (Exception ex)
        {
            // Reached when Enqueue or RetryAsync throws. The exception message goes to the status
            // line, then a dialog offers the mail client as a fallback.
            feedbackStatus.Text = $"Could not save or send feedback. {ex.Message}";
            ContentDialog dialog = new() { Title = "Feedback could not be saved on this computer.", Content = "You can send feedback to hello@feedback.example.", PrimaryButtonText = "Open Email", CloseButtonText = "Cancel", XamlRoot = window.Content.XamlRoot };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                // UseShellExecute lets the shell pass the mailto URI to its registered handler
                // instead of starting it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "mailto:hello@feedback.example?subject=Veltaro%20feedback",
                    UseShellExecute = true,
                });
            }
        }
        RefreshFeedback();
    }
}

/// The prompt for waiting sessions, shown as a dialog over the main window. Only ever one.
internal sealed class BackgroundSessionsDialogPresenter : IBackgroundSessionsPresenter
{
    private readonly Window window;
    /// <summary>
    /// Non-null exactly while a prompt is showing; the Closed handler clears it.
    /// </summary>
    private ContentDialog? dialog;

    public BackgroundSessionsDialogPresenter(Window window) { this.window = window; }

    public bool IsOpen => dialog != null;

    public void Show(BackgroundSessionsPromptView view, Action accept, Action decline)
    {
        // A Show while a prompt is open is ignored, and its accept and decline callbacks are
        // dropped.
        if (dialog != null) { return; }
        ContentDialog opened = dialog = new ContentDialog
        {
            XamlRoot = window.Content.XamlRoot, Title = view.Title, Content = view.Body,
            PrimaryButtonText = view.Accept, SecondaryButtonText = view.Decline,
            DefaultButton = ContentDialogButton.Primary,
        };
        opened.PrimaryButtonClick += (_, _) => accept();
        opened.SecondaryButtonClick += (_, _) => decline();
        // Closed fires after a button press or after Hide, so clearing here lets the next Show
        // open a new prompt.
        opened.Closed += (_, _) => dialog = null;
        // Not awaited: Show returns at once and the outcome arrives only through the button
        // handlers.
        _ = opened.ShowAsync();
    }

    /// <summary>
    /// Does nothing when no prompt is open; Hide raises Closed, which clears the field.
    /// </summary>
    public void Close() => dialog?.Hide();
}

/// Rendered orb previews for the settings window, cached per agent, spec and activity.
internal sealed class SettingsOrbs
{
    // The rendered key's side, and the square cut from it at (CropX, CropY).
    private const int Key = 118;
    /// <summary>
    /// The crop stays inside the key: 11 + 96 = 107 and 22 + 96 = 118, both within 118.
    /// </summary>
    private const int Crop = 96;
    private const int CropX = 11, CropY = 22;
    // Keys composed per renderer pass.
    private const int PerPass = 6;
    /// <summary>
    /// bitmaps, waiting and queued are only touched in code that runs through this queue, never
    /// inside the Task.Run body.
    /// </summary>
    private readonly DispatcherQueue ui;
    private readonly Dictionary<(string Agent, AgentSpec Spec, SessionActivity Activity), WriteableBitmap> bitmaps = [];
    /// <summary>
    /// Images handed out while their key is still rendering; an entry is removed when its pass
    /// finishes, whether or not a crop came back.
    /// </summary>
    private readonly Dictionary<(string Agent, AgentSpec Spec, SessionActivity Activity), List<Image>> waiting = [];
    private readonly List<(string, AgentSpec, SessionActivity)> queued = [];
    public SettingsOrbs(DispatcherQueue ui) => this.ui = ui;

    /// The renderer's view of an adapter palette, its states keyed by activity name.
    public static AgentSpec RenderSpec(AdapterPaletteSpec spec) => new(
        spec.BaseHue, spec.Chroma, spec.Lightness, spec.AnchorAttention, spec.AttentionHue,
        spec.States?.ToDictionary(static kv => ExternalAdapterSource.ActivityName(kv.Key), static kv => kv.Value));

    /// A rounded orb preview for one activity, filled in once it has been rendered.
    public FrameworkElement Orb(string agent, AdapterPaletteSpec palette, SessionActivity activity, double size)
    {
        // Fill scales the 96-pixel bitmap to whatever size the caller asked for.
        Image image = new() { Stretch = Stretch.Fill };
        Microsoft.UI.Xaml.Controls.Border frame = new()
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.18), Child = image,
            // The render's own off-state colour.
            Background = new SolidColorBrush(Colour.Argb(255, 0x0B, 0x09, 0x08)),
        };
        // Decorative: kept out of the automation tree.
        AutomationProperties.SetAccessibilityView(frame, AccessibilityView.Raw);
        // The image stays empty until the render lands, so the frame's background shows meanwhile.
        Request((agent, RenderSpec(palette), activity), image);
        return frame;
    }

    private void Request((string Agent, AgentSpec Spec, SessionActivity Activity) key, Image image)
    {
        if (bitmaps.TryGetValue(key, out WriteableBitmap? bitmap)) { image.Source = bitmap; return; }
        if (waiting.TryGetValue(key, out List<Image>? images)) { images.Add(image); return; }
        waiting[key] = [image];
        queued.Add(key);
        // Only the first key of a batch schedules Flush, so every request made before the queued
        // Flush runs joins that one flush.
        if (queued.Count == 1) { ui.TryEnqueue(Flush); }
    }

    private void Flush()
    {
        // Snapshotting and clearing before the background work means later requests start a fresh
        // batch.
        List<(string Agent, AgentSpec Spec, SessionActivity Activity)> keys = [.. queued];
        queued.Clear();
        _ = Task.Run(() =>
        {
            // One render per agent and spec serves all of its activities.
            foreach (IGrouping<(string Agent, AgentSpec Spec), (string Agent, AgentSpec Spec, SessionActivity Activity)> group
                in keys.GroupBy(static k => (k.Agent, k.Spec)))
            {
                List<SessionActivity> activities = [.. group.Select(static k => k.Activity)];
                Dictionary<SessionActivity, byte[]> rendered = [];
                // A failed render leaves the dictionary empty. The waiting images are then dropped
                // without a source, and a later Orb call for the same key renders again.
                try { rendered = Render(group.Key.Agent, group.Key.Spec, activities); } catch (Exception) { }
                ui.TryEnqueue(() =>
                {
                    foreach (SessionActivity activity in activities)
                    {
                        (string Agent, AgentSpec Spec, SessionActivity Activity) identity = (group.Key.Agent, group.Key.Spec, activity);
                        if (!waiting.Remove(identity, out List<Image>? images) || !rendered.TryGetValue(activity, out byte[]? crop)) { continue; }
                        // The pixel buffer takes 96 × 96 × 4 = 36864 bytes, which is exactly what
                        // CropBgra returns.
                        WriteableBitmap bitmap = new(Crop, Crop);
                        using (Stream destination = bitmap.PixelBuffer.AsStream())
                        {
                            destination.Write(crop, 0, crop.Length);
                        }
                        // Invalidate is needed for the new pixels to be drawn.
                        bitmap.Invalidate();
                        // Once 48 bitmaps are cached, the whole cache is emptied before the new
                        // one is stored.
                        if (bitmaps.Count >= 48) { bitmaps.Clear(); }
                        bitmaps[identity] = bitmap;
                        foreach (Image image in images) { image.Source = bitmap; }
                    }
                });
            }
        });
    }

    private static Dictionary<SessionActivity, byte[]> Render(string agent, AgentSpec spec, List<SessionActivity> activities)
    {
        Dictionary<SessionActivity, byte[]> crops = [];
        DateTimeOffset since = Veltaro.Render.Keypad.RefTime.Epoch;
        double now = Veltaro.Render.Keypad.RefTime.Of(DateTimeOffset.UtcNow);
        // No text and no key glyphs: only the disc shows. The palette is registered under the
        // agent's kind.
        Veltaro.Render.Keypad.KeypadAppearance examples = new() { TextHidden = true, KeyGlyphs = false };
        examples.AgentPalettes[new AgentKind(agent)] = spec;
        // Activities go in passes of PerPass, each with a fresh renderer over a clone of the
        // appearance; 8 activities render as 6, then 2.
        for (int start = 0; start < activities.Count; start += PerPass)
        {
            using Veltaro.Render.Keypad.KeypadRenderer renderer = new(examples.Clone(), null) { EncodeJpeg = false };
            // Each snapshot's id only has to be unique within the pass.
            List<SessionActivity> batch = [.. activities.Skip(start).Take(PerPass)];
            // Key order follows batch order, so image.Index maps back to batch[image.Index]; the
            // second pass of 8 uses ids settings-orb-6 and settings-orb-7.
            List<KeyContent> keys = [.. batch.Select((activity, i) => (KeyContent)new KeyContent.Session(
                new SessionSnapshot { Id = $"settings-orb-{start + i}", Agent = new AgentKind(agent), Title = "", Activity = activity, ActivitySince = since, LastEventAt = since }))];
            foreach (KeyImage image in renderer.Render(new PadLayout(keys, null), now))
            {
                if (image.Index >= batch.Count) { continue; }
                byte[] rgbx = image.Rgbx!;
                // Any buffer that is not 118 × 118 × 4 = 55696 bytes is skipped, so that activity
                // gets no crop.
                if (rgbx is not { Length: Key * Key * 4 }) { continue; }
                crops[batch[image.Index]] = CropBgra(rgbx);
            }
        }
        return crops;
    }

    /// <summary>
    /// Copies the 96-pixel square from the 118-pixel RGBX key into a BGRA layout. Crop pixel (0, 0)
    /// reads from ((0 + 22) × 118 + 0 + 11) × 4 = 10428.
    /// </summary>
    private static byte[] CropBgra(byte[] rgbx)
    {
        byte[] bgra = new byte[Crop * Crop * 4];
        for (int y = 0; y < Crop; y++)
        {
            for (int x = 0; x < Crop; x++)
            {
                int from = ((y + CropY) * Key + x + CropX) * 4, to = (y * Crop + x) * 4;
                // The first and third channels swap places to turn RGB order into BGR.
                bgra[to] = rgbx[from + 2];
                bgra[to + 1] = rgbx[from + 1];
                bgra[to + 2] = rgbx[from];
                // Alpha is forced opaque, and the fourth source byte is ignored.
                bgra[to + 3] = 255;
            }
        }
        return bgra;
    }
}

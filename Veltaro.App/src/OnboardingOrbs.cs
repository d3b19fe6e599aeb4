using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Veltaro.Render;
using Veltaro.Render.Keypad;
using Veltaro.Sessions;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Veltaro.App;

/// <summary>
/// The onboarding slides' app icons — real hue-ring key renders: each
/// agent's mark on its own hue wheel, one per activity state. No text or
/// glyphs, cropped to 96px at x11 y22 of the 118px key. Every (agent,
/// activity) is rendered at the same sampled moment on the keypad's shared
/// reference time (Veltaro.Render.Keypad.RefTime), so the orbs stay in phase
/// with the real keypad clocks. Same KeypadRenderer that paints a real key,
/// so each agent keeps its own mark.
/// </summary>
sealed class OnboardingOrbs
{
    /// <summary>
    /// The activity states shown on the onboarding slides.
    /// </summary>
    public static readonly Veltaro.Sessions.SessionActivity[] VisualActivities = { Veltaro.Sessions.SessionActivity.Thinking, Veltaro.Sessions.SessionActivity.WaitingPermission, Veltaro.Sessions.SessionActivity.WaitingQuestion, Veltaro.Sessions.SessionActivity.Done };

    /// <summary>
    /// Idle and Stopped are rendered too, so Bitmap can serve them even though the slides only list
    /// VisualActivities.
    /// </summary>
    private static readonly Veltaro.Sessions.SessionActivity[] Activities = VisualActivities.Concat(new[] { Veltaro.Sessions.SessionActivity.Idle, Veltaro.Sessions.SessionActivity.Offline }).ToArray();

    /// <summary>
    /// It is volatile because the pool thread writes it and the UI thread reads it. Pixels are
    /// filled before the flag is set, so a reader that sees true also sees the finished dictionary.
    /// </summary>
    private volatile bool ready;
    private bool started;

    private const int Key = 118, Crop = 96, CropX = 11, CropY = 22;

    private readonly System.Collections.Generic.Dictionary<(string, Veltaro.Sessions.SessionActivity), byte[]> pixels = new();

    private readonly System.Collections.Generic.Dictionary<(string, Veltaro.Sessions.SessionActivity), Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap> bitmaps = new();

    public void Start(Action rendered)
    {
        // This is a plain check-then-set, so Start assumes one calling thread; a second call never
        // renders again or invokes its callback.
        if (started) return;
        started = true;
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try { RenderAll(); }
            catch (System.Exception) { /* non-fatal: no orbs, app still runs */ }
            // The flag is set even when rendering threw, so Bitmap stops waiting and returns null
            // for the agent and activity pairs that are missing.
            ready = true;
            // This runs on the thread-pool thread, so the callback must marshal to the UI thread
            // itself.
            rendered();
        });
    }

    private void RenderAll()
    {
        var since = Veltaro.Render.Keypad.RefTime.Epoch;
        // Every pair shares this one sample time and the same fixed ActivitySince, so all orbs
        // share one animation phase.
        var now = Veltaro.Render.Keypad.RefTime.Of(System.DateTimeOffset.UtcNow);
        foreach (var descriptor in Veltaro.Sessions.AgentDescriptor.BuiltIns)
        {
            // There is one renderer per agent, and all activities share one pad layout;
            // image.Index maps back to the Activities position.
            using var renderer = new Veltaro.Render.Keypad.KeypadRenderer(new Veltaro.Render.Keypad.KeypadAppearance { TextHidden = true, KeyGlyphs = false }) { EncodeJpeg = false };
            var content = Activities.Select((activity, i) => (Veltaro.Sessions.KeyContent)new Veltaro.Sessions.KeyContent.Session(new Veltaro.Sessions.SessionSnapshot
            {
                Id = $"onboarding-orb-{i}",
                Agent = descriptor.Id,
                Title = "",
                Activity = activity,
                ActivitySince = since,
                LastEventAt = since,
            })).ToList();
            foreach (var image in renderer.Render(new Veltaro.Sessions.PadLayout(content), now))
                if (image.Index < Activities.Length && image.Rgbx is { Length: 55696 } px)
                    pixels[(descriptor.Id.RawValue, Activities[image.Index])] = CropBgra(px);
        }
    }

    private static byte[] CropBgra(byte[] rgbx)
    {
        var output = new byte[Crop * Crop * 4];
        for (var row = 0; row < Crop; row++)
        {
            for (var col = 0; col < Crop; col++)
            {
                // Source rows are 118 px wide, so the crop window starts at (11, 22) and each step
                // is 4 bytes; the top-left output pixel reads source byte (22 × 118 + 11) × 4 =
                // 10428.
                int src = ((row + CropY) * Key + col + CropX) * 4, dst = (row * Crop + col) * 4;
                // The channels are swapped from RGBX to BGRA for WriteableBitmap: output byte 0
                // takes source red+2 (blue), and byte 2 takes source byte 0.
                output[dst] = rgbx[src + 2];
                output[dst + 1] = rgbx[src + 1];
                output[dst + 2] = rgbx[src];
                // The fourth source byte is ignored and alpha is forced opaque, so the orb is
                // never drawn see-through.
                output[dst + 3] = 255;
            }
        }
        return output;
    }

    /// <summary>Memoized: one WriteableBitmap per (agent, activity); null
    /// until the renders are ready.</summary>
    public WriteableBitmap? Bitmap(string agent, Veltaro.Sessions.SessionActivity activity)
    {
        if (!ready) return null;
        // Bitmaps are created lazily on the caller's thread, because WriteableBitmap is a UI
        // object and cannot be built on the render task.
        if (bitmaps.TryGetValue((agent, activity), out var cached)) return cached;
        if (!pixels.TryGetValue((agent, activity), out var px)) return null;
        var fresh = ToBitmap(px);
        bitmaps[(agent, activity)] = fresh;
        return fresh;
    }

    public static WriteableBitmap ToBitmap(byte[] px)
    {
        var bitmap = new WriteableBitmap(Crop, Crop);
        // The PixelBuffer must hold exactly 96 × 96 × 4 bytes, which matches CropBgra's output.
        using (var stream = bitmap.PixelBuffer.AsStream())
            stream.Write(px);
        bitmap.Invalidate();
        return bitmap;
    }

    /// <summary>
    /// One 96×96 BGRA orb for a single agent palette and activity.
    /// </summary>
    public static byte[]? RenderStill(Veltaro.Sessions.AgentKind agent, Veltaro.Render.AgentSpec spec, Veltaro.Sessions.SessionActivity activity)
    {
        var since = Veltaro.Render.Keypad.RefTime.Epoch;
        using var renderer = new Veltaro.Render.Keypad.KeypadRenderer(new Veltaro.Render.Keypad.KeypadAppearance
        {
            TextHidden = true,
            KeyGlyphs = false,
            AgentPalettes = { [agent] = spec },
        })
        { EncodeJpeg = false };
        var content = (Veltaro.Sessions.KeyContent)new Veltaro.Sessions.KeyContent.Session(new Veltaro.Sessions.SessionSnapshot
        {
            Id = "hue-ring-orb",
            Agent = agent,
            Title = "",
            Activity = activity,
            ActivitySince = since,
            LastEventAt = since,
        });
        // A single-key layout, so only index 0 matters; null is returned if the renderer yields no
        // full-size image.
        foreach (var image in renderer.Render(new Veltaro.Sessions.PadLayout(new[] { content }), Veltaro.Render.Keypad.RefTime.Of(System.DateTimeOffset.UtcNow)))
            if (image.Index == 0 && image.Rgbx is { Length: 55696 } px)
                return CropBgra(px);
        return null;
    }
}

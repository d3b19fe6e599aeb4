using SkiaSharp;

namespace Veltaro.Host;

public sealed partial class PhonePadRuntime
{
    /// <summary>
    /// The phone pad's plain session tile for PublishTiles: a square JPEG of one session's state,
    /// drawn from what AgentSession carries (Render's TileRenderer draws the full keypad faces
    /// from a RenderState instead).
    /// </summary>
    public static class TileRenderer
    {
        /// <summary>
        /// BrightnessFactor scales the colours, OneAlarmColour draws every waiting tile in the one
        /// alarm red, and TextHidden leaves the words off.
        /// </summary>
        public sealed record TileStyle(double BrightnessFactor = 1, bool OneAlarmColour = false, bool TextHidden = false);

        private static readonly SKColor Alarm = new(0xFF, 0x3B, 0x30);

        /// <summary>An orb in the agent's hue with the title and status below; no session draws an empty key.</summary>
        public static byte[] Render(AgentSession? session, TileStyle style, int width)
        {
            using var bitmap = new SKBitmap(new SKImageInfo(width, width, SKColorType.Bgra8888, SKAlphaType.Opaque));
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Black);
                if (session is not null)
                {
                    bool waiting = session.Status is "Permission" or "Question";
                    float light = (float)Math.Clamp(50 * style.BrightnessFactor, 0, 100);
                    var colour = waiting && style.OneAlarmColour ? Alarm
                        : SKColor.FromHsl((float)(((waiting ? session.Palette?.AttentionHue ?? 0 : session.Palette?.BaseHue ?? 0) % 360 + 360) % 360), 80, light);
                    using var orb = new SKPaint { Color = colour, IsAntialias = true };
                    canvas.DrawCircle(width / 2f, width * (style.TextHidden ? 0.5f : 0.38f), width * 0.25f, orb);
                    if (!style.TextHidden)
                    {
                        using var font = new SKFont(SKTypeface.Default, width * 0.11f);
                        using var text = new SKPaint { Color = SKColors.White, IsAntialias = true };
                        canvas.DrawText(session.Title, width / 2f, width * 0.78f, SKTextAlign.Center, font, text);
                        text.Color = SKColors.Gray;
                        canvas.DrawText(session.Status, width / 2f, width * 0.92f, SKTextAlign.Center, font, text);
                    }
                }
            }
            using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 80);
            return data.ToArray();
        }
    }
}

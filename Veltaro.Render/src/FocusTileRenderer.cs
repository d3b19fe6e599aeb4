using SkiaSharp;
using Veltaro.Sessions;

namespace Veltaro.Render;

/// <summary>
/// Paints the phone's focus faces: the header's drift wash, the transcript card (markdown
/// lines, tool lines, the heading) and the answer buttons, as images of the region's size.
/// </summary>
public sealed class FocusTileRenderer : IDisposable
{
    /// <summary>One transcript line: earlier lines are dimmed, tool lines draw as tool cards, and
    /// an approval line carries the pending request.</summary>
    public sealed record Line(string Text, bool Dim, bool Tool, bool Approval = false);

    /// <summary>The wire activities that count as working for the wash.</summary>
    public static IReadOnlySet<string> WorkingActivities => HubDrift.Working;

    private const uint Allow = 0x2EB85C;
    private readonly FlexFonts fonts = FlexFonts.Default;
    private readonly Dictionary<int, SKTypeface> mono = new();
    private AgentPalette palette = AgentPalettes.Reference;
    private (string Key, SKImage Image)? wash;

    public void SetAgent(string agent, RenderTheme theme) => palette = AgentPalettes.Of(theme, agent);

    /// <summary>Body and title sizes for a transcript this wide: 14 points per 300 of width,
    /// kept between 12 and 22, the title a fifth larger.</summary>
    public static (double Body, double Title) TypeSizes(int width)
    {
        double body = Math.Clamp(Math.Round(width * 14.0 / 300.0 * 2) / 2, 12, 22);
        return (body, Math.Round(body * 1.2 * 2) / 2);
    }

    /// <summary>Whether any session on the hub (or, with no hub, the focused one) is working.</summary>
    public static bool AnyWorking(HubSummary? hub, SessionSnapshot session) =>
        HubDrift.AnyWorking(hub is null ? null : E1Adapter.Hub(hub), E1Adapter.Raw(session.Activity));

    /// <summary>The wash's discrete drift phase; a still wash holds phase 0.</summary>
    public static int HeaderWashPhase(double refTime, bool still) => HubDrift.Phase(refTime, still);

    /// <summary>The header's drift field for the agent and activity at a phase, with the key
    /// that identifies it; the image is kept until the key changes.</summary>
    public (SKImage? Image, string Key) HeaderWash(string agent, string activity, int phase, int w, int h)
    {
        string key = $"{agent}\u0001{activity}\u0001{phase}\u0001{palette.GetHashCode()}";
        if (wash is { } held && held.Key == key) return (held.Image, key);
        wash?.Image.Dispose();
        var image = HubDrift.FieldImage(palette, activity, phase);
        wash = (key, image);
        return (image, key);
    }

    /// <summary>An answer button: its number badge, label, detail and hold progress, tinted by
    /// its role (deny red, allow and send green), dimmed when another answer was chosen.</summary>
    public SKImage? Button(FocusContent.Face face, string agent, int w, int h)
    {
        if (w <= 0 || h <= 0) return null;
        double s = Math.Min(w, h) / 118.0;
        var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        if (surface is null) return null;
        using (surface)
        {
            var canvas = surface.Canvas;
            canvas.Clear(Colour(palette.Bg, 1));
            uint tone = face.Role switch
            {
                Veltaro.PhonePad.PadFocusRole.Deny => palette.Accent("error"),
                Veltaro.PhonePad.PadFocusRole.Allow or Veltaro.PhonePad.PadFocusRole.Send => Allow,
                _ => palette.Accent("waitingQuestion"),
            };
            double alpha = face.Dimmed ? 0.35 : face.Enabled ? 1 : 0.45;
            using var paint = new SKPaint { IsAntialias = true };
            if (face.Picked || face.Chosen)
            {
                paint.Color = Colour(tone, 0.16 * alpha);
                canvas.DrawRoundRect(SKRect.Create(0, 0, w, h), (float)(12 * s), (float)(12 * s), paint);
            }
            double x = 12 * s, y = 28 * s;
            if (face.Number > 0)
            {
                Text(canvas, face.Number.ToString(), 700, 17 * s, x, y, tone, alpha);
                x += 26 * s;
            }
            Text(canvas, face.Label, 600, 15 * s, x, y, palette.Text, alpha, w - x - 10 * s);
            double dy = y + 22 * s;
            foreach (var line in Wrap(face.Detail, 500, 12 * s, w - 24 * s).Take(3))
            {
                Text(canvas, line, 500, 12 * s, 12 * s, dy, palette.TextDim, alpha);
                dy += 16 * s;
            }
            // The hold's progress fills a bar along the bottom edge.
            if (face.Progress > 0)
            {
                paint.Color = Colour(tone, alpha);
                canvas.DrawRect(SKRect.Create(0, (float)(h - 4 * s), (float)(w * Math.Clamp(face.Progress, 0, 1)), (float)(4 * s)), paint);
            }
            return surface.Snapshot();
        }
    }

    /// <summary>The transcript card: the heading, then the lines as markdown blocks (tool lines as
    /// tool cards), the newest at the bottom; when they overflow, the oldest scroll off the top.
    /// overflowBottom reserves room at the bottom; pad is the card's margin.</summary>
    public SKImage? Text(string heading, IReadOnlyList<Line> lines, bool bare, string agent, string activity, int w, int h,
        double bodySize, double titleSize, int? overflowBottom, bool question, int pad)
    {
        if (w <= 0 || h <= 0) return null;
        var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        if (surface is null) return null;
        using (surface)
        {
            var canvas = surface.Canvas;
            canvas.Clear(Colour(palette.Bg, 1));
            double top = pad, bottom = h - pad - (overflowBottom ?? 0), width = w - 2 * pad;
            if (!bare && heading.Length > 0)
            {
                uint headInk = question ? palette.Accent("waitingQuestion") : palette.Text;
                Text(canvas, heading, 600, titleSize, pad, top + titleSize * 0.966, headInk, 1, width);
                top += titleSize * 1.6;
            }
            // Rows are laid first, then drawn bottom-aligned so the newest line stays in view.
            var rows = new List<(string Text, int Weight, bool Code, uint Ink, double Size)>();
            foreach (var line in lines)
            {
                uint ink = line.Approval ? palette.Accent("waitingPermission") : line.Dim ? palette.TextDim : palette.Text;
                var blocks = line.Tool ? [FocusMarkdown.Tool(line.Text)] : FocusMarkdown.Blocks(line.Text);
                foreach (var block in blocks)
                {
                    bool code = block.Kind is FocusMarkdown.Kind.Code || line.Tool;
                    int weight = block.Kind is FocusMarkdown.Kind.Heading || block.Spans.Any(sp => sp.Bold) && line.Tool ? 600 : 470;
                    double size = block.Kind is FocusMarkdown.Kind.Heading ? titleSize : bodySize;
                    string prefix = block.Kind is FocusMarkdown.Kind.Item item ? new string(' ', item.Depth * 2) + item.Marker + " " : "";
                    string text = prefix + string.Concat(block.Spans.Select(sp => sp.Text));
                    foreach (var row in Wrap(text, weight, size, width, code))
                        rows.Add((row, weight, code, line.Tool ? palette.TextDim : ink, size));
                }
            }
            double y = bottom;
            canvas.Save();
            canvas.ClipRect(SKRect.Create(0, (float)top, w, (float)(bottom - top + bodySize * 0.3)));
            for (int i = rows.Count - 1; i >= 0 && y > top; i--)
            {
                var r = rows[i];
                if (r.Code) Mono(canvas, r.Text, r.Size, pad, y, r.Ink);
                else Text(canvas, r.Text, r.Weight, r.Size, pad, y, r.Ink, 1);
                y -= r.Size * 1.35;
            }
            canvas.Restore();
            return surface.Snapshot();
        }
    }

    private void Text(SKCanvas canvas, string text, int weight, double size, double x, double baseline, uint ink, double alpha,
        double maxWidth = double.MaxValue)
    {
        if (text.Length == 0) return;
        var face = fonts.Get(weight, size);
        if (face.Width(text) > maxWidth)
        {
            int n = text.Length;
            while (n > 1 && face.Width(text[..n] + "…") > maxWidth) n--;
            text = text[..n] + "…";
        }
        using var path = face.Outline(text, x, baseline);
        using var paint = new SKPaint { IsAntialias = true, Color = Colour(ink, alpha) };
        canvas.DrawPath(path, paint);
    }

    private void Mono(SKCanvas canvas, string text, double size, double x, double baseline, uint ink)
    {
        using var font = new SKFont(MonoFace(400), (float)size);
        using var paint = new SKPaint { IsAntialias = true, Color = Colour(ink, 1) };
        canvas.DrawText(text, (float)x, (float)baseline, font, paint);
    }

    private SKTypeface MonoFace(int weight) =>
        mono.TryGetValue(weight, out var f) ? f
            : mono[weight] = SKTypeface.FromFile(Path.Combine(fonts.FontDirectory, $"code-{weight}.ttf")) ?? SKTypeface.Default;

    /// <summary>Word wrap by measured width.</summary>
    private List<string> Wrap(string text, int weight, double size, double width, bool code = false)
    {
        double W(string s)
        {
            if (!code) return fonts.Get(weight, size).Width(s);
            using var font = new SKFont(MonoFace(400), (float)size);
            return font.MeasureText(s);
        }
        var rows = new List<string>();
        foreach (var para in text.Split('\n'))
        {
            string line = "";
            foreach (var word in para.Split(' '))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && W(next) > width) { rows.Add(line); line = word; }
                else line = next;
            }
            rows.Add(line);
        }
        return rows;
    }

    private static SKColor Colour(uint rgb, double alpha) =>
        new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, (byte)Math.Round(255 * Math.Clamp(alpha, 0, 1)));

    public void Dispose()
    {
        wash?.Image.Dispose();
        wash = null;
        foreach (var f in mono.Values) if (f != SKTypeface.Default) f.Dispose();
        mono.Clear();
    }
}

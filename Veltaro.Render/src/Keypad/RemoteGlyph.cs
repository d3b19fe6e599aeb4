using SkiaSharp;

namespace Veltaro.Render.Keypad;

/// <summary>The agent's kind mark for the remote hub: a stroked eye-shaped path placed left of the key glyph.</summary>
public static class RemoteGlyph
{
  public static SKRect BoxDefault => KeyGlyph.IconBox;

  /// <summary>An icon-sized box left of the mark's remote box, vertically centered on it.</summary>
  public static SKRect Box(KeyGlyphMark? mark)
  {
    if (mark is null) return KeyGlyph.IconBox;
    var b = mark.RemoteBox; var ib = KeyGlyph.IconBox;
    // Placed one inset plus one icon width left of the mark: for an icon mark at left 86 this
    // gives left 86 - 4 - 28 = 54, centered on the mark's MidY.
    return SKRect.Create(b.Left - (float)KeyGlyph.IconInset - ib.Width, b.MidY - ib.Height / 2f, ib.Width, ib.Height);
  }

  /// <summary>The square the glyph is drawn in: 18/28 of the box, rounded, vertically centered.</summary>
  private static SKRect InkBox(SKRect box)
  {
    // For a 28 square box the ink side is 18; every value is rounded so the glyph lands on whole
    // points.
    var side = KText.R(Math.Min(box.Width, box.Height) * 18d / 28);
    // The ink box hugs the right edge, set in by 0.825/20 of the width (about 1.2 for a 28 wide
    // box).
    var right = KText.R(box.Right - box.Width * 0.825 / 20);
    var top = KText.R(box.MidY - side / 2);
    return SKRect.Create((float)(right - side), (float)top, (float)side, (float)side);
  }

  /// <summary>The path mark: a circle, an inner oval and two chords, scaled into the ink box and stroked with
  /// round caps and joins, the stroke at least 1.</summary>
  public static void Draw(KeyCanvas ctx, SKRect box, uint color, double alpha)
  {
    var side = InkBox(box);
    // Stroke scales with the ink side (about 1.32 for side 18) but never goes below 1.
    var stroke = Math.Max(1d, side.Width * 1.35 / 18.35);
    // The path is laid out on a 20-unit grid whose circle has diameter 17; dividing the ink side
    // less the stroke by 17 keeps the stroked outline inside the ink box.
    var inner = (side.Width - stroke) / 17;
    using var icon = new SKPath();
    icon.AddOval(SKRect.Create(1.5f, 1.5f, 17, 17));
    icon.AddOval(SKRect.Create(6, 1.5f, 8, 17));
    foreach (var y in new float[] { 6.5f, 13.5f })
    {
      var d = y - 10;
      // Half-chord of the radius 8.5 circle (8.5 squared = 72.25) at this row, so each chord ends
      // on the circle.
      var half = MathF.Sqrt(72.25f - d * d);
      icon.MoveTo(10 - half, y);
      icon.LineTo(10 + half, y);
    }

    // Centre the grid's (10,10) on the origin, scale, then move to the ink box centre; the order
    // matters because the scale must act about the centre.
    var local = SKMatrix.CreateTranslation(-10, -10).PostConcat(SKMatrix.CreateScale((float)inner, (float)inner));
    var matrix = local.PostConcat(SKMatrix.CreateTranslation(side.MidX, side.MidY));
    using var drawn = new SKPath(icon); drawn.Transform(matrix);
    ctx.Draw(drawn, color, alpha, (float)stroke, SKStrokeCap.Round, SKStrokeJoin.Round);
  }

  /// <summary>The hub mark: a circle of diameter d, an inner oval and the horizontal diameter, fully opaque.</summary>
  public static void DrawHub(KeyCanvas ctx, double x, double y, double d, uint color, double legacyStroke)
  {
    var box = SKRect.Create((float)x, (float)y, (float)d, (float)d);
    using var hub = new SKPath();
    hub.AddOval(box);
    hub.AddOval(SKRect.Create((float)(box.Left + box.Width * 0.27), box.Top, (float)(box.Width * .46), box.Height));
    hub.MoveTo(box.Left, box.MidY); hub.LineTo(box.Right, box.MidY);
    // Unlike Draw, the hub ignores alpha and uses butt caps with a caller-given stroke.
    ctx.Draw(hub, color, 1, (float)legacyStroke, SKStrokeCap.Butt, SKStrokeJoin.Miter);
  }
}

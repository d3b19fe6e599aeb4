using System;

namespace Veltaro.Render;

/// <summary>The shared shape of one annunciator tile.</summary>
/// <remarks>The edge margin derives from the face size, so the 342 x 254
/// Cycles tile keeps its 18 px margin, from which the rest scales: a
/// 16:9 Home face measures 342 x 192, its margin 14.
/// </remarks>
public sealed record TileMetrics(int Pad, double Title, double State, double Body, double LineGap, int MaxBodyLines);

/// <summary>The text placement every annunciator tile shares.</summary>
/// <remarks>One dial for the position — margins, type sizes, header
/// seam, halo — so the ink's position is set here, deliberately,
/// rather than inherited. The 342 x 254 Cycles case lands at the
/// historical positions exactly.
/// </remarks>
public sealed record TileTextModel(
  int Pad, double TitleSize, double StateSize, double BodySize,
  double TitleTop, double HeaderX, double HeaderW, double TimerGap,
  int LogoSide, double LogoX, double LogoY, double LogoBreakWidth,
  double LineGap, int MaxBodyLines, double BodyAdvanceFactor,
  double TimerSize, double MonoSize, double MarkInset,
  TileLook Look = TileLook.Phone)
{
  /// <summary>
  /// On the phone look the weights vary per role. On the keypad look title and state share 600.
  /// </summary>
  public int TitleWeight => this.Look == TileLook.Keypad ? 600 : 640;
  public int StateWeight => this.Look == TileLook.Keypad ? 600 : 580;
  public int TimerWeight => this.Look == TileLook.Keypad ? 500 : 580;
  public int BodyWeight => this.Look == TileLook.Keypad ? 400 : 470;
  public int MonogramWeight => 700;
  public double HaloAlpha => this.Look == TileLook.Keypad ? 0.85 : 0.9;
  /// <summary>
  /// The keypad blur follows the text scale. The phone blur follows the body size, with a floor of
  /// 2 px so small faces still get a visible halo.
  /// </summary>
  public double HaloBlur => this.Look == TileLook.Keypad
    ? 3.5 * this.TextScale : Math.Max(2, this.BodySize * 0.18);
  /// <summary>The keypad look's plate scale.</summary>
  public double KeypadScale { get; init; }
  /// <summary>The keypad look's type and margin scale.</summary>
  public double TextScale { get; init; }
  /// <summary>Whether the keypad's wide plate is the strip case.</summary>
  public bool IsStrip { get; init; }
  /// <summary>
  /// The mark alpha is the same for every look.
  /// </summary>
  public double MarkAlpha => 0.8;
}

/// <summary>The shared geometry contract: one annunciator tile's
/// shape, derived from its measured sibling so every tile speaks the
/// same geometry and the type keeps its measured sizes.</summary>
public static class TileGeometry
{
  /// <summary>
  /// Subject: <c>TileGeometry.IsWide(int width, int height)</c>.
  /// Concern: <c>The derivation's slot-case test</c> — a face narrower
  /// than 24:10 is a slot case; everything else is the panel case.
  /// <paramref name="width"/>: the face width;
  /// <paramref name="height"/>: the face height.
  /// </summary>
  public static bool IsWide(int width, int height) { return width * 10 >= (height * 24); }

  /// <summary>
  /// Subject: <c>TileGeometry.Metrics(int width, int height)</c>.
  /// Concern: <c>The tile's shared metric contract</c> — the scale is
  /// the smaller of the face's ratios to 342 x 254, the margin is 18
  /// at that size, and the type keeps its measured sizes.
  /// <paramref name="width"/>: the face width;
  /// <paramref name="height"/>: the face height.
  /// </summary>
  public static TileMetrics Metrics(int width, int height)
  {
    // MaxBodyLines is 3: the line cap stays the one contract every
    // generation speaks.
    var scale = Math.Min(width / 342.0, height / 254.0);
    // At 342 x 254 the scale is 1, so the margin is 18 and the title 44. A 342 x 192 face has
    // scale min(1, 0.756) = 0.756, which gives a margin of round(13.6) = 14 and a title of about
    // 33.3.
    return new TileMetrics(
      (int)Math.Round(18 * scale), 44 * scale, 30 * scale, 24 * scale, 1.06, 3);
  }

  /// <summary>
  /// Subject: <c>TileGeometry.TextModel(int width, int height)</c>.
  /// Concern: <c>The tile's shared placement contract</c> — the frame
  /// metrics plus the logo and header geometry on the shared dial.
  /// <paramref name="width"/>: the face width; <paramref name="height"/>:
  /// the face height.
  /// </summary>
  public static TileTextModel TextModel(int width, int height)
  {
    // Every margin, type size and line rule below comes from this one Metrics call, so a change to
    // Metrics moves all of them together.
    var m = Metrics(width, height);
    // The logo side is 16% of the face height, whatever the width. At 254 it is 41, so the Cycles
    // LogoBreakWidth is 342 - 18 - 41 - 9 - 18 = 256.
    var side = (int)Math.Round(height * 0.16);
    return new TileTextModel(
      m.Pad, m.Title, m.State, m.Body,
      TitleTop: m.Pad * 0.85,
      HeaderX: m.Pad,
      HeaderW: width - 2 * m.Pad,
      TimerGap: m.State * 0.5,
      LogoSide: side,
      LogoX: width - m.Pad - side,
      LogoY: height - m.Pad - side,
      LogoBreakWidth: width - m.Pad - side - m.Pad * 0.5 - m.Pad,
      LineGap: m.LineGap,
      MaxBodyLines: m.MaxBodyLines,
      BodyAdvanceFactor: 1.04,
      TimerSize: m.State,
      MonoSize: side * TileGeometry.HeaderScrim,
      MarkInset: m.Pad);
  }

  /// <summary>
  /// Subject: <c>TileGeometry.TextModelFor(int width, int height, TileLook look, bool focusHeader)</c>.
  /// Concern: <c>The placement for a look</c> — the keypad look takes
  /// <see cref="KeypadTextModel"/>, every other look <see cref="TextModel"/>.
  /// </summary>
  public static TileTextModel TextModelFor(int width, int height, TileLook look, bool focusHeader = false)
  {
    // Only the keypad look reads focusHeader. Every other look ignores it.
    if (look != TileLook.Keypad) { return TextModel(width, height); }
    return KeypadTextModel(width, height, focusHeader);
  }

  /// <summary>
  /// Subject: <c>TileGeometry.KeypadTextModel(int width, int height)</c>.
  /// Concern: <c>The keypad case's placement</c> — the plate scale sizes
  /// the logo, the monogram and the mark inset, while the type and the
  /// margins size by the text scale: a wide strip by its height against
  /// an 80 px reference, a tall plate by the plate scale. The wide plate
  /// is the strip case unless <paramref name="focusHeader"/> is set.
  /// </summary>
  /// <param name="width">The glyph block's width.</param>
  /// <param name="height">The glyph block's height.</param>
  /// <param name="focusHeader">Keep a wide plate out of the strip case.</param>
  public static TileTextModel KeypadTextModel(int width, int height, bool focusHeader = false)
  {
    // The plate scale is the smaller side over 118. A 240 x 80 strip gets 80 / 118 = 0.678.
    var kernel = GlowScale(width, height);
    // the wide plate takes the strip case unless the header is focused.
    var isStrip = !focusHeader && IsWide(width, height);
    // A strip sizes its type by its height alone, so 240 x 80 gives a text scale of exactly 1
    // while the plate scale stays at 0.678.
    var textScale = isStrip ? height / 80.0 : kernel;
    // the positions, the type and the margins recompose on the text
    // scale; the logo and its frame keep the plate's own scale.
    var pad = (int)Math.Round(9 * textScale);
    // The logo uses the plate scale, not the text scale. For 240 x 80 that is round(28 x 0.678) =
    // 19.
    var side = (int)Math.Round(28 * kernel);
    // The frame inset is rounded on its own. At scale 0.678 it is round(2.71) = 3, and LogoX,
    // LogoY and MarkInset all share that value.
    var frame = Math.Round(4 * kernel);
    // The state size also sets TimerGap, so it is kept in a local instead of being written inline
    // twice.
    var stateSize = 14.5 * textScale;
    return new TileTextModel(
      pad, 15 * textScale, stateSize, 12 * textScale,
      TitleTop: pad * 0.85,
      HeaderX: pad,
      HeaderW: width - 2 * pad,
      TimerGap: stateSize * 0.5,
      LogoSide: side,
      LogoX: width - frame - side,
      LogoY: height - frame - side,
      LogoBreakWidth: width - frame - side - pad * 0.5 - pad,
      LineGap: isStrip ? 1.04 : 1, MaxBodyLines: isStrip ? 2 : 3,
      BodyAdvanceFactor: 1.04,
      TimerSize: 13 * textScale,
      MonoSize: 12 * kernel,
      MarkInset: frame,
      Look: TileLook.Keypad)
    {
      KeypadScale = kernel, TextScale = textScale,
      IsStrip = isStrip,
    };
  }

  // --- the browser viewport face's tile glow --------------------

  /// <summary>The apex's tighter treatment when the tile's header spans its width (live scrim 0.60).</summary>
  public const double HeaderScrim = 0.6;
  /// <summary>The wide glow's apex density (live scrim 0.38).</summary>
  public const double GlowScrim = 0.38;
  /// <summary>The backdrop's quarter-resolution divisor.</summary>
  public const int BackdropDivisor = 4;

  /// <summary>
  /// Subject: <c>TileGeometry.GlowScale(int width, int height)</c>.
  /// Concern: <c>The glow's viewport scale</c> — the smaller side
  /// over the keypad's 118 px frame: one number for every radius and
  /// the frame metrics.
  /// </summary>
  public static double GlowScale(int width, int height)
  { return Math.Min(width, height) / 118d; }

  /// <summary>
  /// Subject: <c>TileGeometry.GlowCenter(int width, int height)</c>.
  /// Concern: <c>The Home face's floor-up glow's fixed center</c> — the
  /// pixel width's middle, and twenty-one scaled px up from the bottom.
  /// </summary>
  public static (double X, double Y) GlowCenter(int width, int height)
  {
    var s = GlowScale(width, height);
    // Both coordinates are rounded to whole pixels. A 118 x 118 face gives (59, 97).
    return (Math.Round(width / 2d), Math.Round(height - 21 * s));
  }

  /// <summary>
  /// Subject: <c>TileGeometry.FadeRadius(int width, int height)</c>.
  /// Concern: <c>The glow's reach</c> — fifty-six scaled px.
  /// </summary>
  public static double FadeRadius(int width, int height)
  { return 56 * GlowScale(width, height); }

  /// <summary>
  /// Subject: <c>TileGeometry.FrameLeft(int width, int height)</c>.
  /// Concern: <c>The full tile's origin</c> — the middle of the slack of
  /// the pixel width over the scaled 118 px frame.
  /// </summary>
  public static double FrameLeft(int width, int height)
  { return (width - 118 * GlowScale(width, height)) / 2; }

  /// <summary>
  /// Subject: <c>TileGeometry.FrameScale(int width, int height)</c>.
  /// Concern: <c>The full tile's side</c> — 118 designed px, scaled.
  /// </summary>
  public static double FrameScale(int width, int height)
  { return 118 * GlowScale(width, height); }

  /// <summary>
  /// The glow's opacity curve: flat toward the middle, rising to full
  /// by the rim.
  /// </summary>
  public static readonly (double T, double A)[] FadeStops =
  [
    (0.0, 0.0), (0.42, 0.0), (0.62, 0.30), (0.82, 0.75), (1.0, 1.0),
  ];
}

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

/// <summary>
/// OKLAB/OKLCH conversions and gamut-mapped ladder generation.
/// <see cref="Hex(double, double, double)"/> carries the mapping to
/// 8-bit sRGB, <see cref="ClampChroma(double, double, double)"/> the
/// bounded-chroma rule, and the contrast measure rides the same
/// conversion (relative luminance).
/// </summary>
public static class OkLab
{
  /// <summary>
  /// Subject: <c>OkLab.ToLinear(double c)</c>.
  /// Concern: <c>The IEC sRGB transfer function</c>, inverted
  /// (sRGB channel -> linear light).
  /// </summary>
  public static double ToLinear(double c)
  { return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }

  /// <summary>
  /// Subject: <c>OkLab.ToSRGB(double c)</c>.
  /// Concern: <c>The IEC sRGB transfer function</c>
  /// (linear light -> sRGB, unclamped above).
  /// </summary>
  public static double ToSRGB(double c)
  {
    // Negative linear light is floored at 0, because Math.Pow on a negative base with a fractional
    // exponent yields NaN.
    double v = Math.Max(0, c);
    return v <= 0.0031308 ? v * 12.92 : (1.055 * Math.Pow(v, 1.0 / 2.4)) - 0.055;
  }

  /// <summary>
  /// Subject: <c>OkLab.Linear(uint hex)</c>.
  /// Concern: <c>Linearize an sRGB hex into the OKLAB matrix's input</c>.
  /// </summary>
  public static double[] Linear(uint hex)
  {
    // Only the low 24 bits are read. Any bits above them, such as an alpha byte, are ignored.
    return
    [
      ToLinear(((hex >> 16) & 0xFF) / 255.0),
      ToLinear(((hex >> 8) & 0xFF) / 255.0),
      ToLinear((hex & 0xFF) / 255.0),
    ];
  }

  /// <summary>Subject: <c>OkLab.Lab(uint hex)</c> — an sRGB stone's OKLAB coordinates.</summary>
  public static double[] Lab(uint hex)
  {
    var c = Linear(hex);
    return Lab(c);
  }

  /// <summary>A linear-RGB triple's OKLAB coordinates.</summary>
  public static double[] Lab(double[] c)
  {
    var r = c[0];
    var g = c[1];
    var b = c[2];
    // Math.Cbrt takes the real cube root of negative inputs, where Math.Pow with an exponent of
    // 1/3 would return NaN.
    var l = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
    var m = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
    var s = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);
    return
    [
      0.2104542553 * l + 0.793617785 * m - 0.0040720468 * s,
      1.9779984951 * l - 2.428592205 * m + 0.4505937099 * s,
      0.0259040371 * l + 0.7827717662 * m - 0.808675766 * s,
    ];
  }

  /// <summary>Subject: <c>OkLab.Lch(uint hex)</c> — an sRGB stone's OKLCH coordinates.</summary>
  public static double[] Lch(uint hex)
  {
    var lab = Lab(hex);
    var h = Math.Atan2(lab[2], lab[1]) * 180 / Math.PI;
    // Atan2 returns -180..180, so negative hues are shifted into 0..360. A grey has a = b = 0 and
    // gets hue 0.
    if (h < 0) { h += 360; }
    return [lab[0], Math.Sqrt((lab[1] * lab[1]) + (lab[2] * lab[2])), h];
  }

  /// <summary>Subject: <c>OkLab.LinearRGB(double L, double C, double H)</c> — a color's linear-light channels.</summary>
  public static double[] LinearRGB(double L, double C, double H)
  {
    var a = C * Math.Cos(H * Math.PI / 180);
    var b = C * Math.Sin(H * Math.PI / 180);
    // Cubing undoes the cube root taken in Lab, so the two conversions invert each other apart
    // from rounding.
    var lp = Math.Pow(L + (0.3963377774 * a) + (0.2158037573 * b), 3);
    var mp = Math.Pow(L - (0.1055613458 * a) - (0.0638541728 * b), 3);
    var sp = Math.Pow(L - (0.0894841775 * a) - (1.291485548 * b), 3);
    return
    [
      (4.0767416621 * lp) - (3.3077115913 * mp) + (0.2309699292 * sp),
      (-1.2684380046 * lp) + (2.6097574011 * mp) - (0.3413193965 * sp),
      (-0.0041960863 * lp) - (0.7034186147 * mp) + (1.707614701 * sp),
    ];
  }

  /// <summary>Subject: <c>OkLab.InGamut(double L, double C, double H)</c> — whether an LCH coordinate has no out-of-sRGB channel.</summary>
  public static bool InGamut(double L, double C, double H)
  {
    // The tolerance absorbs floating error at the gamut edge. Without it, white (L = 1, C = 0) can
    // land a hair above 1 and be reported out of gamut.
    const double tol = 1e-7;
    var c = LinearRGB(L, C, H);
    return c[0] >= -tol && c[0] <= 1 + tol
      && c[1] >= -tol && c[1] <= 1 + tol
      && c[2] >= -tol && c[2] <= 1 + tol;
  }

  /// <summary>
  /// Subject: <c>OkLab.ClampChroma(double L, double C, double H)</c>.
  /// Concern: <c>The bounded-chroma rule</c>: hold hue and lightness
  /// and bisect the chroma for the largest in-gamut step, so a colour
  /// keeps its hue and lightness exactly while fitting sRGB.
  /// </summary>
  public static double ClampChroma(double L, double C, double H)
  {
    // A colour already inside sRGB keeps its chroma exactly, with no bisection rounding.
    if (InGamut(L, C, H)) { return C; }
    double lo = 0, hi = C;
    // Thirty halvings narrow the interval to C / 2^30. That is far below one 8-bit step for any
    // chroma seen in practice.
    for (var i = 0; i < 30; i++)
    {
      var mid = (lo + hi) / 2;
      if (InGamut(L, mid, H)) { lo = mid; } else { hi = mid; }
    }
    // The low bound is returned because every value it has held either passed InGamut or is the
    // starting 0.
    return lo;
  }

  /// <summary>
  /// Subject: <c>OkLab.Hex(double L, double C, double H)</c>.
  /// Concern: <c>LCH → the nearest 8-bit sRGB hex</c>
  /// (out-of-gamut channels clamp to 0..255). Exposed publicly
  /// so the tile family's ladders share the model too.
  /// </summary>
  public static uint Hex(double L, double C, double H)
  {
    // The value is capped at 1 before the transfer function, and ToSRGB raises negatives to 0. The
    // final clamp keeps the rounded result inside 0..255.
    uint Q(double x)
    { return (uint)Math.Max(0L, Math.Min(255L, (long)Math.Round(ToSRGB(Math.Min(1, x)) * 255))); }
    var rgb = LinearRGB(L, C, H);
    // Red takes bits 16 to 23, green bits 8 to 15 and blue bits 0 to 7. Bits 24 and up are always
    // zero.
    return (uint)((Q(rgb[0]) << 16) | (Q(rgb[1]) << 8) | Q(rgb[2]));
  }

  /// <summary>
  /// Subject: <c>OkLab.Luminance(uint hex)</c>.
  /// Concern: <c>A hex's relative luminance (WCAG 2.x weights)</c>.
  /// </summary>
  public static double Luminance(uint hex)
  {
    // Luminance weights linear-light sRGB channels, not OKLAB lightness. Black is 0 and white is
    // 1.
    var c = Linear(hex);
    return (0.2126 * c[0]) + (0.7152 * c[1]) + (0.0722 * c[2]);
  }

  /// <summary>
  /// Subject: <c>OkLab.Contrast(uint a, uint b)</c>.
  /// Concern: <c>The WCAG contrast ratio of two hexes</c>.
  /// </summary>
  public static double Contrast(uint a, uint b)
  {
    var la = Luminance(a);
    var lb = Luminance(b);
    // The 0.05 added to each side keeps the ratio finite for black and bounds it at 1..21. Black
    // against white gives 1.05 / 0.05 = 21.
    var hi = Math.Max(la, lb) + 0.05;
    var lo = Math.Min(la, lb) + 0.05;
    return hi / lo;
  }

  /// <summary>Subject: <c>OkLab.SrgbToLinear(int c)</c> — an 8-bit sRGB channel as linear light.</summary>
  public static double SrgbToLinear(int c) { return ToLinear(c / 255.0); }
  /// <summary>Subject: <c>OkLab.LinearToSrgb(double v)</c> — a clamped linear-light channel as unit sRGB.</summary>
  public static double LinearToSrgb(double v) { return ToSRGB(Math.Clamp(v, 0, 1)); }
}

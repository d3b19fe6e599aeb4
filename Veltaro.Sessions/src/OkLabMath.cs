namespace Veltaro.Sessions;

/// <summary>
/// OKLAB/OKLCH conversions and gamut-mapped ladder generation.
/// <see cref="Hex(double, double, double)"/> carries the mapping to
/// 8-bit sRGB, <see cref="ClampChroma(double, double, double)"/> the
/// bounded-chroma rule, and the contrast measure rides the same
/// conversion (relative luminance).
/// </summary>
public static class OkLabMath
{
  /// <summary>
  /// Subject: <c>OkLabMath.ToLinear(double c)</c>.
  /// Concern: <c>The IEC sRGB transfer function</c>, inverted
  /// (sRGB channel -> linear light).
  /// </summary>
  public static double ToLinear(double c)
  { return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }

  /// <summary>
  /// Subject: <c>OkLabMath.ToSRGB(double c)</c>.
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
  /// Subject: <c>OkLabMath.Linear(uint hex)</c>.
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

  /// <summary>Subject: <c>OkLabMath.Lab(uint hex)</c> — an sRGB stone's OKLAB coordinates.</summary>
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

  /// <summary>Subject: <c>OkLabMath.Lch(uint hex)</c> — an sRGB stone's OKLCH coordinates.</summary>
  public static (double l, double c, double h) Lch(uint hex)
  {
    var lab = Lab(hex);
    var h = Math.Atan2(lab[2], lab[1]) * 180 / Math.PI;
    // Atan2 returns -180..180, so negative hues are shifted into 0..360. A grey has a = b = 0 and
    // gets hue 0.
    if (h < 0) { h += 360; }
    return (lab[0], Math.Sqrt((lab[1] * lab[1]) + (lab[2] * lab[2])), h);
  }

  /// <summary>Subject: <c>OkLabMath.LinearRGB(double L, double C, double H)</c> — a color's linear-light channels.</summary>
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

  /// <summary>Subject: <c>OkLabMath.InGamut(double L, double C, double H)</c> — whether an LCH coordinate has no out-of-sRGB channel.</summary>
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
  /// Subject: <c>OkLabMath.ClampChroma(double L, double C, double H)</c>.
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
  /// Subject: <c>OkLabMath.Hex(double L, double C, double H)</c>.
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
    return (Q(rgb[0]) << 16) | (Q(rgb[1]) << 8) | Q(rgb[2]);
  }

  /// <summary>
  /// Subject: <c>OkLabMath.Luminance(uint hex)</c>.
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
  /// Subject: <c>OkLabMath.Contrast(uint a, uint b)</c>.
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

  /// <summary>Subject: <c>OkLabMath.SrgbToLinear(int c)</c> — an 8-bit sRGB channel as linear light.</summary>
  public static double SrgbToLinear(int c) { return ToLinear(c / 255.0); }
  /// <summary>Subject: <c>OkLabMath.LinearToSrgb(double v)</c> — a clamped linear-light channel as unit sRGB.</summary>
  public static double LinearToSrgb(double v) { return ToSRGB(Math.Clamp(v, 0, 1)); }

  /// <summary>The colour-vision deficiencies <see cref="DeltaE(uint, uint, Cvd)"/> simulates.</summary>
  public enum Cvd { Deutan, Protan }

  /// <summary>
  /// Subject: <c>OkLabMath.DeltaE(uint a, uint b)</c>.
  /// Concern: <c>ΔE_OK × 100</c>, the Euclidean OKLAB distance scaled so that about 2 is a
  /// just-noticeable difference and the proximity threshold reads 10.
  /// </summary>
  public static double DeltaE(uint a, uint b) => Distance(Lab(a), Lab(b));

  /// <summary>
  /// Subject: <c>OkLabMath.DeltaE(uint a, uint b, Cvd cvd)</c>.
  /// Concern: <c>The same distance as seen with a dichromacy</c>: both colours pass through the
  /// Machado 2009 simulation (severity 1) in linear light first.
  /// </summary>
  public static double DeltaE(uint a, uint b, Cvd cvd) => Distance(Lab(Simulate(Linear(a), cvd)), Lab(Simulate(Linear(b), cvd)));

  /// <summary>Machado, Oliveira and Fernandes 2009, severity 1.0, applied to linear RGB and
  /// clamped back into the gamut.</summary>
  public static double[] Simulate(double[] rgb, Cvd cvd)
  {
    var m = cvd == Cvd.Protan
      ? new[,] { { 0.152286, 1.052583, -0.204868 }, { 0.114503, 0.786281, 0.099216 }, { -0.003882, -0.048116, 1.051998 } }
      : new[,] { { 0.367322, 0.860646, -0.227968 }, { 0.280085, 0.672501, 0.047413 }, { -0.011820, 0.042940, 0.968881 } };
    var output = new double[3];
    for (var i = 0; i < 3; i++)
    {
      output[i] = Math.Clamp((m[i, 0] * rgb[0]) + (m[i, 1] * rgb[1]) + (m[i, 2] * rgb[2]), 0, 1);
    }
    return output;
  }

  private static double Distance(double[] p, double[] q) =>
    100 * Math.Sqrt(((p[0] - q[0]) * (p[0] - q[0])) + ((p[1] - q[1]) * (p[1] - q[1])) + ((p[2] - q[2]) * (p[2] - q[2])));
}

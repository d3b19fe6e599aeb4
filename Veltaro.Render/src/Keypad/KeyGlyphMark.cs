using Veltaro.Sessions;
using SkiaSharp;

namespace Veltaro.Render.Keypad;

/// <summary>Exactly one of the agent's two per-key marks: the monogram text, or the app icon drawn in its
/// 28 pt square.</summary>
public sealed record KeyGlyphMark(string? Monogram, KeyGlyphIcon? Icon)
{
  /// <summary>The mark's own box: the icon box for an icon, the monogram box otherwise.</summary>
  public SKRect Box => this.Monogram is null ? KeyGlyph.IconBox : KeyGlyph.Box;

  /// <summary>The same mark in the remote's hub: a monogram shifts down by the offset between the two boxes'
  /// centers; an icon keeps its box.</summary>
  public SKRect RemoteBox => this.Monogram is null ? this.Box
    : new SKRect(this.Box.Left, this.Box.Top + (float)KeyGlyph.RemoteMonogramOffset, this.Box.Right, this.Box.Bottom + (float)KeyGlyph.RemoteMonogramOffset);
}

/// <summary>One dimension-validated app icon: the PNG, its decoded image, and a value identity over the bytes.</summary>
public sealed class KeyGlyphIcon : IEquatable<KeyGlyphIcon>
{
  public readonly byte[] Png;
  public readonly SKImage Image;

  private KeyGlyphIcon(byte[] png, SKImage image) { this.Png = png; this.Image = image; }

  /// <summary>Decodes the PNG, accepted only as a 28 or 56 pixel square of at most 16 KiB; null otherwise.</summary>
  public static KeyGlyphIcon? Decode(byte[] png)
  {
    // Anything over 16 KiB is rejected before decoding, so an oversized payload never reaches the
    // image decoder.
    if (png.Length > 16384) return null;
    var image = SKImage.FromEncodedData(png);
    // Only the 28 pixel size and its 2x size of 56 are accepted; non-square, other sizes or
    // undecodable bytes all give null.
    if (image is null || image.Width != image.Height || image.Width != KeyGlyph.IconPixelSize && image.Width != 56) return null;
    return new KeyGlyphIcon(png, image);
  }

  /// <summary>
  /// Identity is the PNG bytes, not the decoded image, so two decodes of the same file compare
  /// equal and hash alike.
  /// </summary>
  public bool Equals(KeyGlyphIcon? o) => o is not null && this.Png.AsSpan().SequenceEqual(o.Png);
  public override bool Equals(object? obj) => this.Equals(obj as KeyGlyphIcon);
  public override int GetHashCode() { var h = new HashCode(); h.AddBytes(this.Png); return h.ToHashCode(); }
}

/// <summary>The per-agent key glyph: its boxes, alpha and position, and the choice between monogram and icon.</summary>
public static class KeyGlyph
{
  /// <summary>The accepted icon side in pixels.</summary>
  public const int IconPixelSize = 28;

  /// <summary>The monogram footprint.</summary>
  public static readonly SKRect Box = SKRect.Create(84, 96, 30, 20);

  /// <summary>The icon footprint: 28 pt square.</summary>
  public static readonly SKRect IconBox = SKRect.Create(86, 86, 28, 28);
  /// <summary>
  /// Gap between the icon box's right edge and x = 118; with IconBox.Right = 114 this is 4.
  /// </summary>
  public static readonly double IconInset = 118 - IconBox.Right;

  public const double Alpha = 0.8;

  /// <summary>
  /// Monogram text anchor; the baseline is Base below.
  /// </summary>
  public const double X = 89;

  public const double Base = 110;

  /// <summary>The vertical offset between the icon box's and the monogram box's centers.</summary>
  public static readonly double RemoteMonogramOffset = IconBox.MidY - Box.MidY;

  /// <summary>An agent's monogram, taken from its provider mark.</summary>
  public static string Monogram(AgentKind agent)
    => ProviderMark.Monogram(agent.RawValue);

  /// <summary>The agent's key glyph mark: null when key glyphs are off, the app icon when app icons are on and one
  /// is known for the agent, the monogram otherwise.</summary>
  public static KeyGlyphMark? Mark(AgentKind agent, KeypadAppearance appearance,
      IReadOnlyDictionary<AgentKind, KeyGlyphIcon> icons)
    => !appearance.KeyGlyphs ? null
    : appearance.ProviderAppIcons && icons.TryGetValue(agent, out var icon) ? new KeyGlyphMark(null, icon)
    : new KeyGlyphMark(KeyGlyph.Monogram(agent), null);

  /// <summary>Draws the icon into the icon box at the given alpha.</summary>
  public static void DrawIcon(KeyCanvas ctx, KeyGlyphIcon icon, double alpha) => ctx.DrawImage(icon.Image, KeyGlyph.IconBox, alpha);
}

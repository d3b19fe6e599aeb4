using System;
using System.Linq;

namespace Veltaro.Render;

/// The one shared brand glyph: two outlined ellipses meeting at the poles,
/// crossed by two latitude lines.
public static class RemoteGlyph
{
	public readonly record struct Ellipse(double X, double Y, double Width, double Height);
	public readonly record struct Latitude(double X1, double X2, double Y);

	public const double Viewport = 20;
	public const double Stroke = 1.35;
	public const double Alpha = 0.8;
	/// The provider-contraction constant applied to the mark.
	public const double MarkScale = 0.66;

	/// The mark side for a provider of <paramref name="providerSide"/> px: the
	/// provider contracted by <see cref="MarkScale"/>.
	public static double MarkSide(double providerSide) => providerSide * MarkScale;

	public static readonly Ellipse Outer = new(1.5, 1.5, 17, 17);
	public static readonly Ellipse Meridian = new(6, 1.5, 8, 17);

	public static readonly Latitude[] Latitudes = new[] { 6.5, 13.5 }
		.Select(y =>
		{
			// Latitude ends lie on the Outer ellipse: centre 10, radius 8.5, and 8.5² = 72.25. For
			// y = 6.5, k = -3.5 and x = √60 ≈ 7.75, so the line runs from 2.25 to 17.75.
			double k = y - 10, x = Math.Sqrt(72.25 - k * k);
			return new Latitude(10 - x, 10 + x, y);
		}).ToArray();

	/// Scales each color channel of <paramref name="foreground"/> by
	/// <paramref name="brightness"/>, clamped to 0..1.
	public static uint Ink(uint foreground, double brightness)
	{
		uint ink = 0;
		// Only the RGB bytes are scaled, so the result always has a zero alpha byte.
		foreach (int shift in new[] { 16, 8, 0 })
			ink |= (uint)(int)Math.Round((foreground >> shift & 0xFF) *
				Math.Clamp(brightness, 0, 1)) << shift;
		return ink;
	}

	public static double MarkInset(int width, int height, TileLook look = TileLook.Phone) =>
		TileGeometry.TextModelFor(width, height, look, false).MarkInset;

	public sealed record Box(double X, double Y, double Side)
	{
		/// The integer-pixel canvas box, rounded up.
		public int ClipLeft => (int)Math.Ceiling(X);
		public int ClipTop => (int)Math.Ceiling(Y);
		public int ClipRight => (int)Math.Ceiling(X + Side);
		public int ClipBottom => (int)Math.Ceiling(Y + Side);
	}

	/// The logo box for a tile. Without markBox the provider side comes from
	/// the tile's text model; with it, from the given mark box.
	public static Box ForTile(int width, int height, double[] markBox = null,
		TileLook look = TileLook.Phone)
	{
		var model = TileGeometry.TextModelFor(width, height, look, false);
		double inset = MarkInset(width, height, look);
		double providerSide = markBox?[2] ?? model.LogoSide;
		double side = MarkSide(providerSide);
		// The gap right of Outer's edge (18.5) minus half the stroke (0.675), as a share of the
		// viewport: 0.825 / 20 = 0.04125.
		double artInsetInProvider = (Viewport - Outer.X - Outer.Width - 0.675) / Viewport;
		// The right edge moves left by the same share of the space freed when the provider shrinks
		// to the mark side.
		double right = (markBox?[0] ?? width - inset) - (markBox is null ? 0 : inset)
			- (providerSide - side) * artInsetInProvider;
		double centerY = markBox is null ? height - inset - providerSide / 2
			: markBox[1] + markBox[3] / 2;
		// The box is centred vertically on centerY.
		return new(right - side, centerY - side / 2, side);
	}
}

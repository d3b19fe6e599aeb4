namespace Veltaro.Sessions;

/// An integer screen rectangle.
public readonly record struct Rect(int X, int Y, int Width, int Height)
{
	/// <summary>
	/// MaxX and MaxY are exclusive edges: X 10, Width 5 gives MaxX 15.
	/// </summary>
	public int MaxX => X + Width;
	public int MaxY => Y + Height;

	/// Whether <paramref name="other"/> lies entirely inside this rectangle.
	public bool Contains(Rect other)
		=> other.X >= X && other.Y >= Y && other.MaxX <= MaxX && other.MaxY <= MaxY;
}

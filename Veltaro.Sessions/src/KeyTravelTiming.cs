namespace Veltaro.Sessions;

/// Timing of the keyboard handover, in seconds: an agent crossing the
/// hometime line converts to a keycap being typed, or one leaving the line
/// lifts back into its converged orb.
///
/// Each renderer maps the handover into its own coordinates, with these
/// durations as the shared rhythm.
public static class KeyTravelTiming
{
	/// The whole handover.
	public const double Seconds = 0.8;

	/// The fade of the pressed keycap text out to the room.
	public const double TextOut = 0.25;

	/// The orb's own glyph gathering into the cap it becomes.
	public const double TextIn = 0.35;

	/// The part of the handover before the glyph gathers in.
	public static double Handover => Seconds - TextIn;
}

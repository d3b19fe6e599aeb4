namespace Veltaro.Sessions;

/// One request to the system-level input sink that drives the teaching
/// keypad.
///
/// - <see cref="KeyDown"/>/<see cref="KeyUp"/> are key presses and releases.
/// - <see cref="PageDown"/>/<see cref="PageUp"/> are page button presses and
///   releases.
public abstract record KeypadInputEvent
{
	/// A key pressed.
	public sealed record KeyDown(int Key) : KeypadInputEvent;
	/// A key released.
	public sealed record KeyUp(int Key) : KeypadInputEvent;
	/// <summary>
	/// A page button pressed; expected to be followed by PageUp for the same button.
	/// </summary>
	public sealed record PageDown(PageButton Button) : KeypadInputEvent;
	/// <summary>
	/// A page button released.
	/// </summary>
	public sealed record PageUp(PageButton Button) : KeypadInputEvent;
}

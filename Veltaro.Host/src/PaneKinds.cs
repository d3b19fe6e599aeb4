/*
 * Declares pane form factors, input gestures and input kinds, keypad link states, and the states a
 * phone can be in.
 */
namespace Veltaro.Host;

public enum PaneFormFactor { Auto, Keypad, Portrait, Landscape, List }

public enum PaneInputEvent { Tap, LongPress }

public enum PaneInputKind { Key, PagePrev, PageNext, FocusTap, Back, OpenSettings }

/// <summary>The state of the link to the keypad.</summary>
public enum KeypadLink { NotConnected, Seizing, InControl, Released, Failed }

public enum PhonePadPhoneState { Confirmed, Waiting, HeldOff, Blocked, UpdateRequired }

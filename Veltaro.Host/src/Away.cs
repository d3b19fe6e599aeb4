namespace Veltaro.Host;

/// <summary>Why the display counts as away.</summary>
public enum DisplayAway { Locked, SessionInactive, ScreensAsleep }

/// <summary>
/// What the keys do while the display counts as away.
/// </summary>
public enum KeysWhileAway { Live, OrbsOnly, Suspended }

public enum AwayEntitlementState { Inactive, Active, Unavailable }

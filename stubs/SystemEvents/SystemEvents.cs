// Stand-in for Microsoft.Win32.SystemEvents on machines that are not Windows: the package throws there. It holds only
// the members Veltaro calls. No session, power or logoff notification exists here, so the events never fire.
namespace Microsoft.Win32;

/// <summary>The session change that a <see cref="SessionSwitchEventArgs"/> reports.</summary>
public enum SessionSwitchReason
{
    ConsoleConnect = 1,
    ConsoleDisconnect,
    RemoteConnect,
    RemoteDisconnect,
    SessionLock = 7,
    SessionUnlock,
}

/// <summary>The power change that a <see cref="PowerModeChangedEventArgs"/> reports.</summary>
public enum PowerModes
{
    Resume = 1,
    Suspend = 3,
}

public class SessionSwitchEventArgs(SessionSwitchReason reason) : EventArgs
{
    public SessionSwitchReason Reason { get; } = reason;
}

public class PowerModeChangedEventArgs(PowerModes mode) : EventArgs
{
    public PowerModes Mode { get; } = mode;
}

public class SessionEndingEventArgs : EventArgs
{
}

public delegate void SessionSwitchEventHandler(object sender, SessionSwitchEventArgs e);

public delegate void PowerModeChangedEventHandler(object sender, PowerModeChangedEventArgs e);

public delegate void SessionEndingEventHandler(object sender, SessionEndingEventArgs e);

/// <summary>System notifications; nothing raises them on this machine.</summary>
public static class SystemEvents
{
    public static event SessionSwitchEventHandler? SessionSwitch { add { } remove { } }

    public static event PowerModeChangedEventHandler? PowerModeChanged { add { } remove { } }

    public static event SessionEndingEventHandler? SessionEnding { add { } remove { } }
}

namespace Veltaro.Host;

/// <summary>Who made a startup change.</summary>
public enum StartupActor { User }

/// <summary>
/// The startup settings' change record (launch at login, take over at launch): each applied
/// change goes to the host log with the actor that made it. Writes the program makes on its own
/// run inside <see cref="BeginProgrammaticChange"/>, so watchers can tell them from a user's.
/// </summary>
public sealed class StartupChanges
{
    private readonly Action<string> log;
    private int programmatic;

    internal StartupChanges(Action<string> log) => this.log = log;

    /// <summary>True while a programmatic change is being written.</summary>
    public bool Programmatic => Volatile.Read(ref programmatic) > 0;

    /// <summary>Records an applied launch-at-login change and who made it.</summary>
    public void Record(bool enabled, StartupActor actor) =>
        log($"STARTUP launch_at_login={(enabled ? "on" : "off")} actor={actor.ToString().ToLowerInvariant()}" +
            (Programmatic ? " programmatic" : ""));

    /// <summary>Marks the changes made until the returned guard is disposed as the program's own.</summary>
    public IDisposable BeginProgrammaticChange()
    {
        Interlocked.Increment(ref programmatic);
        return new Guard(this);
    }

    private sealed class Guard(StartupChanges owner) : IDisposable
    {
        private int disposed;

        // A second Dispose must not end another guard's span.
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0) Interlocked.Decrement(ref owner.programmatic);
        }
    }
}

public sealed partial class HostService
{
    private StartupChanges? startup;

    /// <summary>The startup settings' change record; its lines go to the host log.</summary>
    public StartupChanges Startup => LazyInitializer.EnsureInitialized(ref startup, () => new StartupChanges(Emit));
}

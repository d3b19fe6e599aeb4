namespace Veltaro.Sessions;

/// <summary>
/// Serial delivery of app-server output: offers queue up, and one drainer at a time
/// hands them to the handler in order.
/// </summary>
public sealed class CodexOutputDelivery<T>(Action<T> handler) where T : class
{
    private readonly Action<T> handler = handler;
    private readonly object gate = new();
    private readonly Queue<T> pending = new();
    /// <summary>
    /// 1 while some thread is draining; swapped atomically so only one caller hands values to the
    /// handler at a time.
    /// </summary>
    private int draining;

    /// <summary>
    /// Offer never runs the handler; nothing is delivered until some caller runs Drain.
    /// </summary>
    public void Offer(T value) { lock (gate) pending.Enqueue(value); }

    public void Drain()
    {
        for (;;)
        {
            // A concurrent Drain returns at once and relies on the active drainer to pick up its
            // items.
            if (Interlocked.Exchange(ref draining, 1) == 1) return;
            try
            {
                for (;;)
                {
                    T value;
                    lock (gate)
                    {
                        // The lock is held only for the dequeue, so the handler runs outside it
                        // and may call Offer without deadlocking.
                        if (pending.Count == 0) break;
                        value = pending.Dequeue();
                    }
                    // An exception from the handler propagates out after releasing the flag,
                    // leaving later items queued for the next Drain.
                    handler(value);
                }
            }
            finally { Volatile.Write(ref draining, 0); }
            // Rechecks after releasing the flag: an item offered after the last empty check but
            // before the release would otherwise sit until the next Drain.
            lock (gate) { if (pending.Count == 0) return; }
        }
    }
}

/// <summary>
/// The app-server connection is a service relationship, not an observation poll: it can go
/// from a once-in-a-while heartbeat to per-second request execution on the same line.
/// One thread keeps cadence changes atomic with its next timed wait.
/// </summary>
public sealed class CodexTicker : IDisposable
{
    private readonly Action tick;
    private readonly object gate = new();
    private readonly AutoResetEvent wake = new(false);
    private TimeSpan due;
    private TimeSpan period;
    /// <summary>
    /// Set by Change so the woken thread can tell a cadence change from a signal sent by Dispose.
    /// </summary>
    private bool changed;
    private volatile bool stopped;

    public CodexTicker(string name, TimeSpan due, TimeSpan period, Action tick)
    {
        this.tick = tick;
        this.due = due;
        this.period = period;
        new Thread(Run) { IsBackground = true, Name = name }.Start();
    }

    public void Change(TimeSpan due, TimeSpan period)
    {
        lock (gate) { this.due = due; this.period = period; changed = true; }
        // Set may race a disposed event; the change is already stored, so the failure is ignored.
        try { wake.Set(); } catch (ObjectDisposedException) { }
    }

    private void Run()
    {
        TimeSpan wait;
        lock (gate) wait = due;
        while (!stopped)
        {
            bool signalled;
            // A negative due or period is clamped to zero so it fires immediately instead of
            // throwing.
            try { signalled = wake.WaitOne(wait < TimeSpan.Zero ? TimeSpan.Zero : wait); }
            catch (ObjectDisposedException) { return; }
            if (stopped) return;
            lock (gate)
            {
                // A change restarts timing from the new due without ticking, so the new cadence
                // begins with the next timed wait.
                if (signalled && changed)
                {
                    changed = false;
                    wait = due;
                    continue;
                }
                // After the first due wait and every tick, later waits use period.
                wait = period;
            }
            // Only ObjectDisposedException from the tick is swallowed; any other exception ends
            // the thread unhandled.
            try { tick(); } catch (ObjectDisposedException) { }
        }
    }

    public void Dispose()
    {
        // Dispose only stops the loop and wakes it; an in-flight tick still finishes, and the
        // event is never disposed here.
        stopped = true;
        try { wake.Set(); } catch (ObjectDisposedException) { }
    }
}

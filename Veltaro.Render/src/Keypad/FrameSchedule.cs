/*
 * Paces frame wake-ups: FrameSchedule turns the current time into the next deadline on a fixed
 * grid of periods, and FrameDelay waits until then. FrameDelay lazily probes once whether a
 * Windows high-resolution waitable timer can be created, records the answer in a shared flag, and
 * falls back to Task.Delay there and after any later timer failure. Each high-resolution wait
 * creates its own one-shot timer, waits on it through the thread pool, and completes on expiry or
 * cancellation, whichever comes first.
 */
namespace Veltaro.Render.Keypad;

/// <summary>A phase-locked wake schedule. Each deadline derives from the session
/// origin by a monotonic frame index: timer jitter changes one observed interval but
/// never accumulates into the schedule.</summary>
public sealed class FrameSchedule
{
    double origin;
    double period;
    long index = 1;

    FrameSchedule(double origin, double period)
    {
        this.origin = origin;
        this.period = period;
    }

    public static FrameSchedule At(double nowSeconds, int fps) =>
        new(nowSeconds, 1d / Math.Max(1, fps));

    public double Period => period;

    /// Skips missed frames rather than emitting a catch-up burst; a stall larger than
    /// one frame is a new local origin.
    public double Next(double nowSeconds)
    {
        // Steps the index until the deadline lies strictly after now. With period 1/60 and origin
        // 0: now 0.02 gives index 2 and returns 0.0333, but now 0.05 lies 0.033 past the first
        // deadline, so the origin resets to 0.05 and 0.0667 is returned.
        while (origin + index * period <= nowSeconds)
        {
            if (nowSeconds - (origin + index * period) > period)
            {
                origin = nowSeconds;
                index = 0;
            }
            ++index;
        }
        return origin + index * period;
    }
}

/// <summary>An awaitable delay. Windows' high-resolution waitable timer serves it where
/// a one-time probe can create one; otherwise ordinary Task.Delay is used.</summary>
public static class FrameDelay
{
    static bool? highResolution;
    const uint CreateWaitableTimerHighResolution = 0x00000002;
    const uint Synchronize = 0x00100000;
    const uint TimerModifyState = 0x00000002;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern nint CreateWaitableTimerExW(nint attributes, string? name, uint flags, uint access);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetWaitableTimer(nint timer, ref long dueTime, int period,
        nint completion, nint arg, bool resume);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern bool CancelWaitableTimer(nint timer);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint handle);

    /// <summary>Waits until the delay expires or the token cancels.</summary>
    public static Task Wait(TimeSpan delay, CancellationToken token)
    {
        // Non-positive delays complete at once without probing or creating a timer.
        if (delay <= TimeSpan.Zero)
            return Task.CompletedTask;
        return WaitAsync(delay, token);
    }

    static async Task WaitAsync(TimeSpan delay, CancellationToken token)
    {
        if (highResolution is null)
            Probe();
        // A failed probe or any later failure sets the flag false, so all following waits use
        // Task.Delay.
        if (highResolution is false)
        {
            await Task.Delay(delay, token).ConfigureAwait(false);
            return;
        }
        var timer = CreateWaitableTimerExW(nint.Zero, null,
            CreateWaitableTimerHighResolution, Synchronize | TimerModifyState);
        if (timer == nint.Zero)
        {
            highResolution = false;
            await Task.Delay(delay, token).ConfigureAwait(false);
            return;
        }
        using var handle = new RawWaitHandle(timer);
        // A negative due time asks for a relative wait in 100-nanosecond units, which match
        // TimeSpan ticks; period 0 makes the timer fire once.
        long dueTime = -(long)Math.Ceiling((double)delay.Ticks);
        if (!SetWaitableTimer(timer, ref dueTime, 0, nint.Zero, nint.Zero, false))
        {
            highResolution = false;
            await Task.Delay(delay, token).ConfigureAwait(false);
            return;
        }
        var wait = new TaskCompletionSource();
        // A timeout of -1 waits without limit; TrySetResult and TrySetCanceled let expiry and
        // cancellation race, so whichever is second does nothing.
        var registration = ThreadPool.RegisterWaitForSingleObject(handle,
            static (state, _) => ((TaskCompletionSource)state!).TrySetResult(), wait, -1, executeOnlyOnce: true);
        try
        {
            using (token.Register(static state => ((TaskCompletionSource)state!).TrySetCanceled(), wait))
                await wait.Task.ConfigureAwait(false);
        }
        finally
        {
            // Unregistering in finally stops the callback before the handle declared above is
            // disposed at scope end, which closes the timer handle it owns.
            registration.Unregister(null);
        }
    }

    static void Probe()
    {
        // Set to false first so a non-Windows system or a failed create leaves the answer false;
        // the test timer is then cancelled and closed.
        highResolution = false;
        if (!OperatingSystem.IsWindows())
            return;
        var timer = CreateWaitableTimerExW(nint.Zero, null,
            CreateWaitableTimerHighResolution, Synchronize | TimerModifyState);
        if (timer == nint.Zero)
            return;
        highResolution = true;
        CancelWaitableTimer(timer);
        CloseHandle(timer);
    }

    public static bool HighResolutionActive => highResolution == true;

    sealed class RawWaitHandle : WaitHandle
    {
        public RawWaitHandle(nint handle) =>
            SafeWaitHandle = new(handle, ownsHandle: true);
    }
}

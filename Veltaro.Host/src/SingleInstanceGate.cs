/*
 * Lets one process per app id and user act as primary. Acquire opens a named auto-reset event and
 * a one-slot named semaphore, and only the launch that takes the slot keeps both handles. A later
 * launch signals that event and drops its handles. The primary's WhenActivated loop wakes on the
 * signal and runs a callback until cancelled, and Dispose gives the slot back.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Veltaro.Host;

// Uses a named kernel semaphore keyed by the app id and the current user.
// The first launch holds the slot. A second launch signals the activation
// event of the primary process and releases its own handles.
public sealed class SingleInstanceGate : IDisposable
{
    private Semaphore? slot;
    private bool holdsSlot;
    private EventWaitHandle? activation;

    private SingleInstanceGate() {}

    public bool IsPrimary { get; private set; }

    private static string ScopePrefix =>
        OperatingSystem.IsWindows() ? "Local\\" : "";

    /// <summary>
    /// Any character that is not an ASCII letter, digit, dash, dot or underscore becomes a dash, so
    /// domain HOME and user "dev user" give HOME-dev-user.
    /// </summary>
    private static string SafeUser() =>
        new(
            (Environment.UserDomainName + "-" + Environment.UserName)
                .Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-')
                .ToArray()
        );

    public static string OwnershipName(string appId) =>
        ScopePrefix + "veltaro-app-" + appId + "-" + SafeUser();

    public static string ActivationName(string appId) =>
        ScopePrefix + "veltaro-activate-" + appId + "-" + SafeUser();

    public static SingleInstanceGate Acquire(string appId)
    {
        var gate = new SingleInstanceGate();
        // The event is opened before the slot test so that a second launch reaches the same named
        // event the primary created.
        EventWaitHandle activation = new(false, EventResetMode.AutoReset, ActivationName(appId));
        Semaphore slot = new(1, 1, OwnershipName(appId), out _);
        // A zero timeout never blocks, so only the launch that finds the count at 1 takes the
        // slot.
        if (slot.WaitOne(0))
        {
            gate.slot = slot;
            gate.holdsSlot = true;
            gate.activation = activation;
            gate.IsPrimary = true;
            return gate;
        }

        activation.Set();
        slot.Dispose();
        // Another process is primary. This process only releases its own handles.
        activation.Dispose();
        return gate;
    }

    public void WhenActivated(Action callback, CancellationToken token)
    {
        if (!IsPrimary || activation is null) { return; }
        var handle = activation;
        Task.Run(() =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Index 1 is the token's handle, so cancellation ends the loop. Because the
                    // event auto-resets, each Set runs the callback once.
                    if (WaitHandle.WaitAny([handle, token.WaitHandle]) == 1) { return; }
                    callback();
                }
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) {}
        });
    }

    public void Dispose()
    {
        if (holdsSlot)
        {
            holdsSlot = false;
            try { slot?.Release(); }
            catch (SemaphoreFullException) {}
        }
        slot?.Dispose();
        slot = null;
        activation?.Dispose();
        activation = null;
    }
}

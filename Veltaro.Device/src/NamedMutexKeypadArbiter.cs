using System;
using System.Collections.Generic;
using System.Threading;

namespace Veltaro.Device;

/// <summary>
/// Cooperates with other processes on the same PC through one named mutex,
/// so only one of them claims the keypad at a time. The mutex is owned by a
/// dedicated thread and released when this instance is disposed.
/// </summary>
public sealed class NamedMutexKeypadArbiter : IKeypadArbiter, IDisposable
{
    public NamedMutexKeypadArbiter(string name = @"Local\Veltaro-Keypad")
    {
        // A named mutex belongs to the thread that acquired it, and only that thread may release
        // it. Every WaitOne and ReleaseMutex therefore runs on the owner thread.
        mutex = new Mutex(initiallyOwned: false, name);
        owner = new Thread(Own) { IsBackground = true, Name = "veltaro-keypad-arbiter" };
        owner.Start();
    }

    /// <summary>
    /// Returns true when the mutex is held after the call.
    /// </summary>
    public bool TryEnter()
    {
        // A call made on the owner thread itself would deadlock waiting on its own queue, so it is
        // handled directly.
        if (OwnerThread)
        {
            return EnterOrHold();
        }

        return Invoke(new Call(Op.Enter));
    }

    public void Leave()
    {
        if (OwnerThread)
        {
            Release();
            return;
        }

        Invoke(new Call(Op.Leave));
    }

    private bool OwnerThread => Thread.CurrentThread == owner;

    private bool EnterOrHold()
    {
        if (held)
        {
            // Re-entrant: a second enter while held succeeds.
            return true;
        }

        try
        {
            // A zero timeout means a contended mutex returns false at once instead of blocking the
            // owner thread and every queued call.
            held = mutex.WaitOne(TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner exited without releasing; ownership passes to us.
            held = true;
        }

        return held;
    }

    private void Release()
    {
        if (!held)
        {
            return;
        }

        // This is cleared before the release so that a throw still leaves the instance marked as
        // not holding.
        held = false;

        try
        {
            mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
        }
    }

    private bool Invoke(Call call)
    {
        lock (gate)
        {
            if (!running)
            {
                return false;
            }

            pending.Enqueue(call);
            Monitor.PulseAll(gate);

            // This loops because Pulse may wake a caller whose own call is not finished yet. After
            // each 5 s timeout, the caller gives up only if the owner thread has died; otherwise
            // it keeps waiting.
            while (!call.Done)
            {
                if (!Monitor.Wait(gate, TimeSpan.FromSeconds(5)) && !owner.IsAlive)
                {
                    return false;
                }
            }
        }

        return call.Result;
    }

    private void Own()
    {
        while (true)
        {
            Call call;

            lock (gate)
            {
                // Queued calls are drained before the loop exits, so a Stop is processed even
                // after running turns false.
                while (pending.Count == 0 && running)
                {
                    Monitor.Wait(gate);
                }

                if (pending.Count == 0)
                {
                    break;
                }

                call = pending.Dequeue();
            }

            var result = true;

            switch (call.Operation)
            {
                case Op.Enter:
                    result = EnterOrHold();
                    break;

                case Op.Leave:
                    Release();
                    break;

                // Clearing running here makes later Invoke calls return false instead of queueing
                // work that no thread would serve.
                case Op.Stop:
                    Release();

                    lock (gate)
                    {
                        running = false;
                    }

                    break;
            }

            lock (gate)
            {
                call.Result = result;
                call.Done = true;
                Monitor.PulseAll(gate);
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (!running)
            {
                return;
            }

            // Let the owner thread release the mutex and leave its loop.
            pending.Enqueue(new Call(Op.Stop));
            Monitor.Pulse(gate);
        }

        // The wait is bounded at 2 s. The owner thread is a background thread, so it cannot keep
        // the process alive past this point.
        owner.Join(TimeSpan.FromSeconds(2));
        GC.SuppressFinalize(this);
    }

    ~NamedMutexKeypadArbiter()
    {
        try
        {
            lock (gate)
            {
                if (running)
                {
                    pending.Enqueue(new Call(Op.Stop));
                    Monitor.Pulse(gate);
                }
            }
        }
        catch
        {
            // A finaliser must not throw.
        }
    }

    private sealed class Call
    {
        /// <summary>
        /// A Stop call starts out Done because Dispose and the finaliser never wait on its result.
        /// </summary>
        public Call(Op op) =>
            (Operation, Done) = (op, op == Op.Stop);

        public readonly Op Operation;
        public bool Done;
        public bool Result;
    }

    private enum Op
    {
        Enter,
        Leave,
        Stop,
    }

    private readonly Mutex mutex;
    private readonly Thread owner;
    private readonly object gate = new();
    private readonly Queue<Call> pending = new();
    private bool held;
    private bool running = true;
}

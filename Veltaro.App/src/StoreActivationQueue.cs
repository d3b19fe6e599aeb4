using System.Collections.Concurrent;

namespace Veltaro.App;

/// <summary>
/// Holds activation URIs that arrive before a dispatcher is set, then releases them
/// once it is.
/// </summary>
public sealed class StoreActivationQueue
{
    /// <summary>
    /// Holds arrivals made before SetReady.
    /// </summary>
    private readonly ConcurrentQueue<Uri> pending = new();
    private Action<Uri>? ready;

    public void Enqueue(Uri uri)
    {
        // Reads the field once so a concurrent SetReady cannot switch dispatchers partway through.
        var dispatch = ready;
        if (dispatch is not null)
        {
            dispatch(uri);
            return;
        }
        pending.Enqueue(uri);
        dispatch = ready;
        if (dispatch is not null)
        {
            while (pending.TryDequeue(out var queued))
            {
                dispatch(queued);
            }
        }
    }

    public void SetReady(Action<Uri> dispatch)
    {
        // Setting ready before draining sends new arrivals straight through, but those can
        // overtake URIs still in the queue.
        ready = dispatch;
        while (pending.TryDequeue(out var uri))
        {
            dispatch(uri);
        }
    }
}

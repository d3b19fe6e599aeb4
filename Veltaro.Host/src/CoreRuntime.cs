namespace Veltaro.Host;

/// <summary>
/// The core whose lifetime bounds the host. Start brings it up; Completion ends when the core
/// stops, by cancellation of the start token or by disposal, and Run treats that end as the end
/// of the host.
/// </summary>
public sealed class CoreRuntime : IAsyncDisposable
{
    private readonly TaskCompletionSource stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenRegistration registration;

    public Task Completion => stopped.Task;

    public Task Start(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        registration = token.Register(() => stopped.TrySetResult());
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await registration.DisposeAsync();
        stopped.TrySetResult();
    }
}

/*
 * Backs the same startup interface with the packaged startup task under the fixed TaskId; the
 * synchronous Get, Set and Remove block on their async versions, each of which looks the task up
 * again.
 */
using Windows.ApplicationModel;

namespace Veltaro.App;

public sealed class StartupTaskStore : IStartupEntryStore
{
    public const string TaskId = "VeltaroAutostart";

    public string? Get()
    {
        var state = GetStateAsync().AsTask().GetAwaiter().GetResult();
        // Only Enabled counts: EnabledByPolicy and both disabled states return null, and the value
        // returned is TaskId, not a stored command.
        return state != StartupEntryState.Enabled ? null : TaskId;
    }

    public void Set(string command)
    {
        SetAsync(command).AsTask().GetAwaiter().GetResult();
    }

    public void Remove()
    {
        RemoveAsync().AsTask().GetAwaiter().GetResult();
    }

    public async ValueTask<StartupEntryState> GetStateAsync()
    {
        var task = await GetTask();
        // Any state not listed, such as plain Disabled, maps to Disabled.
        return task.State switch
        {
            StartupTaskState.Enabled => StartupEntryState.Enabled,
            StartupTaskState.EnabledByPolicy => StartupEntryState.EnabledByPolicy,
            StartupTaskState.DisabledByUser => StartupEntryState.DisabledByUser,
            StartupTaskState.DisabledByPolicy => StartupEntryState.DisabledByPolicy,
            _ => StartupEntryState.Disabled,
        };
    }

    public async ValueTask SetAsync(string command)
    {
        var task = await GetTask();
        await task.RequestEnableAsync();
    }

    public async ValueTask RemoveAsync()
    {
        var task = await GetTask();
        task.Disable();
    }

    private static Task<StartupTask> GetTask()
        => StartupTask.GetAsync(TaskId).AsTask();
}

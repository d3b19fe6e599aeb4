using Veltaro.Host;

namespace Veltaro.App;

public sealed record StoreHookCleanupResult(
    IReadOnlyList<HookRemovalFailure> Failures)
{
    public bool Success => Failures.Count == 0;
}

/// <summary>
/// Removes the hooks Veltaro wrote and disables the adapter API. Quits only when both
/// succeeded without a failure.
/// </summary>
public static class StoreHookCleanup
{
    public const string RemoveLabel = "Remove Veltaro hooks from all agents";
    public const string QuitLabel = "Quit and remove hooks…";

    public static StoreHookCleanupResult Run(
        Func<IReadOnlyList<HookRemovalFailure>> removeOwned,
        Action disableAdapterApi,
        Action? quit = null)
    {
        // Hook failures are collected first; a throwing adapter disable is added to them rather
        // than stopping the cleanup.
        var failures = removeOwned().ToList();
        try
        {
            disableAdapterApi();
        }
        catch (Exception error)
        {
            failures.Add(new HookRemovalFailure("Adapter API", error.Message));
        }

        var result = new StoreHookCleanupResult(failures);
        // Quit runs only with zero failures, so the user still has the app open to see what could
        // not be removed.
        if (result.Success)
        {
            quit?.Invoke();
        }
        return result;
    }
}

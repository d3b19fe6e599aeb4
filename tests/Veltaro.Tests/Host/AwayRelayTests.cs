/*
 * Checks that a policy update on an away runtime starts its relay client. A stub grant provider
 * completes a task on its first request, and the test awaits that task with a timeout.
 */
using Veltaro.Host;
using Veltaro.PhonePad.Relay;
using Veltaro.PhonePad.Windows;
using Veltaro.Stubs.WindowsStandIns;
using Xunit;

namespace Veltaro.Tests.Host;

public class AwayRelayTests
{
    /// <summary>The test's own grant: records that the relay loop asked for one, and grants nothing.</summary>
    sealed class Grants : IRelayGrantProviding
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the relay
        /// loop's thread when it requests a grant.
        /// </summary>
        public readonly TaskCompletionSource Asked = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<string> CurrentGrantAsync(CancellationToken cancellationToken = default)
        {
            // TrySetResult is used rather than SetResult, because SetResult would throw on any
            // later request once the task has already completed.
            Asked.TrySetResult();
            return Task.FromResult("");
        }
    }

    [Fact]
    public async Task EnablingAwayStartsARelayClientThatNeverRan()
    {
        var dir = Directory.CreateTempSubdirectory("veltaro-away-").FullName;
        var grants = new Grants();
        var host = new PhonePadHost(new PhonePadHostConfiguration { NetworkCategories = new NoNetworkList(), Policy = new NoPolicyRegistry() });
        using var away = new AwayRuntime(host, new PhonePadDefaults(dir), _ => { }, new MemoryRelayKeys(),
            relayDirectory: dir, grantProvider: grants) { SyncGlobalHookSettings = false };

        away.UpdatePolicy(60, new HashSet<string>());

        // If the five-second delay finishes first, Assert.Same fails, so a relay that never asks
        // for a grant fails the test instead of hanging it.
        Assert.Same(grants.Asked.Task, await Task.WhenAny(grants.Asked.Task, Task.Delay(5000)));
    }
}

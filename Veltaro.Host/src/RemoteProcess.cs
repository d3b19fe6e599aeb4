/*
 * Declares a seam for launching a process with preset standard input, then reading its output
 * streams and awaiting its exit code.
 */
namespace Veltaro.Host;

/// <summary>A started process with its output streams.</summary>
public interface IRemoteProcess : IDisposable
{
    Stream Stdout { get; }
    Stream Stderr { get; }
    void FeedStandardInput();
    Task<int> WaitForExitAsync(CancellationToken token);
}

public interface IRemoteProcessLauncher
{
    IRemoteProcess Launch(string executable, string[] arguments, byte[] standardInput);
}

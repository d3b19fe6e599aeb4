using System.IO.Pipes;
using System.Text;
using Veltaro.Host;

namespace Veltaro.App;

/// <summary>
/// Delivers an activation URI to the running instance over its private pipe.
/// <see cref="Listen"/> accepts connections in a loop, so more than one client can forward.
/// </summary>
public static class StoreActivationPipe
{
    /// <summary>
    /// Any character outside ASCII letters, digits, '-', '.' and '_' becomes '-', so the pipe name
    /// stays valid; distinct users can therefore map to the same name.
    /// </summary>
    private static readonly string SafeUser = new(
        (Environment.UserDomainName + "-" + Environment.UserName)
            .Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-')
            .ToArray());

    public static string PipeName =>
        "veltaro-msi-activation-" + SafeUser;

    /// <summary>Writes the URI to the running instance's pipe; true when it was delivered.</summary>
    public static bool TryForward(
        Uri? uri, int connectMs = 150, string? pipeName = null)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName ?? PipeName, PipeDirection.Out);
            // A short connect timeout keeps a first launch with no running copy from stalling at
            // startup.
            pipe.Connect(connectMs);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: false);
            // A null URI still sends an empty line, which counts as delivered, so the running copy
            // is reached and this launch exits.
            writer.WriteLine(uri?.AbsoluteUri ?? "");
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Forwards the launch URI to a running instance and returns true; when none answers,
    /// starts listening and returns false.
    /// </summary>
    public static bool Start(Uri? initial, Action<Uri> dispatch, Action<string>? log = null)
    {
        // Success means another copy owns the pipe, so the caller should exit instead of starting
        // a second tray.
        if (TryForward(initial))
        {
            log?.Invoke($"STORE_ACTIVATION_REDIRECT uri={initial is not null}");
            return true;
        }

        var listening = Listen(dispatch);
        log?.Invoke($"STORE_ACTIVATION_PIPE listening={listening}");
        return false;
    }

    /// <summary>Accepts activations until <paramref name="token"/> is cancelled or the pipe breaks.</summary>
    public static bool Listen(
        Action<Uri> dispatch,
        string? pipeName = null,
        CancellationToken token = default)
    {
        NamedPipeServerStream server;
        try
        {
            // One server instance at a time; connections are served one after another.
            server = PrivatePipe.Create(pipeName ?? PipeName, 1, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // False when the pipe cannot be created, for example because another instance already
            // holds the name.
            return false;
        }
        // The first wait starts before the loop runs, so a client arriving right away is not
        // missed.
        var pending = server.WaitForConnectionAsync(token);

        _ = Task.Run(() => LoopAsync(server, pending, dispatch, token));
        return true;
    }

    private static async Task LoopAsync(
        NamedPipeServerStream server,
        Task accept,
        Action<Uri> dispatch,
        CancellationToken token)
    {
        try
        {
            while (true)
            {
                await accept.ConfigureAwait(false);
                string? line;
                // leaveOpen keeps the server stream open for the next client after the reader is
                // disposed.
                using (var reader = new StreamReader(server, Encoding.UTF8, false, 1024, leaveOpen: true))
                {
                    line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                }
                server.Disconnect();
                // The next accept is armed before dispatch, so a slow or throwing dispatcher does
                // not delay reconnection.
                var next = server.WaitForConnectionAsync(token);
                // Empty or relative lines are dropped, so the empty line sent for a null URI
                // dispatches nothing.
                if (Uri.TryCreate(line, UriKind.Absolute, out var uri))
                {
                    try
                    {
                        dispatch(uri);
                    }
                    catch (Exception)
                    {
                        // A failing dispatcher does not end the accept loop.
                    }
                }
                accept = next;
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // The listener was cancelled, or the pipe broke — stop accepting.
        }
        finally
        {
            server.Dispose();
        }
    }
}

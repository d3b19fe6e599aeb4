/*
 * Opens relay WebSocket connections with ClientWebSocket and wraps each one in a text-only
 * connection object. ConnectAsync applies the caller's headers and a 15-second connect limit, then
 * hands the socket to Connection, which owns it from then on. Sends go one at a time through a
 * single-slot semaphore. Receives join fragments up to a size cap. Close starts the close
 * handshake and disposes the socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Veltaro.PhonePad.Relay {

public sealed class ClientWebSocketRelayFactory : IRelayWebSocketFactory {
    public async Task<IRelayWebSocketConnection> ConnectAsync(Uri url, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken = default) {
        var ws = new ClientWebSocket();
        // A zero interval turns off ClientWebSocket's automatic keep-alive pings.
        ws.Options.KeepAliveInterval = TimeSpan.Zero;
        foreach (var (name, value) in headers) {
            ws.Options.SetRequestHeader(name, value);
        }
        // The linked source cancels on whichever comes first, the caller's token or the 15-second
        // limit.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(TimeSpan.FromSeconds(15));
        await ws.ConnectAsync(url, cts.Token).ConfigureAwait(false);
        return new Connection(ws);
    }

    private sealed class Connection : IRelayWebSocketConnection {
        private const int MaxMessageBytes = 512 * 1024;
        private readonly ClientWebSocket ws;
        /// <summary>
        /// ClientWebSocket allows only one send in flight, so concurrent SendTextAsync callers wait
        /// here in turn.
        /// </summary>
        private readonly SemaphoreSlim writeGate = new SemaphoreSlim(1, 1);

        public Connection(ClientWebSocket ws) {
            this.ws = ws;
        }

        public async Task SendTextAsync(string text, CancellationToken cancellationToken = default) {
            await writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try {
                var payload = new ArraySegment<byte>(Encoding.UTF8.GetBytes(text));
                await ws.SendAsync(payload, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
            } finally {
                writeGate.Release();
            }
        }

        public async Task<string> ReceiveTextAsync(CancellationToken cancellationToken = default) {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) {
                    throw new WebSocketException("closed");
                }
                message.Write(buffer, 0, result.Count);
                // The size is checked after each chunk of up to 8 KiB. A message of exactly
                // 524,288 bytes passes, and any larger one fails on the chunk that crosses the
                // limit.
                if (message.Length > MaxMessageBytes) {
                    throw new InvalidOperationException("frame_too_large");
                }
            } while (!result.EndOfMessage);
            return Encoding.UTF8.GetString(message.ToArray());
        }

        public void Close(int code, string reason) {
            try {
                // The close frame is only started, not awaited, before the socket is disposed, and
                // any exception from either step is swallowed.
                if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived) {
                    _ = ws.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None);
                }
            } catch {
            }
            try {
                ws.Dispose();
            } catch {
            }
        }
    }
}

}

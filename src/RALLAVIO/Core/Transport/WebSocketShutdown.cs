using System.Net.WebSockets;

namespace RALLAVIO.Core.Transport;

public static class WebSocketShutdown
{
    /// <summary>
    /// Long enough for a live peer to answer the close frame, short enough not to hold up a stop.
    /// </summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Closes an open socket with a short timeout, then disposes it. A socket that is already
    /// dying may throw while closing; that is swallowed, as is a null socket.
    /// </summary>
    public static async Task CloseQuietlyAsync(WebSocket? socket, string reason)
    {
        if (socket is null) return;
        try
        {
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var timeout = new CancellationTokenSource(CloseTimeout);
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, timeout.Token).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
            when (exception is WebSocketException
                or OperationCanceledException
                or ObjectDisposedException
                or InvalidOperationException
                or IOException)
        {
            // The socket is disposed below whether or not the close handshake finished.
        }
        finally
        {
            socket.Dispose();
        }
    }
}

using System.Net;
using System.Net.Sockets;
using PhotoDriveViewer.P2P.Protocol;

namespace PhotoDriveViewer.P2P.Transport;

/// <summary>
/// Listens on <see cref="P2PService.PreferredTcpPort"/> (any free port when that one is taken) and
/// runs one session at a time; a phone that connects meanwhile waits in the backlog.
/// </summary>
public sealed class ReceiveListener : IDisposable
{
    private readonly TcpListener _listener;

    public ReceiveListener(IPAddress address, int preferredPort = P2PService.PreferredTcpPort)
    {
        try
        {
            _listener = new TcpListener(address, preferredPort);
            _listener.Start();
        }
        catch (SocketException)
        {
            _listener = new TcpListener(address, 0);
            _listener.Start();
        }

        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public int Port { get; }

    /// <summary>Accepts connections until cancelled, handing each to <paramref name="runSession"/> in turn.</summary>
    public async Task RunAsync(Func<IByteStream, CancellationToken, Task> runSession, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await _listener.AcceptSocketAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException or InvalidOperationException)
            {
                return;
            }

            var stream = new TcpByteStream(socket);
            try
            {
                await runSession(stream, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                await stream.CloseAsync().ConfigureAwait(false);
            }
        }
    }

    public void Dispose() => _listener.Stop();
}

/*
 * Wraps a connected socket as a byte stream: a send loops until every byte is written, a receive
 * passes one socket read through, and closing shuts down both directions before disposing.
 */
using System.Net.Sockets;

namespace PhotoDriveViewer.P2P.Transport;

/// <summary>An <see cref="IByteStream"/> over a connected TCP socket.</summary>
public sealed class TcpByteStream : IByteStream
{
    private readonly Socket _socket;

    public TcpByteStream(Socket socket)
    {
        _socket = socket;
        // Nagle's algorithm is turned off so small protocol messages such as acks and pongs go out
        // without delay.
        _socket.NoDelay = true;
    }

    public async Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        while (!data.IsEmpty)
        {
            var sent = await _socket.SendAsync(data, SocketFlags.None, cancellationToken).ConfigureAwait(false);
            // A socket send may write only part of the buffer; the rest is sent on the next pass.
            data = data[sent..];
        }
    }

    public Task<int> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken) =>
        _socket.ReceiveAsync(buffer, SocketFlags.None, cancellationToken).AsTask();

    public Task CloseAsync()
    {
        try
        {
            _socket.Shutdown(SocketShutdown.Both);
        }
        catch
        {
            // Already closed by the peer.
        }

        _socket.Dispose();
        return Task.CompletedTask;
    }
}

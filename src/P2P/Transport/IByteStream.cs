/*
 * A cancellable asynchronous byte transport with send, receive into a buffer returning a count,
 * and close.
 */
namespace PhotoDriveViewer.P2P.Transport;

public interface IByteStream
{
    Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);
    Task<int> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken);
    Task CloseAsync();
}

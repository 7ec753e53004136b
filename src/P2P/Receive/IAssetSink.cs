/*
 * Asynchronous callbacks for the receiving side: session setup and teardown, a query returning a
 * set of asset ID strings for given descriptors, and per-file begin, append, finish and abort
 * steps.
 */
using PhotoDriveViewer.P2P.Protocol;

namespace PhotoDriveViewer.P2P.Receive;

public interface IAssetSink
{
    Task PrepareSessionAsync(Guid sessionID, DeviceInfoDto peer);

    Task<HashSet<string>> ExistingAssetIDsAsync(IReadOnlyList<AssetDescriptor> descriptors);

    Task BeginFileAsync(IncomingFile file);

    Task AppendChunkAsync(ReadOnlyMemory<byte> data, IncomingFile file);

    Task FinishFileAsync(IncomingFile file);

    Task AbortFileAsync(IncomingFile file, string reason);

    Task FinishSessionAsync(Guid sessionID, SessionEndReason reason);
}

using PhotoDriveViewer.P2P.Protocol;

namespace PhotoDriveViewer.P2P.Receive;

/// <summary>The file being received, as its <see cref="FileBegin"/> announced it.</summary>
public sealed class IncomingFile
{
    public required string AssetID { get; init; }
    public required int FileIndex { get; init; }
    public required string Filename { get; init; }
    public required long DeclaredByteCount { get; init; }
    public required AssetDescriptor Asset { get; init; }
}

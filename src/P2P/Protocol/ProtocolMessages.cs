using System.Net.Sockets;
using System.Text.Json;
using PhotoDriveViewer.P2P.Transport;

namespace PhotoDriveViewer.P2P.Protocol;

public enum MessageType : byte
{
    Hello = 1,
    HelloAck = 2,
    PairingRequest = 3,
    PairingResult = 4,
    SessionBegin = 5,
    ManifestBatch = 6,
    ManifestEnd = 7,
    SkipListBatch = 8,
    SkipListEnd = 9,
    FileBegin = 10,
    FileChunk = 11,
    FileEnd = 12,
    FileAck = 13,
    SessionEnd = 14,
    Ping = 15,
    Pong = 16
}

public enum PairingVerifyOutcome
{
    Accepted,
    Rejected,
    RejectedAndCodeRegenerated
}

public enum PairingOutcome
{
    Accepted,
    Rejected,
    RejectedCodeRegenerated
}

public enum SessionEndReason
{
    Completed,
    CancelledByUser,
    PairingFailed,
    IncompatibleVersion,
    Error
}

public enum AssetKind
{
    Photo,
    Video,
    LivePhoto
}

public enum FileRole
{
    Primary,
    PairedVideo
}

public enum FileAckResult
{
    Stored,
    ChecksumMismatch,
    WriteFailed
}

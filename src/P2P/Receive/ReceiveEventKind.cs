using PhotoDriveViewer.Models;
using PhotoDriveViewer.P2P.Protocol;

namespace PhotoDriveViewer.P2P.Receive;

/// <summary>接收会话的事件类型。</summary>
public enum ReceiveEventKind
{
    HandshakeCompleted,
    PairingCodeChanged,
    PairingRejected,
    PairingAccepted,
    ManifestNegotiated,
    FileStarted,
    Progress,
    FileStored,
    FileRejected,
    Finished,
    Failed
}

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
    /// <summary>
    /// Both Finished and Failed carry Summary, so counts survive a failure.
    /// </summary>
    Finished,
    Failed
}

/// <summary>What a receive session reports; each kind fills the members it carries.</summary>
public sealed class ReceiveEvent
{
    /// <summary>
    /// Only Kind is required. Members a kind does not carry stay null, and RemainingAttempts stays
    /// 0.
    /// </summary>
    public required ReceiveEventKind Kind { get; init; }

    /// <summary>PairingCodeChanged: the new code.</summary>
    public PairingCode? PairingCode { get; init; }

    /// <summary>PairingRejected: attempts left before the code changes.</summary>
    public int RemainingAttempts { get; init; }

    /// <summary>HandshakeCompleted onwards: the phone.</summary>
    public DeviceInfoDto? Peer { get; init; }

    /// <summary>ManifestNegotiated, FileStarted, Progress, FileStored, FileRejected: a snapshot.</summary>
    public TransferProgress? Progress { get; init; }

    /// <summary>ManifestNegotiated, Finished, Failed: the counts so far.</summary>
    public ReceiveSummary? Summary { get; init; }

    /// <summary>Failed: why.</summary>
    public P2PFailureKind? Failure { get; init; }

    public string? Message { get; init; }
}

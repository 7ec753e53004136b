namespace PhotoDriveViewer.P2P.Protocol;

/// <summary>
/// Strongly-typed representation of every message that can appear on the wire.
/// Control messages carry JSON DTOs; <see cref="FileChunkMessage"/> carries raw bytes.
/// </summary>
public abstract record P2PMessage
{
    public abstract MessageType Type { get; }
}

public sealed record HelloMessage(Hello Payload) : P2PMessage
{
    public override MessageType Type => MessageType.Hello;
}

public sealed record HelloAckMessage(HelloAck Payload) : P2PMessage
{
    public override MessageType Type => MessageType.HelloAck;
}

public sealed record PairingRequestMessage(PairingRequest Payload) : P2PMessage
{
    public override MessageType Type => MessageType.PairingRequest;
}

public sealed record PairingResultMessage(PairingResult Payload) : P2PMessage
{
    public override MessageType Type => MessageType.PairingResult;
}

/*
 * Defines one sealed record per message kind, each wrapping its payload and reporting a fixed
 * MessageType tag through Type. MessageCoder builds these records when decoding and matches on
 * them when encoding, so adding a kind means a record here plus arms in both of its switches.
 * Record equality compares the positional members with their default comparers, so two
 * FileChunkMessage values with identical bytes in different arrays are not equal, and the DTO
 * payloads, which do not override Equals, also compare by reference.
 */
namespace PhotoDriveViewer.P2P.Protocol;

/// <summary>
/// Strongly-typed representation of every message that can appear on the wire.
/// Control messages carry JSON DTOs; <see cref="FileChunkMessage"/> carries raw bytes.
/// </summary>
public abstract record P2PMessage
{
    /// <summary>
    /// Constant for each record; MessageCoder.Encode uses it only in its error text, so a wrong
    /// value here would not change the tag written to the frame.
    /// </summary>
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

public sealed record SessionBeginMessage(SessionBegin Payload) : P2PMessage
{
    public override MessageType Type => MessageType.SessionBegin;
}

public sealed record ManifestBatchMessage(ManifestBatch Payload) : P2PMessage
{
    public override MessageType Type => MessageType.ManifestBatch;
}

public sealed record ManifestEndMessage(ManifestEnd Payload) : P2PMessage
{
    public override MessageType Type => MessageType.ManifestEnd;
}

public sealed record SkipListBatchMessage(SkipListBatch Payload) : P2PMessage
{
    public override MessageType Type => MessageType.SkipListBatch;
}

public sealed record SkipListEndMessage(SkipListEnd Payload) : P2PMessage
{
    public override MessageType Type => MessageType.SkipListEnd;
}

public sealed record FileBeginMessage(FileBegin Payload) : P2PMessage
{
    public override MessageType Type => MessageType.FileBegin;
}

/// <summary>Raw file bytes; the only message that is not JSON.</summary>
public sealed record FileChunkMessage(byte[] Data) : P2PMessage
{
    public override MessageType Type => MessageType.FileChunk;
}

public sealed record FileEndMessage(FileEnd Payload) : P2PMessage
{
    public override MessageType Type => MessageType.FileEnd;
}

public sealed record FileAckMessage(FileAck Payload) : P2PMessage
{
    public override MessageType Type => MessageType.FileAck;
}

public sealed record SessionEndMessage(SessionEnd Payload) : P2PMessage
{
    public override MessageType Type => MessageType.SessionEnd;
}

/// <summary>
/// Has no payload: it is encoded with an empty span, and decoding builds it without reading the
/// frame's payload, so any bytes sent with it are ignored.
/// </summary>
public sealed record PingMessage : P2PMessage
{
    public override MessageType Type => MessageType.Ping;
}

public sealed record PongMessage : P2PMessage
{
    public override MessageType Type => MessageType.Pong;
}

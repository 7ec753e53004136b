/*
 * Converts between the typed P2PMessage records and wire frames: Encode picks the MessageType tag
 * from the record's runtime type and hands FrameEncoder the payload bytes, while Decode checks a
 * DecodedFrame's tag and rebuilds the matching record. FileChunk frames carry the chunk bytes as
 * they are, Ping and Pong carry an empty payload, and every other kind goes through P2PJson with
 * its DTO. The two switches must stay in step with each other and with the records in
 * MessageTypes, since a kind left out of either one fails with P2PProtocolException instead of
 * being skipped.
 */
using PhotoDriveViewer.Localization;

namespace PhotoDriveViewer.P2P.Protocol;

/// <summary>Encodes a typed <see cref="P2PMessage"/> into one frame.</summary>
public static class MessageCoder
{
    /// <summary>
    /// Dispatch is on the record's runtime type, not on its Type property, which is read only to
    /// build the failure message; since every record is sealed, the order of the arms does not
    /// affect which one matches.
    /// </summary>
    public static byte[] Encode(P2PMessage message) => message switch
    {
        FileChunkMessage chunk => FrameEncoder.Encode(MessageType.FileChunk, chunk.Data),
        PingMessage => FrameEncoder.Encode(MessageType.Ping, ReadOnlySpan<byte>.Empty),
        PongMessage => FrameEncoder.Encode(MessageType.Pong, ReadOnlySpan<byte>.Empty),
        HelloMessage hello => EncodeJson(MessageType.Hello, hello.Payload),
        HelloAckMessage ack => EncodeJson(MessageType.HelloAck, ack.Payload),
        PairingRequestMessage req => EncodeJson(MessageType.PairingRequest, req.Payload),
        PairingResultMessage res => EncodeJson(MessageType.PairingResult, res.Payload),
        SessionBeginMessage sb => EncodeJson(MessageType.SessionBegin, sb.Payload),
        ManifestBatchMessage mb => EncodeJson(MessageType.ManifestBatch, mb.Payload),
        ManifestEndMessage me => EncodeJson(MessageType.ManifestEnd, me.Payload),
        SkipListBatchMessage sk => EncodeJson(MessageType.SkipListBatch, sk.Payload),
        SkipListEndMessage se => EncodeJson(MessageType.SkipListEnd, se.Payload),
        FileBeginMessage fb => EncodeJson(MessageType.FileBegin, fb.Payload),
        FileEndMessage fe => EncodeJson(MessageType.FileEnd, fe.Payload),
        FileAckMessage fa => EncodeJson(MessageType.FileAck, fa.Payload),
        SessionEndMessage sn => EncodeJson(MessageType.SessionEnd, sn.Payload),
        _ => throw new P2PProtocolException(Loc.Format("error.encode_failed", message.Type)),
    };

    /// <summary>Decodes a frame into a typed message.</summary>
    public static P2PMessage Decode(DecodedFrame frame)
    {
        // Rejects tags that no MessageType member uses before the cast, so such a frame fails here
        // instead of reaching the switch.
        if (!Enum.IsDefined(typeof(MessageType), frame.Type))
            throw new P2PProtocolException(Loc.Format("error.unknown_message", frame.Type));

        // The fallback arm covers tags that are defined in MessageType but have no case here,
        // giving them the same unknown-message error.
        return (MessageType)frame.Type switch
        {
            MessageType.FileChunk => new FileChunkMessage(frame.Payload),
            MessageType.Ping => new PingMessage(),
            MessageType.Pong => new PongMessage(),
            MessageType.Hello => new HelloMessage(P2PJson.Deserialize<Hello>(frame.Payload)),
            MessageType.HelloAck => new HelloAckMessage(P2PJson.Deserialize<HelloAck>(frame.Payload)),
            MessageType.PairingRequest => new PairingRequestMessage(P2PJson.Deserialize<PairingRequest>(frame.Payload)),
            MessageType.PairingResult => new PairingResultMessage(P2PJson.Deserialize<PairingResult>(frame.Payload)),
            MessageType.SessionBegin => new SessionBeginMessage(P2PJson.Deserialize<SessionBegin>(frame.Payload)),
            MessageType.ManifestBatch => new ManifestBatchMessage(P2PJson.Deserialize<ManifestBatch>(frame.Payload)),
            MessageType.ManifestEnd => new ManifestEndMessage(P2PJson.Deserialize<ManifestEnd>(frame.Payload)),
            MessageType.SkipListBatch => new SkipListBatchMessage(P2PJson.Deserialize<SkipListBatch>(frame.Payload)),
            MessageType.SkipListEnd => new SkipListEndMessage(P2PJson.Deserialize<SkipListEnd>(frame.Payload)),
            MessageType.FileBegin => new FileBeginMessage(P2PJson.Deserialize<FileBegin>(frame.Payload)),
            MessageType.FileEnd => new FileEndMessage(P2PJson.Deserialize<FileEnd>(frame.Payload)),
            MessageType.FileAck => new FileAckMessage(P2PJson.Deserialize<FileAck>(frame.Payload)),
            MessageType.SessionEnd => new SessionEndMessage(P2PJson.Deserialize<SessionEnd>(frame.Payload)),
            _ => throw new P2PProtocolException(Loc.Format("error.unknown_message", frame.Type)),
        };
    }

    /// <summary>
    /// Serializes the DTO with P2PJson and frames the result under the given tag; the method is
    /// generic so the serializer receives the payload's static type.
    /// </summary>
    private static byte[] EncodeJson<T>(MessageType type, T payload) =>
        FrameEncoder.Encode(type, P2PJson.Serialize(payload));
}

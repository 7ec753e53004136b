/*
 * Checks the wire format. FrameEncoder writes a 4-byte big-endian length that counts the type byte
 * and payload, then the type byte, then the payload. FrameDecoder rebuilds frames from bytes that
 * arrive in arbitrary pieces and rejects frames of zero or excessive length. MessageCoder turns
 * control messages into camelCase JSON and back, and rejects unknown types and bad JSON.
 */
using System.Text;
using PhotoDriveViewer.P2P.Protocol;

namespace PhotoDriveViewer.Tests;

public class ProtocolTests
{
    [Fact]
    public void FramesSurviveBeingSplitAcrossReads()
    {
        var first = FrameEncoder.Encode(MessageType.FileChunk, new byte[] { 1, 2, 3 });
        var second = FrameEncoder.Encode(MessageType.Ping, ReadOnlySpan<byte>.Empty);
        // The length 4 counts the type byte plus the three payload bytes. The Ping frame is
        // therefore 5 bytes: length 1 and the type.
        Assert.Equal(new byte[] { 0, 0, 0, 4, (byte)MessageType.FileChunk, 1, 2, 3 }, first);

        var wire = first.Concat(second).ToArray();
        var decoder = new FrameDecoder();
        var frames = new List<DecodedFrame>();
        // The 13-byte stream goes in pieces of 3, 3, 3, 3 and 1 bytes, cutting through length
        // prefixes and payload alike. Drain after each append returns only the frames completed so
        // far.
        foreach (var piece in wire.Chunk(3))
        {
            decoder.Append(piece);
            frames.AddRange(decoder.Drain());
        }

        Assert.Equal(2, frames.Count);
        Assert.Equal((byte)MessageType.FileChunk, frames[0].Type);
        Assert.Equal(new byte[] { 1, 2, 3 }, frames[0].Payload);
        Assert.Equal((byte)MessageType.Ping, frames[1].Type);
        Assert.Empty(frames[1].Payload);
    }

    [Fact]
    public void ZeroLengthAndOversizedFramesAreRejected()
    {
        var empty = new FrameDecoder();
        // A length of 0 cannot even hold the type byte. The error is raised by TryNextFrame, not
        // by Append.
        empty.Append(new byte[] { 0, 0, 0, 0 });
        Assert.Throws<P2PProtocolException>(() => empty.TryNextFrame(out _));

        var small = new FrameDecoder(maximumFrameByteCount: 16);
        // A 16-byte payload plus its type byte is over the 16-byte maximum, so this frame is
        // refused.
        small.Append(FrameEncoder.Encode(MessageType.FileChunk, new byte[16]));
        Assert.Throws<P2PProtocolException>(() => small.TryNextFrame(out _));
    }

    [Fact]
    public void ControlMessagesRoundTripAsCamelCaseJson()
    {
        var end = new FileEndMessage(new FileEnd { AssetID = "a1", FileIndex = 1, ByteCount = 9, Crc32 = 0xCBF43926 });
        var frame = Decode(MessageCoder.Encode(end));
        var json = Encoding.UTF8.GetString(frame.Payload);
        // The uint is written as a plain JSON number, the decimal form of 0xCBF43926.
        Assert.Contains("\"crc32\":3421780262", json);

        var back = Assert.IsType<FileEndMessage>(MessageCoder.Decode(frame));
        Assert.Equal(0xCBF43926, back.Payload.Crc32);
        Assert.Equal("a1", back.Payload.AssetID);

        var id = Guid.NewGuid();
        var begin = Decode(MessageCoder.Encode(new SessionBeginMessage(new SessionBegin { SessionID = id, AssetCount = 2 })));
        // Property names are camelCase with the "ID" suffix kept in capitals.
        Assert.Contains("\"sessionID\"", Encoding.UTF8.GetString(begin.Payload));
        Assert.Equal(id, Assert.IsType<SessionBeginMessage>(MessageCoder.Decode(begin)).Payload.SessionID);

        var result = Decode(MessageCoder.Encode(new PairingResultMessage(new PairingResult { Outcome = PairingOutcome.RejectedCodeRegenerated })));
        // Enum values are written as camelCase strings, not numbers.
        Assert.Contains("\"rejectedCodeRegenerated\"", Encoding.UTF8.GetString(result.Payload));

        var chunk = Assert.IsType<FileChunkMessage>(MessageCoder.Decode(Decode(MessageCoder.Encode(new FileChunkMessage(new byte[] { 7, 8 })))));
        Assert.Equal(new byte[] { 7, 8 }, chunk.Data);
    }

    [Fact]
    public void UnknownTypesAndBadJsonAreRejected()
    {
        // Type 200 is not a known message type.
        Assert.Throws<P2PProtocolException>(() => MessageCoder.Decode(new DecodedFrame(200, Array.Empty<byte>())));
        Assert.Throws<P2PProtocolException>(() =>
            MessageCoder.Decode(new DecodedFrame((byte)MessageType.Hello, Encoding.UTF8.GetBytes("{not json"))));
    }

    /// <summary>
    /// Expects the bytes to hold one whole frame and returns it.
    /// </summary>
    private static DecodedFrame Decode(byte[] bytes)
    {
        var decoder = new FrameDecoder();
        decoder.Append(bytes);
        Assert.True(decoder.TryNextFrame(out var frame));
        return frame;
    }
}

using System.Buffers.Binary;

namespace PhotoDriveViewer.P2P.Protocol;

/// <summary>
/// A frame is a 4-byte big-endian length, one type byte, then the payload; a 10-byte payload gives
/// length 11 and a 15-byte frame.
/// </summary>
public static class Framing
{
    /// <summary>一帧长度字段占用 4 字节。</summary>
    public const int LengthPrefixByteCount = 4;

    /// <summary>帧首 1 字节 MessageType。</summary>
    public const int HeaderByteCount = 1;
}

/// <summary>One frame as read off the wire: its type byte and its payload.</summary>
public readonly record struct DecodedFrame(byte Type, byte[] Payload);

/// <summary>Writes one frame; the exact inverse of <see cref="FrameDecoder"/>.</summary>
public static class FrameEncoder
{
    public static byte[] Encode(MessageType type, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[Framing.LengthPrefixByteCount + Framing.HeaderByteCount + payload.Length];
        // The length counts the type byte and payload but not the prefix itself.
        BinaryPrimitives.WriteInt32BigEndian(frame, Framing.HeaderByteCount + payload.Length);
        frame[Framing.LengthPrefixByteCount] = (byte)type;
        payload.CopyTo(frame.AsSpan(Framing.LengthPrefixByteCount + Framing.HeaderByteCount));
        return frame;
    }
}

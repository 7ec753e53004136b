using System.Buffers.Binary;
using PhotoDriveViewer.P2P.Transport;

namespace PhotoDriveViewer.P2P.Protocol;

public static class Framing
{
    /// <summary>一帧长度字段占用 4 字节。</summary>
    public const int LengthPrefixByteCount = 4;

    /// <summary>帧首 1 字节 MessageType。</summary>
    public const int HeaderByteCount = 1;
}

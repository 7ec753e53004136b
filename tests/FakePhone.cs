/*
 * Plays the phone's side of the transfer protocol over a loopback TCP connection for the receive
 * tests. Instances are created only through ConnectAsync, which sets the stream that every send
 * and receive uses. Outgoing messages are encoded with MessageCoder. Incoming bytes are fed into a
 * FrameDecoder until it yields a whole frame, which is then decoded and type-checked. PairAsync,
 * SendManifestAsync and SendFileAsync script the usual exchanges in protocol order: hello and
 * pairing, a manifest sent in one batch that returns the skip list, then files acknowledged one at
 * a time.
 */
using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using PhotoDriveViewer.P2P.Protocol;

namespace PhotoDriveViewer.Tests;

/// <summary>The test's side of a receive session: frames written and read as the phone app would.</summary>
internal sealed class FakePhone : IDisposable
{
    /// <summary>
    /// Shared and static so tests can predict what the PC derives from it, such as the
    /// "PhotoToDrive_Test iPhone" backup folder.
    /// </summary>
    public static readonly DeviceInfoDto Device = new() { Name = "Test iPhone", Model = "iPhone15,2", Identifier = "device-1" };

    private readonly TcpClient _client = new();
    private readonly FrameDecoder _decoder = new();
    /// <summary>
    /// A 64 KiB read buffer reused by every receive. The decoder keeps any partial frame between
    /// reads.
    /// </summary>
    private readonly byte[] _buffer = new byte[64 * 1024];
    private NetworkStream? _stream;

    public static async Task<FakePhone> ConnectAsync(int port)
    {
        var phone = new FakePhone();
        await phone._client.ConnectAsync(IPAddress.Loopback, port);
        phone._stream = phone._client.GetStream();
        return phone;
    }

    public Task SendAsync(P2PMessage message) => _stream!.WriteAsync(MessageCoder.Encode(message)).AsTask();

    /// <summary>
    /// A frame already buffered from an earlier read is returned without touching the socket.
    /// Otherwise the method reads until a whole frame arrives. One 10-second token covers the whole
    /// call, so a silent PC ends the test with a cancellation instead of a hang. A read of 0 bytes
    /// means the PC closed the socket.
    /// </summary>
    public async Task<T> ReceiveAsync<T>() where T : P2PMessage
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        DecodedFrame frame;
        while (!_decoder.TryNextFrame(out frame))
        {
            var read = await _stream!.ReadAsync(_buffer, timeout.Token);
            Assert.True(read > 0, "the PC closed the connection");
            _decoder.Append(_buffer.AsSpan(0, read));
        }

        // IsAssignableFrom lets ReceiveAsync<P2PMessage> accept any message, while a specific T
        // fails the test on any other type.
        return Assert.IsAssignableFrom<T>(MessageCoder.Decode(frame));
    }

    /// <summary>Says hello and pairs with the code; returns the PC's HelloAck.</summary>
    public async Task<HelloAck> PairAsync(string code)
    {
        // The HelloAck must be read before the code is sent; pairing must then be accepted or the
        // test fails here.
        await SendAsync(new HelloMessage(new Hello { ProtocolVersion = P2PService.ProtocolVersion, Device = Device }));
        var ack = (await ReceiveAsync<HelloAckMessage>()).Payload;
        await SendAsync(new PairingRequestMessage(new PairingRequest { Code = code }));
        Assert.Equal(PairingOutcome.Accepted, (await ReceiveAsync<PairingResultMessage>()).Payload.Outcome);
        return ack;
    }

    /// <summary>Sends the manifest in one batch and returns the skip list.</summary>
    public async Task<List<string>> SendManifestAsync(params AssetDescriptor[] assets)
    {
        var session = Guid.NewGuid();
        await SendAsync(new SessionBeginMessage(new SessionBegin { SessionID = session, AssetCount = assets.Length }));
        await SendAsync(new ManifestBatchMessage(new ManifestBatch { SessionID = session, Entries = assets.ToList() }));
        // BatchCount is 1 to match the single ManifestBatch sent above.
        await SendAsync(new ManifestEndMessage(new ManifestEnd { SessionID = session, BatchCount = 1 }));
        var skipped = new List<string>();
        var batches = 0;
        // The PC may answer with any number of skip-list batches. They are collected until
        // SkipListEnd, whose BatchCount must equal the number of batches seen. Any other message
        // fails IsType.
        while (true)
        {
            var frame = await ReceiveAsync<P2PMessage>();
            if (frame is SkipListBatchMessage batch)
            {
                skipped.AddRange(batch.Payload.AssetIDs);
                batches++;
                continue;
            }

            Assert.Equal(batches, Assert.IsType<SkipListEndMessage>(frame).Payload.BatchCount);
            return skipped;
        }
    }

    /// <summary>Sends one file in two chunks; a wrong CRC can be given to damage it.</summary>
    public async Task<FileAck> SendFileAsync(string assetID, int fileIndex, string filename, byte[] data, uint? crc = null)
    {
        await SendAsync(new FileBeginMessage(new FileBegin { AssetID = assetID, FileIndex = fileIndex, Filename = filename, DeclaredByteCount = data.Length }));
        // The chunk size is half the length rounded up: 3000 bytes go as two chunks of 1500, and 5
        // bytes as 3 then 2. Math.Max keeps the size at least 1 for empty data, for which Chunk
        // yields no chunks at all.
        foreach (var part in data.Chunk(Math.Max(1, (data.Length + 1) / 2)))
            await SendAsync(new FileChunkMessage(part));
        await SendAsync(new FileEndMessage(new FileEnd
        {
            AssetID = assetID,
            FileIndex = fileIndex,
            ByteCount = data.Length,
            Crc32 = crc ?? Crc32.HashToUInt32(data)
        }));
        return (await ReceiveAsync<FileAckMessage>()).Payload;
    }

    /// <summary>
    /// The first file is the primary and every later one is a paired video. The fixed UTC creation
    /// date lets tests check the time stamp written on received files.
    /// </summary>
    public static AssetDescriptor Asset(string id, AssetKind kind, params (string Name, int Bytes)[] files) => new()
    {
        AssetID = id,
        Kind = kind,
        CreationDate = new DateTime(2024, 6, 1, 8, 30, 0, DateTimeKind.Utc),
        Files = files.Select((f, i) => new FileDescriptorDto
        {
            Role = i == 0 ? FileRole.Primary : FileRole.PairedVideo,
            Filename = f.Name,
            ByteCount = f.Bytes
        }).ToList()
    };

    public void Dispose() => _client.Dispose();
}

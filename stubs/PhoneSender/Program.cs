// Stand-in for the companion phone app (not part of this project). It sends the media files of a
// folder to PhotoDriveViewer's "Receive from phone" the way the phone app does: hello, pairing
// code (typed here), manifest, then each file in chunks with its CRC-32. It does not look the PC
// up by DNS-SD: give it the host and the port the receive view listens on.
//
//   dotnet run --project stubs/PhoneSender -- <host> <port> <folder>

using System.IO.Hashing;
using System.Net.Sockets;
using PhotoDriveViewer.Models;
using PhotoDriveViewer.P2P.Protocol;

if (args.Length != 3 || !int.TryParse(args[1], out var port) || !Directory.Exists(args[2]))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/PhoneSender -- <host> <port> <folder>");
    return 2;
}

var config = SessionConfiguration.Default;
var folder = Path.GetFullPath(args[2]);
using var client = new TcpClient();
await client.ConnectAsync(args[0], port);
var connection = new Connection(client.GetStream(), config);

await connection.SendAsync(new HelloMessage(new Hello
{
    ProtocolVersion = P2PService.ProtocolVersion,
    Device = new DeviceInfoDto { Name = "PhoneSender", Model = "stand-in", Identifier = "phone-sender-" + Environment.MachineName }
}));
var ack = (await connection.ExpectAsync<HelloAckMessage>()).Payload;
Console.WriteLine($"Connected to {ack.Device.Name} ({ack.Device.Model}), protocol {ack.ProtocolVersion}.");

while (true)
{
    Console.Write("Pairing code shown on the PC: ");
    var code = Console.ReadLine();
    if (code is null) return 1;
    await connection.SendAsync(new PairingRequestMessage(new PairingRequest { Code = code.Trim() }));
    var result = (await connection.ExpectAsync<PairingResultMessage>()).Payload;
    if (result.Outcome == PairingOutcome.Accepted) break;
    Console.WriteLine(result.Outcome == PairingOutcome.Rejected
        ? $"Wrong code, {result.RemainingAttempts} tries left."
        : "Wrong code; the PC shows a new one now.");
}

var assets = Assets(folder);
var sessionID = Guid.NewGuid();
await connection.SendAsync(new SessionBeginMessage(new SessionBegin
{
    SessionID = sessionID,
    AssetCount = assets.Count,
    DeclaredByteCount = assets.Sum(a => a.Descriptor.DeclaredByteCount)
}));
var batches = assets.Chunk(config.ManifestBatchSize).ToList();
for (var i = 0; i < batches.Count; i++)
{
    await connection.SendAsync(new ManifestBatchMessage(new ManifestBatch
    {
        SessionID = sessionID,
        BatchIndex = i,
        Entries = batches[i].Select(a => a.Descriptor).ToList()
    }));
}

await connection.SendAsync(new ManifestEndMessage(new ManifestEnd { SessionID = sessionID, BatchCount = batches.Count }));

var skip = new HashSet<string>();
while (await connection.NextAsync() is SkipListBatchMessage skipBatch)
    skip.UnionWith(skipBatch.Payload.AssetIDs);
Console.WriteLine($"{assets.Count} assets, {skip.Count} already backed up.");

foreach (var (descriptor, paths) in assets.Where(a => !skip.Contains(a.Descriptor.AssetID)))
{
    for (var index = 0; index < paths.Count; index++)
    {
        var name = descriptor.Files[index].Filename;
        await connection.SendAsync(new FileBeginMessage(new FileBegin
        {
            AssetID = descriptor.AssetID,
            FileIndex = index,
            Filename = name,
            DeclaredByteCount = descriptor.Files[index].ByteCount
        }));

        var crc = new Crc32();
        long sent = 0;
        await using (var file = File.OpenRead(paths[index]))
        {
            var buffer = new byte[config.ChunkByteCount];
            int read;
            while ((read = await file.ReadAsync(buffer)) > 0)
            {
                var chunk = buffer[..read];
                crc.Append(chunk);
                sent += read;
                await connection.SendAsync(new FileChunkMessage(chunk));
            }
        }

        await connection.SendAsync(new FileEndMessage(new FileEnd
        {
            AssetID = descriptor.AssetID,
            FileIndex = index,
            ByteCount = sent,
            Crc32 = crc.GetCurrentHashAsUInt32()
        }));
        var fileAck = (await connection.ExpectAsync<FileAckMessage>()).Payload;
        Console.WriteLine($"{name}: {fileAck.Result}{(fileAck.Message is null ? "" : " (" + fileAck.Message + ")")}");
    }
}

await connection.SendAsync(new SessionEndMessage(new SessionEnd { Reason = SessionEndReason.Completed }));
Console.WriteLine("Session ended.");
return 0;

// Each media file is an asset; a photo with a same-named .mov is a Live Photo with its paired video.
static List<(AssetDescriptor Descriptor, List<string> Paths)> Assets(string folder)
{
    var files = Directory.GetFiles(folder).Where(f => MediaFormat.KindFor(f) is not null).Order().ToList();
    static bool IsMovie(string path) => Path.GetExtension(path).Equals(".mov", StringComparison.OrdinalIgnoreCase);
    var movies = files.Where(IsMovie).ToDictionary(f => Path.GetFileNameWithoutExtension(f), StringComparer.OrdinalIgnoreCase);
    var photoStems = files.Where(f => MediaFormat.KindFor(f) == MediaKind.Photo)
        .Select(f => Path.GetFileNameWithoutExtension(f))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
    var assets = new List<(AssetDescriptor, List<string>)>();
    foreach (var path in files)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        if (IsMovie(path) && photoStems.Contains(stem)) continue; // sent with its photo

        var photo = MediaFormat.KindFor(path) == MediaKind.Photo;
        var paths = new List<string> { path };
        if (photo && movies.TryGetValue(stem, out var movie))
            paths.Add(movie);

        var info = new FileInfo(path);
        assets.Add((new AssetDescriptor
        {
            AssetID = "sender:" + Path.GetFileName(path),
            Kind = paths.Count == 2 ? AssetKind.LivePhoto : photo ? AssetKind.Photo : AssetKind.Video,
            CreationDate = info.LastWriteTimeUtc,
            ModificationDate = info.LastWriteTimeUtc,
            Files = paths.Select((p, i) => new FileDescriptorDto
            {
                Role = i == 0 ? FileRole.Primary : FileRole.PairedVideo,
                Filename = Path.GetFileName(p),
                ByteCount = new FileInfo(p).Length
            }).ToList()
        }, paths));
    }

    return assets;
}

/// <summary>Frames over the TCP connection; a Pong or the PC's SessionEnd is handled here.</summary>
sealed class Connection(NetworkStream stream, SessionConfiguration config)
{
    private readonly FrameDecoder _decoder = new(config.MaximumFrameByteCount);
    private readonly byte[] _buffer = new byte[64 * 1024];

    public Task SendAsync(P2PMessage message) => stream.WriteAsync(MessageCoder.Encode(message)).AsTask();

    public async Task<P2PMessage> NextAsync()
    {
        while (true)
        {
            if (_decoder.TryNextFrame(out var frame))
            {
                var message = MessageCoder.Decode(frame);
                if (message is PongMessage) continue;
                if (message is SessionEndMessage end && end.Payload.Reason != SessionEndReason.Completed)
                {
                    Console.WriteLine($"The PC ended the session: {end.Payload.Reason} {end.Payload.Message}");
                    Environment.Exit(1);
                }

                return message;
            }

            var read = await stream.ReadAsync(_buffer);
            if (read == 0)
            {
                Console.WriteLine("The PC closed the connection.");
                Environment.Exit(1);
            }

            _decoder.Append(_buffer.AsSpan(0, read));
        }
    }

    public async Task<T> ExpectAsync<T>() where T : P2PMessage =>
        await NextAsync() as T ?? throw new InvalidOperationException($"Expected {typeof(T).Name}.");
}

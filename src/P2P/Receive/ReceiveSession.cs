/*
 * Runs one import session from a phone over a byte stream and reports each stage through
 * EventRaised. RunAsync wraps RunCoreAsync, which moves through four phases in a fixed order:
 * hello and version check, pairing-code attempts, the manifest with a skip list sent back, and the
 * file transfers until the phone sends a completed end. Every incoming message passes through
 * NextAsync, which feeds the frame decoder from the stream, answers pings, and turns timeouts and
 * closed connections into exceptions. Each file is streamed to the sink while its byte count and
 * CRC-32 are kept, then acknowledged; progress and summary counters are fields shared by these
 * steps.
 */
using System.IO;
using System.IO.Hashing;
using System.Net.Sockets;
using PhotoDriveViewer.Localization;
using PhotoDriveViewer.P2P.Protocol;
using PhotoDriveViewer.P2P.Transport;

namespace PhotoDriveViewer.P2P.Receive;

/// <summary>
/// The receiving side of one import session over one connection: handshake, pairing, manifest and
/// skip list, then the files, each checked by length and CRC-32 before the sink keeps it.
/// </summary>
public sealed class ReceiveSession
{
    private readonly IByteStream _stream;
    private readonly IAssetSink _sink;
    private readonly PairingVerifier _verifier;
    private readonly DeviceInfoDto _localDevice;
    private readonly SessionConfiguration _config;
    private readonly FrameDecoder _decoder;
    /// <summary>
    /// One receive buffer is reused for every read of the session.
    /// </summary>
    private readonly byte[] _readBuffer = new byte[64 * 1024];
    private readonly ReceiveSummary _summary = new();
    private readonly TransferProgress _progress = new();
    private DeviceInfoDto? _peer;
    private Guid _sessionID;
    /// <summary>
    /// MinValue makes the first chunk of the session raise a Progress event.
    /// </summary>
    private DateTime _lastProgressReport = DateTime.MinValue;

    public ReceiveSession(
        IByteStream stream,
        IAssetSink sink,
        PairingVerifier verifier,
        DeviceInfoDto localDevice,
        SessionConfiguration config)
    {
        _stream = stream;
        _sink = sink;
        _verifier = verifier;
        _localDevice = localDevice;
        _config = config;
        _decoder = new FrameDecoder(config.MaximumFrameByteCount);
    }

    /// <summary>Raised on the session's own thread, in order.</summary>
    public event Action<ReceiveEvent>? EventRaised;

    /// <summary>Runs the session to its end; the outcome comes as a Finished or Failed event.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Each exception is mapped to an end reason for the sink and a final event; the general
        // Exception clause comes last, so it catches only what the earlier clauses did not.
        SessionEndReason reason;
        ReceiveEvent final;
        try
        {
            await RunCoreAsync(cancellationToken).ConfigureAwait(false);
            reason = SessionEndReason.Completed;
            final = new ReceiveEvent { Kind = ReceiveEventKind.Finished, Peer = _peer, Summary = SummarySnapshot() };
        }
        catch (PeerEndedException ex)
        {
            // The peer already ended the session or the connection dropped, so no end message is
            // sent back.
            reason = ex.Reason;
            final = Failure(P2PFailureKind.RemoteEnded, ex.Message);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of the caller's token lands here; a read timeout has already
            // become a P2PProtocolException in NextAsync and takes the general path.
            reason = SessionEndReason.CancelledByUser;
            await TrySendEndAsync(reason, null).ConfigureAwait(false);
            final = Failure(P2PFailureKind.Cancelled, Loc.Text("receive.failed.cancelled"));
        }
        catch (IncompatiblePeerException ex)
        {
            // The SessionEnd for a version mismatch was sent before this exception was thrown, so
            // none is sent again.
            reason = SessionEndReason.IncompatibleVersion;
            final = Failure(P2PFailureKind.Generic, ex.Message);
        }
        catch (Exception ex)
        {
            reason = SessionEndReason.Error;
            await TrySendEndAsync(reason, ex.Message).ConfigureAwait(false);
            final = Failure(P2PFailureKind.Generic, ex.Message);
        }

        // The sink is finished on every path; its failure turns a completed session into Failed
        // and is ignored when the session had already failed.
        try { await _sink.FinishSessionAsync(_sessionID, reason).ConfigureAwait(false); }
        catch (Exception ex) when (reason == SessionEndReason.Completed) { final = Failure(P2PFailureKind.Generic, ex.Message); }
        catch { }
        // The stream is closed before the final event is raised, so listeners get the outcome only
        // after the connection is down.
        try { await _stream.CloseAsync().ConfigureAwait(false); } catch { }
        Raise(final);
    }

    private async Task RunCoreAsync(CancellationToken token)
    {
        // 1. Handshake.
        var hello = (await ExpectAsync<HelloMessage>(_config.HandshakeTimeout, token).ConfigureAwait(false)).Payload;
        _peer = hello.Device;
        // The ack goes out before the version check, so a refused phone still receives this side's
        // protocol version, followed by the SessionEnd.
        await SendAsync(new HelloAckMessage(new HelloAck
        {
            ProtocolVersion = P2PService.ProtocolVersion,
            Device = _localDevice,
            RequiresPairing = true
        }), token).ConfigureAwait(false);
        if (!P2PService.IsCompatible(hello.ProtocolVersion))
        {
            var message = Loc.Format("receive.error.incompatible", hello.ProtocolVersion, P2PService.ProtocolVersion);
            await SendAsync(new SessionEndMessage(new SessionEnd { Reason = SessionEndReason.IncompatibleVersion, Message = message }), token)
                .ConfigureAwait(false);
            throw new IncompatiblePeerException(message);
        }

        Raise(new ReceiveEvent { Kind = ReceiveEventKind.HandshakeCompleted, Peer = _peer });

        // 2. Pairing: nothing else is accepted until the code matches.
        while (true)
        {
            // The loop is left only on Accepted; any message other than a pairing request throws
            // through ExpectAsync, so no manifest or file message is taken before pairing.
            var request = await ExpectAsync<PairingRequestMessage>(_config.IdleTimeout, token).ConfigureAwait(false);
            var outcome = _verifier.Verify(request.Payload.Code);
            await SendAsync(new PairingResultMessage(new PairingResult
            {
                Outcome = outcome switch
                {
                    PairingVerifyOutcome.Accepted => PairingOutcome.Accepted,
                    PairingVerifyOutcome.Rejected => PairingOutcome.Rejected,
                    _ => PairingOutcome.RejectedCodeRegenerated
                },
                RemainingAttempts = _verifier.RemainingAttempts
            }), token).ConfigureAwait(false);

            if (outcome == PairingVerifyOutcome.Accepted)
            {
                Raise(new ReceiveEvent { Kind = ReceiveEventKind.PairingAccepted, Peer = _peer });
                break;
            }

            Raise(outcome == PairingVerifyOutcome.Rejected
                ? new ReceiveEvent { Kind = ReceiveEventKind.PairingRejected, Peer = _peer, RemainingAttempts = _verifier.RemainingAttempts }
                : new ReceiveEvent { Kind = ReceiveEventKind.PairingCodeChanged, Peer = _peer, PairingCode = _verifier.Code });
        }

        // 3. Manifest, then the skip list of what is already backed up.
        var begin = (await ExpectAsync<SessionBeginMessage>(_config.IdleTimeout, token).ConfigureAwait(false)).Payload;
        _sessionID = begin.SessionID;
        // The sink is prepared only after pairing succeeds, and before ExistingAssetIDsAsync needs
        // its index.
        await _sink.PrepareSessionAsync(_sessionID, _peer).ConfigureAwait(false);

        var manifest = new List<AssetDescriptor>();
        var batchCount = 0;
        while (true)
        {
            // Batches are collected until ManifestEnd; any other message ends the session, and a
            // declared batch count that differs from the number received, such as 3 declared
            // against 2 seen, is a protocol error.
            var message = await NextAsync(_config.IdleTimeout, token).ConfigureAwait(false);
            if (message is ManifestBatchMessage batch)
            {
                manifest.AddRange(batch.Payload.Entries);
                batchCount++;
                continue;
            }

            if (message is not ManifestEndMessage end) throw Unexpected(message);
            if (end.Payload.BatchCount != batchCount)
                throw new P2PProtocolException(Loc.Format("receive.error.batch_count", end.Payload.BatchCount, batchCount));
            break;
        }

        var existing = await _sink.ExistingAssetIDsAsync(manifest).ConfigureAwait(false);
        // Order follows the manifest, and Distinct drops repeated ids, so each skipped asset is
        // sent and counted once.
        var skipped = manifest.Select(a => a.AssetID).Where(existing.Contains).Distinct().ToList();
        // Math.Max keeps a zero or negative batch size from making Chunk throw; with size 500 and
        // 1200 skipped ids, batches of 500, 500 and 200 go out, and with nothing skipped, no batch
        // is sent and SkipListEnd carries 0.
        var skipBatches = skipped.Chunk(Math.Max(1, _config.SkipListBatchSize)).ToList();
        for (var i = 0; i < skipBatches.Count; i++)
        {
            await SendAsync(new SkipListBatchMessage(new SkipListBatch
            {
                SessionID = _sessionID,
                BatchIndex = i,
                AssetIDs = skipBatches[i].ToList()
            }), token).ConfigureAwait(false);
        }

        await SendAsync(new SkipListEndMessage(new SkipListEnd { SessionID = _sessionID, BatchCount = skipBatches.Count }), token)
            .ConfigureAwait(false);

        // The assets still to come; a repeated id keeps its first descriptor, which incoming files
        // are checked against and whose declared size counts toward the total.
        var pending = manifest.Where(a => !existing.Contains(a.AssetID))
            .GroupBy(a => a.AssetID)
            .ToDictionary(g => g.Key, g => g.First());
        _summary.SkippedAssetCount = skipped.Count;
        _progress.TotalAssetCount = pending.Count;
        _progress.TotalByteCount = pending.Values.Sum(a => a.DeclaredByteCount);
        Raise(new ReceiveEvent
        {
            Kind = ReceiveEventKind.ManifestNegotiated,
            Peer = _peer,
            Progress = _progress.Clone(),
            Summary = SummarySnapshot()
        });

        // 4. Files, until the phone ends the session.
        var endedFiles = new HashSet<(string AssetID, int FileIndex)>();
        while (true)
        {
            var message = await NextAsync(_config.IdleTimeout, token).ConfigureAwait(false);
            // Only FileBegin and a Completed SessionEnd are accepted here; a SessionEnd with any
            // other reason throws through Unexpected.
            switch (message)
            {
                case FileBeginMessage fileBegin:
                    await ReceiveFileAsync(fileBegin.Payload, pending, endedFiles, token).ConfigureAwait(false);
                    break;
                case SessionEndMessage { Payload.Reason: SessionEndReason.Completed }:
                    return;
                default:
                    throw Unexpected(message);
            }
        }
    }

    private async Task ReceiveFileAsync(
        FileBegin begin,
        IReadOnlyDictionary<string, AssetDescriptor> pending,
        HashSet<(string AssetID, int FileIndex)> endedFiles,
        CancellationToken token)
    {
        // A FileBegin must name a pending asset and a file index inside its file list; a skipped
        // asset or an index out of range ends the session.
        if (!pending.TryGetValue(begin.AssetID, out var asset) || begin.FileIndex < 0 || begin.FileIndex >= asset.Files.Count)
            throw new P2PProtocolException(Loc.Format("receive.error.unknown_asset", begin.AssetID));

        var file = new IncomingFile
        {
            AssetID = begin.AssetID,
            FileIndex = begin.FileIndex,
            Filename = begin.Filename,
            DeclaredByteCount = begin.DeclaredByteCount,
            Asset = asset
        };

        // A failure to open the file does not stop the transfer: the chunks are still read and
        // counted so the stream stays in step, and the file is acknowledged as WriteFailed.
        string? writeFailure = null;
        try
        {
            await _sink.BeginFileAsync(file).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            writeFailure = ex.Message;
        }

        _progress.CurrentFilename = file.Filename;
        _progress.CurrentAssetID = file.AssetID;
        _progress.CurrentFileCompletedByteCount = 0;
        _progress.CurrentFileTotalByteCount = file.DeclaredByteCount;
        Raise(new ReceiveEvent { Kind = ReceiveEventKind.FileStarted, Peer = _peer, Progress = _progress.Clone() });

        var crc = new Crc32();
        long received = 0;
        FileEnd end;
        while (true)
        {
            // Between chunks, IoTimeout applies instead of the idle timeout used between session
            // messages.
            var message = await NextAsync(_config.IoTimeout, token).ConfigureAwait(false);
            if (message is FileChunkMessage chunk)
            {
                if (writeFailure is null)
                {
                    try
                    {
                        await _sink.AppendChunkAsync(chunk.Data, file).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        writeFailure = ex.Message;
                    }
                }

                // The CRC and byte counts cover every received byte even after a write failure, so
                // overall progress keeps up with what the phone sent.
                crc.Append(chunk.Data);
                received += chunk.Data.Length;
                _progress.CompletedByteCount += chunk.Data.Length;
                _progress.CurrentFileCompletedByteCount = received;
                var now = DateTime.UtcNow;
                // Progress events are limited to one per ProgressReportInterval; the timestamp is
                // shared across files, so starting a new file does not reset it.
                if (now - _lastProgressReport >= _config.ProgressReportInterval)
                {
                    _lastProgressReport = now;
                    Raise(new ReceiveEvent { Kind = ReceiveEventKind.Progress, Peer = _peer, Progress = _progress.Clone() });
                }

                continue;
            }

            // The FileEnd must match this file's asset id and index; an end for another file, a
            // new FileBegin or anything else ends the session.
            if (message is FileEndMessage fileEnd && fileEnd.Payload.AssetID == file.AssetID && fileEnd.Payload.FileIndex == file.FileIndex)
            {
                end = fileEnd.Payload;
                break;
            }

            throw Unexpected(message);
        }

        var result = FileAckResult.Stored;
        string? reason = writeFailure;
        // A length or CRC-32 mismatch is checked only when no write failed; for example, a FileEnd
        // claiming 1000 bytes after 998 were received gives ChecksumMismatch, and FinishFileAsync
        // is not called.
        if (writeFailure is null && (end.ByteCount != received || end.Crc32 != crc.GetCurrentHashAsUInt32()))
        {
            result = FileAckResult.ChecksumMismatch;
            reason = Loc.Format("receive.error.checksum", file.Filename);
        }
        else if (writeFailure is null)
        {
            try
            {
                await _sink.FinishFileAsync(file).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                result = FileAckResult.WriteFailed;
            }
        }
        else
        {
            result = FileAckResult.WriteFailed;
        }

        // Any result other than Stored tells the sink to drop the file; a failure there is ignored
        // so the ack still goes out.
        if (result != FileAckResult.Stored)
        {
            try { await _sink.AbortFileAsync(file, reason ?? "").ConfigureAwait(false); } catch { }
        }

        await SendAsync(new FileAckMessage(new FileAck
        {
            AssetID = file.AssetID,
            FileIndex = file.FileIndex,
            Result = result,
            Message = reason
        }), token).ConfigureAwait(false);

        if (result == FileAckResult.Stored)
        {
            _summary.StoredFileCount++;
            _summary.StoredByteCount += received;
        }
        else
        {
            _summary.RejectedFileCount++;
        }

        // An asset counts as completed once each of its file indexes has ended, stored or not; Add
        // returning false keeps a repeated file from counting twice.
        if (endedFiles.Add((file.AssetID, file.FileIndex)) &&
            endedFiles.Count(f => f.AssetID == file.AssetID) == asset.Files.Count)
        {
            _progress.CompletedAssetCount++;
        }

        Raise(new ReceiveEvent
        {
            Kind = result == FileAckResult.Stored ? ReceiveEventKind.FileStored : ReceiveEventKind.FileRejected,
            Peer = _peer,
            Progress = _progress.Clone(),
            Message = reason
        });
    }

    private async Task<T> ExpectAsync<T>(TimeSpan timeout, CancellationToken token) where T : P2PMessage
    {
        var message = await NextAsync(timeout, token).ConfigureAwait(false);
        // A message of any other type ends the session; a SessionEnd from the peer becomes a
        // PeerEndedException carrying its reason.
        return message as T ?? throw Unexpected(message);
    }

    /// <summary>The next message other than Ping, which is answered on the spot.</summary>
    private async Task<P2PMessage> NextAsync(TimeSpan timeout, CancellationToken token)
    {
        while (true)
        {
            // Buffered frames are used up before the next read, so several messages that arrived
            // in one read are returned one call at a time.
            if (_decoder.TryNextFrame(out var frame))
            {
                var message = MessageCoder.Decode(frame);
                if (message is not PingMessage) return message;
                await SendAsync(new PongMessage(), token).ConfigureAwait(false);
                continue;
            }

            // Each read gets a fresh timeout linked to the caller's token; the filter below tells
            // a timeout apart from a user cancel, which passes through unchanged.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeoutCts.CancelAfter(timeout);
            int read;
            try
            {
                read = await _stream.ReceiveAsync(_readBuffer, timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                throw new P2PProtocolException(Loc.Format("receive.error.timeout", (int)timeout.TotalSeconds));
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
                throw new PeerEndedException(SessionEndReason.Error, Loc.Text("receive.failed.connection_closed"));
            }

            // A zero-byte read means the peer has closed its side of the connection.
            if (read == 0)
                throw new PeerEndedException(SessionEndReason.Error, Loc.Text("receive.failed.connection_closed"));
            _decoder.Append(_readBuffer.AsSpan(0, read));
        }
    }

    private async Task SendAsync(P2PMessage message, CancellationToken token)
    {
        try
        {
            // Transport errors on send are reported as the peer having ended, so RunAsync does not
            // try to send a SessionEnd over a dead connection.
            await _stream.SendAsync(MessageCoder.Encode(message), token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            throw new PeerEndedException(SessionEndReason.Error, Loc.Text("receive.failed.connection_closed"));
        }
    }

    private async Task TrySendEndAsync(SessionEndReason reason, string? message)
    {
        try
        {
            // The end message gets its own five-second limit, separate from the session token,
            // which may already be cancelled.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await SendAsync(new SessionEndMessage(new SessionEnd { Reason = reason, Message = message }), timeout.Token)
                .ConfigureAwait(false);
        }
        catch
        {
            // The peer may already be gone.
        }
    }

    /// <summary>
    /// A SessionEnd where something else was expected is treated as the peer stopping, not as a
    /// protocol error; when it has no message, a localized text is used.
    /// </summary>
    private static Exception Unexpected(P2PMessage message) => message is SessionEndMessage end
        ? new PeerEndedException(end.Payload.Reason, end.Payload.Message ?? Loc.Text("receive.failed.remote_ended"))
        : new P2PProtocolException(Loc.Format("receive.error.unexpected", message.Type));

    private ReceiveEvent Failure(P2PFailureKind kind, string message) => new()
    {
        Kind = ReceiveEventKind.Failed,
        Peer = _peer,
        Summary = SummarySnapshot(),
        Failure = kind,
        Message = message
    };

    /// <summary>
    /// A copy, so a raised event keeps the counts of its moment while later files change the
    /// fields.
    /// </summary>
    private ReceiveSummary SummarySnapshot() => new()
    {
        StoredFileCount = _summary.StoredFileCount,
        RejectedFileCount = _summary.RejectedFileCount,
        SkippedAssetCount = _summary.SkippedAssetCount,
        StoredByteCount = _summary.StoredByteCount
    };

    private void Raise(ReceiveEvent receiveEvent) => EventRaised?.Invoke(receiveEvent);

    private sealed class PeerEndedException(SessionEndReason reason, string message) : Exception(message)
    {
        public SessionEndReason Reason { get; } = reason;
    }

    private sealed class IncompatiblePeerException(string message) : Exception(message);
}

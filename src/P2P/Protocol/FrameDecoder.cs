using PhotoDriveViewer.Localization;

namespace PhotoDriveViewer.P2P.Protocol;

/// <summary>
/// Accumulates raw bytes, validates framing, and emits complete frames.
/// Rejects zero-length and oversized frames before committing to their content.
/// Consumed bytes at the front of the buffer are reclaimed lazily once they pass
/// a threshold, so the copy cost is amortized over many frames.
/// </summary>
public sealed class FrameDecoder
{
    private const int CompactionThreshold = 64 * 1024;

    private readonly int _maximumFrameByteCount;
    // _buffer[0.._readOffset]      : already-consumed, awaiting reclaim
    // _buffer[_readOffset.._length]: pending bytes
    private byte[] _buffer = Array.Empty<byte>();
    private int _length;
    private int _readOffset;

    /// <param name="maximumFrameByteCount">Default 8 MiB.</param>
    public FrameDecoder(int maximumFrameByteCount = SessionConfiguration.DefaultMaximumFrameByteCount)
    {
        _maximumFrameByteCount = maximumFrameByteCount;
    }

    /// <summary>Append received bytes. Span is copied to an owned buffer.</summary>
    public void Append(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return;
        EnsureCapacity(_length + data.Length);
        data.CopyTo(_buffer.AsSpan(_length));
        _length += data.Length;
    }

    /// <summary>
    /// Try to decode the next complete frame. Returns true and sets
    /// <paramref name="frame"/> when one is available; returns false when more
    /// bytes are needed. Throws <see cref="P2PProtocolException"/> for framing
    /// violations.
    /// </summary>
    public bool TryNextFrame(out DecodedFrame frame)
    {
        frame = default;

        var pending = _length - _readOffset;
        if (pending < Framing.LengthPrefixByteCount)
        {
            CompactIfNeeded();
            return false;
        }

        var lengthOffset = _readOffset;
        // Big-endian length, e.g. bytes 00 00 01 05 give 261. It counts header plus payload but
        // not the prefix itself.
        var frameLength =
            (_buffer[lengthOffset] << 24) |
            (_buffer[lengthOffset + 1] << 16) |
            (_buffer[lengthOffset + 2] << 8) |
            _buffer[lengthOffset + 3];

        if (frameLength < Framing.HeaderByteCount)
            throw new P2PProtocolException(Loc.Text("error.empty_frame"));
        // Size checks run before waiting for the body, so an oversized frame is rejected without
        // buffering it.
        if (frameLength > _maximumFrameByteCount)
            throw new P2PProtocolException(
                Loc.Format("error.frame_too_large", frameLength, _maximumFrameByteCount));

        var totalFrameSize = Framing.LengthPrefixByteCount + frameLength; // 4-byte length prefix + body
        if (pending < totalFrameSize)
        {
            // Compacting here too lets a large consumed prefix be reclaimed before the next Append
            // grows the buffer.
            CompactIfNeeded();
            return false;
        }

        var bodyStart = lengthOffset + Framing.LengthPrefixByteCount;
        var type = _buffer[bodyStart];

        var payloadStart = bodyStart + Framing.HeaderByteCount;
        var payloadLength = frameLength - Framing.HeaderByteCount;
        // Copied out because later compaction moves the bytes inside _buffer.
        var payload = new byte[payloadLength];
        if (payloadLength > 0)
            Buffer.BlockCopy(_buffer, payloadStart, payload, 0, payloadLength);

        frame = new DecodedFrame(type, payload);
        // Advance only after the copy, so a failed decode leaves the offset unchanged.
        _readOffset += totalFrameSize;
        CompactIfNeeded();
        return true;
    }

    /// <summary>Drain all currently-available frames into a list.</summary>
    public List<DecodedFrame> Drain()
    {
        var frames = new List<DecodedFrame>();
        // A framing violation throws out of the loop, and frames already decoded in this call are
        // not returned.
        while (TryNextFrame(out var frame))
            frames.Add(frame);
        return frames;
    }

    private void EnsureCapacity(int needed)
    {
        if (_buffer.Length >= needed) return;
        // Doubling with a 4096 floor, e.g. capacity 4096 needing 5000 grows to 8192.
        var newSize = Math.Max(needed, Math.Max(4096, _buffer.Length * 2));
        Array.Resize(ref _buffer, newSize);
    }

    private void CompactIfNeeded()
    {
        if (_readOffset == 0) return;
        if (_readOffset >= _length)
        {
            // Common case: everything consumed, the buffer is empty.
            _length = 0;
            _readOffset = 0;
            return;
        }
        // Below the threshold the copy is skipped, and Append keeps writing after _length.
        if (_readOffset < CompactionThreshold) return;
        var remaining = _length - _readOffset;
        Buffer.BlockCopy(_buffer, _readOffset, _buffer, 0, remaining);
        _length = remaining;
        _readOffset = 0;
    }
}

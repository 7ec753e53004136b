namespace PhotoDriveViewer.P2P.Protocol;

/// <summary>
/// The single tuning point for batch sizes and timeouts shared by the client and server
/// roles. Both directions read the same <see cref="Default"/> instance.
/// </summary>
public sealed class SessionConfiguration
{
    /// <summary>
    /// 8 MiB (8,388,608 bytes); the default 256 KB chunk fits in it 32 times.
    /// </summary>
    public const int DefaultMaximumFrameByteCount = 8 * 1024 * 1024;

    /// <summary>Offset-based data chunk length. 256 KB stays below WebSocket frame caps.</summary>
    public int ChunkByteCount { get; init; } = 256 * 1024;

    /// <summary>Frame cap accepted for each received binary message.</summary>
    public int MaximumFrameByteCount { get; init; } = DefaultMaximumFrameByteCount;

    /// <summary>Asset entries per <see cref="ManifestBatchMessage"/>.</summary>
    public int ManifestBatchSize { get; init; } = 500;

    /// <summary>Identifiers per <see cref="SkipListBatchMessage"/>.</summary>
    public int SkipListBatchSize { get; init; } = 5000;

    /// <summary>Maximum attempts for one file before it is rejected.</summary>
    public int MaximumFileRetryCount { get; init; } = 1;

    /// <summary>Minimum interval between sending progress updates, so fast transfers
    /// don't flood the link with tiny JSON frames.</summary>
    public TimeSpan ProgressReportInterval { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>Waits for the first post-discovery control handshake.</summary>
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Waits for the next lightweight file command. High-resolution files can
    /// take longer, so <see cref="IoTimeout"/> separately governs an active file stream.</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(180);

    /// <summary>Applies to one active announce/metadata/resource file.</summary>
    public TimeSpan IoTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Every property is init-only, so this shared instance cannot change after construction.
    /// Different tuning needs a new instance built with an object initializer.
    /// </summary>
    public static SessionConfiguration Default { get; } = new();
}

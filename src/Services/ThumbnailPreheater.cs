/*
 * Fills the on-disk thumbnail cache for a list of media items ahead of display. RunAsync cancels
 * any earlier job and records its own linked token source and library id under _gate. It then
 * splits uncached items into a photo queue and a video queue and runs both at once, each with its
 * own concurrency limit. Each item goes through ThumbnailProvider.Shared.GetAsync with memory
 * caching off, which writes the disk file. A counter shared by both queues drives the progress
 * reports.
 */
using PhotoDriveViewer.Models;

namespace PhotoDriveViewer.Services;

/// <summary>
/// Pre-generates grid thumbnails on disk (including rotation-aware tiles).
/// Skips items that already have a cache file at the requested size.
/// </summary>
public sealed class ThumbnailPreheater
{
    public const int BlockingItemLimit = 500;
    public const int GridPixelSize = 180;

    public static ThumbnailPreheater Shared { get; } = new();

    private readonly object _gate = new();
    private CancellationTokenSource? _jobCts;
    private Guid? _jobLibraryId;

    public void Cancel(Guid? libraryId = null)
    {
        lock (_gate)
        {
            // When a library id is given, a job recorded for a different library keeps running; a
            // null argument, or a job with no recorded library, is cancelled.
            if (libraryId is not null && _jobLibraryId is not null && _jobLibraryId != libraryId)
                return;

            try { _jobCts?.Cancel(); } catch { }
            _jobCts = null;
            _jobLibraryId = null;
        }
    }

    public void CancelAll()
    {
        lock (_gate)
        {
            try { _jobCts?.Cancel(); } catch { }
            _jobCts = null;
            _jobLibraryId = null;
        }
    }

    public static int CountMissing(IReadOnlyList<MediaItem> items, int pixelSize = GridPixelSize)
    {
        var missing = 0;
        foreach (var item in items)
        {
            // Each check reads file info for the fingerprint and then probes the cache file, so
            // the cost grows with the item count.
            if (!ThumbnailDiskCache.Exists(item, pixelSize))
                missing++;
        }
        return missing;
    }

    public static int CountCached(IReadOnlyList<MediaItem> items, int pixelSize = GridPixelSize)
        => Math.Max(0, items.Count - CountMissing(items, pixelSize));

    public async Task RunAsync(
        Guid libraryId,
        IReadOnlyList<MediaItem> items,
        int pixelSize,
        IProgress<(int done, int total, int cachedAlready)>? progress,
        CancellationToken cancellationToken,
        int photoConcurrency = 6,
        int videoConcurrency = 2)
    {
        // Only one job runs at a time: a new one cancels whichever job is recorded, for any
        // library.
        CancelAll();

        // Linking means either the caller's token or a later Cancel or CancelAll stops this job.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_gate)
        {
            _jobCts = linked;
            _jobLibraryId = libraryId;
        }

        try
        {
            var cachedAlready = 0;
            var photosPending = new List<MediaItem>();
            var videosPending = new List<MediaItem>();

            foreach (var item in items)
            {
                if (ThumbnailDiskCache.Exists(item, pixelSize))
                {
                    cachedAlready++;
                    continue;
                }

                if (item.Kind == MediaKind.Video)
                    videosPending.Add(item);
                else
                    photosPending.Add(item);
            }

            var total = photosPending.Count + videosPending.Count;
            // A first report with done = 0 is sent even when nothing is pending, so callers learn
            // the total and the already-cached count.
            progress?.Report((0, total, cachedAlready));

            if (total == 0)
                return;

            // Example: a photoConcurrency of 12 becomes 8 and 0 becomes 1; videos are held to 1–3.
            photoConcurrency = Math.Clamp(photoConcurrency, 1, 8);
            videoConcurrency = Math.Clamp(videoConcurrency, 1, 3);

            // Both queues increment this one counter, so done runs from 1 to total across photos
            // and videos together.
            var done = 0;
            var photoTask = RunQueueAsync(photosPending, pixelSize, photoConcurrency, linked.Token,
                () => progress?.Report((Interlocked.Increment(ref done), total, cachedAlready)));
            var videoTask = RunQueueAsync(videosPending, pixelSize, videoConcurrency, linked.Token,
                () => progress?.Report((Interlocked.Increment(ref done), total, cachedAlready)));

            await Task.WhenAll(photoTask, videoTask).ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                // A newer RunAsync may already have replaced the recorded source, so only this
                // job's own entry is cleared.
                if (ReferenceEquals(_jobCts, linked))
                {
                    _jobCts = null;
                    _jobLibraryId = null;
                }
            }

            linked.Dispose();
        }
    }

    private static async Task RunQueueAsync(
        List<MediaItem> pending,
        int pixelSize,
        int concurrency,
        CancellationToken token,
        Action onOneDone)
    {
        if (pending.Count == 0) return;

        using var pool = new SemaphoreSlim(concurrency, concurrency);
        // A task is created for every pending item up front; the semaphore lets at most
        // concurrency of them work at once.
        var tasks = pending.Select(async item =>
        {
            // If cancellation fires while waiting, the throw comes before the try, so neither
            // onOneDone nor Release runs for a slot that was never taken.
            await pool.WaitAsync(token).ConfigureAwait(false);
            try
            {
                token.ThrowIfCancellationRequested();
                // Checked again because another load may have written the file since the queue was
                // built.
                if (ThumbnailDiskCache.Exists(item, pixelSize))
                    return;
                await ThumbnailProvider.Shared.GetAsync(item, pixelSize, cacheInMemory: false, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the whole queue; any other failure skips the item, which still
                // counts as done.
                throw;
            }
            catch
            {
                // skip unreadable files
            }
            finally
            {
                onOneDone();
                pool.Release();
            }
        }).ToArray();

        await Task.WhenAll(tasks).ConfigureAwait(false);
    }
}
